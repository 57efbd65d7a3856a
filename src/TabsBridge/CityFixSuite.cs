/*
 * Runs a scripted, frame-by-frame pass over the town and the heal ceremony. Tick is called each
 * frame, builds an ordered list of named steps on its first call, and runs the next step once the
 * delay returned by the previous step has passed. Steps teleport the merchant, inject mouse,
 * scroll and movement input, place the camera, take screenshots and record expectations through
 * SelfTest. Between steps, Sample measures feet, yaw, walkers, neck angles and smith blows every
 * frame into static fields, which later steps reset and then judge. All state is static and
 * shared, so the steps only make sense in the order BuildScript adds them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GladiatorManager.Domain;
using GladiatorManager.Services;
using GladiatorManager.Persistence;
using GladiatorManager.City;
using GladiatorManager.Injury;
using GladiatorManager.UI;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// Checks for everything the big fix changed about the town NPCs and the heal ceremony: how they
    /// turn, how the camera and the cursor work, the priest's beam and the life coming back into the
    /// arm. Every expectation is a measured number or the starting gate of a timed loop.
    /// </summary>
    internal static class CityFixSuite
    {
        /// <summary>
        /// Ordered list of named steps. Each step returns how many seconds to wait before the next
        /// one runs. BuildScript fills it once.
        /// </summary>
        private static readonly List<KeyValuePair<string, System.Func<float>>> Script = new List<KeyValuePair<string, System.Func<float>>>();
        /// <summary>
        /// Index of the step last run. Starting at -1 lets the first Tick's increment land on step
        /// 0. Wait steps decrement it so they run again.
        /// </summary>
        private static int _i = -1;
        /// <summary>
        /// _timer is the delay left before the next step and _walkLeft the seconds of scripted
        /// movement left. _minGap starts at float.MaxValue and _maxSpeedEarly at -1, so any real
        /// sample replaces them.
        /// </summary>
        private static float _timer, _walkLeft, _minGap = float.MaxValue, _maxSpeedEarly = -1f;
        private static bool _built;
        /// <summary>
        /// Switches for Sample: one turns on merchant feet and yaw measurement, the other crowd
        /// measurement. Steps turn them on and off around the checks that read them.
        /// </summary>
        private static bool _sampleFeet, _sampleNpcs;
        /// <summary>
        /// Accumulators filled by Sample. _footTravel over _bodyTravel gives the planted-foot slide
        /// ratio. _yawTravel sums absolute yaw changes, so turning past 360° keeps adding up.
        /// </summary>
        private static float _footTravel, _bodyTravel, _maxSideways, _maxNeck, _yawTravel;
        /// <summary>
        /// _sideSamples counts walker movements measured for sideways walking. _turnShuffleFrames
        /// counts frames of fast turning at very low speed.
        /// </summary>
        private static int _sideSamples, _turnShuffleFrames;
        private static bool _lastLeftPlanted;
        /// <summary>
        /// _diag is how many foot diagnostic lines are still to be written. _diagFrame spaces them
        /// to every fourth qualifying frame.
        /// </summary>
        private static int _diag, _diagFrame;
        /// <summary>
        /// Previous-frame foot and body positions for the slide measure; a zero _lastFoot means
        /// there is no previous sample yet. _mark is scratch space reused by many steps, sometimes
        /// as a position and sometimes as a single number kept in x.
        /// </summary>
        private static Vector3 _lastFoot, _lastBody, _mark;
        private static float _lastYaw;
        private static int _blowsSeen;
        private static int _traderGestures;
        /// <summary>
        /// Each walker's position on the previous sampled frame, from which its movement direction
        /// is taken.
        /// </summary>
        private static readonly Dictionary<FigureAnimator, Vector3> _walkerLast = new Dictionary<FigureAnimator, Vector3>();
        /// <summary>
        /// Time.time of each detected smith blow while crowd sampling is on.
        /// </summary>
        private static readonly List<float> _blowTimes = new List<float>();
        /// <summary>
        /// Id of the gladiator bought in the first step. Every later heal, house and battle check
        /// looks him up by this id.
        /// </summary>
        private static string _hero;
        private static Landfall.TABS.Unit _realUnit;
        /// <summary>
        /// Eye disc angle measured on a real TABS unit. -1 means no reference was measured, and
        /// CheckEyes then skips the comparison.
        /// </summary>
        private static float _realEyeFacing = -1f;
        private static int _stageShots;
        /// <summary>
        /// Stage names reported by the heal ceremony, in the order they arrive.
        /// </summary>
        private static readonly List<string> _stages = new List<string>();
        private static float _stumpBefore, _lastBattleMove;
        private static Vector3 _battleStart;
        /// <summary>
        /// Figures deactivated by Solo, kept so that the next Solo call can reactivate them.
        /// </summary>
        private static readonly List<GameObject> _hidden = new List<GameObject>();

        private static GameSession Game => Core.Mod.Session;
        /// <summary>
        /// Merchant controller. It is null until the town is up, which is what the "town" wait and
        /// Sample's guard test for.
        /// </summary>
        private static MerchantController M => CityController.Merchant;

        /// <summary>
        /// Called once per frame with that frame's delta. The order inside matters: the walk
        /// countdown and Sample run every frame, even while a step's delay is still counting down,
        /// and only then is the step timer checked.
        /// </summary>
        public static void Tick(float dt)
        {
            if (!_built) { BuildScript(); _built = true; }
            // When the scripted walk time runs out, the scripted input is cleared and the merchant
            // stops. Steps usually wait longer than the walk they start, so the stop falls inside
            // their delay.
            if (_walkLeft > 0f) { _walkLeft -= dt; if (_walkLeft <= 0f) MerchantController.Scripted = null; }
            Sample(dt);
            _timer -= dt;
            if (_timer > 0f) return;
            _i++;
            // After the last step the suite reports completion and moves the index far past the
            // end, to half of int.MaxValue. The increment on later frames then keeps it past the
            // end without overflowing.
            if (_i >= Script.Count) { SelfTest.Finish("cityfix suite completed"); _i = int.MaxValue / 2; return; }
            // The step's return value becomes the delay. A step that throws is logged and counted
            // as a failed expectation, and the script goes on half a second later instead of
            // stopping.
            try { _timer = Script[_i].Value(); }
            catch (System.Exception ex) { SelfTest.Write("EXCEPTION in step " + Script[_i].Key + ": " + ex); SelfTest.Expect(false, "step " + Script[_i].Key + " ran"); _timer = 0.5f; }
        }

        /// <summary>
        /// Appends a named step. Steps run in the order they are added.
        /// </summary>
        private static void S(string name, System.Func<float> step) => Script.Add(new KeyValuePair<string, System.Func<float>>(name, step));

        /// <summary>
        /// Adds one step that polls a condition every 0.1 s. The captured started variable holds
        /// when the step first ran. The step repeats itself by stepping _i back one, so Tick's
        /// increment lands on it again. started is reset on success or timeout, so the clock starts
        /// fresh if the step runs again. Success moves on after 0.2 s. A timeout records a failure
        /// and moves on after 0.1 s, so one stuck condition cannot halt the suite.
        /// </summary>
        private static void Wait(string name, System.Func<bool> done, float timeout)
        {
            float started = -1f;
            S(name, () =>
            {
                if (started < 0f) started = Time.unscaledTime;
                if (done()) { started = -1f; return 0.2f; }
                if (Time.unscaledTime - started > timeout) { SelfTest.Expect(false, "wait: " + name + " (timed out)"); started = -1f; return 0.1f; }
                _i--;
                return 0.1f;
            });
        }

        /// <summary>
        /// Starts scripted movement. The merchant gets Move (x sideways, y forward) and Run as his
        /// input until Tick's countdown clears it. Only one walk is active at a time; a new call
        /// replaces the previous one.
        /// </summary>
        private static void Walk(Vector2 move, float seconds, bool run = false)
        {
            MerchantController.Scripted = new MerchantController.ScriptedInput { Move = move, Run = run };
            _walkLeft = seconds;
        }

        private static void Shot(string name) => SelfTest.ShotNow(name);

        /// <summary>
        /// Teleports the merchant to a named town anchor, turned to the anchor's yaw plus an
        /// optional offset in degrees.
        /// </summary>
        private static void At(string anchor, float yawOffset = 0f)
        {
            var pos = CityWorld.Anchor(anchor, out var yaw);
            M.Teleport(pos, yaw + yawOffset);
        }

        /// <summary>Hides every other figure within six metres of the target, so the camera's frame shows it alone.</summary>
        private static void Solo(Transform target)
        {
            // Figures hidden by the previous call come back first, so calling with null just
            // restores the scene.
            foreach (var g in _hidden) if (g != null) g.SetActive(true);
            _hidden.Clear();
            if (target == null) return;
            foreach (var f in AllFigures())
            {
                if (f == null || f.transform == target) continue;
                // Figures that are already inactive are left alone, so later calls switch back on
                // only the figures this method switched off.
                if (!f.gameObject.activeSelf || Vector3.Distance(f.transform.position, target.position) >= 6f) continue;
                f.gameObject.SetActive(false);
                _hidden.Add(f.gameObject);
            }
        }

        /// <summary>
        /// Places the camera by hand. Angle 0 puts it in front of the target's facing, 90 at its
        /// side and 180 behind it, dist metres away and height metres up, looking at a point 1.15 m
        /// above the target's root. With the defaults it stands 2.3 m out and 1.45 m high, aiming
        /// slightly down. CameraOverride is set first, and later steps clear it to hand the camera
        /// back.
        /// </summary>
        private static void Frame(Transform target, float angle, float dist = 2.3f, float height = 1.45f)
        {
            CityController.CameraOverride = true;
            var cam = M.Cam;
            Vector3 dir = Quaternion.Euler(0f, target.eulerAngles.y + angle, 0f) * Vector3.forward;
            cam.transform.position = target.position + dir * dist + Vector3.up * height;
            cam.transform.LookAt(target.position + Vector3.up * 1.15f);
        }

        private static IEnumerable<FigureAnimator> AllFigures() => Object.FindObjectsOfType<FigureAnimator>();

        /// <summary>
        /// Runs every frame from Tick and writes only into the static accumulators; steps reset
        /// them before a measured stretch and read them afterwards. Frames with no time passed, or
        /// frames before the merchant has a figure, are skipped.
        /// </summary>
        private static void Sample(float dt)
        {
            if (dt <= 0f || M == null || M.Figure == null) return;
            var fig = M.Figure;
            if (_sampleFeet)
            {
                var l = fig.Foot(true);
                var r = fig.Foot(false);
                var planted = fig.PlantedLeft;
                var foot = planted ? l : r;
                var body = fig.transform.position;
                // Slide is counted only while the same foot stays planted, and never on the first
                // frame after a reset (zero _lastFoot). Body steps of half a metre or more, such
                // as teleports, are ignored. Example: if the body moves 1.0 m horizontally while
                // the planted foot drifts 0.2 m, the ratio read later is 0.2, or 20%.
                if (planted == _lastLeftPlanted && _lastFoot != Vector3.zero)
                {
                    var f = foot - _lastFoot; f.y = 0f;
                    var b = body - _lastBody; b.y = 0f;
                    if (b.magnitude < 0.5f) { _footTravel += f.magnitude; _bodyTravel += b.magnitude; }
                }
                _lastLeftPlanted = planted; _lastFoot = foot; _lastBody = body;
                // Because of short-circuiting, _diagFrame only counts frames where diagnostics
                // remain and speed is above 1 m/s. Every fourth such frame writes one line, until
                // _diag reaches zero.
                if (_diag > 0 && fig.Speed > 1f && _diagFrame++ % 4 == 0)
                {
                    _diag--;
                    var sl = fig.transform.InverseTransformPoint(l);
                    var sr = fig.transform.InverseTransformPoint(r);
                    SelfTest.Write($"   foot diag: speed {fig.Speed:F2} stride {fig.Stride:F2} L z{sl.z:F3} y{sl.y:F3}  R z{sr.z:F3} y{sr.y:F3}  legL {Quaternion.Angle(Quaternion.identity, fig.Bone("M_Leg_Left").localRotation):F0} kneeL {Quaternion.Angle(Quaternion.identity, fig.Bone("M_Knee_Left").localRotation):F0}");
                }
                // DeltaAngle gives the shortest signed change, so a yaw going from 359° to 1° adds
                // 2°, not 358°.
                _yawTravel += Mathf.Abs(Mathf.DeltaAngle(_lastYaw, M.Yaw));
                _lastYaw = M.Yaw;
                // A turn rate above 25 in magnitude while moving slower than 0.5 m/s counts as one
                // frame of turning on the spot.
                if (Mathf.Abs(fig.TurnRate) > 25f && fig.Speed < 0.5f) _turnShuffleFrames++;
            }
            if (_sampleNpcs)
            {
                // Standers are all figures except the current heal target. Walkers are in that
                // list too, and a walker is only skipped when compared with itself.
                var walkers = CityWorld.WalkerFigures.ToList();
                var standers = AllFigures().Where(x => x != null && x != ChurchHealingManager.Target).ToList();
                foreach (var a in walkers)
                {
                    if (_walkerLast.TryGetValue(a, out var last))
                    {
                        var d = a.transform.position - last; d.y = 0f;
                        // Only movements faster than 0.3 m/s and shorter than half a metre count,
                        // which leaves out standing walkers and jumps such as respawns. The
                        // largest angle between facing and movement is kept.
                        if (d.magnitude / dt > 0.3f && d.magnitude < 0.5f)
                        {
                            _maxSideways = Mathf.Max(_maxSideways, Vector3.Angle(a.transform.forward, d));
                            _sideSamples++;
                        }
                    }
                    _walkerLast[a] = a.transform.position;
                    foreach (var o in standers)
                    {
                        if (o == a) continue;
                        var g = o.transform.position - a.transform.position; g.y = 0f;
                        // Horizontal distance to every other figure; the smallest value seen over
                        // the whole watch is kept.
                        _minGap = Mathf.Min(_minGap, g.magnitude);
                    }
                }
                foreach (var f in standers) _maxNeck = Mathf.Max(_maxNeck, Mathf.Abs(f.NeckYaw));
                var smith = CityWorld.Smith;
                // A blow is detected when the smith's blow counter changes, and its time is
                // stored. If several blows land between two samples, only one time is recorded.
                if (smith != null && smith.Blows != _blowsSeen) { _blowsSeen = smith.Blows; _blowTimes.Add(Time.time); }
                // Keeps the trader's latest gesture count. The check later compares it with the
                // count stored when the watch began.
                if (CityWorld.Trader != null) _traderGestures = CityWorld.Trader.GesturesPlayed;
            }
        }

        /// <summary>The ground under a point, or NaN.</summary>
        private static float GroundY(Vector3 p)
        {
            // The ray starts 0.45 m above the point and reaches 3 m down, so ground from 0.45 m
            // above to 2.55 m below the point is found. Triggers are ignored, and the layer mask
            // is the same one the camera wall check uses.
            if (!Physics.Raycast(p + Vector3.up * 0.45f, Vector3.down, out var hit, 3f, -37, QueryTriggerInteraction.Ignore)) return float.NaN;
            return hit.point.y;
        }

        /// <summary>How far the pupils of a set of eyes point away from the head's forward (the eye mesh's
        /// front is its disc's down), in degrees. Zero means every eye faces where the head looks.</summary>
        private static float EyeFacing(Transform head, IEnumerable<GooglyEye> eyes)
        {
            float worst = 0f;
            foreach (var eye in eyes)
            {
                // The disc is looked for two levels down, as the first child of the eye's first
                // child.
                var disc = eye.transform.childCount > 0 && eye.transform.GetChild(0).childCount > 0 ? eye.transform.GetChild(0).GetChild(0) : null;
                // A missing disc returns 180°, which fails any facing check at once.
                if (disc == null) return 180f;
                // The disc is round, so whichever of its two faces points nearer the head's forward counts.
                worst = Mathf.Max(worst, Mathf.Min(Vector3.Angle(disc.up, head.forward), Vector3.Angle(-disc.up, head.forward)));
            }
            return worst;
        }

        /// <summary>
        /// Reports a single expectation per figure that covers all the eye rules together. A
        /// missing figure is reported as its own failure.
        /// </summary>
        private static void CheckEyes(string who, FigureAnimator f)
        {
            if (f == null) { SelfTest.Expect(false, "[eyes] " + who + " exists"); return; }
            var head = f.Bone("M_Head");
            var eyes = f.GetComponentsInChildren<GooglyEye>(true);
            var registered = GooglyEyes.instance != null ? GooglyEyes.instance.eyes : new List<GooglyEye>();
            // Every GooglyEye found, inactive ones included, must sit under the M_Head bone, and
            // there must be at least one.
            bool onHead = head != null && eyes.Length >= 1 && eyes.All(e => e.transform.IsChildOf(head));
            // Each eye needs its open, blink, dead and pupil parts, and must sit exactly at its
            // parent's origin with no rotation.
            bool working = eyes.All(e => e.open != null && e.blink != null && e.dead != null && e.pupil != null && e.transform.localPosition == Vector3.zero && e.transform.localRotation == Quaternion.identity);
            // Blinking is judged by the eye being in the GooglyEyes manager's list. Without a
            // manager the list is empty and the check fails.
            bool blinking = eyes.All(e => registered.Contains(e));
            float facing = head != null ? EyeFacing(head, eyes) : 180f;
            var offsets = head != null ? eyes.Select(e => head.InverseTransformPoint(e.transform.position)).ToList() : new List<Vector3>();
            // Offsets are in head space. Each eye must be 0.03 to 0.16 m in front of the head bone
            // and within 0.12 m of it vertically.
            bool inFront = offsets.Count > 0 && offsets.All(p => p.z > 0.03f && p.z < 0.16f && Mathf.Abs(p.y) < 0.12f);
            // The mirror test applies only when there are exactly two eyes: their x offsets must
            // nearly cancel. For example, -0.045 and 0.041 sum to 0.004, which is under 0.03.
            bool symmetric = offsets.Count != 2 || Mathf.Abs(offsets[0].x + offsets[1].x) < 0.03f;
            // Facing must be under 12°. When a real unit was measured, facing must also be within
            // 5° of that reference.
            SelfTest.Expect(onHead && working && blinking && inFront && symmetric && facing < 12f && (_realEyeFacing < 0f || Mathf.Abs(facing - _realEyeFacing) < 5f),
                $"[eyes] {who}: {eyes.Length} original GooglyEye prefab(s) on M_Head, blinking via the GooglyEyes manager ({blinking}), in front of the face {string.Join(" ", offsets.Select(p => p.ToString("F3")).ToArray())}, discs face forward ({facing:F1}°, real unit {_realEyeFacing:F1}°)");
        }

        /// <summary>
        /// Builds the whole script once. Steps hand state to each other through the static fields,
        /// mostly _mark and _hero, so inserting or moving a step must keep those hand-offs intact.
        /// </summary>
        private static void BuildScript()
        {
            S("enter", () =>
            {
                // Polls every 0.5 s until the main menu and its button exist.
                if (MainMenuButtons.Instance == null || !MainMenuIntegration.ButtonPresent) { _i--; return 0.5f; }
                SelfTest.Expect(Core.Mod.EndlessCareer != null && Core.Mod.UseEndless(true), "endless career selected");
                Game.NewGame();
                // 5000 gold covers the fighter, the axe and the later heal quote.
                Game.State.Gold = 5000;
                // The cheapest fighter on sale is bought for the tests; every test afterwards reads his own id.
                var offer = Game.State.Market.OrderBy(o => o.Price).First();
                SelfTest.Expect(Game.BuyGladiator(offer.Gladiator.Id).Ok, "a fighter bought for the tests");
                _hero = offer.Gladiator.Id;
                _ = Game.State.Inventory.Count;
                // A stone axe bought from the smith goes into his main hand.
                SelfTest.Expect(CityLocations.BuyFromSmith("stoneaxe").Ok && CityLocations.EquipItem(_hero, Game.State.Inventory.Last().InstanceId).Ok,
                    "he is given a stone axe (main hand)");
                Game.Save();
                // Continue is expected to load the town; the next wait allows up to 60 s for it.
                StoryMenu.Continue();
                return 1f;
            });
            Wait("town", () => CityController.IsActive && M != null, 60f);

            S("cursor", () =>
            {
                NPCDialogueSystem.Close();
                // Makes the town cursor act as if the game window had focus, so capture can be
                // checked whatever the real focus is.
                TownCursor.SimulateFocused = true;
                At("street");
                return 0.4f;
            });
            S("cursor captured", () =>
            {
                // The prefix keeps count of how many frames it declined, which shows TABS' manager would really have been calling Unlock again.
                SelfTest.Expect(Patches.TownCursorPatch.Skipped > 0,
                    "[cam] TABS' CursorManager no longer fights the town cursor (its per-frame unlock is paused in the town: "
                    + Patches.TownCursorPatch.Skipped + " frames)");
                SelfTest.Expect(TownCursor.Captured && Cursor.lockState == CursorLockMode.Locked && !Cursor.visible,
                    "[cam] walking: cursor locked and hidden (" + Cursor.lockState + ", visible " + Cursor.visible + ")");
                _lastYaw = M.Yaw; _yawTravel = 0f;
                _sampleFeet = true;
                // An injected X movement of 160 is held for the step's 1.4 s. The next step
                // expects the summed yaw to reach a full turn.
                TownCursor.InjectedMouse = new Vector2(160f, 0f);
                // Camera offset from the merchant before the orbit, used only in the log line.
                _mark = M.Cam.transform.position - M.transform.position;
                return 1.4f;
            });
            S("orbit", () =>
            {
                TownCursor.InjectedMouse = null;
                var after = M.Cam.transform.position - M.transform.position;
                // LookSource must report "injected", which shows the turn came from the injected
                // input rather than the real mouse.
                SelfTest.Expect(_yawTravel >= 360f && TownCursor.LookSource == "injected", $"[cam] mouse X orbits the camera all the way round ({_yawTravel:F0}° in 1.4 s)");
                SelfTest.Write("   camera offset before " + _mark.ToString("F2") + " after " + after.ToString("F2") + ", game look setting ×" + TownCursor.GameSensitivity().ToString("F2"));
                // A large upward injection held for 1.2 s drives pitch into its limit, which the
                // next step checks.
                TownCursor.InjectedMouse = new Vector2(0f, 400f);
                return 1.2f;
            });
            S("pitch up", () =>
            {
                // -25° is the upward pitch limit, reached with +Y input. The -400 injection then
                // drives pitch to the 65° downward limit.
                SelfTest.Expect(Mathf.Approximately(M.Pitch, -25f), "[cam] mouse Y up is clamped (pitch " + M.Pitch.ToString("F1") + "°, limit " + (-25f).ToString() + "°)");
                Shot("f01_cam_low");
                TownCursor.InjectedMouse = new Vector2(0f, -400f);
                return 1.2f;
            });
            S("pitch down", () =>
            {
                SelfTest.Expect(Mathf.Approximately(M.Pitch, 65f), "[cam] mouse Y down is clamped (pitch " + M.Pitch.ToString("F1") + "°, limit " + 65f.ToString() + "°)");
                Shot("f02_cam_high");
                TownCursor.InjectedMouse = new Vector2(0f, 120f);
                return 0.6f;
            });
            S("zoom in", () =>
            {
                TownCursor.InjectedMouse = null;
                // Pitch is set directly to a middle value so that zoom is tested from a normal
                // view.
                M.Pitch = 12f;
                // A second of scrolling in must reach the closest zoom of 1.8 m, and the following
                // second of scrolling out the farthest of 8 m.
                TownCursor.InjectedScroll = 20f;
                return 1f;
            });
            S("zoom out", () =>
            {
                SelfTest.Expect(Mathf.Approximately(M.Distance, 1.8f), "[cam] wheel zooms in (" + M.Distance.ToString("F1") + " m, closest " + 1.8f.ToString() + ")");
                Shot("f03_cam_zoom_in");
                TownCursor.InjectedScroll = -20f;
                return 1f;
            });
            S("zoom back", () =>
            {
                SelfTest.Expect(Mathf.Approximately(M.Distance, 8f), "[cam] wheel zooms out (" + M.Distance.ToString("F1") + " m, farthest " + 8f.ToString() + ")");
                TownCursor.InjectedScroll = null;
                M.Distance = 4.2f;
                // Camera yaw is set 90° away from the merchant's facing, so walking forward must
                // both follow the camera and turn him.
                M.Yaw = Mathf.Repeat(M.transform.eulerAngles.y + 90f, 360f);
                _mark = M.transform.position;
                Walk(new Vector2(0f, 1f), 1.6f);
                return 1.8f;
            });
            S("camera relative", () =>
            {
                var travelled = M.transform.position - _mark; travelled.y = 0f;
                // The walk must follow the camera's yaw, not the merchant's old facing: after 1.6
                // s he must have covered more than 1 m within 12° of it.
                var expected = Quaternion.Euler(0f, M.Yaw, 0f) * Vector3.forward;
                float err = Vector3.Angle(travelled, expected);
                SelfTest.Expect(travelled.magnitude > 1f && err < 12f, $"[cam] W walks where the camera looks ({travelled.magnitude:F1} m, {err:F0}° off)");
                SelfTest.Expect(Vector3.Angle(M.transform.forward, expected) < 10f, "[cam] the merchant has turned to face his walking direction (" + Vector3.Angle(M.transform.forward, expected).ToString("F0") + "°)");
                // The houseIn anchor with a 6 m camera distance sets up the wall test.
                At("houseIn");
                M.Yaw = M.transform.eulerAngles.y;
                M.Distance = 6f;
                return 1f;
            });
            S("wall", () =>
            {
                // A 0.08 m sphere at the camera must touch no collider, so the camera has been
                // pulled in front of the wall and not into it.
                bool clipping = Physics.CheckSphere(M.Cam.transform.position, 0.08f, -37, QueryTriggerInteraction.Ignore);
                SelfTest.Expect(M.CameraDistance < 2f && !clipping, $"[cam] a wall behind pulls the camera in ({M.CameraDistance:F2} m instead of {M.Distance:F1}), it is not inside the wall");
                Shot("f04_cam_wall");
                At("street");
                M.Yaw = M.transform.eulerAngles.y;
                // 2.2 s gives the camera time to move back out in the open street.
                return 2.2f;
            });
            S("wall restored", () =>
            {
                SelfTest.Expect(M.CameraDistance > M.Distance * 0.9f, $"[cam] in the open the distance comes back ({M.CameraDistance:F2} of {M.Distance:F1} m)");
                M.Distance = 4.2f;
                // Opens a dialogue with the trader, or with the first interactable if there is no
                // trader.
                CityWorld.Use(CityWorld.Get("trader") ?? CityWorld.Interactables.First());
                return 0.4f;
            });
            S("dialogue cursor", () =>
            {
                SelfTest.Expect(NPCDialogueSystem.IsOpen && !TownCursor.Captured && Cursor.lockState == CursorLockMode.None && Cursor.visible, "[cam] a dialogue frees the cursor (" + Cursor.lockState + ", visible " + Cursor.visible + ")");
                float yaw = M.Yaw;
                TownCursor.InjectedMouse = new Vector2(200f, 0f);
                // The yaw before the mouse input is stored in _mark.x.
                _mark = new Vector3(yaw, 0f, 0f);
                return 0.5f;
            });
            S("dialogue no look", () =>
            {
                // Yaw may move by less than 0.01° despite 0.5 s of injected mouse input.
                SelfTest.Expect(Mathf.Abs(Mathf.DeltaAngle(_mark.x, M.Yaw)) < 0.01f, "[cam] while the dialogue is open the mouse does not swing the camera");
                TownCursor.InjectedMouse = null;
                NPCDialogueSystem.Close();
                return 0.3f;
            });
            S("dialogue closed", () =>
            {
                SelfTest.Expect(TownCursor.Captured && Cursor.lockState == CursorLockMode.Locked && !Cursor.visible, "[cam] closing the dialogue captures the cursor again");
                // Simulates losing window focus. The cursor must be freed, then captured again
                // when focus returns.
                TownCursor.SimulateUnfocused = true;
                return 0.3f;
            });
            S("unfocused", () =>
            {
                SelfTest.Expect(!TownCursor.Captured && Cursor.lockState == CursorLockMode.None && Cursor.visible, "[cam] switching to another window frees the cursor (never stuck)");
                TownCursor.SimulateUnfocused = false;
                return 0.3f;
            });
            S("refocused", () =>
            {
                SelfTest.Expect(TownCursor.Captured && Cursor.lockState == CursorLockMode.Locked, "[cam] back in the game window the cursor is captured again");
                // Opens the pause dialogue that the next step uses.
                CityLocations.Pause();
                return 0.3f;
            });
            S("pause sens", () =>
            {
                float before = MerchantController.Sensitivity;
                // The sensitivity option is found by its localized label, which carries the
                // current value with one decimal. Picking it must change the value. The value is
                // then reset to 1 for the rest of the run.
                int idx = NPCDialogueSystem.Find(Core.Loc.T("city.sens", before.ToString("F1")));
                SelfTest.Expect(!TownCursor.Captured && idx >= 0 && NPCDialogueSystem.Pick(idx) && MerchantController.Sensitivity != before,
                    "[cam] the pause frees the cursor; sensitivity is adjustable (" + before.ToString("F1") + " → " + MerchantController.Sensitivity.ToString("F1") + ")");
                MerchantController.Sensitivity = 1f;
                NPCDialogueSystem.Close();
                return 0.3f;
            });

            // The reference for the eyes is a real TABS unit spawned into the town and measured the same way.
            S("real unit", () =>
            {
                // The priest blueprint is placed 6 m off the street anchor in x and z and half a
                // metre up, on the red team, through ArenaLock.Internal.
                var mode = ArenaController.CurrentMode();
                var bp = ContentLookup.Blueprint("UNIT_MEDIEVAL_PRIEST");
                var at = CityWorld.Anchor("street", out _) + new Vector3(6f, 0.5f, 6f);
                ArenaLock.Internal(() => mode.Brush.PlaceUnitInternal(bp, Landfall.TABS.Team.Red, at, Quaternion.identity, true, null, false, false, false, 0));
                // The first Unit found in the scene is taken as the reference.
                _realUnit = Object.FindObjectsOfType<Landfall.TABS.Unit>().FirstOrDefault();
                return 1.5f;
            });
            S("real unit eyes", () =>
            {
                // If a unit was found, its eye discs are measured and the unit is removed.
                // Otherwise _realEyeFacing keeps its -1 and the reference expectation below fails.
                if (_realUnit != null)
                {
                    var head = _realUnit.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "M_Head");
                    _realEyeFacing = head != null ? EyeFacing(head, _realUnit.GetComponentsInChildren<GooglyEye>(true)) : -1f;
                    SelfTest.Write("   real TABS priest: " + _realUnit.GetComponentsInChildren<GooglyEye>(true).Length + " eyes, disc facing " + _realEyeFacing.ToString("F1") + "°");
                    ArenaLock.Internal(() => _realUnit.DestroyUnit());
                }
                SelfTest.Expect(_realEyeFacing >= 0f, "[eyes] reference: a real TABS unit spawned in the town and measured");
                CheckEyes("merchant", M.Figure);
                CheckEyes("priest", CityWorld.Priest);
                CheckEyes("smith", CityWorld.Smith);
                CheckEyes("trader", CityWorld.Trader);
                CheckEyes("arena master", CityWorld.Master);
                // The market gladiator and the citizen are the first entries of their collections.
                // A missing one is reported as a failure by CheckEyes.
                CheckEyes("market gladiator", CityWorld.MarketFigures.Values.FirstOrDefault());
                CheckEyes("citizen", CityWorld.WalkerFigures.FirstOrDefault());
                return 0.2f;
            });

            // Every town model from the front, the side and the back, alone in the frame.
            var models = new List<KeyValuePair<string, System.Func<FigureAnimator>>>
            {
                new KeyValuePair<string, System.Func<FigureAnimator>>("merchant", () => M.Figure),
                new KeyValuePair<string, System.Func<FigureAnimator>>("priest", () => CityWorld.Priest),
                new KeyValuePair<string, System.Func<FigureAnimator>>("smith", () => CityWorld.Smith),
                new KeyValuePair<string, System.Func<FigureAnimator>>("trader", () => CityWorld.Trader),
                new KeyValuePair<string, System.Func<FigureAnimator>>("gladiator", () => CityWorld.MarketFigures.Values.FirstOrDefault()),
                new KeyValuePair<string, System.Func<FigureAnimator>>("citizen", () => CityWorld.WalkerFigures.FirstOrDefault()),
            };
            // Each model gets two steps per view. The first isolates and frames it; the second
            // takes the screenshot 0.15 s later and unhides the others. Six models times three
            // views gives 36 steps.
            foreach (var model in models)
            {
                string who = model.Key;
                var get = model.Value;
                var views = new[]
                {
                    new KeyValuePair<string, float>("front", 0f),
                    new KeyValuePair<string, float>("side", 90f),
                    new KeyValuePair<string, float>("back", 180f),
                };
                foreach (var view in views)
                {
                    // A local copy of the view for the step lambdas to capture.
                    var v = view;
                    S(who + " " + v.Key, () =>
                    {
                        var fig = get();
                        // A missing figure only skips the framing; the screenshot step still runs.
                        if (fig != null)
                        {
                            Solo(fig.transform);
                            Frame(fig.transform, v.Value);
                        }
                        return 0.15f;
                    });
                    S(who + " " + v.Key + " shot", () =>
                    {
                        Shot("m_" + who + "_" + v.Key);
                        Solo(null);
                        return 0.1f;
                    });
                }
            }

            S("head turn", () =>
            {
                var g = CityWorld.MarketFigures.Values.FirstOrDefault();
                if (g == null) return 0.1f;
                // The merchant is placed 2.2 m in front of the gladiator and 1.6 m to his right,
                // about 36° off his facing (atan 1.6/2.2). That is inside the ±60° neck limit. The
                // merchant is also set as the gladiator's look target.
                M.Teleport(g.transform.position + g.transform.forward * 2.2f + g.transform.right * 1.6f, 0f);
                g.LookAt = M.transform;
                Frame(g.transform, 30f, 2.6f);
                return 1.2f;
            });
            S("head turn shot", () =>
            {
                var g = CityWorld.MarketFigures.Values.FirstOrDefault();
                Shot("m_gladiator_head_turn");
                if (g != null)
                {
                    float neck = g.NeckYaw;
                    // The neck must have turned more than 15° without passing the limit, allowing
                    // half a degree of tolerance.
                    SelfTest.Expect(Mathf.Abs(neck) > 15f && Mathf.Abs(neck) <= 60.5f, "[models] a gladiator turns his head to the merchant (" + neck.ToString("F0") + "°, limit ±" + 60f.ToString() + ")");
                    // The merchant then moves 2.2 m straight behind him, and the next step expects
                    // the head to face near the front again.
                    M.Teleport(g.transform.position - g.transform.forward * 2.2f, 0f);
                }
                return 1.2f;
            });
            S("head behind", () =>
            {
                var g = CityWorld.MarketFigures.Values.FirstOrDefault();
                if (g != null)
                    SelfTest.Expect(Mathf.Abs(g.NeckYaw) < 35f, "[models] nobody turns his head backwards: with the merchant behind him he looks ahead (" + g.NeckYaw.ToString("F0") + "°)");
                // Prefers a walker moving faster than 0.3 m/s, so the shot shows walking.
                var walker = CityWorld.WalkerFigures.FirstOrDefault(x => x.Speed > 0.3f) ?? CityWorld.WalkerFigures.FirstOrDefault();
                if (walker != null) Frame(walker.transform, 70f, 3f);
                return 0.15f;
            });
            S("walker shot", () =>
            {
                Shot("m_citizen_walking");
                // Hands the camera back to normal control.
                CityController.CameraOverride = false;
                return 0.1f;
            });

            S("idle", () =>
            {
                At("street");
                M.Yaw = M.transform.eulerAngles.y;
                return 1.2f;
            });
            S("start", () =>
            {
                // After 1.2 s at the street anchor, the merchant must be idle with speed under
                // 0.05 m/s.
                SelfTest.Expect(M.Figure.Speed < 0.05f && M.Figure.Pose == FigurePose.Idle, "[anim] standing still: idle pose, no steps (speed " + M.Figure.Speed.ToString("F2") + ")");
                Shot("a01_merchant_idle");
                // Three seconds of forward walking. The next steps sample its start, its middle
                // and its end.
                Walk(new Vector2(0f, 1f), 3f);
                return 0.15f;
            });
            S("starting", () =>
            {
                // Speed 0.15 s after the walk began. It must stay under 1.615 m/s, 85% of the 1.9
                // m/s pace, to count as a smooth start.
                _maxSpeedEarly = M.Figure.Speed;
                // The slide measure restarts here so the start-up is left out, and 24 diagnostic
                // lines are written while he walks.
                _diag = 24;
                _footTravel = _bodyTravel = 0f;
                _lastFoot = Vector3.zero;
                return 1.6f;
            });
            S("walking", () =>
            {
                // Slide ratio over the last 1.6 s. If the body barely moved, the ratio counts as
                // 1, which fails the 30% limit.
                float slide = _bodyTravel > 0.01f ? _footTravel / _bodyTravel : 1f;
                SelfTest.Expect(_maxSpeedEarly < 1.615f, "[anim] he starts walking smoothly (" + _maxSpeedEarly.ToString("F2") + " m/s after 0.15 s, " + 1.9f.ToString() + " at pace)");
                SelfTest.Expect(slide < 0.3f, $"[anim] walking: legs move with the ground, the planted foot does not slide ({slide:P0} of the body's travel)");
                Shot("a02_merchant_walk");
                // A 2.2 s run. The next two steps wait 0.8 s and 1.3 s, so the "ran" check lands
                // at 2.1 s, while he is still running, and "stopping" runs 0.2 s later, just after
                // the input is cleared.
                Walk(new Vector2(0f, 1f), 2.2f, true);
                _footTravel = _bodyTravel = 0f;
                _lastFoot = Vector3.zero;
                return 0.8f;
            });
            S("running", () =>
            {
                Shot("a03_merchant_run");
                return 1.3f;
            });
            S("ran", () =>
            {
                float slide = _bodyTravel > 0.01f ? _footTravel / _bodyTravel : 1f;
                // Running speed must exceed 3 m/s, with the planted foot sliding less than 35% of
                // the body's travel.
                SelfTest.Expect(M.Figure.Speed > 3f && slide < 0.35f, $"[anim] fast walk: {M.Figure.Speed:F1} m/s, longer strides, the planted foot slides {slide:P0}");
                _mark = new Vector3(M.Figure.Speed, 0f, 0f);
                return 0.2f;
            });
            S("stopping", () =>
            {
                // Just after the input ends he must still move faster than 0.5 m/s, which shows he
                // is slowing down rather than stopping dead.
                SelfTest.Expect(M.Figure.Speed > 0.5f, "[anim] he slows down instead of stopping dead (" + M.Figure.Speed.ToString("F2") + " m/s right after letting go)");
                return 1.2f;
            });
            S("stopped", () =>
            {
                SelfTest.Expect(M.Figure.Speed < 0.05f, "[anim] stopped: back to idle");
                _turnShuffleFrames = 0;
                _mark = M.transform.position;
                _lastYaw = M.transform.eulerAngles.y;
                // A short 0.45 s backwards input from a standstill: he should turn round rather
                // than step away.
                Walk(new Vector2(0f, -1f), 0.45f);
                return 0.5f;
            });
            S("turned", () =>
            {
                var moved = M.transform.position - _mark; moved.y = 0f;
                Shot("a04_merchant_turn");
                // Moving less than 0.35 m with more than three turning frames counts as turning on
                // the spot.
                SelfTest.Expect(moved.magnitude < 0.35f && _turnShuffleFrames > 3, $"[anim] reversing: he turns on the spot with small steps first ({moved.magnitude:F2} m moved, {_turnShuffleFrames} turning frames)");
                return 1.2f;
            });
            S("interact", () =>
            {
                int gestures = M.Figure.GesturesPlayed;
                var trader = CityWorld.Get("trader");
                if (trader != null)
                {
                    // Teleports him 1.3 m in front of the trader, facing the trader, before using
                    // him.
                    M.Teleport(trader.Position - CityWorld.Trader.transform.forward * -1.3f, CityWorld.Trader.transform.eulerAngles.y + 180f);
                    CityWorld.Use(trader);
                }
                // Checked right after the use call, so the gesture must already have started.
                SelfTest.Expect(M.Figure.GesturesPlayed > gestures && M.Figure.Gesture == FigureGesture.Interact, "[anim] pressing E: the merchant reaches out (interact gesture)");
                return 0.4f;
            });
            S("talk", () =>
            {
                Shot("a05_talk_trader");
                var trader = CityWorld.Trader;
                SelfTest.Expect(trader != null && trader.Pose == FigurePose.Talk && trader.FaceTarget == M.transform, "[anim] the trader stops his business and turns to the visitor to talk");
                NPCDialogueSystem.Close();
                // Foot and yaw sampling end here.
                _sampleFeet = false;
                return 0.3f;
            });
            S("npc watch", () =>
            {
                // Crowd sampling starts and every crowd measure is reset. The trader's gesture
                // count goes into _mark.x. The watch lasts the 1 + 0.5 + 11 s of this step and the
                // next two, about 12.5 s.
                _sampleNpcs = true;
                _minGap = float.MaxValue;
                _maxNeck = 0f;
                _maxSideways = 0f;
                _sideSamples = 0;
                _blowTimes.Clear();
                _blowsSeen = CityWorld.Smith != null ? CityWorld.Smith.Blows : 0;
                int gestures = CityWorld.Trader != null ? CityWorld.Trader.GesturesPlayed : 0;
                _mark = new Vector3(gestures, 0f, 0f);
                At("forge");
                M.Yaw = M.transform.eulerAngles.y;
                var smith = CityWorld.Smith;
                if (smith != null) Frame(smith.transform, 60f, 2.8f);
                return 1f;
            });
            S("smith raise", () =>
            {
                Shot("a06_smith");
                return 0.5f;
            });
            S("smith strike", () =>
            {
                Shot("a07_smith_b");
                return 11f;
            });
            S("npc results", () =>
            {
                var gaps = _blowTimes.Zip(_blowTimes.Skip(1), (a, b) => b - a).ToList();
                // Blows must come in series with pauses: at least four blows, with at least one
                // gap under 1.2 s and one over 2 s. For example, times 0, 0.9, 1.8 and 4.2 give
                // gaps of 0.9, 0.9 and 2.4, which pass.
                bool rhythm = _blowTimes.Count >= 4 && gaps.Any(g => g < 1.2f) && gaps.Any(g => g > 2f);
                SelfTest.Expect(rhythm, $"[anim] smith: hammer blows on the anvil in series with pauses ({_blowTimes.Count} blows, gaps {string.Join(" ", gaps.Select(g => g.ToString("F1")).ToArray())})");
                SelfTest.Expect(_traderGestures > (int)_mark.x, "[anim] trader: waits and makes small gestures (" + (_traderGestures - (int)_mark.x) + " in 12 s)");
                // More than 50 measured walker movements are required, so an empty street cannot
                // pass without data.
                SelfTest.Expect(_sideSamples > 50 && _maxSideways < 25f, $"[anim] citizens walk forwards only (largest angle between facing and movement {_maxSideways:F0}°, {_sideSamples} samples)");
                SelfTest.Expect(_minGap > 0.5f, $"[anim] citizens never walk into anyone (closest {_minGap:F2} m)");
                SelfTest.Expect(_maxNeck <= 60.5f, $"[anim] no head turns past ±{60f}° (largest {_maxNeck:F0}°)");
                var off = new List<string>();
                foreach (var f in AllFigures())
                {
                    // The merchant and sitting or sleeping figures are left out, as are figures
                    // with no ground found beneath them.
                    if (f == null || f == M.Figure || f.Pose == FigurePose.Sit || f.Pose == FigurePose.Sleep) continue;
                    float ground = GroundY(f.transform.position);
                    if (float.IsNaN(ground)) continue;
                    float foot = Mathf.Min(f.Foot(true).y, f.Foot(false).y);
                    // The root must be within 0.08 m of the ground, and the lower foot between
                    // 0.12 m below and 0.2 m above it.
                    if (Mathf.Abs(f.transform.position.y - ground) > 0.08f || foot < ground - 0.12f || foot > ground + 0.2f)
                        off.Add(f.name + $" (root {f.transform.position.y:F2}, foot {foot:F2}, ground {ground:F2})");
                }
                // At most four offenders are named in the message.
                SelfTest.Expect(off.Count == 0, "[anim] every standing NPC is on the ground, nobody sunk or floating" + (off.Count > 0 ? ": " + string.Join("; ", off.Take(4).ToArray()) : ""));
                _sampleNpcs = false;
                CityController.CameraOverride = false;
                return 0.2f;
            });
            S("smith talks", () =>
            {
                // Using the smith must interrupt his hammering; the step waits 2.2 s.
                CityWorld.Use(CityWorld.Get("smith"));
                return 2.2f;
            });
            S("smith turned", () =>
            {
                var smith = CityWorld.Smith;
                var toMerchant = M.transform.position - smith.transform.position; toMerchant.y = 0f;
                // He must be in the talk pose and face the merchant within 20°, measured
                // horizontally.
                SelfTest.Expect(smith.Pose == FigurePose.Talk && Vector3.Angle(smith.transform.forward, toMerchant) < 20f,
                    "[anim] the smith puts the hammer down and turns to the merchant (" + Vector3.Angle(smith.transform.forward, toMerchant).ToString("F0") + "° off)");
                Shot("a08_smith_talks");
                NPCDialogueSystem.Close();
                // 3 s after the dialogue closes, he must be hammering again at his home yaw,
                // within 5°.
                return 3f;
            });
            S("smith back", () =>
            {
                var smith = CityWorld.Smith;
                SelfTest.Expect(smith.Pose == FigurePose.Hammer && Mathf.Abs(Mathf.DeltaAngle(smith.transform.eulerAngles.y, smith.HomeYaw)) < 5f, "[anim] after the talk the smith goes back to his anvil and hammer");
                return 0.1f;
            });

            S("injure", () =>
            {
                var g = Game.Gladiator(_hero);
                // The hero is given a known set of injuries: a permanently severed right forearm,
                // a deep chest wound and a fractured left thigh. The heal quote and the regrowth
                // checks rely on the severed forearm.
                g.Injuries.Clear();
                g.Injuries.Add(new InjuryRecord { Region = BodyRegion.ForearmR, State = InjuryState.Severed, Permanent = true });
                g.Injuries.Add(new InjuryRecord { Region = BodyRegion.Chest, State = InjuryState.DeepWound, DaysLeft = 3 });
                g.Injuries.Add(new InjuryRecord { Region = BodyRegion.ThighL, State = InjuryState.Fractured, DaysLeft = 5 });
                Game.Save();
                At("churchIn");
                M.Yaw = M.transform.eulerAngles.y;
                return 0.3f;
            });
            S("priest list", () =>
            {
                int gold = Game.State.Gold;
                // He stands 1.5 m in front of the priest, facing him, before the priest is used.
                M.Teleport(CityWorld.Priest.transform.position + CityWorld.Priest.transform.forward * 1.5f, CityWorld.Priest.transform.eulerAngles.y + 180f);
                CityWorld.Use(CityWorld.Get("priest"));
                // Gold is compared before and after opening the list, so opening it must cost
                // nothing.
                SelfTest.Expect(NPCDialogueSystem.IsOpen && Game.State.Gold == gold, "[heal] talking to the priest and opening the list charges nothing");
                _mark = new Vector3(gold, 0, 0);
                return 1.5f;
            });

            S("heal", () =>
            {
                Shot("h00_priest_list");
                // Quote and gold are read before paying, so the charge can be checked against the
                // quote.
                var quote = Game.QuoteHeal(_hero);
                int gold = Game.State.Gold;
                _stages.Clear(); _stageShots = 0;
                // Every stage name is kept for the order check at the end.
                ChurchHealingManager.OnStage = stage =>
                {
                    _stages.Add(stage);
                    // At most fourteen pictures trace the stages as they come.
                    if (_stageShots < 14) { _stageShots++; Shot("h" + _stageShots.ToString("00") + "_" + stage); }
                };
                var first = CityLocations.HealWithCeremony(_hero);
                // A second request while the ceremony is still running must be refused and charge nothing.
                var second = CityLocations.HealWithCeremony(_hero);
                var healedNow = Game.Gladiator(_hero);
                // The charge must equal the quoted total exactly, and a lost forearm plus wounds
                // must cost at least 250.
                bool onceOnly = first.Ok && quote.Total >= 250 && Game.State.Gold == gold - quote.Total;
                SelfTest.Expect(onceOnly, "[heal] paid once, exactly as quoted (" + quote.Total + " for a lost forearm + wounds): gold " + gold + " → " + Game.State.Gold);
                SelfTest.Expect(!second.Ok && Game.State.Gold == gold - quote.Total, "[heal] a second request during the ceremony is refused (" + second.Error + "), nothing charged twice");
                // Applied before the animation: his save already shows the healed body.
                SelfTest.Expect(healedNow.Injuries.Count == 0 && Game.IsFit(healedNow), "[heal] the result is applied and saved before the animation starts (no injuries, fit)");
                // The camera looks across the line from the heal point to the priest. side is the
                // horizontal direction at right angles to that line. The merchant stands 2.6 m to
                // one side, facing the middle. The camera stands 3.3 m to the other side at 1.6 m
                // height, aiming 1.1 m above the midpoint.
                var hpos = CityWorld.Anchor("churchHeal", out _);
                var ppos = CityWorld.Priest.transform.position;
                var mid = (hpos + ppos) * 0.5f;
                var side = Vector3.Cross(Vector3.up, (ppos - hpos).normalized);
                M.Teleport(mid - side * 2.6f, Quaternion.LookRotation(side).eulerAngles.y);
                CityController.CameraOverride = true;
                M.Cam.transform.position = mid + side * 3.3f + Vector3.up * 1.6f;
                M.Cam.transform.LookAt(mid + Vector3.up * 1.1f);
                return 0.5f;
            });

            // The beam is the priest staff's own TABS heal effect, from the staff to the gladiator.
            Wait("beam on", () => ChurchHealingManager.Beam != null, 6f);
            // Beam details are written to the log first, so a failed check can be read there.
            S("beam", () =>
            {
                var b = ChurchHealingManager.Beam;
                SelfTest.Write("   beam: " + ChurchHealingManager.BeamInfo + "; " + ChurchHealingManager.BeamInfo0 + (b != null ? $"; now from {b.GetPosition(0).ToString("F2")} to {b.GetPosition(b.positionCount - 1).ToString("F2")}, layer {b.gameObject.layer}, visible {b.isVisible}" : ""));
                // The beam must come from the E_PriestHeal prefab, be marked as original, and use
                // a material whose name starts with Heal.
                SelfTest.Expect(ChurchHealingManager.BeamPrefabName.StartsWith("E_PriestHeal") && ChurchHealingManager.BeamIsOriginal && b != null && b.sharedMaterial != null && b.sharedMaterial.name.StartsWith("Heal"),
                    "[heal] the beam is the priest staff's own TABS heal effect (" + ChurchHealingManager.BeamPrefabName + ", material " + (b != null && b.sharedMaterial != null ? b.sharedMaterial.name : "-") + ")");
                // BeamInfo lists the beam's components; neither Projectile nor AddTargetableEffect
                // may remain among them.
                SelfTest.Expect(!ChurchHealingManager.BeamInfo.Contains("Projectile") && !ChurchHealingManager.BeamInfo.Contains("AddTargetableEffect"),
                    "[heal] its gameplay parts (projectile, unit heal) are removed: only the picture remains");
                SelfTest.Expect(ChurchHealingManager.BeamFromStaff, "[heal] the beam starts at the staff's own shot point in the priest's hand");
                // A shown width above 0.02 counts as visible; the prefab width is only logged.
                SelfTest.Expect(ChurchHealingManager.BeamShownWidth > 0.02f, "[heal] the beam is visible (width " + ChurchHealingManager.BeamShownWidth.ToString("F3") + ", prefab width " + ChurchHealingManager.BeamWidth.ToString("F3") + ")");
                return 0.5f;
            });
            S("beam target", () =>
            {
                var b = ChurchHealingManager.Beam;
                var tgt = ChurchHealingManager.Target;
                if (b != null && tgt != null)
                {
                    var end = b.GetPosition(b.positionCount - 1);
                    // dTarget only goes into the message. The pass test is BeamOnTarget plus the
                    // geometric checks below.
                    float dTarget = Vector3.Distance(end, ChurchHealingManager.BeamEnd.position);
                    float dPlayer = Vector3.Distance(end, M.transform.position + Vector3.up);
                    // The beam's last point must be more than 0.6 m above the target's root,
                    // within 0.6 m of it horizontally, and more than 1 m from a point 1 m above
                    // the merchant.
                    bool atMedium = end.y > tgt.transform.position.y + 0.6f && Vector3.Distance(new Vector3(end.x, 0, end.z), new Vector3(tgt.transform.position.x, 0, tgt.transform.position.z)) < 0.6f;
                    SelfTest.Expect(ChurchHealingManager.BeamOnTarget && atMedium && dPlayer > 1f && ChurchHealingManager.BeamEnd.IsChildOf(tgt.transform),
                        $"[heal] the beam ends on the chosen gladiator ({dTarget:F2} m from his body point), not on the merchant ({dPlayer:F1} m away) or anyone else");
                    var priest = CityWorld.Priest;
                    var toTarget = tgt.transform.position - priest.transform.position; toTarget.y = 0;
                    // The priest must face the target within 10° horizontally with the staff
                    // raised, and stand 1 to 3.5 m from him.
                    SelfTest.Expect(Vector3.Angle(priest.transform.forward, toTarget) < 10f && priest.Pose == FigurePose.RaiseStaff, "[heal] the priest has turned to him and raised the staff");
                    var dist = (tgt.transform.position - priest.transform.position); dist.y = 0;
                    SelfTest.Expect(dist.magnitude > 1f && dist.magnitude < 3.5f, "[heal] the gladiator stands in front of the priest (" + dist.magnitude.ToString("F1") + " m)");
                }
                else SelfTest.Expect(false, "[heal] beam and target present");
                return 0.3f;
            });

            // The later limbBack stage is accepted too, so a fast ceremony does not time out here.
            Wait("limb growing", () => ChurchHealingManager.Stage == "halfGrown" || ChurchHealingManager.Stage == "limbBack", 12f);
            S("half grown", () =>
            {
                var tgt = ChurchHealingManager.Target;
                var hand = tgt != null ? tgt.Bone("M_Hand_Right") : null;
                var elbow = tgt != null ? tgt.Bone("M_Elbow_Right") : null;
                // Part-grown means the elbow's scale is already above 0.3 while the hand's world
                // scale is still below 0.9.
                bool forearmFirst = elbow != null && hand != null && elbow.localScale.x > 0.3f && hand.lossyScale.x < 0.9f;
                SelfTest.Expect(forearmFirst, "[heal] the forearm grows from the stump first, the hand comes last (forearm " + (elbow != null ? elbow.localScale.x.ToString("F2") : "-") + ", hand " + (hand != null ? hand.lossyScale.x.ToString("F2") : "-") + ")");
                return 0.1f;
            });
            Wait("limb back", () => ChurchHealingManager.Stage == "limbBack" || ChurchHealingManager.Stage == "flex", 10f);
            S("limb back", () =>
            {
                var tgt = ChurchHealingManager.Target;
                // Every bone found must be back at local scale 1, and the right weapon's world
                // scale must be above 0.5, which shows the axe in the regrown hand.
                var limb = tgt != null ? new[] { "M_Elbow_Right", "M_Hand_Right" }.Select(tgt.Bone).Where(b => b != null).ToList() : new List<Transform>();
                SelfTest.Expect(limb.Count >= 1 && limb.All(b => Mathf.Approximately(b.localScale.x, 1f)) && tgt.RightWeapon != null && tgt.RightWeapon.lossyScale.x > 0.5f,
                    "[heal] the whole arm is back with his own mesh, and his stone axe is in the new hand");
                return 0.1f;
            });
            Wait("flex", () => ChurchHealingManager.Stage == "flex" || ChurchHealingManager.Stage == "done", 8f);
            S("flexing", () =>
            {
                var tgt = ChurchHealingManager.Target;
                SelfTest.Expect(tgt != null && tgt.Gesture == FigureGesture.Flex, "[heal] he moves the restored arm (flex)");
                return 0.9f;
            });
            S("flex shot", () => { Shot("h30_flex_restored_arm"); return 0.1f; });
            // Allows up to 15 s for the ceremony to finish.
            Wait("scene done", () => !CityLocations.Busy, 15f);
            S("scene results", () =>
            {
                string[] order = { "arrive", "turned", "raised", "beam", "woundsGone", "stumpGlow", "growing", "halfGrown", "limbBack", "flex", "done" };
                int seen = 0;
                // The order is checked as a subsequence: each expected stage must appear after the
                // one before it, while other or repeated stages may come between. For example,
                // arrive, turned, turned, raised still counts the first three expected stages.
                foreach (var s in _stages) if (seen < order.Length && s == order[seen]) seen++;
                SelfTest.Expect(seen == order.Length, "[heal] the ceremony in order: " + string.Join(" → ", _stages.ToArray()));
                // Every wound shown on the body must also have been cleared.
                SelfTest.Expect(ChurchHealingManager.WoundsShown >= 1 && ChurchHealingManager.WoundsCleared == ChurchHealingManager.WoundsShown,
                    "[heal] his wounds were on his body and closed in the light (" + ChurchHealingManager.WoundsShown + ")");
                SelfTest.Expect(ChurchHealingManager.SegmentsGrown >= 2, "[heal] the limb grew segment by segment (" + ChurchHealingManager.SegmentsGrown + " segments)");
                SelfTest.Expect(CityWorld.Priest.Pose == CityWorld.Priest.DefaultPose && ChurchHealingManager.Beam == null && ChurchHealingManager.Target == null, "[heal] the light is gone, the priest has lowered the staff, the scene is cleared");
                SelfTest.Expect(NPCDialogueSystem.IsOpen, "[heal] the priest speaks again afterwards");

                ChurchHealingManager.OnStage = null;
                CityController.CameraOverride = false;
                // A second session is built over the same save file, with the catalog minus
                // champion-only and crafted items and the same endless setting, and then loaded.
                // Finding him uninjured there shows the heal reached the save, not only memory.
                var fresh = new GameSession(new SaveManager(Core.Mod.EndlessCareer.SavePath), Game.Config, Game.Catalog.Values.Where(i => !i.ChampionOnly && !i.Crafted));
                fresh.EnableEndless(Game.Endless);
                fresh.LoadOrCreate();
                SelfTest.Expect(fresh.Gladiator(_hero) != null && fresh.Gladiator(_hero).Injuries.Count == 0, "[heal] after a reload he is still healed");
                NPCDialogueSystem.Close();
                return 0.2f;
            });
            S("house figure", () =>
            {
                FigureAnimator fig;
                // House figures are keyed by gladiator id.
                var houseFigure = CityWorld.HouseFigures.TryGetValue(_hero, out fig) ? fig : null;
                var elbow = houseFigure != null ? houseFigure.Bone("M_Elbow_Right") : null;
                SelfTest.Expect(houseFigure != null && elbow != null && Mathf.Approximately(elbow.localScale.x, 1f) && houseFigure.Pose == FigurePose.Idle,
                    "[heal] in the school house he stands with both arms");
                return 0.1f;
            });
            S("to arena", () =>
            {
                At("arena");
                // StartBattle reports whether the fight was started.
                SelfTest.Expect(CityLocations.StartBattle(_hero), "[battle] the restored gladiator is sent into the next fight");
                return 1f;
            });
            Wait("fighting", () => ArenaController.Phase == ArenaPhase.Fighting, 60f);
            S("in battle", () =>
            {
                // His unit is found on either team by the gladiator id in its anatomy's runtime
                // profile.
                var unit = new[] { ArenaController.RedUnit, ArenaController.BlueUnit }.FirstOrDefault(u => u != null && u.GetComponent<GladiatorAnatomy>() != null && u.GetComponent<GladiatorAnatomy>().Runtime != null && u.GetComponent<GladiatorAnatomy>().Runtime.Profile.GladiatorId == _hero);
                var an = unit != null ? unit.GetComponent<GladiatorAnatomy>() : null;
                var held = unit != null ? unit.GetComponentInChildren<WeaponHandler>() : null;
                var hold = unit != null ? unit.GetComponentInChildren<HoldingHandler>() : null;
                // No region of his battle anatomy may be severed. His right hand must hold a
                // weapon, and he must not be disarmed.
                SelfTest.Expect(an != null && an.Regions.Values.All(r => !r.Severed), "[battle] in the arena his body is whole (no severed region)");
                SelfTest.Expect(held != null && held.rightWeapon != null && hold != null && hold.rightObject != null && !an.Disarmed,
                    "[battle] the restored right arm holds his weapon (" + (held != null && held.rightWeapon != null ? held.rightWeapon.name : "-") + ")");
                // Hip position at the start, or zero if there is none, for the movement check 4 s
                // later.
                _battleStart = an != null && an.Hip != null ? an.Hip.position : Vector3.zero;
                _lastBattleMove = 0f;
                SelfTest.Expect(Patches.TownCursorPatch.Skipped > 0, "[battle] battle camera and cursor are TABS' own again (town patch inactive)");
                // The patch's skip count goes into _mark.x. The next step expects the count
                // unchanged, meaning the patch skipped nothing during the fight.
                _mark = new Vector3(Patches.TownCursorPatch.Skipped, 0f, 0f);
                return 4f;
            });
            S("legs work", () =>
            {
                var unit = new[] { ArenaController.RedUnit, ArenaController.BlueUnit }.FirstOrDefault(u => u != null && u.GetComponent<GladiatorAnatomy>() != null && u.GetComponent<GladiatorAnatomy>().Runtime != null && u.GetComponent<GladiatorAnatomy>().Runtime.Profile.GladiatorId == _hero);
                var an = unit != null ? unit.GetComponent<GladiatorAnatomy>() : null;
                float moved = an != null && an.Hip != null ? Vector3.Distance(an.Hip.position, _battleStart) : 0f;
                // The hip must move more than 0.8 m in 4 s, unless the fight has already ended.
                SelfTest.Expect(moved > 0.8f || ArenaController.Phase != ArenaPhase.Fighting, "[battle] he walks on his legs in the fight (hip moved " + moved.ToString("F1") + " m in 4 s)");
                SelfTest.Expect(Patches.TownCursorPatch.Skipped == (int)_mark.x, "[battle] TABS' CursorManager runs normally during the battle");
                Shot("b01_battle_restored");
                return 0.5f;
            });
            // Allows up to 240 s for the fight to end and the result screen to show.
            Wait("result", () => ArenaController.Phase == ArenaPhase.Results && UI.BattleResultScreen.IsShown, 240f);
            S("back", () => { UI.BattleResultScreen.ClickBackToSchool(); return 1f; });
            Wait("back in town", () => CityController.IsActive && M != null, 90f);
            // After the arena, the town cursor is again told the window is focused.
            S("after battle", () => { TownCursor.SimulateFocused = true; return 0.5f; });
            S("cursor after battle", () =>
            {
                SelfTest.Expect(TownCursor.Captured && Cursor.lockState == CursorLockMode.Locked, "[cam] back from the arena the town camera has the cursor again");
                // A 100 X input held for 0.5 s must turn the camera by more than 30°.
                TownCursor.InjectedMouse = new Vector2(100f, 0f);
                _mark = new Vector3(M.Yaw, 0f, 0f);
                return 0.5f;
            });
            S("look after battle", () =>
            {
                SelfTest.Expect(Mathf.Abs(Mathf.DeltaAngle(_mark.x, M.Yaw)) > 30f, "[cam] and the mouse turns it");
                TownCursor.InjectedMouse = null;
                return 0.2f;
            });

            S("sleep", () =>
            {
                At("houseIn");
                // Sleeps for the current day; 1.6 s later he should be lying down.
                CityLocations.Sleep(Game.State.Day);
                return 1.6f;
            });
            S("lying", () =>
            {
                var hip = M.Figure.Bone("M_Hip");
                var bed = CityWorld.Anchor("bed", out _);
                Shot("a09_merchant_sleeps");
                // Lie must be above 0.9, with the hip between 0.1 m below and 0.5 m above the bed
                // anchor.
                bool lying = M.Figure.Lie > 0.9f && hip != null && hip.position.y < bed.y + 0.5f && hip.position.y > bed.y - 0.1f;
                SelfTest.Expect(lying, "[anim] sleeping: he lies down on the bed (lie " + M.Figure.Lie.ToString("F2") + ", hip " + (hip != null ? (hip.position.y - bed.y).ToString("F2") : "-") + " m above the mattress)");
                return 0.1f;
            });
            // Allows up to 15 s for the night to end.
            Wait("woken", () => !CityLocations.Busy, 15f);
            S("awake", () =>
            {
                SelfTest.Expect(M.Figure.Pose == FigurePose.Idle, "[anim] in the morning he gets up");
                return 1.5f;
            });
            S("standing", () =>
            {
                SelfTest.Expect(M.Figure.Lie < 0.1f, "[anim] standing again (lie " + M.Figure.Lie.ToString("F2") + ")");
                // Last step: focus simulation is cleared and the town is left. The next Tick finds
                // no steps left and reports completion.
                TownCursor.SimulateFocused = false;
                CityController.Leave();
                return 1f;
            });
        }
    }
}
