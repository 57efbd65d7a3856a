/*
 * Keeps process-wide static state for an arena with no player. Engage switches the lock on, and
 * BlocksPlayer then tells placement code to refuse any call that is not running inside Internal.
 * NoteBlocked counts each refusal. HidePlacementUi and TakeCamera switch off panels and
 * camera-driving scripts, and they record exactly which ones they switched off. Release is the
 * single undo: it turns those back on, restores the field of view and game time, and clears the
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// Gladiator Arena runs without a player: we freeze the camera and refuse every unit-issuing call a
    /// player HUD could make. The mod's own commands come in flagged <see cref="InternalCall"/>.
    /// </summary>
    internal static class ArenaLock
    {
        /// <summary>
        /// This is a nesting counter rather than a bool, so nested Internal calls stay internal
        /// until the outermost one returns; for example, the depth goes 1, 2, then back to 1, which
        /// is still internal.
        /// </summary>
        private static int _internalDepth;
        /// <summary>
        /// Counts refusals since the last Engage, and Release reports the total.
        /// </summary>
        public static int BlockedAttempts;

        public static bool Engaged { get; private set; }
        public static bool InternalCall => _internalDepth > 0;

        /// <summary>True when a placement call must be refused right now.</summary>
        public static bool BlocksPlayer => Engaged && _internalDepth == 0;

        /// <summary>
        /// Calling Engage again while already engaged changes nothing: the count is not reset and
        /// no second log line is written.
        /// </summary>
        public static void Engage()
        {
            if (Engaged) return;
            Engaged = true;
            BlockedAttempts = 0;
            Log.Info("[Lock] Gladiator arena lock engaged");
        }

        public static void Internal(Action action)
        {
            _internalDepth++;
            // The finally restores the depth even if the action throws, so an exception cannot
            // leave later player calls treated as internal.
            try { action(); }
            finally { _internalDepth--; }
        }

        public static void NoteBlocked(string what)
        {
            BlockedAttempts++;
            // Only the first 20 refusals are logged, but the counter keeps going; after 25
            // attempts there are 20 log lines, and Release reports 25.
            if (BlockedAttempts <= 20) Log.Info($"[Lock] blocked: {what}");
        }

        // ---- Hiding the placement panel ------------------------------------

        private static GameObject _hiddenPlacementUi;
        private static readonly List<GameObject> HiddenObjects = new List<GameObject>();

        private static Component PlacementUiOf(BaseGameMode mode)
        {
            if (mode is null) return null;
            // Reads the mode's non-public m_placementUI field through Harmony reflection. A null
            // mode yields null.
            return Traverse.Create(mode).Field("m_placementUI").GetValue<Component>();
        }

        /// <summary>
        /// Switch the placement panel off by deactivating its object directly, so restoring is just
        /// SetActive(true). The win-condition objectives and DisableUI panels are hidden the same way.
        /// </summary>
        public static void HidePlacementUi(BaseGameMode mode)
        {
            try
            {
                var ui = PlacementUiOf(mode);
                // Only panels that are currently active are recorded, so Release never turns on
                // something that was already off, and a repeated call does not record anything
                // twice.
                if (ui != null && ui.gameObject.activeSelf)
                {
                    ui.gameObject.SetActive(false);
                    _hiddenPlacementUi = ui.gameObject;
                }
                foreach (var objectives in UnityEngine.Object.FindObjectsOfType<WinConObjectivesUI>())
                {
                    if (objectives == null || !objectives.gameObject.activeSelf) continue;
                    objectives.gameObject.SetActive(false);
                    HiddenObjects.Add(objectives.gameObject);
                }
                foreach (var disable in UnityEngine.Object.FindObjectsOfType<DisableUI>())
                {
                    if (disable == null || !disable.gameObject.activeSelf) continue;
                    disable.gameObject.SetActive(false);
                    HiddenObjects.Add(disable.gameObject);
                }
            }
            catch (Exception ex)
            {
                // Anything already hidden before the failure stays recorded, so Release still
                // restores it.
                Log.Error("[Lock] hide placement UI", ex);
            }
        }

        public static bool PlacementUiVisible(BaseGameMode mode)
        {
            try
            {
                var ui = PlacementUiOf(mode);
                // Uses activeInHierarchy, so a panel under an inactive parent counts as hidden.
                // Any error also reports false.
                return ui != null && ui.gameObject.activeInHierarchy;
            }
            catch { return false; }
        }

        // ---- Camera control ------------------------------------------------

        private static Camera _camera;
        private static float _savedFov;
        private static readonly List<Behaviour> DisabledCameraScripts = new List<Behaviour>();
        public static IEnumerable<string> DisabledCameraScriptNames => DisabledCameraScripts.Where(b => b != null).Select(b => b.GetType().Name);

        /// <summary>
        /// Take the main camera and switch off the scripts that drive it, walking from the camera up
        /// through its parents: camera scripts other than post-processing, and anything that shakes,
        /// possesses or steers the view.
        /// </summary>
        public static Camera TakeCamera()
        {
            // A repeat call returns the cached camera without rescanning, which avoids recording
            // scripts twice. If there is no main camera, it returns null and the next call tries
            // again.
            if (_camera != null) return _camera;
            _camera = Camera.main;
            if (_camera == null) return null;
            _savedFov = _camera.fieldOfView;

            // The walk starts at the camera's own object and climbs up to the root.
            for (var t = _camera.transform; t != null; t = t.parent)
            {
                foreach (var script in t.GetComponents<MonoBehaviour>())
                {
                    // Scripts that are already disabled are skipped, so Release won't enable them.
                    if (script == null || !script.enabled) continue;
                    var name = script.GetType().Name;
                    var isCameraScript = name.IndexOf("Camera", StringComparison.OrdinalIgnoreCase) >= 0
                                         && name.IndexOf("PostProcess", StringComparison.OrdinalIgnoreCase) < 0;
                    // Whatever moves the camera itself.
                    var movesCamera = name.IndexOf("Shake", StringComparison.OrdinalIgnoreCase) >= 0
                                       || name.IndexOf("Possess", StringComparison.OrdinalIgnoreCase) >= 0
                                       || name.IndexOf("Cinemachine", StringComparison.OrdinalIgnoreCase) >= 0;
                    // For example, a class named CinemachineBrain is disabled through the second
                    // test, while CameraPostProcessing is kept because it passes neither test.
                    if (!isCameraScript && !movesCamera) continue;
                    script.enabled = false;
                    DisabledCameraScripts.Add(script);
                }
            }
            Log.Info("[Lock] camera taken; disabled: " + string.Join(", ", DisabledCameraScripts.Select(b => b.GetType().Name).ToArray()));
            return _camera;
        }

        /// <summary>Release the camera again, restore the FOV, the hidden panels and the game speed.</summary>
        public static void Release(string reason)
        {
            // Scripts destroyed in the meantime compare equal to null in Unity and are skipped.
            foreach (var script in DisabledCameraScripts)
                if (script != null) script.enabled = true;
            DisabledCameraScripts.Clear();
            // The field of view is restored only if the camera still exists.
            if (_camera != null) _camera.fieldOfView = _savedFov;
            _camera = null;

            if (_hiddenPlacementUi != null) _hiddenPlacementUi.SetActive(true);
            _hiddenPlacementUi = null;
            foreach (var obj in HiddenObjects)
                if (obj != null) obj.SetActive(true);
            HiddenObjects.Clear();

            // Game time is reset even when the lock was never engaged.
            RestoreTime();
            // Logs only if the lock was engaged, so calling Release while idle stays silent.
            if (Engaged)
                Log.Info($"[Lock] released ({reason}), blocked player actions: {BlockedAttempts}");
            Engaged = false;
            _internalDepth = 0;
        }

        public static void RestoreTime()
        {
            try
            {
                // Uses the game's time service when the ServiceLocator provides one. It falls back
                // to setting Time.timeScale to 1 when there is no service or any step throws.
                var timeService = ServiceLocator.GetService<Landfall.TABS.Services.ITimeService>();
                if (timeService != null)
                {
                    timeService.Unlock();
                    timeService.UnPause();
                    timeService.SetState(1f, 0f, true);
                }
                else
                {
                    Time.timeScale = 1f;
                }
            }
            catch
            {
                Time.timeScale = 1f;
            }
        }
    }
}
