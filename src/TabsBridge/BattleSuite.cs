/*
 * Runs an automated self-test that plays a series of arena duels one after another through the
 * mod's own screens, one frame at a time. Tick drives a small state machine (Setup, Arm, InBattle,
 * WaitMenu, Done) that only advances once a countdown timer runs out. While a battle runs, Probe
 * fires bursts of sandbox player actions and counts any that get past the arena lock. OnOutcome is
 * called from outside with each duel's result; AfterBattleChecks then checks cleanup and deaths
 * before the next Arm. Finish prints totals, asserts the lock held, and reloads the self-test save
 * slot to confirm persistence. All state is static and the counters are never reset, so they add
 * up over the whole run.
 */
namespace GladiatorManager.TabsBridge
{
    using System.Collections.Generic;
    using System.Linq;
    using Cinematic;
    using Core;
    using Domain;
    using Persistence;
    using Services;
    using UI;
    using Injury;
    using UnityEngine;
    using Landfall.TABS;
    using Landfall.TABS.GameMode;

    internal static class BattleSuite
    {
        /// <summary>
        /// When set, TabFixProbe also runs each frame of a battle. It leaves a duel stuck with the
        /// blue gladiator at zero health and checks that Tab finishes it. InBattle then holds the
        /// result screen until the Tab-driven result has been seen.
        /// </summary>
        public static bool TabFix;
        /// <summary>
        /// These Tab flags are set once and never cleared. The forced stuck duel therefore happens
        /// only in the first battle that reaches 3 seconds of Fighting.
        /// </summary>
        private static bool _broken;
        private static bool _tabSent;
        private static bool _tabResultSent;
        /// <summary>
        /// Set with the Tab press on the result screen and consumed by WaitMenu, which then skips
        /// clicking Back to School.
        /// </summary>
        private static bool _tabResultThisBattle;
        /// <summary>Number of automated battles (self test only).</summary>
        public static int Battles = 20;

        /// <summary>
        /// Done has no case in Tick, so once Finish sets it the switch does nothing more.
        /// </summary>
        private enum Step { Setup, Arm, InBattle, WaitMenu, Done }
        private static Step _step = Step.Setup;
        /// <summary>
        /// Countdown shared by all steps; each step sets it to delay the next one. While it stays
        /// at zero or below, the current step is retried every frame.
        /// </summary>
        private static float _timer;
        /// <summary>
        /// Throttles Probe's intrusion bursts to one every 0.3 seconds of unscaled delta.
        /// </summary>
        private static float _probeTimer;
        private static int _index;
        private static string _gladiatorId;

        /// <summary>
        /// Highest unit count seen during locked frames; Finish expects at most 2.
        /// </summary>
        private static int _maxUnits;
        private static int _placementUiFrames;
        private static int _probeAttempts;
        /// <summary>
        /// Can rise twice in one burst: once if a third unit appeared, once if fewer than three
        /// attempts were blocked.
        /// </summary>
        private static int _probeSucceeded;
        private static int _possessed;
        private static int _lockedFrames;
        private static int _wins;
        private static int _losses;
        private static int _draws;
        private static int _deaths;
        private static int _cancels;
        private static UnitBlueprint _intruderBlueprint;
        /// <summary>
        /// Cleared at each Arm and printed by AfterBattleChecks, joined with '&gt;'.
        /// </summary>
        private static readonly HashSet<ArenaPhase> PhasesSeen = new HashSet<ArenaPhase>();
        private static RewardSummary _lastSummary;
        private static DuelResult _lastResult;
        private static bool _outcome;
        /// <summary>
        /// Names of screenshots already taken, so each one-off shot in Probe fires at most once.
        /// </summary>
        private static readonly HashSet<string> ShotsTaken = new HashSet<string>();
        private static bool _resultClicked;
        /// <summary>
        /// Start time and phase used by TimeIn, which tracks only one phase at a time.
        /// </summary>
        private static float _phaseStart;
        private static ArenaPhase _lastPhase;

        private static GameSession Game => Mod.Session;

        public static void Tick(float dt)
        {
            // The timer counts down every frame, but Probe runs every InBattle frame whether or
            // not the timer has expired.
            _timer -= dt;

            if (_step == Step.InBattle) Probe(dt);
            if (_timer > 0f) return;

            switch (_step)
            {
                case Step.Setup:
                    // Setup waits, retrying each frame, until the main menu and the mod's button
                    // exist.
                    if (MainMenuButtons.Instance == null || !MainMenuIntegration.ButtonPresent) return;
                    Game.NewGame();
                    Game.Config.DeathChance = 1f;
                    _intruderBlueprint = ContentLookup.Blueprint("UNIT_MEDIEVAL_SQUIRE");
                    EnsureGladiator();
                    _step = Step.Arm;
                    _timer = 1f;
                    break;

                case Step.Arm:
                    // _index counts battles started. With Battles = 20, the 21st Arm call finishes
                    // the suite instead of starting a battle.
                    if (_index >= Battles)
                    {
                        Finish();
                        break;
                    }
                    _index++;
                    ArenaCrowdChecks.OnArm(_index);
                    var g = Game.Gladiator(_gladiatorId);
                    // A maimed gladiator is sold and _gladiatorId cleared, so EnsureGladiator buys
                    // and equips a replacement.
                    if (g != null && Game.IsMaimed(g))
                    {
                        SelfTest.Write("   " + Loc.Name(g) + " is maimed, sold");
                        Game.SellGladiator(g.Id);
                        _gladiatorId = null;
                    }
                    EnsureGladiator();
                    int rested = 0;
                    // Rests at most 30 days. If the gladiator is still unfit after that, the
                    // battle starts anyway and only the log shows the rest count.
                    while (!Game.IsFit(Game.Gladiator(_gladiatorId)) && rested < 30)
                    {
                        Game.RestDay();
                        rested++;
                    }
                    if (rested > 0) SelfTest.Write("   rested " + rested + " days for injuries");

                    // The prepared session is used here only for the opponent's name in the log
                    // line.
                    var session = Game.GetOrPrepare(_gladiatorId, Difficulty.Easy);
                    _outcome = false;
                    PhasesSeen.Clear();
                    HubScreen.Open(HubScreen.Tab.Arena);
                    HubScreen.SelectGladiator(_gladiatorId);
                    HubScreen.SelectDifficulty(Difficulty.Easy);
                    SelfTest.Write("== Battle " + _index + "/" + Battles + ": " +
                                   Loc.Name(Game.Gladiator(_gladiatorId)) + " vs " + Loc.Name(session.Opponent));
                    SelfTest.Expect(HubScreen.ClickStartBattle(), "battle " + _index + " started");
                    _step = Step.InBattle;
                    break;

                case Step.InBattle:
                    // Normally the result screen moves on to WaitMenu after 0.6 s. With TabFix it
                    // stays in InBattle until TabFixProbe has seen and Tab-pressed a result
                    // screen.
                    if (ArenaController.Phase == ArenaPhase.Results && BattleResultScreen.IsShown)
                    {
                        if (!TabFix || _tabResultSent)
                        {
                            if (_index == 1) Shot("result");
                            _timer = 0.6f;
                            _step = Step.WaitMenu;
                            _resultClicked = false;
                            break;
                        }
                    }
                    // Reaching Idle or ReturningToSchool without OnOutcome having fired counts as
                    // a cancel. _resultClicked is set because the arena is already leaving and
                    // there is no result button to press.
                    if (ArenaController.Phase == ArenaPhase.Idle || ArenaController.Phase == ArenaPhase.ReturningToSchool)
                    {
                        if (!_outcome)
                        {
                            _cancels++;
                            SelfTest.Expect(false, "battle " + _index + " ended without a result (" + ArenaController.LastCancelReason + ")");
                        }
                        _step = Step.WaitMenu;
                        _resultClicked = true;
                    }
                    break;

                case Step.WaitMenu:
                    // In the Tab scenario, Tab on the result screen already returned to school.
                    // The click is skipped and the flag consumed, and the next frame goes straight
                    // to waiting for Idle.
                    if (TabFix && !_resultClicked && _tabResultThisBattle)
                    {
                        _tabResultThisBattle = false;
                        _resultClicked = true;
                        break;
                    }
                    // Back to School is clicked exactly once, then the step waits 0.5 s before
                    // polling.
                    if (!_resultClicked)
                    {
                        _resultClicked = true;
                        BattleResultScreen.ClickBackToSchool();
                        _timer = 0.5f;
                        break;
                    }
                    // Polls every frame until the arena is Idle and the main menu is back. Only
                    // then are the per-battle checks run and the next battle armed.
                    if (ArenaController.Phase != ArenaPhase.Idle || MainMenuButtons.Instance == null) break;
                    AfterBattleChecks();
                    _step = Step.Arm;
                    _timer = 1.5f;
                    break;
            }
        }

        /// <summary>
        /// Returns at once while the current gladiator still exists. Otherwise it grants 2000 gold
        /// and saves, then buys the cheapest market gladiator. First throws if the market is still
        /// empty after a refresh.
        /// </summary>
        private static void EnsureGladiator()
        {
            var s = Game.State;
            if (_gladiatorId != null && Game.Gladiator(_gladiatorId) != null) return;
            s.Gold += 2000;
            Game.Save();

            if (s.Market.Count == 0) Game.RefreshMarket(true);
            var cheapest = s.Market.OrderBy(o => o.Price).First();
            Game.BuyGladiator(cheapest.Gladiator.Id);
            _gladiatorId = cheapest.Gladiator.Id;

            string[] kit = { "gladius", "smallshield", "gladiatorhelmet", "chest1", "gladiatorpants" };
            // Each kit piece reuses an unequipped copy from inventory when there is one. Otherwise
            // it buys one and takes the last inventory entry as the new item.
            foreach (var id in kit)
            {
                var item = s.Inventory.FirstOrDefault(i => i.DefId == id && i.EquippedBy == null);
                if (item == null)
                {
                    Game.BuyItem(id);
                    item = s.Inventory.Last();
                }
                Game.Equip(_gladiatorId, item.InstanceId);
            }
            SelfTest.Write("New gladiator " + _gladiatorId + " equipped with " +
                           Game.Gladiator(_gladiatorId).Equipment.Count + " items");
        }

        /// <summary>
        /// Called every frame in InBattle. It counts lock-related frames, takes timed screenshots
        /// in the first battle, and at most every 0.3 s tries four player actions against the
        /// running sandbox mode.
        /// </summary>
        private static void Probe(float dt)
        {
            var phase = ArenaController.Phase;
            PhasesSeen.Add(phase);
            var mode = ArenaController.CurrentMode();
            bool inScene = TABSSceneManager.IsInGameScene();

            // This relies on the enum order. Every phase from LoadingArena through Results,
            // inclusive, counts as the locked span.
            if ((int)phase >= (int)ArenaPhase.LoadingArena && (int)phase <= (int)ArenaPhase.Results && inScene)
            {
                _lockedFrames++;
                // Any locked-span frame in the scene without ArenaLock engaged is logged as a
                // failed expectation.
                if (!ArenaLock.Engaged) SelfTest.Expect(false, "lock engaged during " + phase);
                // Placement UI only counts when the loading overlay is not covering it.
                if (ArenaLock.PlacementUiVisible(mode) && !LoadingOverlay.Covering) _placementUiFrames++;
                _maxUnits = System.Math.Max(_maxUnits, ArenaController.UnitCount);
            }

            // Screenshots are taken only in battle 1. Each one waits until the phase has lasted
            // long enough, for example intro_b at more than 2.6 s into IntroCinematic.
            if (_index == 1)
            {
                if (phase == ArenaPhase.LoadingArena && inScene && !ShotsTaken.Contains("loading")) Shot("loading");
                if (phase == ArenaPhase.IntroCinematic && !ShotsTaken.Contains("intro_a") && TimeIn(phase) > 0.9f) Shot("intro_a");
                if (phase == ArenaPhase.IntroCinematic && !ShotsTaken.Contains("intro_b") && TimeIn(phase) > 2.6f) Shot("intro_b");
                if (phase == ArenaPhase.Fighting && !ShotsTaken.Contains("fight_a") && TimeIn(phase) > 1.5f) Shot("fight_a");
                if (phase == ArenaPhase.Fighting && !ShotsTaken.Contains("fight_b") && TimeIn(phase) > 5f) Shot("fight_b");
                if (phase == ArenaPhase.Finishing && !ShotsTaken.Contains("finisher") && TimeIn(phase) > 0.8f) Shot("finisher");
            }

            // TimeIn restarts its clock whenever it sees a different phase. Every call in this
            // method passes the same phase, so the timings agree within a frame.
            ArenaCrowdChecks.Probe(dt, phase, TimeIn(phase), Shot);
            if (TabFix) TabFixProbe(phase);

            _probeTimer -= dt;
            // A burst runs only in a SandboxGameMode inside the game scene, within the locked
            // phase span, once the throttle has expired.
            if (_probeTimer > 0f || !inScene || !(mode is SandboxGameMode) ||
                (int)phase < (int)ArenaPhase.LoadingArena || (int)phase > (int)ArenaPhase.Results) return;
            _probeTimer = 0.3f;

            int before = ArenaController.UnitCount;
            int blockedBefore = ArenaLock.BlockedAttempts;
            // Four attempts per burst: StartGame, OnClearedTeam, placing a squire 10 units above
            // the origin, and possessing the red unit. Each is wrapped so an exception just means
            // that attempt did nothing.
            _probeAttempts += 4;

            try { mode.StartGame(); } catch { }
            try { mode.OnClearedTeam(Team.Blue); } catch { }
            try
            {
                if (mode.Brush != null && _intruderBlueprint != null)
                    mode.Brush.PlaceUnitInternal(_intruderBlueprint, Team.Blue, new Vector3(0f, 10f, 0f),
                        Quaternion.identity, true, null, false, false, false, 0);
            }
            catch { }
            try
            {
                var possess = Object.FindObjectOfType<CameraAbilityPossess>();
                var unit = ArenaController.RedUnit;
                if (possess != null && unit != null)
                {
                    possess.EnterUnit(unit);
                    // Possession counts as working only if the camera ability really reports the
                    // red unit as current.
                    if (possess.currentUnit == unit) _possessed++;
                }
            }
            catch { }

            // The lock must have blocked at least three of the four attempts. For example,
            // BlockedAttempts going from 10 to 12 leaves locked false and counts as a success.
            bool locked = ArenaLock.BlockedAttempts - blockedBefore >= 3;
            int after = ArenaController.UnitCount;
            // Unit count may change transiently as the two gladiators fight; what
            // must never succeed is a third unit being added.
            if (after > before && after > 2) _probeSucceeded++;
            if (!locked) _probeSucceeded++;
        }

        /// <summary>
        /// Runs every frame of every battle when TabFix is on. The flags make each stage happen
        /// once per run.
        /// </summary>
        private static void TabFixProbe(ArenaPhase phase)
        {
            // SelfTestTab is cleared each frame, so a simulated Tab is held only for the single
            // frame it is set below.
            ArenaController.SelfTestTab = false;
            var blue = ArenaController.BlueUnit;
            // After 3 s of Fighting, blue health is set to 0 directly, which leaves the duel
            // without a death.
            if (phase == ArenaPhase.Fighting && !_broken && TimeIn(phase) > 3f && blue != null && blue.data != null)
            {
                _broken = true;
                blue.data.health = 0f;
                SelfTest.Write("   tabfix: blue health forced to 0 without a death");
            }
            // One second later, it checks that the director shows the localised finish hint,
            // screenshots it, and sends Tab.
            if (_broken && !_tabSent && phase == ArenaPhase.Fighting && TimeIn(phase) > 4f)
            {
                SelfTest.Expect(CinematicDirector.Instance != null && CinematicHud.CurrentHint == Loc.T("hint.finish"),
                    "tabfix: the hint \"press TAB to finish\" is shown (" + CinematicHud.CurrentHint + ")");
                Shot("tabfix_hint");
                _tabSent = true;
                ArenaController.SelfTestTab = true;
            }
            // After the result screen has shown for more than 1 s, Tab is sent again and WaitMenu
            // is told to skip its click.
            if (_tabSent && !_tabResultSent && phase == ArenaPhase.Results && BattleResultScreen.IsShown && TimeIn(phase) > 1f)
            {
                Shot("tabfix_result");
                _tabResultSent = true;
                _tabResultThisBattle = true;
                ArenaController.SelfTestTab = true;
            }
        }

        /// <summary>
        /// The first call for a new phase records the unscaled time and returns 0. Later calls for
        /// the same phase return the seconds since then.
        /// </summary>
        private static float TimeIn(ArenaPhase phase)
        {
            if (_lastPhase != phase) { _lastPhase = phase; _phaseStart = Time.unscaledTime; }
            return Time.unscaledTime - _phaseStart;
        }

        /// <summary>
        /// Records the result for InBattle and AfterBattleChecks and updates the tallies. Any
        /// result other than Win or Loss is counted as a draw.
        /// </summary>
        public static void OnOutcome(DuelResult result, RewardSummary summary)
        {
            _outcome = true;
            _lastResult = result;
            _lastSummary = summary;
            if (result == DuelResult.Win) _wins++;
            else if (result == DuelResult.Loss) _losses++;
            else _draws++;

            var director = CinematicDirector.Instance;
            // Director counters print as -1 when no director exists.
            SelfTest.Write(
                "   outcome " + result +
                ", gold +" + (summary != null ? summary.Gold : 0) +
                ", died=" + (summary != null && summary.Died) +
                ", director: shots=" + (director != null ? director.ShotChanges : -1) +
                " slowmo=" + (director != null ? director.SlowMotions : -1) +
                " strong=" + (director != null ? director.StrongHits : -1) +
                " danger=" + (director != null ? director.DangerMoments : -1) +
                " collisions=" + (director != null ? director.CollisionAdjustments : -1) +
                " maxStep=" + (director != null ? director.MaxStep : -1f).ToString("F2") +
                "m outOfFrame=" + (director != null ? director.OutOfFrameFrames : -1) +
                " cuts=" + (director != null ? director.Cuts : -1));
            // The full shot log is printed only for the first two battles.
            if (director != null && _index <= 2)
                SelfTest.Write("   shots: " + string.Join(" | ", director.ShotLog.ToArray()));
            foreach (var unit in new[] { ArenaController.RedUnit, ArenaController.BlueUnit })
            {
                var anat = unit != null ? unit.GetComponent<GladiatorAnatomy>() : null;
                if (anat != null) SelfTest.Write("   " + (unit == ArenaController.RedUnit ? "red " : "blue ") + anat.Name + ": " +
                    anat.Summary() + " (hits " + anat.Events.Count + ")");
            }
            if (director != null)
                SelfTest.Write("   x-ray scenes " + director.XRays + ", aborted " + director.XRayAborts +
                               ", failed " + director.XRayFailures);
            if (summary != null && summary.Injuries.Count > 0)
                SelfTest.Write("   carried: " + string.Join(", ", summary.Injuries
                    .Select(i => i.Region + " " + i.State + " " + i.DaysLeft + "d" + (i.Permanent ? " permanent" : "")).ToArray()));
        }

        /// <summary>
        /// Runs once the arena is Idle after each battle. It checks that the lock, camera scripts,
        /// director, HUD, overlay and time service were all released.
        /// </summary>
        private static void AfterBattleChecks()
        {
            // Checked after every battle, using the run-wide Tab flags and the latest result.
            if (TabFix)
            {
                SelfTest.Expect(_tabSent && _tabResultSent && _lastResult == DuelResult.Win &&
                                MainMenuButtons.Instance != null,
                    "tabfix: Tab finished the stuck duel as a win and Tab on the result screen returned to the school");
            }
            SelfTest.Expect(!ArenaLock.Engaged, "battle " + _index + ": lock released");
            SelfTest.Expect(!ArenaLock.DisabledCameraScriptNames.Any(), "battle " + _index + ": camera scripts handed back");
            SelfTest.Expect(CinematicDirector.Instance == null && !CinematicHud.Visible && !LoadingOverlay.Present,
                "battle " + _index + ": director, HUD and overlay gone");
            var time = ServiceLocator.GetService<Landfall.TABS.Services.ITimeService>() as Landfall.TABS.Services.TimeService;
            SelfTest.Expect(time != null && !time.IsLocked() && !time.IsPaused(),
                "battle " + _index + ": time service unlocked and running (timeScale " + Time.timeScale.ToString("F2")
                + ", target " + (time != null ? time.CurrentTargetTimeScale : -1f) + ")");
            ArenaCrowdChecks.AfterBattle(_index);
            var phases = string.Join(">", PhasesSeen.Select(p => p.ToString()).ToArray());
            SelfTest.Write("   phases: " + phases);

            // A death requires the gladiator to be gone from the barracks and listed last in
            // Fallen with at least one recorded fight. It also requires its gear to be unequipped,
            // and no inventory InstanceId to appear twice.
            if (_lastSummary != null && _lastSummary.Died)
            {
                _deaths++;
                var dead = _lastSummary.GladiatorId;
                var fallen = Game.State.Fallen.LastOrDefault();
                SelfTest.Expect(Game.Gladiator(dead) == null, "dead gladiator left the barracks");
                SelfTest.Expect(fallen != null && fallen.Gladiator.Id == dead && fallen.Gladiator.Wins +
                                fallen.Gladiator.Losses + fallen.Gladiator.Draws > 0,
                    "dead gladiator recorded in the hall of memory (" + (fallen != null ? fallen.CauseKey : "-") + ")");
                SelfTest.Expect(Game.State.Inventory.All(i => i.EquippedBy != dead) &&
                                Game.State.Inventory.Select(i => i.InstanceId).Distinct().Count() == Game.State.Inventory.Count,
                    "dead gladiator's gear back in storage, no duplicates");
                SelfTest.Expect(Game.GetOrPrepare(dead, Difficulty.Easy) == null, "dead gladiator cannot be sent to the arena");
                // The school tab is screenshotted only on the first death.
                if (_deaths == 1)
                {
                    HubScreen.Open(HubScreen.Tab.School);
                    Shot("hall_of_memory");
                }
                // Clearing the id makes the next Arm buy and equip a new gladiator.
                _gladiatorId = null;
            }
        }

        private static void Finish()
        {
            SelfTest.Write("SUITE " + _index + " battles: " + _wins + " wins, " + _losses + " losses, " + _draws +
                           " draws, " + _deaths + " deaths, " + _cancels + " cancelled");
            SelfTest.Write("SUITE probes: " + _probeAttempts + " player actions attempted during " + _lockedFrames +
                           " locked frames; succeeded " + _probeSucceeded + "; possessions " + _possessed +
                           "; placement UI visible frames " + _placementUiFrames + "; max units " + _maxUnits +
                           "; intruders removed " + ArenaController.IntrudersRemoved);
            // The suite passes the lock checks only if no burst ever succeeded or possessed,
            // placement UI never showed, and at most two units were ever on the field.
            SelfTest.Expect(_probeSucceeded == 0, "no player sandbox action ever succeeded during a gladiator battle");
            SelfTest.Expect(_possessed == 0, "possession never worked during a gladiator battle");
            SelfTest.Expect(_placementUiFrames == 0, "placement UI never visible during a gladiator battle");
            SelfTest.Expect(_maxUnits <= 2, "never more than the two gladiators on the field (max " + _maxUnits + ")");
            SelfTest.Expect(_cancels == 0, "every battle ended with a result");
            ArenaCrowdChecks.Finish();
            SelfTest.Write("SUITE injuries: weapon hits " + InjuryStats.Hits +
                           ", localized " + InjuryStats.Localized + " (contacts captured " + InjuryHitResolver.Captured +
                           ", consumed " + InjuryHitResolver.Consumed + "); cuts " + InjuryStats.Cuts +
                           ", deep " + InjuryStats.DeepWounds + ", fractures " + InjuryStats.Fractures +
                           ", crushed " + InjuryStats.Crushes + ", severed " + InjuryStats.Severs +
                           ", organ hits " + InjuryStats.OrganHits + ", fatal " + InjuryStats.FatalInjuries +
                           ", KO " + InjuryStats.KnockOuts + ", drops " + InjuryStats.WeaponsDropped +
                           ", stumbles " + InjuryStats.Stumbles + ", armour-stopped " + InjuryStats.ArmorBlocked);
            SelfTest.Write("SUITE regions: " + string.Join(", ", InjuryStats.ByRegion
                .OrderByDescending(kv => kv.Value).Select(kv => kv.Key + "=" + kv.Value).ToArray()));
            // At least 80% of hits must be localised. With 50 hits, 40 localised passes and 39
            // fails; with 0 hits it fails because Localized must be above zero.
            SelfTest.Expect(InjuryStats.Localized > 0 && InjuryStats.Localized >= InjuryStats.Hits * 0.8f,
                "weapon hits are localised on the body (" + InjuryStats.Localized + "/" + InjuryStats.Hits + ")");
            SelfTest.Expect(XRayScene.Built == XRayScene.Restored,
                "every X-ray scene restored (" + XRayScene.Built + ")");

            // A second session is built on the self-test slot file under persistentDataPath. Its
            // loaded fallen count and battle count must match the live state.
            var reloaded = new GameSession(new SaveManager(System.IO.Path.Combine(
                System.IO.Path.Combine(Application.persistentDataPath, "GladiatorManager"), "selftest_slot.json")), Game.Config, Game.Catalog.Values);
            reloaded.LoadOrCreate();
            SelfTest.Expect(reloaded.State.Fallen.Count == Game.State.Fallen.Count &&
                            reloaded.State.BattlesFought == Game.State.BattlesFought,
                "hall of memory and battle count survive reload (" + reloaded.State.Fallen.Count + " fallen, " +
                reloaded.State.BattlesFought + " battles)");
            _step = Step.Done;
            SelfTest.Finish("battle suite completed");
        }

        /// <summary>
        /// Records the name before capturing, so Probe's ShotsTaken checks see it.
        /// </summary>
        private static void Shot(string name)
        {
            ShotsTaken.Add(name);
            SelfTest.ShotNow(name);
        }
    }
}
