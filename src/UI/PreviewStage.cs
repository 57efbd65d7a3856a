/*
 * Renders fighter previews into RenderTextures by spawning each fighter as a doll far from the
 * arena, one slot per key, each with its own floor, camera and point light. Get creates the single
 * hidden stage object on demand and reuses a slot while its signature matches and its first
 * spawned object is alive. Otherwise it rebuilds the slot, evicting the least recently used one
 * once ten exist. A new doll settles with AI, audio and particles off while LateUpdate forces the
 * time scale to 1, then is frozen as a puppet and its camera is switched on. IsReady reports that
 * state, and ClearAll or OnDestroy tears the stage down and restores the saved time scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.TabsBridge;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace GladiatorManager.UI
{
    internal class PreviewStage : MonoBehaviour
    {
        /// <summary>
        /// Per-key preview state: Signature decides reuse, SettleLeft counts down scaled game time,
        /// RealWait counts unscaled time, and LastUsedFrame drives eviction.
        /// </summary>
        private class Slot
        {
            public string Key;
            public string Signature;
            public GameObject[] Objects;
            public Camera Camera;
            public Light Light;
            public RenderTexture Texture;
            public GameObject Floor;
            public Vector3 Anchor;
            public float Height;
            public float Phase;
            public float SettleLeft;
            public float RealWait;
            public int LastUsedFrame;
        }

        /// <summary>
        /// Eviction runs before each new slot is added, so the dictionary holds at most this many
        /// slots after GetSlot returns.
        /// </summary>
        private const int MaxSlots = 10;
        private const float SettleSeconds = 2f;
        // Safety cap on real-time waiting, in case the game's time scale
        // keeps the settle clock from advancing.
        private const float MaxRealSettle = 6f;
        // Far off the arena.
        private static readonly Vector3 Origin = new Vector3(-200f, 600f, 1450f);
        /// <summary>
        /// Lazily created by Instance and cleared by ClearAll or OnDestroy; all static members read
        /// it and treat null as an empty stage.
        /// </summary>
        private static PreviewStage _instance;

        private readonly Dictionary<string, Slot> _slots = new Dictionary<string, Slot>();
        /// <summary>
        /// Incremented once per spawn attempt that gets past the blueprint build, including spawns
        /// that later fail.
        /// </summary>
        private int _nextIndex;
        /// <summary>
        /// Cached for all instances once resolved; -1 means CreateFloor has not looked yet.
        /// </summary>
        private static int _groundLayer = -1;
        /// <summary>
        /// Set when LateUpdate first overrides Time.timeScale, so _savedTimeScale captures the
        /// game's value only once per settling run.
        /// </summary>
        private bool _overridingTime;
        private float _savedTimeScale = 1f;

        public static int ActiveCount => _instance ? _instance._slots.Count : 0;

        /// <summary>
        /// True only for the duration of bp.Spawn, and reset in the finally block even when Spawn
        /// throws.
        /// </summary>
        public static bool IsSpawning { get; private set; }

        // Previews that are spawned, settled and still alive. Combatants
        // die in the arena, and a destroyed doll's RawImage keeps
        // rendering the RenderTexture's last frame.
        public static int AliveSettledCount =>
            _instance == null
                ? 0
                : _instance._slots.Values.Count(
                    s =>
                        s.SettleLeft <= 0f && s.Objects != null
                        && s.Objects.Length > 0 && s.Objects[0] != null);

        private static PreviewStage Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new GameObject("GladiatorManager_PreviewStage").AddComponent<PreviewStage>();
                return _instance;
            }
        }

        /// <summary>
        /// The spec factory is only invoked when a slot must be rebuilt. Returns null if the
        /// blueprint fails to build, the spawn yields nothing, or any exception is thrown (which is
        /// logged).
        /// </summary>
        public static Texture Get(string key, string signature, Func<FighterSpec> spec, Team team)
        {
            try
            {
                return Instance.GetSlot(key, signature, spec, team)?.Texture;
            }
            catch (Exception ex)
            {
                Log.Error("Preview failed for " + key, ex);
                return null;
            }
        }

        /// <summary>
        /// PreviewImage polls this every frame, so its RawImage stays hidden until LateUpdate has
        /// ended the settle and enabled the camera.
        /// </summary>
        public static bool IsReady(string key)
        {
            return _instance != null && _instance._slots.TryGetValue(key, out Slot slot) &&
                   slot.SettleLeft <= 0f && slot.Camera != null && slot.Camera.enabled;
        }

        public static void ClearAll()
        {
            if (_instance == null)
                return;
            foreach (Slot slot in _instance._slots.Values)
                _instance.Destroy(slot);
            _instance._slots.Clear();
            // Destroying the stage object also triggers OnDestroy, which restores any overridden
            // time scale.
            Destroy(_instance.gameObject);
            _instance = null;
        }

        private Slot GetSlot(string key, string signature, Func<FighterSpec> specFactory, Team team)
        {
            if (_slots.TryGetValue(key, out Slot existing))
            {
                // A slot is reused only if the signature is unchanged and its root doll has not
                // been destroyed, e.g. after dying in the arena.
                if (existing.Signature == signature && existing.Objects != null
                    && existing.Objects.Length > 0 && existing.Objects[0] != null)
                {
                    existing.LastUsedFrame = Time.frameCount;
                    return existing;
                }
                Destroy(existing);
                _slots.Remove(key);
            }
            if (_slots.Count >= MaxSlots)
            {
                // OrderBy is stable, so among slots with equal LastUsedFrame the first one
                // enumerated is evicted.
                Slot oldest = _slots.Values.OrderBy(s => s.LastUsedFrame).First();
                Destroy(oldest);
                _slots.Remove(oldest.Key);
            }

            FighterSpec spec = specFactory();
            spec.Profile = null;
            UnitBlueprint bp = GladiatorUnitFactory.Build(spec);
            if (bp == null)
                return null;

            // Anchors cycle through 12 positions 35 m apart along x: index 0 is at x -200, index 3
            // at x -95, and index 12 wraps back to x -200.
            Vector3 anchor = Origin + new Vector3(_nextIndex++ % 12 * 35f, 0f, 0f);
            GameObject floor = CreateFloor(anchor);

            GameObject[] objects;
            IsSpawning = true;
            try
            {
                Unit root;
                objects = bp.Spawn(
                    anchor + Vector3.up * 0.05f,
                    Quaternion.Euler(0f, 180f, 0f),
                    team, out root);
            }
            catch
            {
                // The floor is removed before rethrowing so a failed spawn leaves nothing behind;
                // Get logs the rethrown exception.
                Destroy(floor);
                throw;
            }
            finally
            {
                IsSpawning = false;
            }
            // An empty result still consumed an anchor index; only the floor needs cleanup here.
            if (objects == null || objects.Length == 0 || objects[0] == null)
            {
                Log.Warn("[Preview] spawn returned nothing for " + key);
                Destroy(floor);
                return null;
            }

            // Silence the AI, audio and particles while the doll settles.
            PrepareSettle(objects);

            // Height clamps spec.Size to 0.8–1.4 for camera framing, so a size of 2 frames like
            // 1.4; Phase is a random offset in roughly 0 to 2π so slots sway out of step.
            Slot slot = new Slot
            {
                Key = key,
                Signature = signature,
                Objects = objects,
                Floor = floor,
                Anchor = anchor,
                Height = Mathf.Clamp(spec.Size, 0.8f, 1.4f),
                Phase = UnityEngine.Random.Range(0f, 6.28f),
                SettleLeft = SettleSeconds,
                LastUsedFrame = Time.frameCount
            };
            CreateCamera(slot);
            _slots[key] = slot;
            return slot;
        }

        // Disables the AI, audio sources and particle systems; the animators
        // keep running.
        private static void PrepareSettle(GameObject[] objects)
        {
            // Stopping with StopEmittingAndClear also removes particles already emitted during the
            // spawn.
            foreach (GameObject root in objects.Where(o => o != null))
            {
                foreach (UnitAPI api in root.GetComponentsInChildren<UnitAPI>(true))
                    api.enabled = false;
                foreach (AudioSource audio in root.GetComponentsInChildren<AudioSource>(true))
                    audio.enabled = false;
                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        // A solid patch for the doll to stand on.
        private static GameObject CreateFloor(Vector3 anchor)
        {
            const int fallback = 0; // Default
            // Takes the layer of the collider the main camera sees straight down, or else straight
            // ahead, within 500 m; with no main camera or no hit it stays 0. The result is cached
            // for all later floors.
            if (_groundLayer < 0)
            {
                _groundLayer = fallback;
                Camera cam = Camera.main;
                if (cam != null && Physics.Raycast(cam.transform.position, Vector3.down, out RaycastHit hit, 500f))
                    _groundLayer = hit.collider.gameObject.layer;
                else if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, 500f))
                    _groundLayer = hit.collider.gameObject.layer;

                // Log the game's layer table once.
                string[] layers = Enumerable.Range(0, 32)
                    .Select(i => i + ":" + LayerMask.LayerToName(i))
                    .Where(s => !s.EndsWith(":")).ToArray();
                Log.Info("[Preview] ground layer " + _groundLayer
                         + "; layers: " + string.Join(", ", layers));
            }

            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "GM_PreviewFloor";
            floor.layer = _groundLayer;
            // The cube is 0.5 m tall and centred 0.25 m below the anchor, so its top face sits
            // exactly at anchor height and the doll spawns 0.05 m above it.
            floor.transform.position = anchor - Vector3.up * 0.25f;
            floor.transform.localScale = new Vector3(6f, 0.5f, 6f);
            Renderer r = floor.GetComponent<Renderer>();
            if (r != null)
                r.material.color = new Color(0.22f, 0.19f, 0.16f);
            return floor;
        }
        // Freezes the settled doll: no scripts, no physics, no particles, no sound.
        private static void MakePuppet(GameObject[] objects)
        {
            foreach (GameObject root in objects.Where(o => o != null))
            {
                // Every script on the doll is disabled, not only the AI, so nothing on it keeps
                // moving it after it settles.
                foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null)
                        mb.enabled = false;
                foreach (Rigidbody rb in root.GetComponentsInChildren<Rigidbody>(true))
                {
                    // Kinematic bodies without collisions hold their last pose, and gravity no
                    // longer acts on them.
                    rb.isKinematic = true;
                    rb.detectCollisions = false;
                }
                foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
                    col.enabled = false;
                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                foreach (AudioSource audio in root.GetComponentsInChildren<AudioSource>(true))
                    audio.enabled = false;
            }
        }

        private void CreateCamera(Slot slot)
        {
            // A 384x512 target with a 24-bit depth buffer and 4x antialiasing; Destroy(Slot)
            // releases it.
            slot.Texture = new RenderTexture(384, 512, 24) { antiAliasing = 4 };
            slot.Texture.name = "GM_Preview_" + slot.Key;

            var camObj = new GameObject("GM_PreviewCam_" + slot.Key);
            camObj.transform.SetParent(transform, false);
            slot.Camera = camObj.AddComponent<Camera>();
            slot.Camera.targetTexture = slot.Texture;
            slot.Camera.clearFlags = CameraClearFlags.SolidColor;
            // Opaque background.
            slot.Camera.backgroundColor = new Color(0.16f, 0.14f, 0.12f, 1f);
            slot.Camera.fieldOfView = 30f;
            slot.Camera.nearClipPlane = 0.1f;
            slot.Camera.farClipPlane = 15f;
            // The low depth makes it render before the main camera. It starts disabled, so the
            // texture keeps the cleared colour until LateUpdate enables it after settling.
            slot.Camera.depth = -50f;
            slot.Camera.allowHDR = false;
            slot.Camera.enabled = false;

            // Clear the texture immediately so it never shows noise.
            RenderTexture previous = RenderTexture.active;
            // The texture is bound only for the clear and the previously active target is restored
            // straight after, so other rendering is unaffected.
            RenderTexture.active = slot.Texture;
            GL.Clear(true, true, slot.Camera.backgroundColor);
            RenderTexture.active = previous;

            var lightObj = new GameObject("GM_PreviewLight_" + slot.Key);
            lightObj.transform.SetParent(transform, false);
            slot.Light = lightObj.AddComponent<Light>();
            slot.Light.type = LightType.Point;
            slot.Light.range = 12f;
            slot.Light.intensity = 1.6f;
            slot.Light.color = new Color(1f, 0.93f, 0.82f);

            Place(slot);
        }

        private static void Place(Slot slot)
        {
            float h = slot.Height;
            // The orbit swings ±35° on unscaled time with a period of 4π (about 12.6) seconds, so
            // it keeps moving while the game is paused or slowed.
            float orbit = 35f * Mathf.Sin(Time.unscaledTime * 0.5f + slot.Phase);
            var focus = slot.Anchor + Vector3.up * (h * 1f);
            var dir = Quaternion.Euler(0f, orbit, 0f) * Vector3.back;
            // With Height 1, the focus is 1 m above the anchor and the camera sits 4.4 m out and
            // 1.4 m above the anchor. The doll was spawned turned 180°, facing the camera's side.
            slot.Camera.transform.position = focus + dir * (4.4f * h) + Vector3.up * (0.4f * h);
            slot.Camera.transform.LookAt(focus);
            // The light trails the camera by 40° of orbit, 3 m out and 2.5 m above the focus.
            slot.Light.transform.position = focus + Quaternion.Euler(0f, orbit + 40f, 0f) * Vector3.back * 3f
                                            + Vector3.up * 2.5f;
        }

        private void LateUpdate()
        {
            // While any preview is settling, run the game at normal speed so
            // its animators advance.
            if (_slots.Values.Any(s => s.SettleLeft > 0f))
            {
                if (!_overridingTime)
                {
                    // Only the value before the first override is kept; later frames would
                    // otherwise save the forced 1.
                    _savedTimeScale = Time.timeScale;
                    _overridingTime = true;
                }
                Time.timeScale = 1f;
            }
            else if (_overridingTime)
            {
                // Restore the game's time scale once nothing is settling.
                Time.timeScale = _savedTimeScale;
                _overridingTime = false;
            }

            foreach (Slot slot in _slots.Values)
            {
                if (slot.Camera == null)
                    continue;
                if (slot.SettleLeft > 0f)
                {
                    // SettleLeft runs on scaled time, and RealWait caps the wait in case the time
                    // scale is set to 0 elsewhere.
                    slot.SettleLeft -= Time.deltaTime;
                    slot.RealWait += Time.unscaledDeltaTime;
                    if (slot.RealWait > MaxRealSettle)
                        slot.SettleLeft = 0f; // safety exit from the wait loop
                    if (slot.SettleLeft <= 0f)
                    {
                        // Diagnostics only: any missing unit, data, hip or hand logs as NaN and
                        // does not block the release.
                        Unit unit = slot.Objects != null && slot.Objects.Length > 0 && slot.Objects[0] != null
                            ? slot.Objects[0].GetComponent<Unit>() : null;
                        DataHandler d = unit != null ? unit.data : null;
                        float hipAboveFloor = d != null && d.hip != null
                            ? d.hip.position.y - slot.Anchor.y : float.NaN;
                        float handAboveHip = d != null && d.leftHand != null && d.hip != null
                            ? d.leftHand.position.y - d.hip.position.y : float.NaN;
                        float rightAboveHip = d != null && d.rightHand != null && d.hip != null
                            ? d.rightHand.position.y - d.hip.position.y : float.NaN;
                        Log.Info($"[Preview] {slot.Key} settled after {slot.RealWait:F1}s real " +
                                 $"(timeScale {Time.timeScale:F2}): hip {hipAboveFloor:F2} m above " +
                                 $"floor, hands {handAboveHip:F2}/{rightAboveHip:F2} m above hip");
                        // Freezing before enabling the camera ensures the first rendered frame
                        // already shows the settled pose.
                        MakePuppet(slot.Objects);
                        slot.Camera.enabled = true;
                    }
                }
                // Runs for every slot that has a camera, settling or not, so the camera and light
                // are already in position when rendering starts.
                Place(slot);
            }
        }

        /// <summary>
        /// This overload takes a Slot; inside it, Destroy(obj) resolves to
        /// UnityEngine.Object.Destroy. The texture's GPU memory is released before the asset is
        /// destroyed.
        /// </summary>
        private void Destroy(Slot slot)
        {
            if (slot.Objects != null)
                foreach (GameObject obj in slot.Objects)
                    if (obj != null)
                        Destroy(obj);
            if (slot.Floor != null)
                Destroy(slot.Floor);
            if (slot.Camera != null)
                Destroy(slot.Camera.gameObject);
            if (slot.Light != null)
                Destroy(slot.Light.gameObject);
            if (slot.Texture != null)
            {
                slot.Texture.Release();
                Destroy(slot.Texture);
            }
        }

        private void OnDestroy()
        {
            if (_overridingTime)
                Time.timeScale = _savedTimeScale;
            // Clears the static reference only if it still points to this component.
            if (_instance == this)
                _instance = null;
        }
    }
}
