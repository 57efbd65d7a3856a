/*
 * Runs one arena battle inside the host game as a phase machine. StartBattle or StartDiagnostic
 * prepares fighter specs and loads the arena map. Tick, called every frame, then moves through
 * loading, spawning, intro, fighting, finishing and results, and Fail or ReturnToSchool leads back
 * to the main menu. All state is static and shared by every method, so only one battle can run,
 * and IsBusy turns away a second start. Game callbacks report deaths, knockouts, winners, boss
 * hits and scene loads, and Decide ends the Fighting phase by freezing anatomies and saving
 * rewards. A campaign layer adds allies, extra foes, a held ambusher and a boss level with a
 * scripted sacrifice, each step tracked by a CampaignStage.
 */
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Services;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Unity.Entities;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    // Battle start and cancel lifecycle.
    internal static class ArenaController
    {
        /// <summary>
        /// Map name resolved by ContentLookup.Map in LoadArena; if it is not found the start fails
        /// with "err.map".
        /// </summary>
        public const string ArenaMap = "Simulation_18_Arena";

        private const float SettleDelay = 0.5f;      // arena loaded, no unit events
        /// <summary>
        /// Countdown for the LoadingArena phase: if the sandbox placement state is not reached
        /// within this many seconds of capped frame time, the battle is aborted.
        /// </summary>
        private const float LoadTimeout = 60f;
        /// <summary>
        /// Time VerifyFighters has, polled every frame, to find the spawned units before the start
        /// is given up.
        /// </summary>
        private const float SpawnTimeout = 8f;
        private const float StartTimeout = 6f;
        private const float HalfDistance = 4f;
        /// <summary>
        /// Campaign level number that switches on team mode, the boss as the main opponent and,
        /// with a sacrifice, the scripted intro.
        /// </summary>
        private const int BossLevel = 10;

        /// <summary>
        /// The ArenaPhase values are compared with &gt;= and &lt;= here and in OnSceneLoaded, so
        /// their declared order is part of the logic.
        /// </summary>
        private static ArenaPhase _phase = ArenaPhase.Idle;
        /// <summary>
        /// Enter sets it, and it defaults to zero, so a phase only gets a real countdown when its
        /// caller passes one. Only the phases that test it need one.
        /// </summary>
        private static float _timer;                 // time left in the current phase
        /// <summary>
        /// Seconds spent in the current phase, summed from capped dt and reset to zero by every
        /// Enter, even when the phase stays the same.
        /// </summary>
        private static float _phaseTime;
        /// <summary>
        /// Countdown between intruder sweeps; GuardIntruders resets it to 0.25 s after each sweep.
        /// </summary>
        private static float _guardTimer;

        // Battle session
        private static BattleSession _session;       // null for the diagnostic battle
        /// <summary>
        /// Built in StartBattle and read when spawning, naming fighters on the HUD and banners, and
        /// logging.
        /// </summary>
        private static FighterSpec _redSpec;
        private static FighterSpec _blueSpec;
        private static Unit _red;                    // the player's gladiator
        private static Unit _blue;                   // the opponent
        private static float _battleGameTime;        // game time since the fight start
        /// <summary>
        /// Two clocks run side by side: game time uses Unity's scaled Time.deltaTime, so slow
        /// motion counts less, while real time adds the capped dt passed to Tick.
        /// </summary>
        private static float _battleRealTime;
        /// <summary>
        /// When set, nothing is recorded: no reward, no intruder sweeps, no finishing hints and no
        /// Tab skips.
        /// </summary>
        private static bool _diagnostic;

        /// <summary>
        /// Set by Decide and shown by ShowResults.
        /// </summary>
        private static DuelResult _result;
        private static string _resultReason;
        /// <summary>
        /// Non-null once Decide has saved the reward. Fail, OnRedFatal and ResultSaved read it to
        /// tell a saved result from an interrupted one.
        /// </summary>
        private static RewardSummary _summary;

        public static ArenaPhase Phase => _phase;
        public static string LastError { get; private set; }
        public static string LastCancelReason { get; private set; }
        /// <summary>
        /// Set true by ReturnToSchool and by Fail after a real (non-diagnostic) battle; other code
        /// reads and clears it when the menu appears.
        /// </summary>
        public static bool ReopenHubOnMenu;

        // Confirms the gladiator's death while the result is not yet saved.
        // In a team fight only the player's own gladiator (first red) counts.
        public static void OnRedFatal(string cause)
        {
            // SwapRed can move _red to an ally during a team fight, so a fatal blow on anyone but
            // the first red, the player's own gladiator, is ignored here.
            if (TeamMode && _redSide.Count > 0 && _red != _redSide[0])
                return;
            // Needs a real session whose result Decide has not yet saved; once _summary exists,
            // the saved result already carries the outcome.
            if (_session != null && _summary == null && Mod.Session != null)
                Mod.Session.ConfirmDeath(_session.SessionId, cause);
        }

        // Last-resort exit: aborts the battle like any other failure.
        public static void EmergencyExit(string why)
        {
            // Goes through Fail, which does nothing when the controller is idle or already
            // returning to the menu.
            Fail("emergency exit: " + why);
        }

        // Rematch against the same opponent: counts the restart, remembers the
        // gladiator (and the campaign level) and aborts the current bout.
        public static void RestartDuel(string why)
        {
            // A diagnostic battle has no session, so there is nothing to replay.
            if (_session == null)
                return;
            _session.Restarts++;
            RematchGladiatorId = _session.GladiatorId;
            // Example: Campaign "north" at CampaignLevel 3 gives "north:3"; with no campaign the
            // value is null.
            RematchCampaign = string.IsNullOrEmpty(_session.Campaign)
                ? null : _session.Campaign + ":" + _session.CampaignLevel;
            // The abort runs after the rematch fields are set. If no result was saved yet, Fail
            // hands the session to RecoverInterrupted with the "rematch:" reason.
            Fail("rematch: " + why);
        }
        public static string RematchGladiatorId;
        public static string RematchCampaign;           // "campaign:level" when the rematch continues a campaign
        /// <summary>
        /// Copy of the player's combat stats taken in Decide, kept after the battle ends.
        /// </summary>
        public static GladiatorManager.Services.CombatStats LastCombat;

        public static Unit RedUnit => _red;
        public static Unit BlueUnit => _blue;
        public static BattleSession CurrentSession => _session;
        public static bool ResultSaved => _summary != null;
        /// <summary>
        /// Reset to zero on each arena load; counts every unit destroyed by RemoveIntruders.
        /// </summary>
        public static int IntrudersRemoved { get; private set; }
        public static BattleInjuryReport LastRedReport { get; private set; }
        public static bool IsBusy => _phase != ArenaPhase.Idle;
        /// <summary>
        /// True from SpawningFighters through Results in declared enum order, the span where the
        /// controller has placed units in the game.
        /// </summary>
        public static bool OwnsCurrentBattle => _phase >= ArenaPhase.SpawningFighters && _phase <= ArenaPhase.Results;

        // Battle start
        public static bool StartBattle(BattleSession session)
        {
            // Cleared first so that a refused start reports only its own error.
            LastError = null;
            if (IsBusy)
            {
                LastError = "err.busy";
                return false;
            }
            // Per-battle subsystems are reset only after the busy check passes, so a refused start
            // leaves a running battle alone.
            BloodSystem.Clear();
            BattleGuard.Reset();
            SpearAmmo.Reset();
            DeathMomentRecorder.Reset();

            var game = Mod.Session;
            var gladiator = game.Gladiator(session.GladiatorId);
            // A missing gladiator fails before any phase change, so the controller stays Idle.
            if (gladiator == null) { LastError = "err.gone"; return false; }

            // Preparing makes IsBusy true while specs are built. If BeginBattle refuses, the phase
            // is set back to Idle directly.
            Enter(ArenaPhase.Preparing);
            bool ru = Core.Loc.IsRussian;
            // The red spec combines the gladiator's equipped item definitions and effective stats.
            // The blue spec is built from the session's opponent, its item ids and OpponentStats.
            _redSpec = FighterSpec.From(gladiator, game.EquippedDefs(gladiator), game.Effective(gladiator),
                                        Names.Get(gladiator.NameIndex, ru), Team.Red);
            _blueSpec = FighterSpec.From(session.Opponent, session.OpponentItems.Select(game.Def),
                                         game.OpponentStats(session), GameSession.FullName(session.Opponent, ru), Team.Blue);


            // The player carries the gladiator's stored ammo. The opponent gets the session's
            // spear count only if its items include "tribal_throwspear", and zero otherwise.
            _redSpec.Profile.Spears = game.AmmoOf(gladiator);
            _blueSpec.Profile.Spears = session.OpponentItems.Any(i => i == "tribal_throwspear") ? session.OpponentSpears : 0;
            // Endless rounds (Round > 0) get a round caption, or a champion caption with
            // ChampionStyle or the default title. Otherwise it is null. CampaignPrepare may
            // replace it right after.
            UI.CinematicHud.IntroCaption = session.Round > 0
                ? (session.Champion ? Core.Loc.T("endless.introChampion", session.Round, Core.Loc.T(session.ChampionStyle ?? "endless.champion")) : Core.Loc.T("endless.introRound", session.Round))
                : null;
            // Resets all campaign and team state and builds the extra specs before the session is
            // committed with BeginBattle.
            CampaignPrepare(session, game);
            // BeginBattle can refuse with an error key. The phase is then set straight back to
            // Idle, without Enter, so no phase change is logged.
            var begin = game.BeginBattle(session);
            if (!begin.Ok) { LastError = begin.Error; _phase = ArenaPhase.Idle; return false; }
            _session = session;
            _diagnostic = false;
            // The start succeeds only if the arena map load begins.
            return LoadArena();
        }

        // Opens the arena with no gladiator: 1v1 TABS placement stage, no XP
        // and no applied death.
        public static bool StartDiagnostic()
        {
            // The diagnostic start skips the gladiator lookup, spec building and BeginBattle
            // entirely.
            if (IsBusy)
                return false;
            Enter(ArenaPhase.Preparing);
            _diagnostic = true;
            _session = null;
            return LoadArena();
        }

        private static bool LoadArena()
        {
            // Shared by both starts; the map is looked up before any scene or UI state is touched.
            var map = ContentLookup.Map(ArenaMap);
            if (map == null)
            {
                LastError = "err.map";
                // Fail returns to the main menu, or goes straight to Idle if the menu scene is
                // already loaded.
                Fail("map not found");
                return false;
            }
            // The cover stays up through spawning until BeginIntro fades it out; Cleanup hides it
            // at once on abort or return.
            UI.LoadingOverlay.Show();
            // Engaged here and released in Cleanup, so every path that leaves the arena goes
            // through Cleanup.
            ArenaLock.Engage();
            GladiatorUnitFactory.ClearProfiles();
            // Fighter references from an earlier battle are dropped so the fighting checks cannot
            // see stale units.
            _blue = null;
            _red = null;
            _summary = null;
            IntrudersRemoved = 0;
            Core.Log.Info("[Arena] Loading " + ArenaMap + (_session != null ? " for " + _session.SessionId : " (diagnostic)"));
            CampaignPlayerDataHolder.StartedPlayingSandbox();
            // Switching to sandbox mode before the load matters because the LoadingArena step
            // waits for the current mode to be a SandboxGameMode.
            ServiceLocator.GetService<GameModeService>().SetGameMode<SandboxGameMode>();
            // The phase and its 60 s countdown are set before LoadMap, so Tick times the load from
            // the moment it is requested.
            Enter(ArenaPhase.LoadingArena, LoadTimeout);
            TABSSceneManager.LoadMap(map, true);
            return true;
        }

        // Per-frame driver
        public static void Tick(float dt)
        {
            // Each frame counts at most 0.1 s, so a long hitch (for example a 2 s scene-load
            // stall) uses up only 0.1 s of any timer or stalemate clock.
            dt = Mathf.Min(dt, 0.1f);
            if (_phase == ArenaPhase.Idle)
                return;
            _phaseTime += dt;
            _timer -= dt;
            // The self-test sees only the fight and the finishing hold.
            if (_phase == ArenaPhase.Fighting || _phase == ArenaPhase.Finishing)
                SelfTest.OnBattleTick(dt);

            try
            {
                var mode = CurrentMode();
                // With no mode or state manager, the state reads as the main menu, so checks for
                // placement or battle state fail safely.
                GameState state = (mode != null && mode.GameStateManager != null)
                    ? mode.GameStateManager.GameState : GameState.MainMenuState;

                // The placement UI is hidden on every frame from loading through results, in case
                // the game shows it again.
                if (mode != null && _phase >= ArenaPhase.LoadingArena && _phase <= ArenaPhase.Results)
                    ArenaLock.HidePlacementUi(mode);

                switch (_phase)
                {
                    case ArenaPhase.LoadingArena:
                        // Fighters spawn only when all five conditions hold: sandbox mode, in a
                        // game scene, in placement state, no placement routine running, and more
                        // than SettleDelay seconds in this phase.
                        if (mode is SandboxGameMode && TABSSceneManager.IsInGameScene() && state == GameState.PlacementState
                            && !PlacementBusy(mode) && _phaseTime > SettleDelay)
                        {
                            if (!SpawnFighters(mode))
                                Fail("spawn failed");
                            else
                                Enter(ArenaPhase.SpawningFighters, SpawnTimeout);
                        }
                        else if (_timer <= 0f)
                            Fail("arena did not load in time");
                        break;

                    case ArenaPhase.SpawningFighters:
                        // Polled every frame, because placed units can take a few frames to show
                        // up in the team system.
                        if (VerifyFighters())
                            BeginIntro();
                        else if (_timer <= 0f)
                            Fail("fighters did not appear");
                        break;

                    case ArenaPhase.IntroCinematic:
                        // Foreign units are swept during the intro as well as during the fight.
                        GuardIntruders(dt);
                        var director = Cinematic.CinematicDirector.Instance;
                        // With no director, because the cinematic camera is off or no camera was
                        // taken, the intro ends at once.
                        if (director == null || director.IntroFinished)
                        {
                            UI.CinematicHud.IntroTitles(false);
                            if (state != GameState.BattleState)
                            {
                                // StartGame is repeated every frame until the game reports
                                // BattleState.
                                ArenaLock.Internal(() => mode.StartGame());
                                // The limit counts from the start of the intro phase, so it covers
                                // the intro itself plus 6 s. Example: IntroSeconds 8 fails after
                                // 14 s in this phase.
                                if (_phaseTime > Mod.Session.Config.IntroSeconds + 6f)
                                    Fail("battle did not start");
                            }
                            else
                            {
                                // The fight countdown comes from the config, or 180 s if there is
                                // no game session. CampaignFightStart may raise it further.
                                Enter(ArenaPhase.Fighting, Mod.Session != null ? Mod.Session.Config.BattleTimeoutSeconds : 180f);
                                // The stalemate and auto-finish clocks start from zero for each
                                // fight.
                                _lastDamageSum = _sinceDamage = _finishedFor = 0f;
                                _battleGameTime = _battleRealTime = 0f;
                                if (director != null)
                                    director.StartFight();
                                InjuryProbe.OnFightStart(_red, _blue);
                                CampaignFightStart();
                                UI.CinematicHud.HealthBars(!_diagnostic);
                                Core.Log.Info("[Arena] Battle running");
                            }
                        }
                        break;

                    case ArenaPhase.Fighting:
                        _battleGameTime += Time.deltaTime;
                        _battleRealTime += dt;
                        GuardIntruders(dt);
                        CampaignTick(dt);
                        BattleGuard.Tick(dt, _red, _blue);
                        // Falling back to placement state mid-fight means the player left the
                        // battle, and it is aborted with no result.
                        if (state == GameState.PlacementState)
                            Fail("battle left by the player");
                        else if (_red == null || _blue == null)
                            Fail("a fighter vanished");
                        else if (_timer <= 0f)
                            Decide(DuelResult.Draw, "timeout");
                        else
                            CheckFinished(dt);
                        break;

                    case ArenaPhase.Finishing:
                        UI.CinematicHud.Hint(_diagnostic ? "" : Core.Loc.T("hint.skip"));
                        // The finishing hold ends when its timer runs out, set by Decide from the
                        // finisher time plus any X-ray time left, or early on Tab outside
                        // diagnostics.
                        if (_timer <= 0f || (!_diagnostic && TabPressed()))
                            ShowResults();
                        break;

                    case ArenaPhase.Results:
                        // Tab on the results screen acts like its back button.
                        if (!_diagnostic && UI.BattleResultScreen.IsShown && TabPressed())
                            UI.BattleResultScreen.ClickBackToSchool();
                        break;

                    case ArenaPhase.ReturningToSchool:
                        // OnSceneLoaded normally settles this phase when the menu arrives. After
                        // 30 s without it, cleanup runs again and the controller is forced idle.
                        if (_phaseTime > 30f)
                        {
                            Core.Log.Warn("[Arena] main menu did not load, forcing idle");
                            Cleanup("return timeout");
                            // Cleanup puts the previous phase back when it finishes, so Idle has
                            // to be set after it.
                            _phase = ArenaPhase.Idle;
                        }
                        break;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception in a phase step aborts the battle through Fail instead of leaving
                // the controller stuck.
                Core.Log.Error("[Arena] Tick in " + _phase.ToString(), ex);
                Fail("exception: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// SelfTestTab lets the self-test press Tab without a key.
        /// </summary>
        public static bool TabPressed() { return Input.GetKeyDown(KeyCode.Tab) || SelfTestTab; }
        public static bool SelfTestTab;

        // Battle resolution. Ends only on the monitored game facts:
        // one gladiator dead or down, a stalemate ended with Tab, or the timeout.
        private static bool Down(Unit u)
        {
            // A missing unit or missing data counts as down, as do either death flag and zero or
            // negative health.
            return u == null || u.data == null || u.data.Dead || u.dead || u.data.health <= 0f;
        }

        private static float HealthFraction(Unit u)
        {
            if (u == null || u.data == null)
                return 0f;
            // maxHealth is floored at 1 to avoid dividing by zero. Example: health 130 of 260
            // gives 0.5; with maxHealth 0 and health 5, the value clamps to 1.
            return Mathf.Clamp01(u.data.health / Mathf.Max(1f, u.data.maxHealth));
        }

        private static float _lastDamageSum;
        /// <summary>
        /// Seconds since the summed damage last rose, reaching StalemateSeconds offers the Tab
        /// stalemate ending.
        /// </summary>
        private static float _sinceDamage;
        private const float StalemateSeconds = 20f;
        private const float AutoFinishDelay = 3f;
        /// <summary>
        /// Seconds a fighter has stayed down without interruption, reaching AutoFinishDelay decides
        /// the bout.
        /// </summary>
        private static float _finishedFor;

        private static void CheckFinished(float dt)
        {
            // Diagnostic battles get no stalemate or auto-finish; they end through OnWinnerDecided
            // or the fight timeout.
            if (_diagnostic)
                return;
            // No finishing hints while a scripted campaign moment plays.
            if (Stage == CampaignStage.ScriptedStrike
                || Stage == CampaignStage.FirstGladiatorDeath
                || Stage == CampaignStage.Reinforcements
                || Stage == CampaignStage.AmbushJump)
            {
                // The hint is blanked and the down and stalemate checks are skipped for those
                // stages.
                UI.CinematicHud.Hint("");
                return;
            }
            // Stalemate clock: any new damage resets it
            float damage = 0f;
            // Damage after defense is summed over both current fighters; a fighter without a
            // GladiatorRuntime adds nothing.
            foreach (Unit fighter in new[] { _red, _blue })
            {
                var rt = fighter != null ? fighter.GetComponent<GladiatorRuntime>() : null;
                if (rt != null)
                    damage += rt.DamageTakenAfterDefense;
            }
            // Only a rise of more than 0.01 resets the clock. Example: 50.000 to 50.005 leaves it
            // running, and 50.000 to 51.200 restarts it.
            if (damage > _lastDamageSum + 0.01f)
            {
                _lastDamageSum = damage;
                _sinceDamage = 0f;
            }
            else
                _sinceDamage += dt;
            bool redDown = Down(_red);
            bool blueDown = Down(_blue);
            // This path catches a fighter that is down while no death or knockout callback has
            // decided the bout; if one had, the phase would no longer be Fighting.
            if (redDown || blueDown)
            {
                _finishedFor += dt;
                UI.CinematicHud.Hint(Core.Loc.T("hint.finish"));
                // Decides after 3 s of being continuously down, or at once on Tab.
                if (_finishedFor >= AutoFinishDelay || TabPressed())
                {
                    if (redDown && blueDown) Decide(DuelResult.Draw, "both down (fallback)");
                    else if (blueDown) Decide(DuelResult.Win, "blue down (fallback)", _blue, _red);
                    else Decide(DuelResult.Loss, "red down (fallback)", _red, _blue);
                }
                return;
            }
            // Getting back up resets the auto-finish count, so the 3 s must be continuous.
            _finishedFor = 0f;
            // After 20 s without new damage the stalemate hint shows; only Tab ends it, never the
            // clock alone.
            if (_sinceDamage >= StalemateSeconds)
            {
                UI.CinematicHud.Hint(Core.Loc.T("hint.stalemate"));
                if (TabPressed())
                {
                    float red = HealthFraction(_red);
                    float blue = HealthFraction(_blue);
                    // Health fractions within 0.02 are a draw. Example: 0.60 against 0.59 is a
                    // draw, while 0.70 against 0.50 is a win with blue as the loser.
                    if (Mathf.Abs(red - blue) < 0.02f) Decide(DuelResult.Draw, "stalemate ended with Tab");
                    else if (red > blue) Decide(DuelResult.Win, "stalemate ended with Tab (more health)", _blue, _red);
                    else Decide(DuelResult.Loss, "stalemate ended with Tab (less health)", _red, _blue);
                }
                return;
            }
            UI.CinematicHud.Hint("");
        }

        // Spawn and verification
        private static bool SpawnFighters(BaseGameMode mode)
        {
            // Placement needs the mode's brush; without it the spawn fails and Tick aborts.
            if (mode == null || mode.Brush == null)
                return false;
            bool ok = true;
            ArenaLock.Internal(() =>
            {
                // Both teams are cleared first, so only units placed below stand in the arena.
                mode.OnClearedTeam(Team.Red);
                mode.OnClearedTeam(Team.Blue);
                if (_diagnostic)
                {
                    ok = SpawnDiagnosticLanes(mode);
                    return;
                }
                // The stone arena is built before GetFrame, because GetFrame takes its center from
                // the built arena.
                BuildArena();
                var redBp = GladiatorUnitFactory.Build(_redSpec);
                var blueBp = GladiatorUnitFactory.Build(_blueSpec);
                // Results leave the lambda through the captured ok flag, since the lambda itself
                // returns nothing.
                if (redBp == null || blueBp == null) { ok = false; return; }
                GetFrame(out var center, out var right);
                // The fighters stand 4 units either side of the center along the duel axis, 8
                // apart and facing each other.
                mode.Brush.PlaceUnitInternal(redBp, Team.Red,
                    Ground(center - right * 4f), Quaternion.LookRotation(right), true, null, false, false, false, 0);
                mode.Brush.PlaceUnitInternal(blueBp, Team.Blue,
                    Ground(center + right * 4f), Quaternion.LookRotation(-right), true, null, false, false, false, 0);
                // Called for every non-diagnostic spawn, because it stores the main blueprints
                // that CampaignVerify later matches; plain duels return right after that.
                CampaignSpawn(mode, redBp, blueBp, center, right);
            });
            if (ok && !_diagnostic)
                Core.Log.Info(string.Format("[Arena] {0} (hp {1:F0}, def {2:F0}) vs {3} (hp {4:F0}, def {5:F0})",
                    _redSpec.Name, _redSpec.Health, _redSpec.Profile.Defense, _blueSpec.Name, _blueSpec.Health, _blueSpec.Profile.Defense));
            return ok;
        }

        private static bool VerifyFighters()
        {
            var all = AllUnits();
            // Only units with a GladiatorRuntime count as fighters; other units are left to the
            // intruder sweep.
            var fighters = all.Where(u => u.GetComponent<GladiatorRuntime>() != null).ToList();
            if (_diagnostic)
            {
                // The first lane's pair stands for the fight, so the fighting checks have fighters.
                _red = fighters.FirstOrDefault(u => u.Team == Team.Red);
                _blue = fighters.FirstOrDefault(u => u.Team == Team.Blue);
                // The diagnostic needs at least one pair among the four lanes.
                return fighters.Count >= 2;
            }
            if (IsCampaign || TeamMode)
            {
                // Campaign and team fights are matched by blueprint; intruders are removed only
                // once every expected unit is found.
                if (!CampaignVerify(fighters)) return false;
                RemoveIntruders(all);
                return true;
            }
            var reds = fighters.Where(u => u.Team == Team.Red).ToList();
            var blues = fighters.Where(u => u.Team == Team.Blue).ToList();
            // A plain duel needs exactly one gladiator per side; any other count keeps polling
            // until SpawnTimeout runs out.
            if (reds.Count != 1 || blues.Count != 1)
                return false;
            _red = reds[0];
            _blue = blues[0];
            RemoveIntruders(all);
            return true;
        }

        private static void BeginIntro()
        {
            Enter(ArenaPhase.IntroCinematic);
            var cfg = Mod.Session.Config;
            // Diagnostic runs get no camera, HUD or titles, and the game is started right away.
            if (_diagnostic)
            {
                UI.LoadingOverlay.FadeOut();
                ArenaLock.Internal(() => CurrentMode().StartGame());
                return;
            }
            var cam = ArenaLock.TakeCamera();
            // The cinematic director runs only when a camera was taken and the config allows it.
            if (cam != null && cfg.CinematicCamera)
                Cinematic.CinematicDirector.Begin(cam, _red, _blue, cfg);
            // The roster is set before the HUD is shown; outside team fights it stays empty.
            SetHudRoster();
            UI.CinematicHud.Show(_red, _blue, _redSpec.Name, _blueSpec.Name);
            UI.CinematicHud.IntroTitles(true);
            // Prewarm the wound art while the loading cover is still up.
            try { Injury.InjuryVisuals.Prewarm(); }
            catch (System.Exception e) { Core.Log.Error("[Injury] wound art prewarm failed", e); }
            // The fade comes after the prewarm, so the prewarm runs while the loading cover still
            // hides the scene.
            UI.LoadingOverlay.FadeOut();
            Core.Log.Info("[Arena] Intro started");
        }

        public static void OnGladiatorDied(GladiatorRuntime dead)
        {
            // Deaths count only during the fight, and never in diagnostic runs.
            if (_phase != ArenaPhase.Fighting || _diagnostic) return;
            // In team fights CampaignDown returns true while the fallen unit's side can fight on,
            // and the bout then continues.
            if (CampaignDown(dead.Unit, "death"))
                return;
            // A death of any unit other than the current red or blue is ignored here.
            if (dead.Unit == _red) Decide(DuelResult.Loss, "red fell", _red, _blue);
            else if (dead.Unit == _blue) Decide(DuelResult.Win, "blue fell", _blue, _red);
        }

        // Unconsciousness ends a 1v1: the fighter left standing stops
        // attacking and wins.
        public static void OnGladiatorIncapacitated(GladiatorRuntime down, string cause)
        {
            // A null runtime is ignored, unlike in OnGladiatorDied.
            if (_phase != ArenaPhase.Fighting || _diagnostic || down == null)
                return;
            if (CampaignDown(down.Unit, cause))
                return;
            var standing = down.Unit == _red ? _blue : _red;
            // The standing fighter's attacks stop for 30 s so it does not go on striking while the
            // result plays out.
            if (standing != null && standing.WeaponHandler != null)
                standing.WeaponHandler.StopAttacksFor(30f);
            if (down.Unit == _red) Decide(DuelResult.Loss, "red unconscious (" + cause + ")", _red, _blue);
            else if (down.Unit == _blue) Decide(DuelResult.Win, "blue unconscious (" + cause + ")", _blue, _red);
        }

        // Only confirms a result when the game itself has marked a winner and
        // exactly one of the two fighters is dead.
        public static void OnWinnerDecided(Team winner)
        {
            if (_phase != ArenaPhase.Fighting) return;
            // Diagnostic runs accept the game's winner directly: red means Win, any other team
            // means Loss.
            if (_diagnostic)
            {
                Decide(winner == Team.Red ? DuelResult.Win : DuelResult.Loss, "winner " + winner);
                return;
            }
            if (TeamMode) return;   // in a team fight the game's winner does not end the battle
            bool redDead = _red == null || _red.data == null || _red.data.Dead;
            bool blueDead = _blue == null || _blue.data == null || _blue.data.Dead;
            // Only the data.Dead flag counts here, not health, and the result is confirmed only
            // when exactly one of the two is dead.
            if (redDead != blueDead)
                Decide(redDead ? DuelResult.Loss : DuelResult.Win, "game confirmed", redDead ? _red : _blue, redDead ? _blue : _red);
        }

        private static void Decide(DuelResult result, string reason, Unit loser = null, Unit winner = null)
        {
            // Only the first verdict of a fight takes effect, because Decide always ends by
            // entering Finishing.
            if (_phase != ArenaPhase.Fighting)
                return;
            _result = result;
            _resultReason = reason;
            Core.Log.Info(string.Format("[Arena] Decided: {0} ({1}), game time {2:F1}s, real {3:F1}s",
                result, reason, _battleGameTime, _battleRealTime));
            // In a team fight the report, the stats and the blood belong to the first red
            // fighter, the player's own gladiator, even after the camera moved to an ally.
            Unit player = Player;
            // Freeze both anatomies so no further damage changes the verdict.
            var rt = player != null ? player.GetComponent<Injury.GladiatorAnatomy>() : null;
            var bt = _blue != null ? _blue.GetComponent<Injury.GladiatorAnatomy>() : null;
            // Player is the first red in a team fight, even after the camera moved to an ally.
            // Only the player's frozen anatomy is kept as LastRedReport; blue's report is dropped.
            LastRedReport = rt != null ? rt.Freeze() : null;
            if (bt != null) bt.Freeze();
            if (rt != null) Core.Log.Info("[Arena] Red anatomy: " + rt.Summary());
            if (bt != null) Core.Log.Info("[Arena] Blue anatomy: " + bt.Summary());
            var session = _session;
            if (session != null)
            {
                // Combat stats are taken only when the player unit has a CombatSkillAI entry; the
                // weapon fields come from the gladiator's main weapon, or null.
                if (player != null && CombatSkillAI.All.TryGetValue(player, out var skill))
                {
                    var gladiator = Mod.Session.Gladiator(session.GladiatorId);
                    var main = gladiator != null ? Mod.Session.MainWeapon(gladiator) : null;
                    skill.Stats.WeaponCategory = main?.Category;
                    skill.Stats.WeaponDefId = main?.Id;
                    Mod.Session.PendingCombat = skill.Stats;
                    LastCombat = skill.Stats;
                    Core.Log.Info(string.Format("[Arena] Skills in action: hits {0}, parries {1}/{2} tried, dodges {3}/{4}, counters {5}/{6}, blocks {7}; threats {8}, noticed {9}",
                        skill.Stats.Hits, skill.Stats.Parries, skill.ParryTries, skill.Stats.Dodges, skill.DodgeTries,
                        skill.Stats.Counters, skill.CounterTries, skill.Stats.Blocks, skill.Threats, skill.Noticed));
                }
                // The death moment and weapon blood are recorded before the reward is resolved.
                DeathMomentRecorder.OnDecided(player, session);
                BloodSystem.SaveWeaponBlood(player, session.GladiatorId);
                // Thrown spears are queued per gladiator only when at least one was thrown and the
                // gladiator still exists in the session.
                foreach (var stock in SpearAmmo.All)
                {
                    if (stock.Thrown > 0 && stock.GladiatorId != null && Mod.Session.Gladiator(stock.GladiatorId) != null)
                        Mod.Session.PendingThrown[stock.GladiatorId] = stock.Thrown;
                }
                // The main result is saved first; CampaignAfterResolve may then merge squad
                // results into it or replace it with the boss-team summary.
                _summary = Mod.Session.ResolveBattle(session.SessionId, result, LastRedReport);
                _summary = CampaignAfterResolve(result, _summary);
                Core.Log.Info(string.Format("[Arena] Reward: {0} gold, {1} xp, +{2} levels, died={3} ({5}), already={4}, injuries={6}",
                    _summary.Gold, _summary.Xp, _summary.LevelsGained, _summary.Died, _summary.AlreadyRewarded, _summary.CauseKey, _summary.Injuries.Count));
                // Commit runs with the final summary, after any campaign merge.
                DeathMomentRecorder.Commit(_summary);
            }
            SelfTest.OnOutcome(result, reason, _battleGameTime, _battleRealTime, _summary);
            var cfg = Mod.Session.Config;

            UI.CinematicHud.HealthBars(false);
            UI.CinematicHud.Hint("");
            if (!_diagnostic)
            {
                // Loss names blue; Win names red, or in a team fight the current _red's own
                // gladiator, which may be an ally; a draw gives null and the draw banner.
                string banner = result == DuelResult.Loss ? _blueSpec.Name
                              : result == DuelResult.Win ? (TeamMode ? NameOf(_red, true) : _redSpec.Name)
                              : (string)null;
                // The laurel line shows the death cause only when the summary reports the
                // gladiator died, with "cause.defeat" as the default key.
                string laurel = _summary != null && _summary.Died
                    ? Core.Loc.T("result.diedCause", _redSpec.Name, Core.Loc.T(_summary.CauseKey ?? "cause.defeat")) : "";
                // Winning a campaign fight that had an ambusher replaces the laurel with the
                // unfair-fight line.
                if (IsCampaign && _session.Ambusher != null && result == DuelResult.Win)
                    laurel = Core.Loc.T("camp.unfair");
                if (banner != null)
                    UI.CinematicHud.Banner(Core.Loc.T("cine.winner", banner), laurel);
                else
                    UI.CinematicHud.Banner(Core.Loc.T("result.draw"), laurel);
                var director = Cinematic.CinematicDirector.Instance;
                if (director != null)
                {
                    // Only verdicts that pass both units give the director a loser; timeout,
                    // stalemate draws and both-down draws do not.
                    if (loser != null) director.OnDeath(loser, winner);
                    else
                    {
                        director.AbortXRay();   // nothing to witness without a loser
                        Arena.ArenaSpectators.React(Arena.CrowdMood.Shock, 4f);
                    }
                }
            }

            // The finishing hold is the configured finisher time plus any X-ray time still
            // running. Example: 4 s plus 1.5 s gives 5.5 s; diagnostic runs hold 0.5 s.
            float hold = Cinematic.CinematicDirector.Instance != null
                ? Cinematic.CinematicDirector.Instance.XRayRemaining : 0f;
            Enter(ArenaPhase.Finishing, _diagnostic ? 0.5f : cfg.FinisherHoldSeconds + hold);
        }

        // Results and navigation
        private static void ShowResults()
        {
            // The phase moves to Results even in diagnostic runs, which show no screen.
            Enter(ArenaPhase.Results);
            if (_diagnostic) return;
            string combat = null;
            var rt = Player != null ? Player.GetComponent<GladiatorRuntime>() : null;
            var bt = _blue != null ? _blue.GetComponent<GladiatorRuntime>() : null;
            // The combat line appears only for endless rounds with both runtimes. Its order is
            // blue's hits, the player's hits, then the damage the player took after defense.
            if (_session != null && _session.Round > 0 && rt != null && bt != null)
                combat = Core.Loc.T("endless.combat", bt.Hits, rt.Hits, rt.DamageTakenAfterDefense);
            // With more than two on the sand the versus line names every fighter of both sides.
            var roster = UI.CinematicHud.Roster;
            // The versus line is built only when the roster has more than two entries, listing red
            // names then blue names, comma-separated.
            string versus = roster.Count > 2 ? Core.Loc.T("result.versus", string.Join(", ", roster.Where(r => r.Red).Select(r => r.Name).ToArray()),
                string.Join(", ", roster.Where(r => !r.Red).Select(r => r.Name).ToArray())) : null;
            UI.BattleResultScreen.Show(_result, _battleGameTime, _summary, _redSpec.Name, _blueSpec.Name, combat, versus);
        }

        // Leaves the arena for the main menu; the hub reopens there.
        public static void ReturnToSchool()
        {
            // Repeated calls while already heading to the menu do nothing.
            if (_phase == ArenaPhase.ReturningToSchool)
                return;
            // Teardown runs before the menu load; OnSceneLoaded then settles Idle, or the 30 s
            // guard in Tick does.
            Cleanup("back to school");
            ReopenHubOnMenu = true;
            Enter(ArenaPhase.ReturningToSchool);
            TABSSceneManager.LoadMainMenu();
        }

        // Cancel and cleanup
        private static void Fail(string reason)
        {
            // Idle and ReturningToSchool are ignored, so a second failure during the same exit
            // cannot abort twice.
            if (_phase == ArenaPhase.Idle || _phase == ArenaPhase.ReturningToSchool)
                return;
            // With a saved result the reward stands. Otherwise the session is recovered as
            // interrupted, with the reason passed along.
            bool resultAlreadySaved = _summary != null;
            Core.Log.Warn("[Arena] Battle aborted in " + _phase + ": " + reason
                + (resultAlreadySaved ? " (result already saved)" : " (no reward)"));
            LastCancelReason = reason;
            if (_session != null && !resultAlreadySaved)
                Mod.Session.RecoverInterrupted(reason);
            SelfTest.OnCancelled(reason);
            Cleanup("abort");
            // The hub reopens after real battles only, not after diagnostics.
            ReopenHubOnMenu = !_diagnostic;
            // The "cancelled" status shows only when nothing was saved; a saved result clears the
            // status instead.
            UI.HubScreen.SetStatus(resultAlreadySaved ? "" : Core.Loc.T("arena.cancelled"), true);
            // If the menu scene is already loaded, no scene-load event will come, so the phase
            // goes straight to Idle instead of waiting in ReturningToSchool.
            Enter(ArenaPhase.ReturningToSchool);
            // Already in the main menu: nothing to load.
            if (!TABSSceneManager.IsInMainMenuScene())
                TABSSceneManager.LoadMainMenu();
            else
                _phase = ArenaPhase.Idle;
        }

        private static void Cleanup(string reason)
        {
            // During teardown the phase reads Cleanup, so handlers gated on Fighting, such as
            // Decide and OnGladiatorDied, return early.
            ArenaPhase savedPhase = _phase;   // restored once everything is torn down
            _phase = ArenaPhase.Cleanup;
            // Campaign cleanup runs first, putting the time scale back to normal before the other
            // systems are torn down.
            CampaignCleanup();
            Cinematic.CinematicDirector.End();
            Arena.ArenaSpectators.Clear();
            Arena.GladiatorArena.Clear();
            Injury.GladiatorDismemberment.ClearAll();
            Injury.InjuryVisuals.ClearAll();
            UI.CinematicHud.Hide();
            UI.LoadingOverlay.HideNow();
            UI.BattleResultScreen.Close();
            ArenaLock.Release(reason);
            _blue = null;
            _red = null;
            _phase = savedPhase;
        }

        public static void OnSceneLoaded(string sceneName)
        {
            // Only scene names containing "MainMenu", ignoring case, matter here.
            if (sceneName.IndexOf("MainMenu", System.StringComparison.OrdinalIgnoreCase) < 0)
                return;
            // The expected arrival after ReturnToSchool or Fail.
            if (_phase == ArenaPhase.ReturningToSchool)
            {
                _phase = ArenaPhase.Idle;
                return;
            }
            // Reaching the menu while the controller still owns a battle counts as leaving the
            // arena and aborts it.
            if (_phase >= ArenaPhase.SpawningFighters && _phase <= ArenaPhase.Results)
                Fail("left the arena");
            // If Fail left the phase at ReturningToSchool because its scene check did not see the
            // menu yet, the menu is here now, so the controller settles to Idle.
            if (_phase == ArenaPhase.ReturningToSchool)
                _phase = ArenaPhase.Idle;
        }

        // Intruder barrier
        private static void GuardIntruders(float dt)
        {
            _guardTimer -= dt;
            // Sweeps run at most every 0.25 s, and never in diagnostic runs.
            if (_guardTimer > 0f || _diagnostic)
                return;
            _guardTimer = 0.25f;
            RemoveIntruders(AllUnits());
        }

        private static void RemoveIntruders(List<Unit> units)
        {
            foreach (var unit in units)
            {
                // The two current fighters and every unit on either recorded side are kept;
                // anything else is destroyed and counted.
                if (unit == null || unit == _red || unit == _blue || IsExtra(unit))
                    continue;
                bool isFighter = unit.GetComponent<GladiatorRuntime>() != null;
                if (isFighter && _diagnostic)
                    continue;
                IntrudersRemoved++;
                Core.Log.Warn("[Arena] removing foreign unit " + unit.name + " (" + unit.Team + ")");
                ArenaLock.Internal(() => unit.DestroyUnit());
            }
        }

        // Arena enumeration
        private static List<Unit> AllUnits()
        {
            // Units come from the team system of the active ECS world; a missing world or system
            // yields an empty list, and null entries are dropped.
            var system = World.Active != null
                ? World.Active.GetExistingManager<Landfall.TABS.AI.Systems.TeamSystem>() : null;
            var list = system != null ? system.GetAllUnits() : null;
            return list != null ? list.Where(u => u != null).ToList() : new List<Unit>();
        }

        /// <summary>
        /// Each read enumerates the world again and builds a new list.
        /// </summary>
        public static int UnitCount { get { return AllUnits().Count; } }

        // Diagnostic preview: four personality lanes, each against a
        // disciplined opponent. Nothing is recorded.
        private static bool SpawnDiagnosticLanes(BaseGameMode mode)
        {
            var game = Mod.Session;
            // Every lane fighter carries a gladius and a small shield; a missing definition is
            // dropped rather than failing the lane.
            var gear = new[] { game.Def("gladius"), game.Def("smallshield") }.Where(d => d != null).ToList();
            System.Func<string, Personality, Team, UnitBlueprint> make = (name, p, team) =>
            {
                // Every lane fighter gets identical level-1 stats and appearance, so personality
                // is the only difference between them.
                var g = new GladiatorData { Id = "diag_" + name, Personality = p, Level = 1,
                    BaseStats = new StatBlock { Health = 260, Damage = 1, AttackSpeed = 1, MoveSpeed = 1, Defense = 5, Stamina = 100 },
                    Appearance = new Appearance { Hair = "PROP_ANCIENT_HAIR001", Clothing = new List<string> { "PROP_ANCIENT_SKIRT001", "PROP_ANCIENT_SANDALS_LOW" } } };
                return GladiatorUnitFactory.Build(FighterSpec.From(g, gear, Services.Formulas.Effective(game.Config, g, gear), name, team));
            };
            // Four lanes, each pairing a red fighter of one personality against a Disciplined
            // blue.
            var lanes = new[] { Personality.Coward, Personality.Cautious, Personality.Aggressive, Personality.Berserk }
                .Select(p => new KeyValuePair<UnitBlueprint, UnitBlueprint>(
                    make(p.ToString(), p, Team.Red), make("Disc_vs_" + p, Personality.Disciplined, Team.Blue))).ToList();
            GetFrame(out var center, out var right);
            // The lane axis lies on the ground, perpendicular to the duel axis.
            var lane = Vector3.Cross(right, Vector3.up).normalized;
            for (int i = 0; i < lanes.Count; i++)
            {
                // A lane whose blueprints failed is logged and skipped; the method still reports
                // success.
                if (lanes[i].Key == null || lanes[i].Value == null) { SelfTest.Write("Lane " + i + " blueprint build failed"); continue; }
                // Lanes sit 12 units apart around the center: for i = 0..3 the offsets are -18,
                // -6, 6 and 18.
                var side = lane * ((i - 1.5f) * 12f);
                mode.Brush.PlaceUnitInternal(lanes[i].Key, Team.Red, Ground(center + side - right * 4f), Quaternion.LookRotation(right), true, null, false, false, false, 0);
                mode.Brush.PlaceUnitInternal(lanes[i].Value, Team.Blue, Ground(center + side + right * 4f), Quaternion.LookRotation(-right), true, null, false, false, false, 0);
            }
            SelfTest.Write("Diagnostic lanes placed around " + center);
            return true;
        }

        // Custom arena
        private static void BuildArena()
        {
            var cfg = Mod.Session.Config;
            // The stone arena and crowd are built only when CustomArena is on.
            if (!cfg.CustomArena)
                return;
            try
            {
                Arena.GladiatorArena.Build(cfg.ArenaRadius);
                Arena.ArenaSpectators.Spawn(cfg.CrowdQuality, cfg);
            }
            catch (System.Exception e)
            {
                // A failed build is logged and the fight goes on; GetFrame then decides the frame
                // from GladiatorArena.Built.
                Core.Log.Error("[Arena] building the stone arena failed, fighting on the plain map", e);
            }
        }

        // Spawn positioning uses the generated arena when available, otherwise
        // the point the camera looks at on the map.
        private static void GetFrame(out Vector3 center, out Vector3 right)
        {
            // Defaults: origin as center and world +X as the duel axis.
            center = Vector3.zero;
            right = Vector3.right;
            if (Arena.GladiatorArena.Built && !_diagnostic)
            {
                center = Arena.GladiatorArena.Center;
                // Diagnostic runs always take the camera frame, even with a built arena.
                return;   // the duel axis is the custom arena's own X axis
            }
            var camera = Camera.main;
            if (camera == null)
                return;
            // A ray from the screen center, up to 2000 units long, picks the center; on a miss the
            // center stays at the origin.
            if (Physics.Raycast(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out var hit, 2000f))
                center = hit.point;
            right = Vector3.ProjectOnPlane(camera.transform.right, Vector3.up).normalized;
            // The camera's right vector, flattened, becomes the duel axis; if it is almost
            // vertical the flattened vector is near zero and +X is used.
            if (right.sqrMagnitude < 0.01f)
                right = Vector3.right;
        }

        private static bool PlacementBusy(BaseGameMode mode)
        {
            // A missing mode counts as busy, so LoadingArena keeps waiting instead of spawning.
            if (mode != null && mode.EnterPlacementStateSequencer != null
                && mode.EnterPlacementStateSequencer.IsRunning)
                return true;
            return mode == null || (mode.Brush != null && mode.Brush.IsRunningPlacementRoutine);
        }

        private static void Enter(ArenaPhase phase, float timer = 0f)
        {
            // Only real changes are logged, but the timers reset even when the same phase is
            // entered again.
            if (phase != _phase)
                Core.Log.Info("[Arena] → " + phase);
            _phase = phase;
            _timer = timer;
            _phaseTime = 0f;
        }

        public static BaseGameMode CurrentMode()
        {
            var service = ServiceLocator.GetService<GameModeService>();
            return service != null ? service.CurrentGameMode : null;
        }

        private static Vector3 Ground(Vector3 p)
        {
            // Casts down from 200 units above the point over 1000 units, then stands units 0.5
            // above the hit. On a miss they go 0.5 above the given point.
            if (Physics.Raycast(new Vector3(p.x, p.y + 200f, p.z), Vector3.down, out var hit, 1000f))
                return hit.point + Vector3.up * 0.5f;
            return p + Vector3.up * 0.5f;
        }

        // ===================================================================
        // Campaign and team fights: allies, extra opponents, the ambusher and
        // the boss level's scripted sacrifice.
        // ===================================================================
        public static CampaignStage Stage { get; private set; }
        /// <summary>
        /// Counts fighters let in by Release; reset in CampaignPrepare.
        /// </summary>
        public static int ReservesReleased { get; private set; }
        /// <summary>
        /// True for any session with a non-empty campaign name, boss level or not.
        /// </summary>
        public static bool IsCampaign => _session != null && !string.IsNullOrEmpty(_session.Campaign);

        // More than one gladiator a side: an ambush, the boss level, extra
        // opponents, or allies outside a campaign.
        private static bool TeamMode => _session != null
            && (_session.Ambusher != null || _session.CampaignLevel == BossLevel || _session.TeamOpponents.Count > 0
                || string.IsNullOrEmpty(_session.Campaign) && _session.Allies.Count > 0);

        // The player's own gladiator: in a team fight the first red, wherever the camera is.
        private static Unit Player => TeamMode && _redSide.Count > 0 ? _redSide[0] : _red;

        // A squad fight outside a campaign.
        public static bool IsTeamFight => TeamMode && string.IsNullOrEmpty(_session.Campaign);

        /// <summary>
        /// A fighter is out when Down says so or when CampaignDown already marked it, for example
        /// an unconscious fighter that is still alive.
        /// </summary>
        private static bool Out(Unit u) => Down(u) || _out.Contains(u);

        public static IEnumerable<Unit> BlueSide => _blueSide;
        public static IEnumerable<Unit> RedSide => _redSide;

        // The gladiator id a unit fights for, null for a unit of no squad.
        public static string GladiatorOf(Unit u) => u != null && _gladOf.TryGetValue(u, out string id) ? id : null;
        public static Unit Boss => _boss;
        public static Unit Ambusher => _ambusher;
        public static RewardSummary LastSummary => _summary;

        /// <summary>
        /// False for an empty blue side, so a plain duel never reports it down.
        /// </summary>
        public static bool BlueSideDown() => _blueSide.Count > 0 && _blueSide.All(Out);

        private static FighterSpec _ambushSpec;
        private static UnitBlueprint _redBp;
        private static UnitBlueprint _blueBp;
        private static UnitBlueprint _ambushBp;
        private static Unit _ambusher;
        private static Unit _boss;
        /// <summary>
        /// Set only on the boss level with a sacrifice, where it is the leading red.
        /// </summary>
        private static Unit _victim;                 // the gladiator sacrificed to the boss
        private static float _stageTime;
        /// <summary>
        /// Unscaled time at which slow motion ends; zero means none is running.
        /// </summary>
        private static float _slowUntil;
        /// <summary>
        /// Reward saved when the sacrificed gladiator fell; later folded into the boss-team
        /// summary.
        /// </summary>
        private static RewardSummary _victimSummary;

        /// <summary>
        /// Stage names in the order they were entered, cleared for each battle.
        /// </summary>
        public static readonly List<string> StageLog = new List<string>();
        private static readonly List<FighterSpec> _allySpecs = new List<FighterSpec>();
        private static readonly List<string> _allyIds = new List<string>();         // the gladiator behind each ally
        private static readonly List<UnitBlueprint> _allyBps = new List<UnitBlueprint>();
        private static readonly List<Unit> _redSide = new List<Unit>();
        private static readonly List<Unit> _blueSide = new List<Unit>();
        /// <summary>
        /// Filled only for red-side units, the leader and each ally, mapping to the gladiator id
        /// they fight for.
        /// </summary>
        private static readonly Dictionary<Unit, string> _gladOf = new Dictionary<Unit, string>();
        private static readonly HashSet<Unit> _frozen = new HashSet<Unit>();        // fighters held out of the fight
        /// <summary>
        /// Replaced after each team fight with scores per gladiator id.
        /// </summary>
        public static Dictionary<string, int> SquadActions = new Dictionary<string, int>();   // the squad members' combat effort
        private static readonly List<FighterSpec> _foeSpecs = new List<FighterSpec>();
        private static readonly List<UnitBlueprint> _foeBps = new List<UnitBlueprint>();
        private static readonly HashSet<Unit> _out = new HashSet<Unit>();           // fighters already out of the battle
        /// <summary>
        /// Seconds in AmbushWait before the ambusher jumps in, unless the opponent weakens first.
        /// </summary>
        public static float AmbushAfter = 14f;

        private static void SetStage(CampaignStage s)
        {
            // Re-entering the current stage does nothing, so its stage clock keeps running and the
            // log gets no repeat.
            if (Stage == s) return;
            Stage = s;
            _stageTime = 0f;
            StageLog.Add(s.ToString());
            Core.Log.Info("[Campaign] stage → " + s);
        }

        // Before the fight: read the squads into specs and the intro caption.
        private static void CampaignPrepare(BattleSession session, GameSession game)
        {
            // Every start clears the campaign state, plain duels included, so sides and frozen
            // units from an earlier battle cannot leak into this one.
            _ambushSpec = null;
            _allySpecs.Clear();
            _allyIds.Clear();
            _redSide.Clear();
            _blueSide.Clear();
            _gladOf.Clear();
            _frozen.Clear();
            _victim = null;
            _boss = null;
            _ambusher = null;
            _victimSummary = null;
            StageLog.Clear();
            Stage = CampaignStage.None;
            ReservesReleased = 0;
            _foeSpecs.Clear();
            _out.Clear();
            UI.CinematicHud.Roster.Clear();
            Cinematic.CinematicDirector.Group.Clear();
            bool ru = Core.Loc.IsRussian;
            if (string.IsNullOrEmpty(session.Campaign))
            {
                // A plain duel leaves the stage at None and returns here.
                if (session.TeamOpponents.Count == 0 && session.Allies.Count == 0)
                    return;
                SetStage(CampaignStage.Preparing);
                foreach (var foe in session.TeamOpponents)
                {
                    var items = foe.Items.Select(game.Def).ToList();
                    // Extra foes get stats from Formulas.Effective over their own items, and carry
                    // spears only when "tribal_throwspear" is among them.
                    var spec = FighterSpec.From(foe.Opponent, items, Services.Formulas.Effective(game.Config, foe.Opponent, items),
                                                GameSession.FullName(foe.Opponent, ru), Team.Blue);
                    spec.Profile.Spears = foe.Items.Contains("tribal_throwspear") ? foe.Spears : 0;
                    _foeSpecs.Add(spec);
                }
                AddAllySpecs(session, game, ru);
                // Side sizes count the leaders. Example: two allies and one extra foe give a 3
                // against 2 caption.
                UI.CinematicHud.IntroCaption = Core.Loc.T("team.introCaption", session.Round,
                    1 + session.Allies.Count, 1 + session.TeamOpponents.Count);
                return;
            }
            SetStage(CampaignStage.Preparing);
            // The ambusher's spec is built now, but its unit is placed outside the ring and frozen
            // when the fight starts.
            if (session.Ambusher != null)
            {
                var ambushGear = session.AmbusherItems.Select(game.Def);
                _ambushSpec = FighterSpec.From(session.Ambusher, ambushGear,
                    Services.Formulas.Effective(game.Config, session.Ambusher, ambushGear),
                    GameSession.FullName(session.Ambusher, ru), Team.Blue);
                _ambushSpec.Profile.Spears = session.AmbusherItems.Contains("tribal_throwspear") ? session.AmbusherSpears : 0;
            }
            // In a campaign, allies join only on the boss level.
            if (session.CampaignLevel == BossLevel)
                AddAllySpecs(session, game, ru);
            UI.CinematicHud.IntroCaption = Core.Loc.T("camp.introCaption", session.CampaignLevel,
                Core.Loc.T("camp.t" + session.CampaignLevel));
        }

        private static void AddAllySpecs(BattleSession session, GameSession game, bool ru)
        {
            // Gladiators missing from the session are skipped, so _allySpecs and _allyIds stay
            // index-aligned.
            foreach (string allyId in session.Allies)
            {
                var ally = game.Gladiator(allyId);
                if (ally == null)
                    continue;
                var spec = FighterSpec.From(ally, game.EquippedDefs(ally), game.Effective(ally),
                                            Names.Get(ally.NameIndex, ru), Team.Red);
                spec.Profile.Spears = game.AmmoOf(ally);
                _allySpecs.Add(spec);
                _allyIds.Add(allyId);
            }
        }

        private static void CampaignSpawn(BaseGameMode mode, UnitBlueprint red, UnitBlueprint blue, Vector3 center, Vector3 right)
        {
            // The main blueprints are stored on every call, since CampaignVerify finds units by
            // these references.
            _redBp = red;
            _blueBp = blue;
            _ambushBp = null;
            _allyBps.Clear();
            _foeBps.Clear();
            if (!IsCampaign && !TeamMode)
                return;
            // Without a built arena, a radius of 12 is used for placing units outside the ring.
            float radius = Arena.GladiatorArena.Built ? Arena.GladiatorArena.Radius : 12f;
            var lane = Vector3.Cross(right, Vector3.up).normalized;
            for (int i = 0; i < _foeSpecs.Count; i++)
            {
                var bp = GladiatorUnitFactory.Build(_foeSpecs[i]);
                if (bp == null)
                    continue;
                _foeBps.Add(bp);
                // Extra foes stand 5 units out on blue's side, alternating across the lane: i = 0,
                // 1, 2, 3 gives offsets +1.9, -1.9, +3.8, -3.8.
                var at = center + right * 5f + lane * ((i / 2 + 1) * 1.9f * (i % 2 == 0 ? 1f : -1f));
                mode.Brush.PlaceUnitInternal(bp, Team.Blue, Ground(at), Quaternion.LookRotation(-right), true, null, false, false, false, 0);
            }
            if (_ambushSpec != null)
            {
                _ambushBp = GladiatorUnitFactory.Build(_ambushSpec);
                if (_ambushBp != null)
                    mode.Brush.PlaceUnitInternal(_ambushBp, Team.Blue, Ground(center + right * (radius + 4f) + lane * 3f),
                        Quaternion.LookRotation(-right), true, null, false, false, false, 0);
            }
            for (int i = 0; i < _allySpecs.Count; i++)
            {
                var bp = GladiatorUnitFactory.Build(_allySpecs[i]);
                if (bp == null)
                    continue;
                _allyBps.Add(bp);
                // With a sacrifice, allies wait in a row 4 units outside the radius behind red,
                // 1.6 apart and centered; three allies sit at -1.6, 0 and 1.6. Otherwise they
                // alternate beside red like the foes.
                var at = _session.Sacrifice
                    ? center - right * (radius + 4f) + lane * ((i - (_allySpecs.Count - 1) * 0.5f) * 1.6f)
                    : center - right * 5f + lane * ((i / 2 + 1) * 1.9f * (i % 2 == 0 ? 1f : -1f));
                mode.Brush.PlaceUnitInternal(bp, Team.Red, Ground(at), Quaternion.LookRotation(right), true, null, false, false, false, 0);
            }
        }

        private static bool CampaignVerify(List<Unit> ours)
        {
            // Each expected unit is found by its blueprint reference; any unit not found yet makes
            // verification fail, and Tick tries again next frame.
            System.Func<UnitBlueprint, Unit> byBlueprint = bp =>
                bp == null ? null : ours.FirstOrDefault(u => u.unitBlueprint == bp);
            var red = byBlueprint(_redBp);
            var blue = byBlueprint(_blueBp);
            if (red == null || blue == null)
                return false;
            var ambusher = byBlueprint(_ambushBp);
            if (_ambushBp != null && ambusher == null)
                return false;
            var allies = _allyBps.Select(byBlueprint).ToList();
            if (allies.Any(a => a == null))
                return false;
            var foes = _foeBps.Select(byBlueprint).ToList();
            if (foes.Any(f => f == null))
                return false;
            _red = red;
            _blue = blue;
            _ambusher = ambusher;
            _redSide.Clear();
            _blueSide.Clear();
            _gladOf.Clear();
            _redSide.Add(red);
            // Only red units are mapped to gladiator ids; GladiatorOf returns null for blue units.
            _gladOf[red] = _session.GladiatorId;
            for (int i = 0; i < allies.Count; i++)
            {
                _redSide.Add(allies[i]);
                _gladOf[allies[i]] = _allyIds[i];
            }
            // Blue side order is the main opponent, then extra foes, then the ambusher;
            // SetHudRoster names units by this order.
            _blueSide.Add(blue);
            _blueSide.AddRange(foes);
            if (ambusher != null)
                _blueSide.Add(ambusher);
            // On the boss level the main opponent is the boss, and the leader is the victim only
            // when the session asks for a sacrifice.
            if (_session.CampaignLevel == BossLevel)
            {
                _boss = blue;
                _victim = _session.Sacrifice ? red : null;
            }
            // The camera follows everyone but the hidden ambusher and, on a
            // sacrifice, the avengers still waiting behind the gate.
            Cinematic.CinematicDirector.Group.Clear();
            Cinematic.CinematicDirector.Group.AddRange(_redSide.Concat(_blueSide)
                .Where(u => u != _ambusher && (!_session.Sacrifice || u == red || !_redSide.Contains(u))));
            return true;
        }

        private static void SetHudRoster()
        {
            // The roster is cleared every time, so duels end up with an empty roster.
            UI.CinematicHud.Roster.Clear();
            if (!TeamMode)
                return;
            var reds = new List<KeyValuePair<Unit, string>>();
            for (int i = 0; i < _redSide.Count; i++)
            {
                // Index 0 is the leader's spec name, later entries use ally spec names by index,
                // and any extra unit falls back to its Unity name.
                string name = i == 0 ? _redSpec.Name
                    : i - 1 < _allySpecs.Count ? _allySpecs[i - 1].Name : _redSide[i].name;
                reds.Add(new KeyValuePair<Unit, string>(_redSide[i], name));
            }
            var blues = new List<KeyValuePair<Unit, string>>();
            foreach (var unit in _blueSide)
            {
                if (unit == _ambusher)
                    continue;
                // The main opponent takes the blue spec name. Each later unit uses foe spec
                // blues.Count-1, so the second blue entry gets _foeSpecs[0]; the ambusher is left
                // off the roster.
                string name = unit == _blue && blues.Count == 0 ? _blueSpec.Name : null;
                if (name == null)
                {
                    int foe = blues.Count - 1;
                    name = foe >= 0 && foe < _foeSpecs.Count ? _foeSpecs[foe].Name : unit.name;
                }
                blues.Add(new KeyValuePair<Unit, string>(unit, name));
            }
            UI.CinematicHud.SetRoster(reds, blues);
        }

        private static bool IsExtra(Unit u)
        {
            // Plain duels leave both lists empty, so nothing counts as extra there.
            return u != null && (_redSide.Contains(u) || _blueSide.Contains(u));
        }

        private static void CampaignFightStart()
        {
            if (IsTeamFight)
            {
                SetStage(CampaignStage.TeamBattle);
                // Team fights outside campaigns get at least 240 s plus 60 s per fighter. Example:
                // 2 against 3 gives 540 s.
                _timer = Mathf.Max(_timer, 240f + 60f * (_redSide.Count + _blueSide.Count));
                return;
            }
            if (!IsCampaign)
                return;
            // The ambusher stays held outside the ring until Ambush releases it.
            if (_ambusher != null)
                Freeze(_ambusher);
            if (_session.CampaignLevel == BossLevel && _session.Sacrifice)
            {
                // With a sacrifice, every ally is held and the leader stops attacking for 60 s
                // while the boss intro plays.
                foreach (var unit in _redSide)
                {
                    if (unit != _red)
                        Freeze(unit);
                }
                if (_red != null && _red.WeaponHandler != null)
                    _red.WeaponHandler.StopAttacksFor(60f);
                SetStage(CampaignStage.BossIntro);
                UI.CinematicHud.Banner(Core.Loc.T("camp.bossName"), Core.Loc.T("camp.bossSub"));
                return;
            }
            if (_session.CampaignLevel == BossLevel)
            {
                SetStage(CampaignStage.BossBattle);
                // A boss fight without a sacrifice gets at least 420 s.
                _timer = Mathf.Max(_timer, 420f);
                return;
            }
            if (_ambusher != null)
            {
                SetStage(CampaignStage.AmbushWait);
                return;
            }
            // Any other campaign fight is a plain duel stage.
            SetStage(CampaignStage.Duel);
        }

        // Holds a fighter still: all its rigidbodies become kinematic.
        private static void Freeze(Unit u)
        {
            if (u == null || u.data == null)
                return;
            // The unit is tracked as frozen even when it has no RigidbodyHolder.
            _frozen.Add(u);
            var holder = u.data.GetComponent<RigidbodyHolder>();
            if (holder == null)
                return;
            foreach (var rig in holder.AllRigs)
            {
                if (rig == null)
                    continue;
                rig.velocity = Vector3.zero;
                rig.angularVelocity = Vector3.zero;
                // Velocities are cleared before the rigs become kinematic, so the body stops where
                // it stands.
                rig.isKinematic = true;
            }
        }

        // Lets a held fighter in at a position with a starting velocity.
        private static void Release(Unit u, Vector3 at, Vector3 velocity)
        {
            // Missing units are ignored, and a unit without a RigidbodyHolder leaves the frozen
            // set but is not moved or counted.
            if (u == null || u.data == null)
                return;
            _frozen.Remove(u);
            var holder = u.data.GetComponent<RigidbodyHolder>();
            if (holder == null)
                return;
            // Every rig is shifted by the main rig's offset, so the body keeps its pose as it
            // moves to the target position.
            var offset = at - u.data.mainRig.position;
            foreach (var rig in holder.AllRigs)
            {
                if (rig == null)
                    continue;
                rig.isKinematic = false;
                rig.position += offset;
                rig.velocity = velocity;
                rig.WakeUp();
            }
            // Released fighters join the camera group if they are not in it yet.
            if (!Cinematic.CinematicDirector.Group.Contains(u))
                Cinematic.CinematicDirector.Group.Add(u);
            ReservesReleased++;
        }

        private static void HoldFrozen()
        {
            // Iterates a copy so dead entries can be removed. Rigs of held fighters are made
            // kinematic again wherever they have stopped being so.
            foreach (var unit in _frozen.ToList())
            {
                if (unit == null || unit.data == null)
                {
                    _frozen.Remove(unit);
                    continue;
                }
                var holder = unit.data.GetComponent<RigidbodyHolder>();
                if (holder == null)
                    continue;
                foreach (var rig in holder.AllRigs)
                {
                    if (rig != null && !rig.isKinematic)
                        rig.isKinematic = true;
                }
            }
        }

        private static void CampaignTick(float dt)
        {
            // Only campaign fights run stages here; team fights outside a campaign skip this
            // method entirely.
            if (!IsCampaign)
                return;
            _stageTime += dt;
            HoldFrozen();
            // The slow-motion end is measured in unscaled time, so it is not slowed by the slow
            // motion itself.
            if (_slowUntil > 0f && Time.unscaledTime >= _slowUntil)
            {
                Time.timeScale = 1f;
                _slowUntil = 0f;
            }
            var center = Arena.GladiatorArena.Center;
            float radius = Arena.GladiatorArena.Built ? Arena.GladiatorArena.Radius : 12f;
            switch (Stage)
            {
                case CampaignStage.AmbushWait:
                    // The ambush starts after AmbushAfter seconds, or early when the opponent
                    // drops below half health or is down.
                    if (_stageTime > AmbushAfter || HealthFraction(_blue) < 0.5f || Down(_blue))
                        Ambush(center, radius);
                    break;
                case CampaignStage.AmbushJump:
                    // The jump stage lasts 2.5 s, and finishing hints stay hidden while it runs.
                    if (_stageTime > 2.5f)
                    {
                        SetStage(CampaignStage.Duel);
                        UI.CinematicHud.Hint("");
                    }
                    break;
                case CampaignStage.BossIntro:
                    // If the boss has not hit the victim within 25 s, the scripted strike fires,
                    // directed straight down.
                    if (_stageTime > 25f)
                        ScriptedStrike(Vector3.down);
                    break;
                case CampaignStage.FirstGladiatorDeath:
                    // 1.8 s after the victim falls, the held allies are released.
                    if (_stageTime > 1.8f)
                        Reinforce(center, radius);
                    break;
                case CampaignStage.Reinforcements:
                    // The reinforcement stage lasts 3 s before the open boss fight.
                    if (_stageTime > 3f)
                    {
                        SetStage(CampaignStage.BossBattle);
                        UI.CinematicHud.Hint("");
                    }
                    break;
            }
        }

        // The ambusher jumps over the barrier behind the opponent.
        private static void Ambush(Vector3 center, float radius)
        {
            // Without an ambusher unit the fight simply continues as a duel.
            if (_ambusher == null)
            {
                SetStage(CampaignStage.Duel);
                return;
            }
            // The direction runs from the center toward the opponent's hip on the ground plane,
            // falling back to +X when the two are too close to give a direction.
            var dir = (_blue != null ? Hip(_blue) : center + Vector3.right) - center;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
                dir = Vector3.right;
            dir.Normalize();
            // The ambusher appears 0.3 inside the barrier edge behind the opponent, 4.4 units up,
            // then moves toward the center at 5 and upward at 2.5.
            var at = center + dir * (radius - 0.3f) + Vector3.up * 4.4f;
            Release(_ambusher, at, -dir * 5f + Vector3.up * 2.5f);
            SetStage(CampaignStage.AmbushJump);
            // Time runs at 0.45 speed for 1.4 real seconds.
            SlowMotion(0.45f, 1.4f);
            UI.CinematicHud.Banner(Core.Loc.T("camp.ambush"), Core.Loc.T("camp.ambushSub"));
            Arena.ArenaSpectators.React(Arena.CrowdMood.Shock, 3f);
            // If the opponent is already down, the next standing unfrozen blue takes over; the
            // just-released ambusher qualifies.
            if (Down(_blue))
                SwapBlue();
            Core.Log.Info("[Campaign] ambush: " + _ambusher.name + " jumps over the barrier");
        }

        private static Vector3 Hip(Unit u)
        {
            // Returns the origin when the unit or its hip is missing.
            if (u == null || u.data == null || u.data.hip == null)
                return Vector3.zero;
            return u.data.hip.position;
        }

        /// <summary>
        /// CampaignTick restores normal speed after the given unscaled seconds, and CampaignCleanup
        /// restores it on exit.
        /// </summary>
        private static void SlowMotion(float scale, float seconds)
        {
            Time.timeScale = scale;
            _slowUntil = Time.unscaledTime + seconds;
        }

        // The boss's first hit on the sacrificed gladiator triggers the
        // scripted strike early.
        public static void OnBossHit(Unit victim, Unit attacker, Vector3 dir)
        {
            // Only the boss's hit on the victim during BossIntro counts; the hit direction becomes
            // the strike direction.
            if (Stage != CampaignStage.BossIntro || victim == null || victim != _victim || attacker != _boss)
                return;
            ScriptedStrike(dir);
        }

        private static void ScriptedStrike(Vector3 dir)
        {
            // The strike can run only once, because it leaves BossIntro straight away.
            if (_victim == null || Stage != CampaignStage.BossIntro)
                return;
            SetStage(CampaignStage.ScriptedStrike);
            // Time runs at 0.25 speed for 2.2 real seconds.
            SlowMotion(0.25f, 2.2f);
            var anatomy = _victim.GetComponent<Injury.GladiatorAnatomy>();
            Core.Log.Info("[Campaign] the chieftain's blow: " + _victim.name + " is beheaded");
            if (anatomy != null)
            {
                // With an anatomy the neck is severed along the strike direction, or straight down
                // if the direction is too short.
                anatomy.Sever(BodyRegion.Neck, new Injury.InjuryEvent
                {
                    Region = BodyRegion.Neck,
                    Direction = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.down
                });
                return;
            }
            // Without an anatomy, the victim dies directly, credited to the boss.
            if (_victim.data != null && !_victim.data.Dead && _victim.data.healthHandler != null)
                _victim.data.healthHandler.Die(_boss);
        }

        // The gates open: the held avengers run in opposite the boss.
        private static void Reinforce(Vector3 center, float radius)
        {
            SetStage(CampaignStage.Reinforcements);
            // The fight clock is raised to at least 420 s for the open boss battle.
            _timer = Mathf.Max(_timer, 420f);
            var fromBoss = Hip(_boss) - center;
            fromBoss.y = 0f;
            // The gate is 1.2 inside the radius, on the side opposite the boss. Example: with
            // radius 12 it sits 10.8 units from the center, away from the boss.
            var gate = _redSide.Count > 0
                ? center - (fromBoss.sqrMagnitude > 0.01f ? fromBoss.normalized : Vector3.right) * (radius - 1.2f)
                : center;
            int released = 0;
            // Held allies other than the victim come in side by side, 1.4 apart: the first three
            // get offsets -1.4, 0 and 1.4. Each runs toward the center at 4.
            foreach (var unit in _redSide.Where(x => x != _victim && _frozen.Contains(x)).ToList())
            {
                var across = Vector3.Cross(Vector3.up, (center - gate).normalized);
                Release(unit, Ground(gate + across * ((released - 1) * 1.4f)), (center - gate).normalized * 4f);
                released++;
            }
            // The first standing red other than the victim becomes the fighter the camera and HUD
            // follow.
            var next = _redSide.FirstOrDefault(x => x != _victim && !Down(x));
            if (next != null)
                SwapRed(next);
            UI.CinematicHud.Banner(Core.Loc.T("camp.avenge"), Core.Loc.T("camp.avengeSub"));
            Arena.ArenaSpectators.React(Arena.CrowdMood.Cheering, 4f);
            Core.Log.Info("[Campaign] the gates open: " + released + " avengers run in");
        }

        private static void SwapRed(Unit next)
        {
            _red = next;
            Cinematic.CinematicDirector.Retarget(_red, null);
            UI.CinematicHud.Show(_red, _blue, NameOf(_red, true), _blueSpec.Name);
            UI.CinematicHud.HealthBars(true);
            // BattleGuard is reset after every swap so it starts tracking the new pair fresh.
            BattleGuard.Reset();
        }

        private static void SwapBlue()
        {
            // The replacement is the first blue that is not current, not down and not held; if
            // none exists, the current opponent stays.
            var next = _blueSide.FirstOrDefault(x => x != _blue && !Down(x) && !_frozen.Contains(x));
            if (next == null)
                return;
            _blue = next;
            Cinematic.CinematicDirector.Retarget(null, _blue);
            UI.CinematicHud.Show(_red, _blue, _redSpec.Name,
                next == _ambusher && _ambushSpec != null ? _ambushSpec.Name : _blueSpec.Name);
            UI.CinematicHud.HealthBars(true);
            BattleGuard.Reset();
        }

        private static string NameOf(Unit u, bool red)
        {
            if (u == null)
                return "";
            // A red unit mapped to a gladiator gets that gladiator's name; anything else falls
            // back to the red or blue spec name.
            if (red && _gladOf.TryGetValue(u, out var id))
            {
                var gladiator = Mod.Session.Gladiator(id);
                if (gladiator != null)
                    return Names.Get(gladiator.NameIndex, Core.Loc.IsRussian);
            }
            return red ? _redSpec.Name : _blueSpec.Name;
        }

        // A fighter of a team fight is down. Returns true while its side
        // still has someone left to fight; otherwise the 1v1 rules decide.
        private static bool CampaignDown(Unit down, string cause)
        {
            // Returns false for plain duels and for units on neither side, so the 1v1 rules decide
            // those.
            if (!TeamMode || down == null || !IsExtra(down))
                return false;
            _out.Add(down);
            // The victim falling to the scripted strike saves the leader's loss now, using its
            // frozen anatomy, and keeps the fight going.
            if (down == _victim && Stage == CampaignStage.ScriptedStrike)
            {
                SetStage(CampaignStage.FirstGladiatorDeath);
                var anatomy = down.GetComponent<Injury.GladiatorAnatomy>();
                var report = anatomy != null ? anatomy.Freeze() : null;
                _victimSummary = Mod.Session.ResolveBattle(_session.SessionId, DuelResult.Loss, report);
                Core.Log.Info(string.Format("[Campaign] {0} fell to the chieftain: died={1} ({2}), already={3}",
                    _redSpec.Name, _victimSummary.Died, _victimSummary.CauseKey, _victimSummary.AlreadyRewarded));
                UI.CinematicHud.Banner(Core.Loc.T("camp.fallen", _redSpec.Name), "");
                Arena.ArenaSpectators.React(Arena.CrowdMood.Shock, 4f);
                if (Cinematic.CinematicDirector.Instance != null)
                    Cinematic.CinematicDirector.Instance.OnDeath(down, _boss);
                return true;
            }
            // The fallen unit's own side is checked for anyone still able to fight.
            var side = _redSide.Contains(down) ? _redSide : _blueSide;
            // The side fights on only while another member is not out and not held, the held
            // ambusher counting too. Example: the main opponent falls while the ambusher still
            // waits, so the battle continues.
            if (!side.Any(u => u != down && !Out(u) && (!_frozen.Contains(u) || u == _ambusher)))
                return false;
            if (side == _blueSide)
            {
                // A fall on blue's side while the ambusher waits starts the ambush at once.
                if (Stage == CampaignStage.AmbushWait)
                    Ambush(Arena.GladiatorArena.Center, Arena.GladiatorArena.Built ? Arena.GladiatorArena.Radius : 12f);
                if (down == _blue)
                    SwapBlue();
            }
            else if (down == _red)
            {
                // When the current red falls, the next red that is neither out nor held takes
                // over.
                var next = _redSide.FirstOrDefault(x => x != down && !Out(x) && !_frozen.Contains(x));
                if (next != null)
                    SwapRed(next);
            }
            // In team fights outside a campaign, the director plays the fall with the current
            // fighter of the other side as its cause.
            if (IsTeamFight && Cinematic.CinematicDirector.Instance != null)
                Cinematic.CinematicDirector.Instance.OnDeath(down, side == _redSide ? _blue : _red);
            Core.Log.Info("[Campaign] " + down.name + " is down, the battle goes on ("
                + side.Count(u => !Out(u)) + " left on that side)");
            return true;
        }

        // Resolves the squad members' injuries and effort after the main result.
        private static RewardSummary CampaignAfterResolve(DuelResult result, RewardSummary summary)
        {
            if (IsTeamFight)
            {
                SetStage(CampaignStage.VictoryOrDefeat);
                // Effort score per gladiator is hits×2 + parries + dodges + counters×2. Example: 3
                // hits, 2 parries, 1 dodge and 1 counter give 11.
                var squadInjuries = new Dictionary<string, BattleInjuryReport>();
                var skills = new Dictionary<string, int>();
                foreach (var u in _redSide)
                {
                    if (!_gladOf.TryGetValue(u, out var gl))
                        continue;
                    if (CombatSkillAI.All.TryGetValue(u, out var skill))
                        skills[gl] = skill.Stats.Hits * 2 + skill.Stats.Parries + skill.Stats.Dodges + skill.Stats.Counters * 2;
                    // The leader gets a score but no squad injury report, since the main result
                    // already used its anatomy.
                    if (u == _redSide[0])
                        continue;
                    var anatomy = u.GetComponent<Injury.GladiatorAnatomy>();
                    if (anatomy != null)
                        squadInjuries[gl] = anatomy.Freeze();
                }
                var squad = Mod.Session.ResolveSquad(_session, result, squadInjuries, skills);
                // Squad XP, levels, deaths and bankruptcy are added to the main summary only if
                // the squad was not already rewarded; gold is never merged here.
                if (!squad.AlreadyRewarded)
                {
                    summary.Xp += squad.Xp;
                    summary.LevelsGained += squad.LevelsGained;
                    summary.Died |= squad.Died;
                    summary.Bankrupt = squad.Bankrupt || summary.Bankrupt;
                }
                SquadActions = skills;
                return summary;
            }
            if (!IsCampaign)
                return summary;
            SetStage(CampaignStage.VictoryOrDefeat);
            // Non-boss campaign levels keep the main summary unchanged.
            if (_session.CampaignLevel != BossLevel)
                return summary;

            var injuries = new Dictionary<string, BattleInjuryReport>();
            foreach (var u in _redSide)
            {
                // The victim was already resolved when it fell, and the leader is skipped unless
                // it was sacrificed.
                if (u == _victim)
                    continue;
                if (!_gladOf.TryGetValue(u, out var gl))
                    continue;
                if (u == _redSide[0] && !_session.Sacrifice)
                    continue;   // the main result already covers the player's gladiator
                var anatomy = u.GetComponent<Injury.GladiatorAnatomy>();
                if (anatomy != null)
                    injuries[gl] = anatomy.Freeze();
            }
            var boss = Mod.Session.ResolveBossTeam(_session, result, injuries);
            if (_victimSummary != null)
            {
                // A sacrifice marks the boss-team summary as a death, with the victim's cause and
                // gladiator id.
                boss.Died = true;
                boss.CauseKey = _victimSummary.CauseKey;
                boss.GladiatorId = _victimSummary.GladiatorId;
            }
            // The boss-team summary replaces the main one unless it was already rewarded. In that
            // case the main summary stands. Without a sacrifice the leader's own result paid gold
            // too, and the screen shows both.
            if (!boss.AlreadyRewarded)
            {
                // Example: main summary 50 gold and boss summary 120 gold give 170 in the returned
                // summary.
                boss.Gold += summary.Gold;
                return boss;
            }
            return summary;
        }

        private static void CampaignCleanup()
        {
            // Normal speed is restored if slow motion was pending or time still runs slower than
            // normal.
            if (_slowUntil > 0f || UnityEngine.Time.timeScale < 1f)
                UnityEngine.Time.timeScale = 1f;
            _slowUntil = 0f;
            _frozen.Clear();
            Cinematic.CinematicDirector.Group.Clear();
            // The Cleanup stage is recorded only when a campaign or team stage was active.
            if (Stage != CampaignStage.None)
                SetStage(CampaignStage.Cleanup);
        }
    }
}
