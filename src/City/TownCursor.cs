using System;
using GladiatorManager.Core;
using Landfall.TABS_Input;
using TFBGames;
using UnityEngine;

namespace GladiatorManager.City
{
    /// Mouse capture for free roam. It behaves as the combat arena does, through the game's
    /// own CursorVisibilityController when that service is available.
    ///
    /// Looking comes from the mouse axes first, then from the game's own aim control, and
    /// last from the movement of the cursor position while the cursor is free.
    internal static class TownCursor
    {
        /// Degrees per raw mouse unit at sensitivity 1; pitch is scaled down further.
        public const float DegreesPerMouseUnit = 2.4f;
        public const float PitchFactor = 0.75f;

        // Test hooks: injected mouse movement and focus overrides.
        public static Vector2? InjectedMouse;
        public static bool SimulateUnfocused;
        public static bool SimulateFocused;

        // Injected scroll offset. Independent of InjectedMouse so both can be driven
        // without clobbering each other.
        public static float? InjectedScroll;

        static SettingsInstance _lookSetting;
        static Vector2 _lastPos;
        static bool _hasPos;
        static int _axisFrames, _aimFrames, _posFrames, _frames;
        static float _nextReport;

        public static bool Captured { get; private set; }
        public static int Changes { get; private set; }

        public static void Tick(bool wantCapture)
        {
            // SimulateUnfocused wins over SimulateFocused and over real focus.
            bool focused = (Application.isFocused || SimulateFocused) && !SimulateUnfocused;
            bool want = wantCapture && focused && !NPCDialogueSystem.IsOpen
                        && !GladiatorManager.UI.DiscordInvite.IsShown && !GladiatorManager.UI.SupportWindow.IsShown;
            var state = want ? CursorLockMode.Locked : CursorLockMode.None;
            // A change is applied when the wanted state differs, and again if something else has
            // altered Cursor.lockState.
            if (want == Captured && Cursor.lockState == state) return;
            Set(want);
        }

        public static void Release() => Set(false);

        static void Set(bool capture)
        {
            Captured = capture;
            Changes++;
            var state = capture ? CursorLockMode.Locked : CursorLockMode.None;

            CursorVisibilityController visibility = null;
            // A missing service or a lookup error falls back to setting Cursor directly.
            try { visibility = ServiceLocator.GetService<CursorVisibilityController>(); }
            catch (Exception) { }

            if (visibility != null) visibility.SetLockStateAndVisibility(state, !capture);
            else { Cursor.lockState = state; Cursor.visible = !capture; }

            // Logging stops after 200 changes so repeated focus toggling cannot flood the log.
            if (Changes < 200)
                GladiatorManager.Core.Log.Info("[Look] cursor " + (capture ? "captured" : "freed")
                    + " → " + Cursor.lockState + " (focused " + Application.isFocused
                    + ", dialogue " + NPCDialogueSystem.IsOpen + ")");
        }

        public static float GameSensitivity()
        {
            try
            {
                // Cached once found. A null result is looked up again on every call.
                if (_lookSetting == null)
                    _lookSetting = ServiceLocator
                        .GetService<GlobalSettingsHandler>()
                        .GetSettingsInstance("CONTROL_LOOK");
                // Slider 0..1 maps to 0..2 with a floor of 0.05, so a slider at 0.5 gives 1.
                return _lookSetting != null
                    ? Mathf.Max(_lookSetting.NormalizedSliderValue * 2f, 0.05f)
                    : 1f;
            }
            catch (Exception) { return 1f; }
        }

        public static string LookSource { get; private set; } = "-";

        public static Vector2 LookDelta(float dt)
        {
            // Given, this IS the whole input.
            if (InjectedMouse.HasValue)
            {
                LookSource = "injected";
                // InjectedMouse is per second, so it is multiplied by dt into a per-frame delta.
                return Scale(InjectedMouse.Value * dt);
            }

            Vector2 axis = Vector2.zero, aim = Vector2.zero, pos = Vector2.zero;

            // The game's own aim control.
            var actions = PlayerActions.Instance;
            if (actions != null && actions.m_aim != null)
                aim = new Vector2(actions.m_aim.X, actions.m_aim.Y);

            // The raw mouse axes.
            try { axis = new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")); }
            catch (Exception) { }

            // The cursor position, for a pointer that does not feed the axes. Only diffed while
            // it is free, so a locked cursor can never yank the camera.
            var now = (Vector2)Input.mousePosition;
            // The first call has no previous position and yields zero, so there is no jump from
            // the origin.
            if (_hasPos && Cursor.lockState != CursorLockMode.Locked) pos = now - _lastPos;
            _lastPos = now; _hasPos = true;
            Note(axis, aim, pos);

            // Priority is mouse axes, then aim, then cursor position. Only the first non-zero
            // source is used.
            if (axis.sqrMagnitude > 0f) { LookSource = "mouse"; return Scale(axis); }

            // The game's aim control, when the mouse axes produced nothing: treated as a
            // mouse delta for the mouse input type, as a rate for the others.
            if (aim.sqrMagnitude > 0f)
            {
                LookSource = "aim";
                if (actions.InputType == InputType.Mouse) return Scale(aim);
                return aim * 160f * dt * GameSensitivity();
            }

            // Pixels are scaled down by ten before turning into degrees.
            if (pos.sqrMagnitude > 0f) { LookSource = "cursor"; return Scale(pos * 0.1f); }
            return Vector2.zero;
        }

        static void Note(Vector2 axis, Vector2 aim, Vector2 pos)
        {
            _frames++;
            if (axis.sqrMagnitude > 0f) _axisFrames++;
            if (aim.sqrMagnitude > 0f) _aimFrames++;
            if (pos.sqrMagnitude > 0f) _posFrames++;
            // Counts are summarized every 10 s and then reset.
            if (Time.unscaledTime < _nextReport) return;
            _nextReport = Time.unscaledTime + 10f;
            // A silent window is logged only once it passes 300 frames.
            if (_frames > 0 && (_axisFrames + _aimFrames + _posFrames > 0 || _frames > 300))
                GladiatorManager.Core.Log.Info(string.Format(
                    "[Look] last {0} frames: mouse axes moved in {1}, TABS aim in {2}, cursor position in {3}"
                    + "; cursor {4}, visible {5}, focused {6}, captured {7}, source {8}",
                    _frames, _axisFrames, _aimFrames, _posFrames,
                    Cursor.lockState, Cursor.visible, Application.isFocused, Captured, LookSource));
            _posFrames = _aimFrames = _axisFrames = _frames = 0;
        }

        public static float Scroll(float dt)
        {
            // Real scroll is already per frame. Injected scroll is per second and is multiplied by
            // dt.
            if (!InjectedScroll.HasValue) return Input.mouseScrollDelta.y;
            return InjectedScroll.Value * dt;
        }

        static Vector2 Scale(Vector2 mouse)
        {
            float rate = DegreesPerMouseUnit * GameSensitivity();
            // At sensitivity 1, one mouse unit gives 2.4° of yaw and 1.8° of pitch.
            return new Vector2(mouse.x * rate, mouse.y * rate * PitchFactor);
        }
    }
}
