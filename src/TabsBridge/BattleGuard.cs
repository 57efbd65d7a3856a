using System;
using System.Linq;
using GladiatorManager.Arena;
using GladiatorManager.Core;
using GladiatorManager.Injury;
using GladiatorManager.UI;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    // A duel must not be interruptible and must not be able to stall. Two jobs:
    //
    //  1. FREEZE — a duel in which nobody moves and no health changes. We
    //     first GIVE THE DUEL BACK (wake the gladiators and push them towards
    //     each other), then — only if the duel still makes no progress — offer
    //     the spectator a rematch or an emergency exit. A fighter knocked out
    //     of the arena is put back on the sand.
    //
    //  2. ESCAPE — the menus' ways out of the battle are refused for the whole
    //     duel.
    //
    // Both are gated on `Protected`, so nothing is blocked outside a live duel.
    internal static class BattleGuard
    {
        // How far a fighter must move (metres) for the duel to count as
        // making progress.
        private const float ProgressDrift = 0.6f;

        // No movement and no change in health for this long (seconds) → the
        // duel is stalled: give it back to the AI.
        public static float RepairAfter = 20f;
        // Still nothing after the first recovery? Offer the spectator a way out
        // — but only after this many seconds.
        public static float OfferAfter = 40f;
        /// <summary>
        /// Every 5 s the red fighter's anatomy is saved as a checkpoint of the session; the blue
        /// fighter's is never snapshotted here.
        /// </summary>
        public const float CheckpointEvery = 5f;
        /// <summary>
        /// Compared with the session's restart count: after two restarts the offer drops the
        /// rematch and only the emergency exit remains.
        /// </summary>
        public const float MaxRestarts = 2f;

        public static int Blocked;
        public static int Repairs;   // first-line recoveries (gave the duel back)
        public static int Offers;    // times an exit offer was shown
        public static int Checkpoints;
        public static string LastBlocked = "";
        public static string Status = "";
        public static string Diag = "";
        // Set once an exit offer has been shown.
        public static bool Offering;
        // Self-test only: stop both fighters (kinematic + zero velocity) for a
        // moment to prove the freeze detector and the recovery actually fire.
        public static bool SimulateFreeze;
        // Self-test only: a key the exit offer treats as pressed.
        public static KeyCode SelfTestKey = KeyCode.None;

        /// <summary>
        /// Supervision state, cleared by Reset before each duel.
        /// </summary>
        private static float _checkpoint;
        private static float _noProgress;
        private static float _lastDist;
        private static float _hpSum;
        private static Vector3 _lastRed;
        private static Vector3 _lastBlue;
        private static int _threats;
        private static int _repairStage;

        /// <summary>
        /// Live from the intro through the finisher, and false as soon as the result is saved, so
        /// navigation after the duel passes. This relies on the enum order of ArenaPhase.
        /// </summary>
        public static bool Protected =>
            ArenaController.IsBusy && !ArenaController.ResultSaved &&
            ArenaController.Phase >= ArenaPhase.IntroCinematic &&
            ArenaController.Phase <= ArenaPhase.Finishing;

        // True when navigation away must be refused.
        public static bool Block(string what)
        {
            // The mod's own navigation runs with ArenaLock.InternalCall set and is let through.
            if (!Protected || ArenaLock.InternalCall) return false;
            Blocked++;
            LastBlocked = what;
            CinematicHud.Hint(Loc.T("guard.noExit"));
            Log.Info("[Guard] blocked during the duel: " + what);
            return true;
        }

        public static void Reset()
        {
            // The first checkpoint comes one full interval into the duel, not at once.
            _checkpoint = CheckpointEvery;
            _noProgress = 0f;
            // A negative distance means there is no baseline yet, so the first Detect counts as
            // progress and records the positions and health.
            _lastDist = -1f;
            _hpSum = -1f;
            _threats = 0;
            _repairStage = 0;
            Offering = false;
            Status = "";
            SimulateFreeze = false;
        }

        // One frame's worth of supervision. Called by the arena once the duel
        // is live — never before, so the pre-fight pose is not a "freeze".
        public static void Tick(float dt, Unit red, Unit blue)
        {
            var session = Mod.Session;
            var d = ArenaController.CurrentSession;
            // Without a session nothing is supervised, and the checkpoint timer does not run.
            if (session == null || d == null) return;

            _checkpoint -= dt;
            if (_checkpoint <= 0)
            {
                // The timer restarts at the full interval instead of carrying the overshoot, so
                // there is at most one checkpoint per frame.
                _checkpoint = CheckpointEvery;
                var anatomy = red != null ? red.GetComponent<GladiatorAnatomy>() : null;
                if (anatomy != null)
                {
                    session.Checkpoint(d.SessionId, anatomy.Snapshot());
                    Checkpoints++;
                }
            }

            Detect(dt, red, blue);
        }

        private static bool Lost(Unit u)
        {
            return u == null || u.data == null || u.data.mainRig == null;
        }

        private static void Detect(float dt, Unit red, Unit blue)
        {
            // While the self-test flag is on, the fighters are frozen again on every frame until
            // Nudge clears it.
            if (SimulateFreeze) Freeze(red, blue);

            // 1. A fighter is gone: the duel cannot go on, offer a way out.
            if (Lost(red) || Lost(blue))
            {
                // This runs on every frame while a fighter is missing, so the hint stays up and
                // the keys are polled each frame.
                Offer("a fighter vanished");
                return;
            }

            var centre = GladiatorArena.Center;
            float arenaR = GladiatorArena.Radius;

            // A fighter knocked out of the ring or through the floor goes back
            // on the sand.
            foreach (var u in new[] { red, blue })
            {
                Vector3 p = u.data.mainRig.position;
                Vector3 flat = p - centre; flat.y = 0;
                // Out of bounds means more than 3 m beyond the radius on the ground plane, or more
                // than 4 m below the centre. With a 10 m radius, a fighter at 13.5 m is put back.
                if (flat.magnitude > arenaR + 3f || p.y < centre.y - 4f)
                {
                    PutBack(u, centre);
                    Repairs++;
                    Status = "a fighter left the arena: put back";
                    Log.Warn("[Guard] " + u.name + " was outside the arena (" + flat.magnitude.ToString("F1") +
                             " m, y " + (p.y - centre.y).ToString("F1") + "): put back on the sand");
                }
            }

            Vector3 a = red.data.mainRig.position;
            Vector3 b = blue.data.mainRig.position;
            float dist = Vector3.Distance(a, b);
            float hp = red.data.health + blue.data.health;
            int threats = CombatSkillAI.All.Values.Where(x => x != null).Sum(x => x.Threats);

            // Any one test counts as progress. Each is measured against the baseline from the last
            // progress, not from the last frame, so a slow creep adds up: at 0.1 m/s a fighter
            // passes 0.6 m after 6 s.
            bool moved = _lastDist < 0 ||
                         Mathf.Abs(dist - _lastDist) > 0.4f ||
                         Vector3.Distance(a, _lastRed) > ProgressDrift ||
                         Vector3.Distance(b, _lastBlue) > ProgressDrift ||
                         Mathf.Abs(hp - _hpSum) > 0.5f;

            // Built before the baseline moves, so it shows the comparison that decided this frame.
            Diag = $"no progress {_noProgress:F1}s (stage {_repairStage}), " +
                   $"dist {_lastDist:F2}→{dist:F2}, red moved {Vector3.Distance(a, _lastRed):F2}, " +
                   $"blue moved {Vector3.Distance(b, _lastBlue):F2}, " +
                   $"hp {_hpSum:F0}→{hp:F0}, kinematic {red.data.mainRig.isKinematic}";

            if (moved)
            {
                // Progress restarts the stall timer but keeps _repairStage. A second stall in the
                // same duel gets no second nudge.
                _lastDist = dist;
                _lastRed = a;
                _lastBlue = b;
                _hpSum = hp;
                _threats = threats;
                _noProgress = 0f;
                return;
            }

            _noProgress += dt;

            // 2. Recovery: give the duel back to the gladiators before
            //    anything else.
            if (_noProgress > RepairAfter && _repairStage == 0)
            {
                // Stage 1 limits the nudge to once per Reset.
                _repairStage = 1;
                // The AI gets its own full window after the nudge before any offer is shown.
                _noProgress = 0f;
                Repairs++;
                Status = "no progress: AI nudged";
                Nudge(red, blue);
                Log.Warn("[Guard] no progress for " + RepairAfter + " s: fighters woken and pushed towards each other");
            }

            // 3. Last resort, and only after the AI has had its chance: offer
            //    the spectator a rematch or an emergency exit.
            if ((_repairStage > 0 && _noProgress > OfferAfter - RepairAfter && _noProgress > RepairAfter) ||
                _noProgress > OfferAfter)
                Offer("no progress for " + Mathf.RoundToInt(_noProgress) + " s");
        }

        private static void PutBack(Unit u, Vector3 centre)
        {
            var holder = u.data.GetComponent<RigidbodyHolder>();
            // With no rigidbody holder, the fighter is left where it is.
            if (holder == null) return;

            // Back in on the side it left by, two metres from the centre.
            var body = u.data.mainRig.position;
            // A fighter standing exactly over the centre has a zero direction and lands on the
            // centre itself.
            Vector3 side = centre + (body - centre).normalized * 2f;
            side.y = centre.y + 1.2f;

            // Every rig moves by the same offset, so the body keeps its pose. Velocities are
            // zeroed so it does not carry on out of the ring.
            Vector3 delta = side - body;
            foreach (var rig in holder.AllRigs)
                if (rig != null)
                {
                    rig.position += delta;
                    rig.velocity = Vector3.zero;
                }
        }

        private static void Nudge(Unit red, Unit blue)
        {
            // Both orders, so each fighter is pushed towards the other.
            foreach (var pair in new[] { new[] { red, blue }, new[] { blue, red } })
            {
                var holder = pair[0].data.GetComponent<RigidbodyHolder>();
                if (holder == null) continue;
                Vector3 dir = pair[1].data.mainRig.position - pair[0].data.mainRig.position;
                // Flattened so the push is horizontal only.
                dir.y = 0;
                dir.Normalize();
                foreach (var rig in holder.AllRigs)
                    if (rig != null)
                    {
                        rig.isKinematic = false;
                        rig.WakeUp();
                        // VelocityChange ignores mass: every rig gains 4 m/s towards the rival.
                        rig.AddForce(dir * 4f, ForceMode.VelocityChange);
                    }
            }
            // This ends the self-test freeze, so the recovery can be seen to work.
            SimulateFreeze = false;
        }

        private static void Freeze(Unit red, Unit blue)
        {
            foreach (var u in new[] { red, blue })
            {
                if (Lost(u)) continue;
                var holder = u.data.GetComponent<RigidbodyHolder>();
                if (holder == null) continue;
                foreach (var rig in holder.AllRigs)
                    if (rig != null)
                    {
                        rig.velocity = Vector3.zero;
                        rig.angularVelocity = Vector3.zero;
                        rig.isKinematic = true;
                    }
            }
        }

        /// <summary>
        /// Counted and logged once per Reset. The hint and the key polling repeat on every call.
        /// </summary>
        private static void Offer(string why)
        {
            if (!Offering)
            {
                Offering = true;
                Offers++;
                Status = "offered: " + why;
                Log.Warn("[Guard] possible battle error: " + why + " — rematch / emergency exit offered");
            }

            var d = ArenaController.CurrentSession;
            bool canRestart = d != null && d.Restarts < MaxRestarts;
            CinematicHud.Hint(Loc.T(canRestart ? "guard.offer" : "guard.offerExit"));

            // R: same duel again. End: emergency exit.
            if (canRestart && (Input.GetKeyDown(KeyCode.R) || SelfTestKey == KeyCode.R))
            {
                // A self-test key is consumed, so it acts only once.
                SelfTestKey = KeyCode.None;
                ArenaController.RestartDuel(why);
            }
            else if (Input.GetKeyDown(KeyCode.End) || SelfTestKey == KeyCode.End)
            {
                SelfTestKey = KeyCode.None;
                ArenaController.EmergencyExit(why);
            }
        }

        // ------------------------------------------------------------------
        // UI patches
        // ------------------------------------------------------------------

        // Escape menu: End Battle / Main Menu.
        [HarmonyPatch(typeof(EscapeMenuHandler), "EndBattle")]
        public static class EndBattlePatch
        {
            /// <summary>
            /// A Harmony prefix returning false skips the game's method.
            /// </summary>
            private static bool Prefix() => !Block("escape menu: end battle");
        }

        [HarmonyPatch(typeof(EscapeMenuHandler), "GoToMainMenu")]
        public static class MainMenuPatch
        {
            private static bool Prefix() => !Block("escape menu: main menu");
        }

        // The end-battle button is refused for the whole duel.
        [HarmonyPatch(typeof(BaseGameMode), "CanPressButtonToEndBattle")]
        public static class EndKeyPatch
        {
            /// <summary>
            /// A postfix overrides the game's answer, and only while the duel is protected.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (Protected && !ArenaLock.InternalCall)
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(BaseGameMode), "RestartMatch")]
        public static class RestartPatch
        {
            private static bool Prefix() => !Block("restart match");
        }

        [HarmonyPatch(typeof(BaseGameMode), "EnterPlacementMode")]
        public static class PlacementPatch
        {
            private static bool Prefix() => !Block("back to placement");
        }
    }
}
