using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using GladiatorManager.Arena;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Injury;
using Landfall.TABS.Services;
using UnityEngine;
using Random = System.Random;

namespace GladiatorManager.Cinematic
{
    /// Camera direction for showmatches. A small shot list, rather than free acrobatics:
    /// on each cut an eligible shot is drawn at random by weight, never one of the last two
    /// shots. Big hits and near-deaths earn a higher-priority shot with slow motion; a kill
    /// holds a slow close-up, then turns to the cheering crowd. The camera keeps clear of
    /// walls and the floor, and a real injury gets an X-ray moment.
    internal class CinematicDirector : MonoBehaviour
    {
        /// <summary>
        /// A lower number means a higher priority, both for cuts and for slow-motion.
        /// </summary>
        private const int PrioFinisher = 1, PrioXRay = 2, PrioStrongHit = 3, PrioDanger = 4,
                          PrioIntense = 5, PrioNormal = 6;

        /// The gladiators of a group showmatch. The framing works from those still standing
        /// when there are more than two of them.
        public static readonly List<Unit> Group = new List<Unit>();

        /// The level geometry the camera keeps clear of. Fighters are not on these layers;
        /// bodies are checked by unit instead.
        private static readonly int CollisionMask =
            LayerMask.GetMask("Default", "Map", "Obstacle", "Tower");

        public static CinematicDirector Instance { get; private set; }

        public static CinematicDirector Begin(Camera cam, Unit red, Unit blue, EconomyConfig cfg)
        {
            // Only one director exists at a time; starting a new one tears down the old one,
            // including its X-ray and slow-motion.
            End();
            GameObject go = new GameObject("GladiatorManager_CinematicDirector");
            Instance = go.AddComponent<CinematicDirector>();
            Instance._cam = cam;
            Instance._red = red;
            Instance._blue = blue;
            Instance._cfg = cfg;
            Instance._mode = Mode.Intro;
            // A short near plane keeps close-ups, which can sit within a metre of a body, from
            // cutting into it.
            Instance._cam.nearClipPlane = 0.1f;
            Log.Info("[Director] begin: " + red.name + " vs " + blue.name);
            return Instance;
        }

        public static void End()
        {
            if (Instance == null) return;
            Instance.DisposeXRay();
            Instance.StopSlow(true);
            UnityEngine.Object.Destroy(Instance.gameObject);
            Instance = null;
        }

        /// Switch the two fighters the camera follows; a null keeps the current one.
        public static void Retarget(Unit red, Unit blue)
        {
            if (Instance == null) return;
            if (red != null) Instance._red = red;
            if (blue != null) Instance._blue = blue;
        }

        /// The intro has finished and we are in plain fight shot selection.
        public bool IntroFinished => _mode != Mode.Intro || _modeTime >= _cfg.IntroSeconds;

        /// Player-initiated showmatch: no intro, just cut into the fight.
        public void StartFight()
        {
            _mode = Mode.Fight;
            _modeTime = 0f;
            SetShot(Shot.Medium, 6, 4f);
            ArenaSpectators.React(CrowdMood.Excited, 3f);
        }

        public void OnDeath(Unit loser, Unit winner)
        {
            // A second death during a finisher is ignored. A death during the intro goes straight
            // to the finisher.
            if (_mode == Mode.Finisher || _mode == Mode.Off) return;
            if (_mode == Mode.XRay)
            {
                // A later death in the same X-ray overwrites the pending one.
                _pendingLoser = loser;
                _pendingWinner = winner;
                _deathPending = true;
                return;
            }
            _loser = loser;
            _winner = winner;
            _mode = Mode.Finisher;
            _modeTime = 0f;
            // A length of 99 s holds the finisher shot; shot selection only runs in Fight mode.
            SetShot(Shot.Finisher, PrioFinisher, 99f);
            Slow(PrioFinisher, _cfg.FinisherTimeScale, _cfg.FinisherSlowSeconds);
            _crowdCheered = false;
            ArenaSpectators.React(CrowdMood.Shock, 1.2f);
        }

        /// A kill the crowd sees: a little over a second after the killing blow the crowd
        /// cheers, and when there are spectators a shot seats them around the winner.
        private void UpdateFinisherCrowd()
        {
            // _modeTime restarted at OnDeath and runs in real time, so the cheer comes 1.1 s after
            // the kill however slow the game is.
            if (_crowdCheered || _modeTime < 1.1f) return;
            _crowdCheered = true;
            ArenaSpectators.React(CrowdMood.Cheering, 12f);
            if (ArenaSpectators.Count > 0 && _winner != null)
            {
                SetShot(Shot.VictoryCrowd, PrioFinisher, 99f);
                _cutPending = true;
                CrowdShots++;
                // Posed here only for the log; the actual camera pose is built in LateUpdate.
                Pose(Shot.VictoryCrowd, out Vector3 cp, out Vector3 cl, out float cfv, out bool cb);
                // The log stops taking entries at 200.
                if (ShotLog.Count < 200)
                    ShotLog.Add($"{_realClock:F1}s victory crowd cam {cp.ToString("F1")} look {cl.ToString("F1")} winner {Hip(_winner).ToString("F1")}");
            }
        }

        // ===================================================================== X-ray
        // An anatomical moment on a real injury: a heartbeat of slow-mo, the camera flies to a
        // clear side, the body shows its X-ray so the broken bone sits inside the mesh, then
        // the world returns. The camera follows the injured joint, and everything stands down
        // cleanly if the scene can't be built.
        public bool XRayActive => _xray != null;

        /// The X-ray now playing, or null. For the diagnostics, which need to see what was
        /// broken even when the final body state reads back as healthy.
        public XRayScene CurrentXRay => _xray;
        public float XRayRemaining => _xray != null ? Mathf.Max(0f, _xrayLeft) : 0f;
        public string LastXRayCaption { get; private set; }
        public string LastXRayBone { get; private set; }
        public bool LastXRayBreaks { get; private set; }
        public BodyRegion? LastXRayRegion { get; private set; }

        public void OnInjury(InjuryEvent ev)
        {
            InjuryConfig ic = Core.Mod.Injury;
            // X-rays start only in plain fight play: never during the intro, a finisher or another
            // X-ray.
            if (!ic.XRay || _mode != Mode.Fight || ev == null || ev.Victim == null) return;
            bool break_ = ev.Before != ev.After;
            // A hit qualifies when it is fatal, or when it changes the state to Fractured or worse
            // with enough severity, or when an organ takes 0.30 damage or more.
            bool worth = ev.Fatal || (break_ && ev.After >= InjuryState.Fractured && ev.Severity >= ic.XRayMinSeverity)
                         || (ev.OrganHit.HasValue && ev.OrganDamage >= 0.30f);
            // The cooldown runs on the unscaled clock from the start of the last X-ray, so it
            // includes that clip's own length. _lastXRay starts at -999, so the first qualifying
            // injury is never held back.
            if (!worth || _realClock - _lastXRay < ic.XRayCooldown) return;
            StartXRay(ev);
        }

        private void StartXRay(InjuryEvent ev)
        {
            InjuryConfig ic = Core.Mod.Injury;
            // If the scene can't be built, nothing else changes: mode, slow-motion and camera stay
            // as they were.
            try { _xray = new XRayScene(ev); }
            catch (System.Exception ex) { XRayFailures++; Log.Error("[Director] X-ray scene failed to build", ex); _xray = null; return; }

            _xrayEvent = ev;
            _xraySide = 0f;
            _xrayHigh = false;
            _xrayLeft = ic.XRaySeconds;
            _xrayAge = 0f;
            _lastXRay = _realClock;
            _mode = Mode.XRay;
            _modeTime = 0f;

            // The camera follows the injured body's own joint, measured in that joint's own
            // frame – XRayPose re-reads the joint every frame, so the camera rides the victim
            // instead of holding a snapshot of where the hit was taken.
            _xrayAnchor = ev.Victim.Torso != null ? ev.Victim.Torso.transform : ev.Victim.transform;
            Transform own = AnchorBody(ev.Victim, ev.Region);
            if (own != null) _xrayAnchor = own;
            // The hit point is stored in the joint's local space, so XRayPose can re-project it
            // each frame as the joint moves.
            _xrayOffset = _xrayAnchor.InverseTransformPoint(ev.Point);

            XRays++;
            LastXRayCaption = XRayScene.Caption(ev);
            LastXRayBone = _xray.BrokenSegment;
            LastXRayBreaks = _xray.Breaks;
            LastXRayRegion = ev.Region;
            UI.CinematicHud.XRay(true, LastXRayCaption);
            ArenaSpectators.React(CrowdMood.Shock, ic.XRaySeconds + 1f);
            InjuryVisuals.PlayCrack(ev.Point, 1f);
            // The slow-motion runs 0.1 s past the clip so it cannot lapse first. EndXRay stops it
            // anyway.
            Slow(PrioXRay, ic.XRayTimeScale, ic.XRaySeconds + 0.1f);
            _cutPending = true;
            if (ShotLog.Count < 200) ShotLog.Add($"{_realClock:F1}s X-RAY {ev.Region} {ev.After}");
            Log.Info($"[Director] X-ray: {ev.Victim.Name} {ev.Region} {ev.After}{(ev.OrganHit.HasValue ? " / " + ev.OrganHit.Value : "")}");
        }

        /// The child transform the camera should follow for a given event region, or null
        /// when the anatomy lacks that joint.
        private static Transform AnchorBody(GladiatorAnatomy a, BodyRegion r)
        {
            switch (r)
            {
                case BodyRegion.Head:
                // Forearm and hand follow the elbow, and shin and foot the knee. A missing joint
                // gives null, and StartXRay then falls back to the torso.
                case BodyRegion.Neck:        return a.Head ? a.Head.transform : null;
                case BodyRegion.Pelvis:      return a.Hip ? a.Hip.transform : null;
                case BodyRegion.UpperArmL:   return a.ArmL ? a.ArmL.transform : null;
                case BodyRegion.ForearmL:
                case BodyRegion.HandL:       return a.ElbowL ? a.ElbowL.transform : null;
                case BodyRegion.UpperArmR:   return a.ArmR ? a.ArmR.transform : null;
                case BodyRegion.ForearmR:
                case BodyRegion.HandR:       return a.ElbowR ? a.ElbowR.transform : null;
                case BodyRegion.ThighL:      return a.LegL ? a.LegL.transform : null;
                case BodyRegion.ShinL:
                case BodyRegion.FootL:       return a.KneeL ? a.KneeL.transform : null;
                case BodyRegion.ThighR:      return a.LegR ? a.LegR.transform : null;
                case BodyRegion.ShinR:
                case BodyRegion.FootR:       return a.KneeR ? a.KneeR.transform : null;
                default:                     return a.Torso ? a.Torso.transform : null;
            }
        }

        private void UpdateXRay(float dt)
        {
            _xrayAge += dt;
            // Counted in unscaled time, so the clip lasts XRaySeconds of real time whatever the
            // slow-motion does.
            _xrayLeft -= dt;
            try { if (_xray != null) _xray.Update(dt); }
            catch (System.Exception ex) { XRayFailures++; Log.Error("[Director] X-ray update failed", ex); EndXRay(); return; }
            // The clip also ends early once the victim's anatomy is gone.
            if (_xrayLeft <= 0f || _xrayEvent == null || _xrayEvent.Victim == null) EndXRay();
        }

        private void EndXRay()
        {
            // The scene is disposed before the mode check, so the X-ray body is restored even when
            // the mode has already moved on.
            DisposeXRay();
            if (_mode != Mode.XRay) return;
            _mode = Mode.Fight;
            _cutPending = true;
            // A kill that arrived during the X-ray plays now. OnDeath sees Fight mode and takes
            // over, and StopSlow is skipped so the finisher's slow-motion (priority 1) replaces
            // the X-ray's directly instead of easing back to normal speed first.
            if (_deathPending)
            {
                _deathPending = false;
                OnDeath(_pendingLoser, _pendingWinner);
                return;
            }
            StopSlow(false);
            SetShot(Shot.Medium, 6, 3f);
        }

        /// The body he was watching went (death without an X-ray, match cleanup) – put time and
        /// camera back now rather than at the end of the clip.
        public void AbortXRay()
        {
            if (_xray == null) return;
            XRayAborts++;
            // A kill queued behind this X-ray is dropped, so it never gets its finisher shot.
            _deathPending = false;
            DisposeXRay();
            if (_mode == Mode.XRay) { _mode = Mode.Fight; StopSlow(true); }
        }

        private void DisposeXRay()
        {
            if (_xray != null)
            {
                try { _xray.Dispose(); } catch (System.Exception ex) { Log.Error("[Director] X-ray restore failed", ex); }
                _xray = null;
            }
            UI.CinematicHud.XRay(false, null);
        }

        /// The X-ray camera sits beside the injured joint, across the direction of the blow and
        /// a little behind it, on whichever side has a line of sight – raised when neither has.
        private void XRayPose(out Vector3 pos, out Vector3 look, out float fov)
        {
            look = _xrayAnchor != null ? _xrayAnchor.TransformPoint(_xrayOffset) : _xrayEvent.Point;
            GladiatorAnatomy a = _xrayEvent.Victim;
            Vector3 up = a != null && a.Torso != null ? a.Up : Vector3.up;
            // The blow is flattened to the horizontal. A near-vertical or missing direction falls
            // back to world forward so the cross product below stays defined.
            Vector3 blow = Vector3.ProjectOnPlane(_xrayEvent.Direction.sqrMagnitude > 0.01f ? _xrayEvent.Direction : Vector3.forward, Vector3.up);
            if (blow.sqrMagnitude < 0.01f) blow = Vector3.forward;
            Vector3 across = Vector3.Cross(Vector3.up, blow.normalized);
            // Sizes the pose to the body. A torso length of 0.68 gives scale 2, so the camera sits
            // 3 units to the side (1.5 × 2). The result is clamped to 0.6–3.
            float scale = a != null ? Mathf.Clamp(a.TorsoLength / 0.34f, 0.6f, 3f) : 1f;

            // One side can be the one that shoves the camera through another body. Take
            // whichever side has a line of sight; either way, the side stays put afterwards so
            // the clip keeps its look.
            if (_xraySide == 0f)
            {
                float[] sides = { 1f, -1f };
                // The side the camera already sits on is tried first, keeping the first move
                // short.
                if (Vector3.Dot(_pos - look, across) < 0f) sides = new[] { -1f, 1f };
                // If neither side is clear, the preferred side is kept and the raised pose is used
                // instead.
                _xraySide = sides[0];
                foreach (float s in sides)
                {
                    Vector3 t = look + across * s * (1.5f * scale) + up * (0.35f * scale) - blow.normalized * (0.4f * scale);
                    if (!OccludedByOtherFighter(look, t, a)) { _xraySide = s; break; }
                }
                // Recomputed for the side actually chosen. It is true only when that side is still
                // blocked, which lifts the camera from 0.35 to 1.6 × scale.
                _xrayHigh = OccludedByOtherFighter(look, look + across * _xraySide * (1.5f * scale) + up * (0.35f * scale) - blow.normalized * (0.4f * scale), a);
            }

            // Head and neck get the nearer view.
            float radius = _xrayEvent.Region == BodyRegion.Head || _xrayEvent.Region == BodyRegion.Neck ? 0.9f : 1.5f;
            pos = look + across * _xraySide * (radius * scale) + up * ((_xrayHigh ? 1.6f : 0.35f) * scale) - blow.normalized * (0.4f * scale);
            fov = 38f;

            // A brief shake on impact, fading out over 0.3 s.
            float shake = Mathf.Clamp01(1f - _xrayAge / 0.30f) * 0.05f * scale;
            // Two unequal sine rates give a jitter that doesn't repeat visibly. At age 0 the
            // amplitude is 0.05 × scale, and it is zero from 0.3 s on.
            pos += new Vector3(Mathf.Sin(_xrayAge * 90f), Mathf.Sin(_xrayAge * 77f + 1f), 0f) * shake;
        }

        // ===================================================================== Diagnostics
        /// A one-off camera at a fixed offset from the given point, replacing the frame for a
        /// few seconds. This is a trace instrument, not a gameplay shot – it lets a diagnostic
        /// see a deliberately chosen composition instead of waiting for whatever the shot list
        /// happens to offer.
        public void DebugFocus(Transform target, Vector3 worldPoint, Vector3 offset, float seconds, float fov = 32f)
        {
            _debugFov = fov;
            _debugTarget = target;
            _debugLocal = target != null ? target.InverseTransformPoint(worldPoint) : Vector3.zero;
            _debugLook = worldPoint;
            _debugOffset = offset;
            _debugLeft = seconds;
        }

        /// Would another fighter stand between `look` and a camera at `cam`? Checks colliders
        /// along the line and each renderer on the other fighters (the bodies are not on the
        /// level mask, so a wall-only probe says "clear" while the lens sits inside someone).
        private static bool OccludedByOtherFighter(Vector3 look, Vector3 cam, GladiatorAnatomy victim)
        {
            Vector3 d = cam - look;
            float len = d.magnitude;
            if (len < 0.01f) return false;
            // Casts against every layer (~0), since fighter bodies are not in CollisionMask. Any
            // unit other than the victim blocks.
            foreach (RaycastHit h in Physics.SphereCastAll(look, 0.12f, d / len, len, ~0, QueryTriggerInteraction.Ignore))
            {
                Unit u = h.collider != null ? h.collider.GetComponentInParent<Unit>() : null;
                if (u != null && !(victim != null && u == victim.Unit)) return true;
            }
            Ray ray = new Ray(look, d / len);
            // Only the two followed fighters are tested by renderer, and only through Instance.
            // With no instance, only the sphere cast above counts.
            foreach (Unit u in new[] { Instance != null ? Instance._red : null, Instance != null ? Instance._blue : null })
            {
                if (u == null || (victim != null && u == victim.Unit)) continue;
                foreach (Renderer r in u.GetComponentsInChildren<Renderer>())
                {
                    // Particles and disabled renderers do not count as blocking the lens.
                    if (!r.enabled || r is ParticleSystemRenderer) continue;
                    float dist;
                    // Renderer bounds are axis-aligned boxes, so this test errs towards "blocked".
                    if (r.bounds.IntersectRay(ray, out dist) && dist < len) return true;
                }
            }
            return false;
        }

        // ===================================================================== Highlights
        public void OnHit(Unit victim, float damage)
        {
            if (_mode != Mode.Fight || victim == null || victim.data == null) return;
            _recentHits.Add(_realClock);
            // At least 1, so a unit reporting zero max health doesn't make every hit a strong one.
            float max = Mathf.Max(1f, victim.data.maxHealth);
            float after = victim.data.health - damage;
            // A strong hit must leave the victim alive; killing blows go to OnDeath instead.
            if (damage >= max * _cfg.StrongHitFraction && _strongHitCooldown <= 0f && after > 0f)
            {
                StrongHits++;
                _strongHitCooldown = _cfg.StrongHitCooldown;
                Slow(PrioStrongHit, _cfg.StrongHitTimeScale, _cfg.StrongHitSlowSeconds);
                TryCut(_rng.NextDouble() < 0.5 ? Shot.CloseCombat : Shot.LowAngle, PrioStrongHit, 2.5f);
                ArenaSpectators.React(CrowdMood.Excited, 2.5f);
            }
            else if (after > 0f && after < max * _cfg.DangerHealthFraction && !_dangerShown.Contains(victim))
            {
                // Each unit gets one danger moment per director; the set is never cleared here.
                _dangerShown.Add(victim);
                DangerMoments++;
                Slow(PrioDanger, _cfg.DangerTimeScale, _cfg.DangerSlowSeconds);
                // When red is the one in danger the camera looks over blue's shoulder at red,
                // otherwise over red's shoulder at blue.
                TryCut(victim == _red ? Shot.OverShoulderBlue : Shot.OverShoulderRed, PrioDanger, 3f);
                ArenaSpectators.React(CrowdMood.Excited, 3f);
            }
        }

        // ===================================================================== Update

        private EconomyConfig _cfg;
        private Camera _cam;
        private Unit _red, _blue;
        private float _modeTime;
        private Shot _shot;
        private float _shotAge, _shotLength;
        private Vector3 _pos, _posVel, _look, _lookVel;
        private float _fovVel;
        private bool _initialised;
        private float _slowLeft;
        private float _strongHitCooldown;
        private float _realClock;

        /// <summary>
        /// Off until Begin sets a mode, so LateUpdate does nothing before then.
        /// </summary>
        private CinematicDirector.Mode _mode = CinematicDirector.Mode.Off;
        private int _shotPrio = PrioNormal;
        private float _side = 1f;
        private float _orbitDir = 1f;
        private readonly Queue<Shot> _recent = new Queue<Shot>();
        private readonly Random _rng = new Random();
        private float _fov = 45f;
        private float _zoomOut = 1f;

        // Slow motion shared by the finisher, X-ray and the highlight triggers: while one is
        // running, only an equal or lower priority number may replace it.
        private int _slowPrio = int.MaxValue;

        // Highlights
        private readonly HashSet<Unit> _dangerShown = new HashSet<Unit>();
        private readonly List<float> _recentHits = new List<float>();
        public readonly List<string> ShotLog = new List<string>();
        private float _lastXRay = -999f;
        public int ShotChanges, SlowMotions, StrongHits, DangerMoments, CollisionAdjustments, ZoomOutFrames, OutOfFrameFrames;
        public float MaxStep;
        private bool _crowdCheered;
        public int CrowdShots;

        // X-ray
        private XRayScene _xray;
        private InjuryEvent _xrayEvent;
        private float _xrayLeft, _xrayAge;
        private Vector3 _xrayOffset;
        private Transform _xrayAnchor;

        /// A kill that lands during an X-ray waits until the X-ray ends, then takes the camera.
        private bool _deathPending;
        private Unit _pendingLoser, _pendingWinner;
        public int XRays, XRayAborts, XRayFailures;
        private float _xraySide = 0f;   // which side of the hit is clear this moment
        private bool _xrayHigh;         // the clear side was the elevated one

        private float _debugLeft, _debugFov = 32f;
        private Transform _debugTarget;
        private Vector3 _debugLocal, _debugLook, _debugOffset;
        private float _nextTrace;
        private bool _cutPending;
        private bool _keepBothNow;
        public int Cuts;

        private static readonly float[] AvoidYaws = { 30f, -30f, 60f, -60f, 90f, -90f, 125f, -125f };
        private float _avoidYaw;

        private void LateUpdate()
        {
            if (_cam == null || _mode == Mode.Off) return;
            // Unscaled time, so slow-motion never slows the camera, the clip timers or the crowd
            // cue. The 0.1 s cap keeps a frame hitch from jumping every timer and ease at once.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _realClock += dt;
            _modeTime += dt;
            _shotAge += dt;
            if (_strongHitCooldown > 0f) _strongHitCooldown -= dt;
            _recentHits.RemoveAll(t => _realClock - t > 4f);
            // Slow-motion is counted down before the debug early-out, so a slow clip still ends
            // during a DebugFocus. The X-ray timer and shot selection below do pause while it
            // runs.
            UpdateSlow(dt);

            if (_debugLeft > 0f)
            {
                _debugLeft -= dt;
                Vector3 at = _debugTarget != null ? _debugTarget.TransformPoint(_debugLocal) : _debugLook;
                _cam.transform.position = at + _debugOffset;
                _cam.transform.rotation = Quaternion.LookRotation(-_debugOffset);
                _cam.fieldOfView = _debugFov;
                // _pos follows the debug camera so the normal easing resumes from where it was
                // left rather than from the old spot.
                _pos = _cam.transform.position;
                return;
            }

            // Without both followed fighters the camera holds its last pose; nothing below runs.
            if (_red == null || _blue == null || _red.data == null || _blue.data == null) return;
            ArenaSpectators.Focus = Mid() + Vector3.up * 0.4f;

            // The X-ray update runs first because it may end the X-ray and hand over to Fight or
            // Finisher before this frame's pose is chosen.
            if (_mode == Mode.XRay) UpdateXRay(dt);
            if (_mode == Mode.Finisher) UpdateFinisherCrowd();

            if (_mode == Mode.Intro) { IntroTimeline(); }
            else if (_mode == Mode.Fight && _shotAge >= _shotLength) ChooseNextShot();

            Vector3 desired;
            Vector3 look;
            float fovTarget;
            bool keepBoth = false;
            if (_mode == Mode.XRay && _xrayEvent != null) XRayPose(out desired, out look, out fovTarget);
            else Pose(_shot, out desired, out look, out fovTarget, out keepBoth);
            // Zoom-out comes before AvoidGeometry, so walls and floor always have the last word on
            // the position.
            if (keepBoth) desired = KeepBothInFrame(desired, look, fovTarget, dt);
            desired = AvoidGeometry(look, desired);

            // A cut moves the camera to a fresh place rather than gliding across the ring: a
            // dip hides the jump between two looks. Only the hard cut snaps; ordinary
            // looks still ease in over the shot so a change of angle never lands as a pop.
            if (!_initialised || _cutPending)
            {
                // The dip covers only a real cut, not the very first placement.
                if (_initialised) UI.CinematicHud.Dip();
                _pos = desired;
                _look = look;
                _fov = fovTarget;
                _initialised = true;
                _cutPending = false;
                // Velocities are zeroed so SmoothDamp carries no momentum from the old look into
                // the new one.
                _posVel = _lookVel = Vector3.zero;
                _fovVel = 0f;
                Cuts++;
            }
            float easeTime = _mode == Mode.XRay ? 0.12f : _mode == Mode.Finisher ? 0.45f : _mode == Mode.Intro ? 0.5f : 0.7f;
            Vector3 previous = _pos;
            // Capped at 18 units a second. The look point eases in 0.6 of the position's time, so
            // the aim settles before the body of the camera does.
            _pos = Vector3.SmoothDamp(_pos, desired, ref _posVel, easeTime, 18f, dt);
            // Track the largest per-frame camera move, leaving out jumps of 5 units or more.
            if (Cuts == 0 || (_pos - previous).sqrMagnitude < 25f) MaxStep = Mathf.Max(MaxStep, (_pos - previous).magnitude);
            _look = Vector3.SmoothDamp(_look, look, ref _lookVel, easeTime * 0.6f, 30f, dt);
            _fov = Mathf.SmoothDamp(_fov, fovTarget, ref _fovVel, 0.8f, 100f, dt);

            _keepBothNow = keepBoth;
            _cam.transform.position = _pos;
            // When the eye and the look point coincide, LookRotation would get a zero vector;
            // forward stands in.
            _cam.transform.rotation = Quaternion.LookRotation((_look - _pos).sqrMagnitude > 0.0001f ? _look - _pos : Vector3.forward);
            _cam.fieldOfView = _fov;

            if (_keepBothNow && _mode == Mode.Fight)
                if (!InFrame(_red) || !InFrame(_blue)) OutOfFrameFrames++;

            if (_mode == Mode.Intro && _realClock >= _nextTrace && ShotLog.Count < 200)
            {
                _nextTrace = _realClock + 0.5f;
                // Trace the intro framing twice a second for the diagnostics.
                ShotLog.Add($"{_realClock:F1}s trace {_shot} cam {_pos.ToString("F1")} look {_look.ToString("F1")}"
                    + $" red {Hip(_red).ToString("F1")} blue {Hip(_blue).ToString("F1")}"
                    + $" inFrame {InFrame(_red)}/{InFrame(_blue)}");
            }
        }

        private Landfall.TABS.Unit _loser, _winner;

        // ===================================================================== Shot timeline
        /// The opening is a sequence, not a single shot carried too long: an establishing
        /// shot, a beat on the crowd when there are spectators, each fighter in turn, and
        /// finally the two of them together.
        private void IntroTimeline()
        {
            float t = _modeTime;
            float T = _cfg.IntroSeconds;
            bool crowd = ArenaSpectators.Count > 0;
            // With spectators and IntroSeconds = 10 the cuts fall at 2.4, 4, 6 and 8 s. Without
            // spectators they fall at 2.8, 5.2 and 7.6 s, and the crowd beat is skipped. The
            // two-shot holds from the last cut on.
            Shot want = t < T * (crowd ? 0.24f : 0.28f) ? Shot.Establishing
                : (crowd && t < T * 0.40f ? Shot.Crowd
                : t < T * (crowd ? 0.60f : 0.52f) ? Shot.IntroRed
                : t < T * (crowd ? 0.80f : 0.76f) ? Shot.IntroBlue : Shot.IntroTwoShot);
            if (want != _shot)
            {
                if (want == Shot.Crowd)
                {
                    ArenaSpectators.React(CrowdMood.Cheering, T * 0.4f);
                    CrowdShots++;
                }
                // A length of 99 s keeps the intro shots from timing out; only this timeline
                // changes them.
                SetShot(want, PrioNormal, 99f);
                _cutPending = true;
            }
        }

        private void ChooseNextShot()
        {
            float dist = Distance();
            // Intense means two or more hits in the last 4 s (see the pruning in LateUpdate), or
            // fighters under 2.6 units apart. Beyond 7 units the far list wins even when intense.
            bool intense = _recentHits.Count >= 2 || dist < 2.6f;
            var choices = new List<KeyValuePair<Shot, float>>();
            if (dist > 7f)
            {
                choices.Add(Pair(Shot.Wide, 3f));
                choices.Add(Pair(Shot.Medium, 2f));
                choices.Add(Pair(Shot.Orbit, 1f));
            }
            else if (intense)
            {
                choices.Add(Pair(Shot.CloseCombat, 3f));
                choices.Add(Pair(Shot.LowAngle, 2f));
                choices.Add(Pair(Shot.OverShoulderRed, 1.2f));
                choices.Add(Pair(Shot.OverShoulderBlue, 1.2f));
                choices.Add(Pair(Shot.Orbit, 1.5f));
            }
            else
            {
                choices.Add(Pair(Shot.Medium, 3f));
                choices.Add(Pair(Shot.Orbit, 2f));
                choices.Add(Pair(Shot.LowAngle, 1.2f));
                choices.Add(Pair(Shot.Wide, 1f));
                choices.Add(Pair(Shot.OverShoulderRed, 0.8f));
                choices.Add(Pair(Shot.OverShoulderBlue, 0.8f));
            }
            List<KeyValuePair<Shot, float>> eligible = choices.Where(o => !_recent.Contains(o.Key)).ToList();
            // The last two shots are excluded. With every list holding at least three shots,
            // something is always left; the fallback only guards that.
            if (eligible.Count == 0) eligible = choices;
            float total = eligible.Sum(o => o.Value);
            float pick = (float)_rng.NextDouble() * total;
            // Starts at the first entry so float rounding that leaves pick just above zero still
            // picks something. For example, in the far list with Wide and Medium recent, Orbit is
            // certain.
            Shot chosen = eligible[0].Key;
            foreach (KeyValuePair<Shot, float> o in eligible) { pick -= o.Value; if (pick <= 0f) { chosen = o.Key; break; } }
            float length = Mathf.Lerp(_cfg.MinShotSeconds, _cfg.MaxShotSeconds, (float)_rng.NextDouble());
            SetShot(chosen, intense ? 5 : PrioNormal, length);
        }

        private void TryCut(Shot shot, int prio, float length)
        {
            if (_mode != Mode.Fight) return;
            // A shot that hasn't run its length can only be interrupted by a strictly higher
            // priority (lower number). A shot past its length can be replaced by anything.
            if (prio >= _shotPrio && _shotAge < _shotLength) return;
            // No cut lands on a shot younger than 1.2 s, whatever its priority, unless the new
            // priority is the finisher's.
            if (_shotAge < 1.2f && prio > PrioFinisher) return;
            SetShot(shot, prio, length);
            Pose(shot, out Vector3 p, out Vector3 l, out float f, out bool kb);
            Vector3 jump = p - _pos;
            // Only a framing more than 9 units away gets a hard cut; a nearer one eases across.
            if (jump.magnitude > 9f) _cutPending = true;   // only hop when the new framing really is elsewhere
        }

        private void SetShot(Shot shot, int prio, float length)
        {
            if (_initialised)
            {
                Vector3 um = Mid();
                // The new shot keeps the side of the fighters the camera is already on, so a
                // change of shot never crosses the line between them. This is skipped before the
                // first frame, when _pos means nothing yet.
                _side = Vector3.Dot(_pos - um, SideAxis()) >= 0f ? 1f : -1f;
            }
            _orbitDir = _rng.NextDouble() < 0.5 ? 1f : -1f;
            _shot = shot; _shotPrio = prio; _shotAge = 0f; _shotLength = length; _zoomOut = 1f;
            ShotChanges++;
            _recent.Enqueue(shot);
            while (_recent.Count > 2) _recent.Dequeue();
            if (ShotLog.Count < 200) ShotLog.Add($"{_realClock:F1}s {shot} (p{prio})");
        }

        private Vector3 Hip(Unit u)
        {
            // Falls back to the unit's transform, then to the world origin for a null unit.
            return (u != null && u.data != null && u.data.hip != null) ? u.data.hip.position
                : (u != null) ? u.transform.position : Vector3.zero;
        }

        // ===================================================================== Helpers
        /// The standing gladiators, i.e. the cast the shots frame. Dead bodies stay in the
        /// arena, so counting them would keep the frame seating a corpse that has long since
        /// been left behind.
        private List<Unit> Standing()
        {
            var list = new List<Unit>();
            foreach (Unit u in Group) if (u != null && u.data != null && !u.data.Dead) list.Add(u);
            return list;
        }

        /// Where the camera points and what it keeps between itself and the fight. The 1v1
        /// path is the hip-to-hip maths over the duelists; with more gladiators standing the
        /// framing is taken from the group instead (centroid, spread between the two
        /// farthest), so a closing circle still reads as a fight to look at.
        private Vector3 Mid()
        {
            List<Unit> live = Standing();
            // Above two standing gladiators the centroid of the group is used. Otherwise it is the
            // red–blue midpoint, whether or not those two are standing.
            if (live.Count > 2)
            {
                Vector3 sum = Vector3.zero;
                foreach (Unit u in live) sum += Hip(u);
                return sum / live.Count;
            }
            return (Hip(_red) + Hip(_blue)) * 0.5f;
        }
        private float Distance()
        {
            List<Unit> live = Standing();
            if (live.Count <= 2)
            {
                Vector3 a = Hip(_red), b = Hip(_blue);
                // Heights are dropped so a fallen fighter doesn't count as farther away.
                a.y = b.y = 0f;
                return Vector3.Distance(a, b);
            }
            float best = 0f;
            for (int i = 0; i < live.Count; i++)
                for (int j = i + 1; j < live.Count; j++)
                {
                    Vector3 a = Hip(live[i]), b = Hip(live[j]);
                    a.y = b.y = 0f;
                    best = Mathf.Max(best, Vector3.Distance(a, b));
                }
            return best;
        }
        private Vector3 Axis()
        {
            Vector3 d = Hip(_blue) - Hip(_red); d.y = 0f;
            return d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
        }
        private Vector3 SideAxis() { return Vector3.Cross(Vector3.up, Axis()); }
        /// <summary>
        /// One unit below the lower hip is taken as floor level.
        /// </summary>
        private float FeetY() { return Mathf.Min(Hip(_red).y, Hip(_blue).y) - 1f; }

        // ===================================================================== Shot poses
        private void Pose(Shot shot, out Vector3 pos, out Vector3 look, out float fov, out bool keepBoth)
        {
            Vector3 red = Hip(_red), blue = Hip(_blue);
            Vector3 mid = Standing().Count > 2 ? Mid() : (red + blue) * 0.5f;
            float dist = Distance();
            Vector3 axis = Axis();
            Vector3 side = SideAxis() * _side;
            Vector3 up = Vector3.up;
            float feet = FeetY();
            keepBoth = true;
            fov = 42f;
            switch (shot)
            {
                case Shot.Establishing:
                {
                    // The wide opening – the whole building from above the rim, revolving a
                    // little as it holds. Without a built arena, a pull-back beside the fight
                    // stands in.
                    if (GladiatorArena.Built)
                    {
                        Vector3 c = GladiatorArena.Center;
                        // Revolves at 9° a second, starting 30° off the side axis.
                        Vector3 off = Quaternion.Euler(0f, -30f + _modeTime * 9f, 0f) * side;
                        pos = c + off * (GladiatorArena.Radius * 0.92f) + up * (GladiatorArena.TopHeight + 3f);
                        look = mid + up * 0.3f - off * 2f;
                        fov = 58f;
                        break;
                    }
                    // For example, a distance of 4 gives 18 units back, closing in at 1.5 units a
                    // second.
                    float backOff = Mathf.Clamp(dist * 1.5f + 12f, 14f, 30f) - _modeTime * 1.5f;
                    float yaw0 = -25f + _modeTime * 8f;
                    Vector3 dir = Quaternion.Euler(0f, yaw0, 0f) * side;
                    pos = mid + dir * backOff + up * (backOff * 0.45f);
                    look = mid;
                    fov = 45f;
                    break;
                }
                case Shot.Crowd:
                {
                    // Low, from across the floor, looking up into the seats on the far side.
                    // Any occlusion is handled by AvoidGeometry, like every other shot.
                    pos = mid - side * 6.5f + axis * (Mathf.Sin(_shotAge * 0.6f) * 1.5f);
                    pos.y = feet + 0.6f;
                    look = mid + side * (GladiatorArena.Radius * 0.7f);
                    look.y = GladiatorArena.Center.y + 3.2f + 1.2f;
                    fov = 50f;
                    keepBoth = false;
                    break;
                }
                case Shot.VictoryCrowd:
                {
                    // The crowd, framed around the winner from low down, looking past them
                    // into the seats.
                    Vector3 win = _winner != null ? Hip(_winner) : mid;
                    Vector3 radial = win - GladiatorArena.Center; radial.y = 0f;
                    // A winner within about 0.7 units (√0.5) of the centre has no outward
                    // direction, so the side axis stands in.
                    radial = radial.sqrMagnitude > 0.5f ? radial.normalized : side;
                    // 5° a second about the winner: the camera moves to bring more seats into
                    // frame instead of sitting them behind one fixed wall.
                    radial = Quaternion.Euler(0f, 5f * _shotAge, 0f) * radial;
                    float floorY = GladiatorArena.Center.y;
                    // The camera sits between the winner and the near wall, looking 9 units back
                    // across the winner into the far seats.
                    pos = win + radial * 5f;
                    pos.y = floorY + 1.1f;
                    look = win - radial * 9f;                    // over the fight, into the mid-level seats
                    look.y = floorY + 3.2f + 1.8f;
                    fov = 52f;
                    keepBoth = false;
                    break;
                }
                case Shot.IntroRed:
                case Shot.IntroBlue:
                {
                    // A gladiator-first opening: start on whoever is announced and push in
                    // as the clip goes on.
                    Landfall.TABS.Unit focus = shot == Shot.IntroRed ? _red : _blue;
                    Landfall.TABS.Unit other = shot == Shot.IntroRed ? _blue : _red;
                    Vector3 f = Hip(focus);
                    Vector3 lead = Hip(other) - f; lead.y = 0f;
                    Vector3 front = lead.sqrMagnitude > 0.01f ? lead.normalized : Vector3.forward;
                    float t = Mathf.Clamp01(_shotAge / 1.2f);
                    Vector3 ring = Quaternion.Euler(0f, 35f * _side, 0f) * front;
                    // Pushes in from 3.2 to 2.4 units over the first 1.2 s, 35° off the line to
                    // the opponent so the face is in view.
                    pos = f + ring * (3.2f - t * 0.8f) + up * 0.55f;
                    look = f + up * 0.45f;
                    fov = 34f;
                    keepBoth = false;
                    break;
                }
                case Shot.IntroTwoShot:
                {
                    // Both fighters side by side to close the intro.
                    float backOff = Mathf.Clamp(dist * 1.2f + 4.5f, 6f, 16f);
                    pos = mid + side * backOff + up * 1.4f;
                    look = mid + up * 0.3f;
                    fov = 42f;
                    break;
                }
                case Shot.Wide:
                {
                    float backOff = Mathf.Clamp(dist * 1.4f + 7f, 9f, 30f);
                    pos = mid + side * (backOff * 0.9f) + axis * (backOff * 0.25f) + up * (backOff * 0.42f);
                    look = mid + up * 0.2f;
                    fov = 45f;
                    break;
                }
                case Shot.Medium:
                {
                    float backOff = Mathf.Clamp(dist * 1.1f + 4.5f, 5.5f, 18f);
                    pos = mid + side * backOff + up * 1.8f;
                    look = mid + up * 0.3f;
                    break;
                }
                case Shot.Orbit:
                {
                    float backOff = Mathf.Clamp(dist * 1f + 5f, 5.5f, 16f);
                    float yaw = _orbitDir * 12f * _shotAge;
                    Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * side;
                    pos = mid + dir * backOff + up * 2.3f;
                    look = mid + up * 0.25f;
                    break;
                }
                case Shot.OverShoulderRed:
                case Shot.OverShoulderBlue:
                {
                    Vector3 shooter = shot == Shot.OverShoulderRed ? red : blue;
                    Vector3 target = shot == Shot.OverShoulderRed ? blue : red;
                    Vector3 toTarget = target - shooter; toTarget.y = 0f;
                    Vector3 front = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized : axis;
                    Vector3 shoulder = Vector3.Cross(Vector3.up, front) * _side;
                    pos = shooter - front * 2.6f + shoulder * 0.9f + up * 0.95f;
                    look = target + up * 0.35f;
                    fov = 48f;
                    keepBoth = false;
                    // Past 9 units an over-the-shoulder shot can't hold both fighters, so it
                    // becomes a two-shot 10 units out.
                    if (dist > 9f) { pos = mid + side * 10f + up * 3f; look = mid; keepBoth = true; }
                    break;
                }
                case Shot.LowAngle:
                {
                    float backOff = Mathf.Clamp(dist * 1.0f + 4.2f, 4.8f, 14f);
                    pos = mid + side * backOff;
                    pos.y = feet + 0.35f;
                    look = mid + up * 0.85f;
                    fov = 50f;
                    break;
                }
                case Shot.CloseCombat:
                {
                    float backOff = Mathf.Clamp(dist * 1.0f + 2.8f, 3.4f, 7f);
                    pos = mid + side * backOff + axis * 0.5f + up * 0.9f;
                    look = mid + up * 0.35f;
                    fov = 40f;
                    break;
                }
                default:   // Finisher
                {
                    Vector3 lose = _loser != null ? Hip(_loser) : mid;
                    Vector3 win = _winner != null ? Hip(_winner) : mid;
                    Vector3 across = win - lose; across.y = 0f;
                    Vector3 f = Vector3.Cross(Vector3.up, across.sqrMagnitude > 0.01f ? across.normalized : axis) * _side;
                    Vector3 off = Quaternion.Euler(0f, 8f * _shotAge, 0f) * f;
                    pos = lose + off * 3.6f;
                    // Set 0.4 below the lower hip so the kill is seen from underneath.
                    pos.y = Mathf.Min(lose.y, win.y) - 0.4f;
                    look = Vector3.Lerp(lose, win, 0.35f) + up * 0.2f;
                    fov = 38f;
                    break;
                }
            }
        }

        /// If the duel will not fit the frame, dolly the camera *back along its own sight line*
        /// (never sideways, which would shove it through the spectators behind it).
        private Vector3 KeepBothInFrame(Vector3 pos, Vector3 look, float fov, float dt)
        {
            bool fits = Fits(_red, pos, look, fov) && Fits(_blue, pos, look, fov);
            // The zoom widens at 1.2 a second up to 2.5 and relaxes at 0.25 a second, fast out and
            // slow back in so the frame doesn't pump. A 6-unit offset can grow to 15.
            if (!fits) { _zoomOut = Mathf.Min(2.5f, _zoomOut + dt * 1.2f); ZoomOutFrames++; }
            else _zoomOut = Mathf.Max(1f, _zoomOut - dt * 0.25f);
            return look + (pos - look) * _zoomOut;
        }

        private bool Fits(Unit u, Vector3 pos, Vector3 look, float fov)
        {
            Vector3 f = (look - pos).normalized;
            Vector3 to = Hip(u) - pos;
            float along = Vector3.Dot(to, f);
            // A hip behind the lens or within half a unit of it never fits.
            if (along < 0.5f) return false;
            const float margin = 0.82f;
            // Only 82% of each half-angle counts, leaving a border. The horizontal half-angle is
            // never taken as narrower than the vertical one.
            float halfV = fov * 0.5f * Mathf.Deg2Rad * margin;
            float halfH = Mathf.Atan(Mathf.Tan(halfV) * Mathf.Max(1f, _cam.aspect));
            Vector3 right = Vector3.Cross(Vector3.up, f).normalized;
            Vector3 up = Vector3.Cross(f, right);
            float h = Mathf.Atan2(Mathf.Abs(Vector3.Dot(to, right)), along);
            float v = Mathf.Atan2(Mathf.Abs(Vector3.Dot(to, up)), along);
            return h < halfH && v < halfV;
        }

        private bool InFrame(Unit u)
        {
            Vector3 v = _cam.WorldToViewportPoint(Hip(u));
            // A 5% slack beyond each viewport edge still counts as in frame.
            return v.z > 0f && v.x > -0.05f && v.x < 1.05f && v.y > -0.05f && v.y < 1.05f;
        }

        // ===================================================================== Geometry safety
        private Vector3 AvoidGeometry(Vector3 look, Vector3 desired)
        {
            Vector3 offset = desired - look;
            Vector3 result;
            if (Clear(look, desired)) { result = desired; _avoidYaw = Mathf.MoveTowards(_avoidYaw, 0f, 1f); }
            else
            {
                CollisionAdjustments++;
                result = Vector3.zero;
                bool good = false;
                // The detour that worked last time is tried first so the camera doesn't flip
                // between angles from frame to frame. When the view is clear it unwinds by one
                // degree a frame.
                if (Mathf.Abs(_avoidYaw) > 0.1f)
                {
                    Vector3 keep = look + Quaternion.Euler(0f, _avoidYaw, 0f) * offset;
                    if (Clear(look, keep)) { result = keep; good = true; }
                }
                for (int i = 0; !good && i < AvoidYaws.Length; i++)
                {
                    Vector3 cand = look + Quaternion.Euler(0f, AvoidYaws[i], 0f) * offset;
                    if (Clear(look, cand)) { result = cand; _avoidYaw = AvoidYaws[i]; good = true; }
                }
                if (!good)
                {
                    Vector3 up = new Vector3(offset.x, 0f, offset.z);
                    // Next comes going over the obstacle: 60% of the horizontal reach, 3 units
                    // higher.
                    Vector3 over = look + up * 0.6f + Vector3.up * (offset.y + 3f);
                    if (Clear(look, over)) { result = over; good = true; }
                }
                if (!good)
                {
                    float len = offset.magnitude;
                    if (len > 0.01f && Physics.SphereCast(look, 0.35f, offset / len, out RaycastHit hit, len, CollisionMask, QueryTriggerInteraction.Ignore))
                        result = look + offset / len * Mathf.Max(1.2f, hit.distance - 0.2f);
                    else result = desired;
                }
            }

            // Never let the eye go under the floor: keep it above the ground beneath it.
            if (Physics.Raycast(result + Vector3.up * 60f, Vector3.down, out RaycastHit down, 120f, CollisionMask, QueryTriggerInteraction.Ignore))
            {
                // But never be shoved *onto* someone whose body the ground probe struck.
                bool body = down.collider.GetComponentInParent<Landfall.TABS.Unit>() != null;
                if (!body) result.y = Mathf.Max(result.y, down.point.y + 0.35f);
            }
            return result;
        }

        /// A clear line of sight from the fight to the camera: static geometry blocks it,
        /// fighters and loose physics props do not.
        private bool Clear(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 0.01f) return true;
            foreach (RaycastHit h in Physics.SphereCastAll(from, 0.35f, d / len, len, CollisionMask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<Landfall.TABS.Unit>() != null) continue;
                // Loose physics props move and are ignored. Kinematic bodies count as geometry.
                if (h.collider.attachedRigidbody != null && !h.collider.attachedRigidbody.isKinematic) continue;
                // Overlaps at the start point are skipped, so a look point inside a collider
                // doesn't block every direction.
                if (h.distance <= 0f) continue;     // already overlapping at the start point
                return false;                       // a wall between the eye and the fight
            }
            return true;
        }

        // ===================================================================== Slow motion
        private void Slow(int prio, float scale, float seconds)
        {
            // A lower number is a higher priority. A running slow-motion is replaced by an equal
            // or higher priority and ignored otherwise. Once the clip ends, _slowPrio is back at
            // int.MaxValue and anything gets through.
            if (_slowLeft > 0f && prio > _slowPrio) return;
            ITimeService ts = ServiceLocator.GetService<ITimeService>();
            // Without the time service nothing is recorded, so _slowLeft stays at zero and the
            // rule above doesn't block anyone.
            if (ts == null) return;
            ts.SetState(scale, 0.08f, true);
            _slowPrio = prio; _slowLeft = seconds;
            SlowMotions++;
            if (ShotLog.Count < 200) ShotLog.Add($"{_realClock:F1}s slow-mo ×{scale:F2} for {seconds:F2}s (p{prio})");
        }

        private void UpdateSlow(float dt)
        {
            if (_slowLeft <= 0f) return;
            _slowLeft -= dt;
            if (_slowLeft <= 0f) StopSlow(false);
        }

        private void StopSlow(bool immediate)
        {
            _slowLeft = 0f;
            _slowPrio = int.MaxValue;
            // If the service throws, the time scale is reset directly so the game is never left in
            // slow-motion.
            try { ITimeService ts = ServiceLocator.GetService<ITimeService>(); if (ts != null) ts.SetState(1f, immediate ? 0f : 0.3f, true); }
            catch { UnityEngine.Time.timeScale = 1f; }
        }

        public bool SlowMotionActive { get { return _slowLeft > 0f; } }

        private static KeyValuePair<Shot, float> Pair(Shot s, float w) { return new KeyValuePair<Shot, float>(s, w); }

        private void OnDestroy()
        {
            DisposeXRay();
            // Object.Destroy is deferred to the end of the frame, so this runs after End has
            // cleared Instance and possibly after Begin has set a new one. The check keeps a late
            // OnDestroy from wiping out its successor.
            if (Instance == this) Instance = null;
            // End has normally stopped slow-motion already; this covers a destroy that skipped
            // End.
            if (_slowLeft > 0f) { try { UnityEngine.Time.timeScale = 1f; } catch { } }
        }

        private enum Mode
        {
            Intro,
            Fight,
            XRay,
            Finisher,
            Off
        }
    }
}
