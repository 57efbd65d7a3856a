using System;
using GladiatorManager.Core;
using Unity.Entities;
using UnityEngine;

namespace GladiatorManager.City
{
    /// The player in free roam: a third-person controller.
    ///
    /// The keyboard moves the body, and the body turns toward the direction it walks.
    /// An over-the-shoulder camera follows and keeps itself clear of walls.
    internal class MerchantController : MonoBehaviour
    {
        /// One frame of movement supplied from outside, in place of the keyboard and mouse.
        public class ScriptedInput
        {
            public Vector2 Move; // x = strafe, y = forward; -1..1
            public bool Run;
            public float Yaw; // degrees per second, added this frame
            public float Pitch; // likewise
            public float Zoom; // negative eases in
        }

        public static float Sensitivity = 1.0f;

        public static ScriptedInput Scripted;
        public bool InputLocked;
        public float Pitch = 12f;
        public float Distance = 4.2f;
        public float Yaw, Travelled;
        public int CameraHits;
        public const float WalkSpeed = 1.9f;
        public const float RunSpeed = 4.2f;
        public const float MinPitch = -25f, MaxPitch = 65f;
        public const float MinDistance = 1.8f, MaxDistance = 8f;
        static readonly int CameraMask = ~((1 << 2) | (1 << 5)); // everything except IgnoreRaycast and UI

        public string LastBump = "";
        public float TurnRate;

        public static bool InvertY;

        public FigureAnimator Figure { get; private set; }
        public CharacterController Body { get; private set; }
        public Camera Cam { get; private set; }
        public float CameraDistance { get; private set; }

        float _camDist = -1f;
        float _vertical;
        float _lastYaw;
        float _indoor;
        Vector3 _vel;
        Vector3 _camPos;
        bool _camInit;

        public void Init(FigureAnimator figure, Camera cam)
        {
            Figure = figure;
            Cam = cam;
            Body = gameObject.AddComponent<CharacterController>();
            Body.height = WalkSpeed;
            Body.radius = 0.32f;
            Body.center = new Vector3(0f, 0.97f, 0f);
            Body.slopeLimit = 50f;
            Body.stepOffset = 0.45f;
            Body.skinWidth = 0.04f;
            // Layer 2 is left out of CameraMask, so the camera's SphereCast never hits his own
            // body or children.
            gameObject.layer = 2;
            foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 2;
            Yaw = transform.eulerAngles.y;
        }

        public void Teleport(Vector3 position, float yaw)
        {
            // An enabled CharacterController overrides direct transform writes, so it is switched
            // off around the move.
            Body.enabled = false;
            transform.position = position;
            transform.rotation = Quaternion.Euler(0, yaw, 0);
            Body.enabled = true;
            Yaw = yaw;
            _lastYaw = yaw;
            _vel = Vector3.zero;
            _vertical = 0f;
            // The camera snaps to the new spot instead of sweeping across the map.
            _camInit = false;
            _camDist = -1f;
        }

        // ----- movement. Run once per frame -----

        void Update()
        {
            if (Cam == null || Body == null) return;
            // Capped at 0.05 s so a long hitch cannot turn into one huge step or fall. Unscaled
            // time keeps him moving while the game's time scale is zero.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            Vector2 stick = Vector2.zero;
            bool run = false;
            float yawDelta = 0f, pitchDelta = 0f;

            if (Scripted != null)
            {
                stick = Scripted.Move;
                run = Scripted.Run;
                yawDelta = Scripted.Yaw;
                pitchDelta = Scripted.Pitch;
            }
            else if (!InputLocked)
            {
                // Polled here: the controller reads the keyboard and the mouse directly.
                if (Input.GetKey(KeyCode.W)) stick.y += 1;
                if (Input.GetKey(KeyCode.S)) stick.y -= 1;
                if (Input.GetKey(KeyCode.D)) stick.x += 1;
                if (Input.GetKey(KeyCode.A)) stick.x -= 1;
                run = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

                if (TownCursor.Captured)
                {
                    Vector2 look = TownCursor.LookDelta(dt);
                    // Degrees per second, the same shape scripted input uses.
                    yawDelta = look.x * Sensitivity / Mathf.Max(dt, 1e-4f);
                    pitchDelta = (InvertY ? -1f : 1f) * -look.y * Sensitivity / Mathf.Max(dt, 1e-4f);

                    Distance = Mathf.Clamp(Distance - TownCursor.Scroll(dt) * 0.5f,
                                           MinDistance, MaxDistance);
                }
            }

            TownCursor.Tick(!InputLocked && !CityController.CameraOverride);

            // Input is locked: keep the look, lose the steps. Scripted input may
            // still move him.
            if (InputLocked && Scripted == null) stick = Vector2.zero;

            // Mouse look arrives in degrees divided by dt, so multiplying by dt here gives back
            // the raw degrees for this frame.
            Yaw = Mathf.Repeat(Yaw + yawDelta * dt, 360f);
            Pitch = Mathf.Clamp(Pitch + pitchDelta * dt, MinPitch, MaxPitch);

            if (Scripted != null && Scripted.Zoom != 0f)
                Distance = Mathf.Clamp(Distance + Scripted.Zoom * dt, MinDistance, MaxDistance);

            Quaternion heading = Quaternion.Euler(0f, Yaw, 0f);
            Vector3 wish = heading * new Vector3(stick.x, 0f, stick.y);
            // Normalizing keeps W+D at speed 1 rather than 1.41. Shorter inputs are left as they
            // are.
            if (wish.sqrMagnitude > 1f) wish.Normalize();

            float speed = run ? RunSpeed : WalkSpeed;

            // Speed scales with how closely the body already faces the wished direction,
            // so he never walks backward or sideways at full speed.
            float face = wish.sqrMagnitude > 0.01f
                ? Vector3.Dot(transform.forward, wish.normalized)
                : 1f;
            // Speed factor examples: facing the wish gives 1, a dot of 0.725 gives 0.5, and 0.45
            // or less gives 0. A reversed key stops him until he has turned.
            Vector3 target = wish * speed * Mathf.Clamp01((face - 0.45f) / 0.55f);

            // Eased toward the target velocity; stopping is quicker than starting.
            _vel = Vector3.MoveTowards(_vel, target,
                (target.sqrMagnitude > _vel.sqrMagnitude ? 9f : 12f) * dt);

            Vector3 push = _vel;

            // Reset to -1 while grounded so gravity does not build up. The small downward push
            // still keeps him on the ground.
            if (Body.isGrounded && _vertical < 0f) _vertical = -1f;
            // Gravity is 18 units/s².
            _vertical -= 18f * dt;
            Vector3 before = transform.position;
            // Later steps read the actual displacement, not _vel, so blocked movement is not
            // counted as travel.
            Body.Move((push + Vector3.up * _vertical) * dt);
            Vector3 step = transform.position - before;
            step.y = 0f;
            Travelled += step.magnitude;

            if (wish.sqrMagnitude > 0.01f)
            {
                // Turn toward the direction of travel by an eased fraction of the remaining
                // angle, at least 90 deg/s and at most 420 deg/s.
                Quaternion want = Quaternion.LookRotation(wish, Vector3.up);
                // At 60 fps the eased part is 1-exp(-0.15) ≈ 0.14 of the remaining angle. For 90°
                // left that is 12.5°, which the 7° cap (420 × 1/60) cuts back. The floor is 1.5°.
                float eased = Quaternion.Angle(transform.rotation, want)
                              * (1f - Mathf.Exp(-9f * dt));
                transform.rotation = Quaternion.RotateTowards(transform.rotation, want,
                    Mathf.Min(Mathf.Max(90f * dt, eased), 420f * dt));
            }
            // DeltaAngle handles the wrap, so 359° to 1° reads as +2°, not -358°.
            TurnRate = dt > 0f ? Mathf.DeltaAngle(_lastYaw, transform.eulerAngles.y) / dt : 0f;
            _lastYaw = transform.eulerAngles.y;

            if (Figure != null)
            {
                // Taken from real displacement, so walking into a wall plays Idle.
                Figure.Speed = dt > 0f ? step.magnitude / dt : 0f;
                // The clip is chosen by speed, not by input.
                if (Figure.Pose == FigurePose.Walk || Figure.Pose == FigurePose.Idle)
                    Figure.Pose = Figure.Speed > 0.05f ? FigurePose.Walk : FigurePose.Idle;
            }

            // He has fallen out of the world, so he is put back at the spawn.
            if (transform.position.y < -200f) Teleport(CityController.SpawnPoint, CityController.SpawnYaw);
        }

        void OnControllerColliderHit(ControllerColliderHit hit)
        {
            // Report what stops him.
            if (hit.normal.y < 0.5f)
                LastBump = hit.collider.name + " (" + hit.collider.GetType().Name + ") at " + hit.point.ToString("F1");
        }

        // ----- camera. Every frame, after the clips -----

        void LateUpdate()
        {
            if (Cam == null || CityController.CameraOverride) return;
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            Vector3 focus = transform.position + Vector3.up * 1.65f;

            // Indoors the camera eases, rather than jumps, to a steeper and closer framing.
            bool indoors = CityWorld.CurrentPlace == "churchInside"
                           || CityWorld.CurrentPlace == "houseInside";
            // Goes from outdoors to indoors in 0.5 s.
            _indoor = Mathf.MoveTowards(_indoor, indoors ? 1f : 0f, dt * 2f);

            // Indoors the pitch can only be raised to 22°, never lowered.
            Quaternion rot = Quaternion.Euler(Mathf.Lerp(Pitch, Mathf.Max(Pitch, 22f), _indoor), Yaw, 0f);
            // Over the shoulder: off to the side, raised and behind, pulled in indoors.
            Vector3 offset = new Vector3(0.45f * (1f - _indoor * 0.6f), 0.25f, -Mathf.Lerp(Distance, 2.3f, _indoor));
            Vector3 end = focus + rot * offset;

            Vector3 delta = end - focus;
            float full = delta.magnitude;
            float want = full;
            // SphereCast, not Raycast, so the camera keeps a margin from the walls it backs into.
            if (Physics.SphereCast(focus, 0.25f, delta / full, out var hit, full, CameraMask,
                                   QueryTriggerInteraction.Ignore))
            {
                // Never closer than 0.6 from the focus. The 0.05 adds a little more wall
                // clearance.
                want = Mathf.Max(0.6f, hit.distance - 0.05f);
                CameraHits++;
            }

            // Pop in, pull out slowly.
            if (!_camInit || _camDist < 0f || want < _camDist) _camDist = want;
            else _camDist = Mathf.MoveTowards(_camDist, want, dt * 3.5f);
            CameraDistance = _camDist;

            // Only the length changes. The direction is the same as the ideal offset.
            end = focus + delta / full * _camDist;

            // The endpoint itself trails the ideal, with exact exponential smoothing.
            _camPos = _camInit ? Vector3.Lerp(_camPos, end, 1f - Mathf.Exp(-20f * dt)) : end;
            _camInit = true;

            Cam.transform.position = _camPos;
            // Look past his shoulder at a point ahead of him, not at his chest.
            Cam.transform.rotation = Quaternion.LookRotation(focus + rot * new Vector3(0.45f, 0f, 2f) - _camPos);
            Cam.fieldOfView = 60f;
        }
    }
}
