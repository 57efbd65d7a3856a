/*
 * Runs a scripted, frame-paced self-test of the endless career mode. Tick is called with a frame
 * delta and advances a state machine through these stages: setup, pure logic checks, real arena
 * battles at chosen rounds, forced deaths, bankruptcy and a new career. A step runs only once
 * _timer has counted down, which gives UI screens time to open; during InBattle, Watch is polled
 * on every tick regardless of the timer. Results go through SelfTest.Expect, Write and ShotNow.
 * The free school's gold, roster and seed stamp are captured at setup and compared at the end.
 * Reload opens a second GameSession on the same save path to check what was persisted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GladiatorManager.Arena;
using GladiatorManager.Cinematic;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Persistence;
using GladiatorManager.Services;
using GladiatorManager.UI;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// All progress lives in the static fields below, so the suite advances only through repeated
    /// Tick calls; once _step reaches Done no case matches and nothing more happens.
    /// </summary>
    internal static class EndlessSuite
    {
        /// <summary>
        /// Steps run in declaration order, except Arm, InBattle and AfterBattle, which loop once
        /// per entry in Rounds before Death.
        /// </summary>
        private enum Step { Setup, Pure, Prepare, Arm, InBattle, AfterBattle, Death, Bankrupt, NewCareer, Done }

        private static Step _step = Step.Setup;
        /// <summary>
        /// Countdown in seconds; steps set it to delay the next step, e.g. 1.5f after Prepare, and
        /// steps that leave it at or below zero are retried on the next tick.
        /// </summary>
        private static float _timer;
        /// <summary>
        /// Career rounds at which a real battle is fought, indexed by _battle. Round 5 gets the
        /// champion checks in Arm, and 100 triggers the extra gear in EnsureFighter. Arm only moves
        /// the round forward, so the values must rise.
        /// </summary>
        private static readonly int[] Rounds = { 1, 2, 3, 5, 100 };
        /// <summary>
        /// Index into Rounds; when it reaches Rounds.Length (5), Arm moves on to Death.
        /// </summary>
        private static int _battle;
        /// <summary>
        /// One entry per battle in the form "r&lt;round&gt; &lt;power ratio&gt;→&lt;result&gt;",
        /// printed when the suite finishes.
        /// </summary>
        private static readonly List<string> Calibration = new List<string>();

        // the free school's state before the suite (must not change while the endless slot is active)
        private static int _schoolGold;
        /// <summary>
        /// Roster size of the free school, compared in NewCareer.
        /// </summary>
        private static int _schoolGladiators;
        /// <summary>
        /// Seed and battles fought joined with ":", so any fight in the free school would change
        /// the stamp.
        /// </summary>
        private static string _schoolStamp;

        // battle bookkeeping
        private static bool _resultClicked;
        /// <summary>
        /// Two-pass latch in Arm: the first pass sets it and waits 3 s, the second clears it and
        /// prepares the battle.
        /// </summary>
        private static bool _shotPrepared;
        /// <summary>
        /// Our power, captured before the start for the calibration ratio.
        /// </summary>
        private static float _myPower;
        /// <summary>
        /// Opponent power, the divisor of the calibration ratio.
        /// </summary>
        private static float _theirPower;
        /// <summary>
        /// Purse on a win; for a loss, AfterBattleChecks derives the loss purse from it.
        /// </summary>
        private static int _expectedPurse;
        /// <summary>
        /// Highest ArenaController.UnitCount seen by Watch during the battle; AfterBattleChecks
        /// expects exactly 2.
        /// </summary>
        private static int _maxUnits;
        /// <summary>
        /// Ties the history entry and the repeat-resolve check to the battle started in Arm.
        /// </summary>
        private static string _sessionId;
        /// <summary>
        /// Screenshot latches: the bool stops a shot from being re-armed, and the matching
        /// timestamp is zeroed once the shot is taken, so each shot fires at most once per battle.
        /// </summary>
        private static bool _introShot;
        private static bool _fightShot;
        private static float _introAt;
        private static float _fightAt;

        /// <summary>
        /// Read from Core.Mod on every access, not cached.
        /// </summary>
        private static GameSession Game { get { return Core.Mod.Session; } }
        /// <summary>
        /// Save file of the current session, reused by Reload to open a second copy.
        /// </summary>
        private static string SlotPath { get { return Game.SavePath; } }

        // ---------------------------------------------------------------- pacing

        public static void Tick(float dt)
        {
            // Decremented before the InBattle watch, so Watch runs every frame of a battle even
            // while a delay is pending.
            _timer -= dt;
            if (_step == Step.InBattle) Watch();
            if (_timer > 0f) return;

            switch (_step)
            {
                case Step.Setup:
                    // Waits for the main menu and the mod button; the step is unchanged, so this
                    // retries on each tick.
                    if (MainMenuButtons.Instance == null || !MainMenuIntegration.ButtonPresent) return;
                    // Snapshot of the free school, taken before switching to the endless slot.
                    _schoolGold = Core.Mod.School.State.Gold;
                    _schoolGladiators = Core.Mod.School.State.Gladiators.Count;
                    _schoolStamp = Core.Mod.School.State.Seed + ":" + Core.Mod.School.State.BattlesFought;
                    // The condition short-circuits, so UseEndless is only called when an endless
                    // career exists.
                    SelfTest.Expect(Core.Mod.EndlessCareer != null && Core.Mod.UseEndless(true) && Core.Mod.InEndless, "endless career slot loaded and selected");
                    // Resets the endless slot; the check below expects 500 gold, round 1, no
                    // fights and an empty barracks.
                    Game.NewGame();
                    EndlessCareer career = Game.Career;
                    SelfTest.Expect(Game.State.Gold == 500 && career.Round == 1 && career.Stats.BattlesFought == 0 && !career.Bankrupt && Game.State.Gladiators.Count == 0,
                        "[1] new career: 500 gold, battle #1, empty barracks (" + Game.State.Gold + ")");
                    _step = Step.Pure;
                    break;

                case Step.Pure:
                    PureChecks();
                    _step = Step.Prepare;
                    break;

                case Step.Prepare:
                    // Cheapest offer in the market; First throws if the market is empty.
                    MarketOffer offer = Game.State.Market.OrderBy(o => o.Price).First();
                    SelfTest.Expect(Game.BuyGladiator(offer.Gladiator.Id).Ok, "[1] hired " + Loc.Name(offer.Gladiator) + " for " + offer.Price);
                    // Equip uses the last inventory entry, taken to be the axe just bought; the
                    // same pattern is used for every purchase below.
                    SelfTest.Expect(Game.BuyItem("stoneaxe").Ok && Game.Equip(offer.Gladiator.Id, Game.State.Inventory.Last().InstanceId).Ok, "[1] bought and equipped a stone axe");
                    // The shield is optional and bought only if 60 gold remain; its purchase and
                    // equip results are not checked.
                    if (Game.State.Gold >= 60)
                    {
                        Game.BuyItem("smallshield");
                        Game.Equip(offer.Gladiator.Id, Game.State.Inventory.Last().InstanceId);
                    }
                    SelfTest.Write("   school: " + Game.State.Gold + " gold left, spent " + Game.Career.Stats.GoldSpent + ", hired " + Game.Career.Stats.GladiatorsHired);
                    // Spending must mirror the drop from 500, e.g. 340 gold left means GoldSpent
                    // is 160.
                    SelfTest.Expect(Game.Career.Stats.GoldSpent == 500 - Game.State.Gold && Game.Career.Stats.GladiatorsHired == 1,
                        "career statistics count spending and hires");
                    HubScreen.Open(HubScreen.Tab.School);
                    HubScreen.SwitchMode(true);
                    _step = Step.Arm;
                    _timer = 1.5f;
                    break;

                case Step.Arm:
                    // All listed rounds have been fought; move on to the death checks.
                    if (_battle >= Rounds.Length) { _step = Step.Death; _timer = 0.5f; break; }
                    // Jumps the career to the target round, e.g. after round 3 the career is on 4
                    // and is moved to 5. Pending opponents are cleared so the new round gets its
                    // own, and Math.Max never moves the round back.
                    if (Game.Career.Round != Rounds[_battle])
                    {
                        Game.State.Pending.Clear();
                        Game.Career.Round = Math.Max(Game.Career.Round, Rounds[_battle]);
                        Game.Save();
                    }
                    // Tops the treasury up to 300 before each battle and saves.
                    if (Game.State.Gold < 300)
                    {
                        Game.State.Gold = 300;
                        Game.Save();
                    }
                    // Makes sure a usable fighter exists and selects it in the hub.
                    EnsureFighter(Rounds[_battle]);
                    if (!HubScreen.IsOpen) HubScreen.Open(HubScreen.Tab.Arena);
                    HubScreen.ShowTab(HubScreen.Tab.Arena);
                    // give the arena tab time to load, then the requested battle is prepared once
                    if (!_shotPrepared) { _shotPrepared = true; _timer = 3f; break; }
                    // Cleared so the next battle again waits for the arena tab.
                    _shotPrepared = false;
                    // Calling PrepareEndless twice must return the same session object, which
                    // shows the opponent is fixed for the round.
                    BattleSession pending = Game.PrepareEndless();
                    BattleSession again = Game.PrepareEndless();
                    SelfTest.Expect(ReferenceEquals(pending, again) && pending.Round == Rounds[_battle], "battle #" + Rounds[_battle] + ": opponent fixed for the round (" + GameSession.FullName(pending.Opponent, false) + ")");
                    // Champion round: it needs a title, and the purse must beat 1.3 times the base
                    // reward for round 5.
                    if (Rounds[_battle] == 5)
                    {
                        SelfTest.Expect(pending.Champion && !string.IsNullOrEmpty(pending.Opponent.EpithetEn) && pending.RewardGold > EndlessEconomyBalancer.BaseReward(Game.Endless, 5) * 1.3,
                            "[13] round 5 is a champion with a title and a bigger purse (" + pending.ChampionStyle + ", " + pending.RewardGold + " gold)");
                    }
                    SelfTest.ShotNow("endless_arena_r" + Rounds[_battle]);
                    // Baselines read by AfterBattleChecks.
                    _goldBefore = Game.State.Gold;
                    _roundBefore = Game.Career.Round;
                    SelfTest.Write("== Endless battle #" + Rounds[_battle] + ": " + Loc.Name(Game.Gladiator(HubScreen.SelectedGladiator)) + " (power " +
                        Game.PowerOf(Game.Gladiator(HubScreen.SelectedGladiator)).ToString("F0") + ") vs " + GameSession.FullName(pending.Opponent, false) + " (power " +
                        Game.OpponentPower(pending).ToString("F0") + "), purse " + pending.RewardGold);
                    // Taken from the gladiator currently selected in the hub, the one
                    // EnsureFighter picked.
                    _myPower = Game.PowerOf(Game.Gladiator(HubScreen.SelectedGladiator));
                    _theirPower = Game.OpponentPower(pending);
                    _expectedPurse = pending.RewardGold;
                    _sessionId = pending.SessionId;
                    // Per-battle reset of the state Watch fills in.
                    _maxUnits = 0;
                    _introShot = false;
                    _fightShot = false;
                    // Started through the UI button so the real arena path runs; the step changes
                    // either way, and a failed start surfaces in InBattle as an Idle phase.
                    SelfTest.Expect(HubScreen.ClickStartBattle(), "battle #" + Rounds[_battle] + " started from the endless arena tab");
                    _step = Step.InBattle;
                    break;

                case Step.InBattle:
                    // Waits until the arena reports Results and the result screen is up; otherwise
                    // the step simply repeats next tick.
                    if (ArenaController.Phase == ArenaPhase.Results && BattleResultScreen.IsShown)
                    {
                        SelfTest.ShotNow("endless_result_r" + Rounds[_battle]);
                        _step = Step.AfterBattle;
                        _resultClicked = false;
                        _timer = 0.6f;
                    }
                    else if (ArenaController.Phase == ArenaPhase.Idle)
                    {
                        // Idle without a result means the battle was cancelled; the failure and
                        // its reason are logged, and _resultClicked is set so AfterBattle skips
                        // the result screen.
                        SelfTest.Expect(false, "battle #" + Rounds[_battle] + " ended without a result (" + ArenaController.LastCancelReason + ")");
                        _step = Step.AfterBattle; _resultClicked = true;
                    }
                    break;

                case Step.AfterBattle:
                    // First pass logs the endless report and leaves via the button; later passes
                    // wait for the hub to return.
                    if (!_resultClicked)
                    {
                        _resultClicked = true;
                        // the endless report of the result screen is logged once, then the screen is closed
                        SelfTest.Write("   result screen: " + (BattleResultScreen.EndlessText ?? "-").Replace("\n", " | "));
                        SelfTest.Expect(!string.IsNullOrEmpty(BattleResultScreen.EndlessText), "result screen shows the round, the next battle and the treasury");
                        BattleResultScreen.ClickBackToSchool();
                        _timer = 0.5f;
                        break;
                    }
                    // Keeps waiting, retried every tick, until the arena is idle, the main menu
                    // exists and the hub is open again.
                    if (ArenaController.Phase != ArenaPhase.Idle || MainMenuButtons.Instance == null || !HubScreen.IsOpen)
                    {
                        break;
                    }
                    // AfterBattleChecks reads the baselines set in Arm, so it must run before
                    // _battle is advanced.
                    AfterBattleChecks();
                    _battle++;
                    _step = Step.Arm;
                    _timer = 1.5f;
                    break;

                case Step.Death:
                    DeathChecks();
                    _step = Step.Bankrupt;
                    _timer = 1f;
                    break;

                case Step.Bankrupt:
                    BankruptChecks();
                    _step = Step.NewCareer;
                    _timer = 1.5f;
                    break;

                case Step.NewCareer:
                    // The bankruptcy screen must be showing 1.5 s after BankruptChecks opened the
                    // hub.
                    SelfTest.ShotNow("endless_bankrupt_screen");
                    SelfTest.Expect(HubScreen.ShowingBankruptcy, "[10] the hub shows the bankruptcy screen");
                    // History is toggled on for a screenshot and off again before a new career is
                    // started through the UI.
                    HubScreen.ClickHistory(true);
                    SelfTest.ShotNow("endless_history");
                    HubScreen.ClickHistory(false);
                    HubScreen.ClickNewCareer();
                    EndlessCareer fresh = Game.Career;
                    SelfTest.Expect(!fresh.Bankrupt && fresh.Round == 1 && Game.State.Gold == 500 && Game.State.Gladiators.Count == 0 &&
                        Game.State.Fallen.Count == 0 && fresh.Stats.BattlesFought == 0, "[20] new career after bankruptcy: 500 gold, battle #1, clean slate");
                    // Compares the free school against the snapshot from Setup.
                    SelfTest.Expect(Core.Mod.School.State.Gold == _schoolGold && Core.Mod.School.State.Gladiators.Count == _schoolGladiators &&
                        Core.Mod.School.State.Seed + ":" + Core.Mod.School.State.BattlesFought == _schoolStamp, "[20] the free school's save was not touched");
                    // A reload from disk must find the same career id on round 1.
                    GameSession reloaded = Reload();
                    SelfTest.Expect(reloaded.Career.CareerId == fresh.CareerId && reloaded.Career.Round == 1, "new career is saved");
                    // Switches back to the free school slot before closing the hub and finishing.
                    Core.Mod.UseEndless(false);
                    HubScreen.Close();
                    _step = Step.Done;
                    SelfTest.Write("CALIBRATION (power ratio → result): " + string.Join(" | ", Calibration.ToArray()));
                    SelfTest.Finish("endless suite completed");
                    break;
            }
        }

        // ---------------------------------------------------------------- battles

        private static int _goldBefore;
        /// <summary>
        /// Round before the battle, expected to be one lower afterwards.
        /// </summary>
        private static int _roundBefore;

        /// <summary>
        /// Called on every InBattle tick, regardless of _timer, to track the unit count and time
        /// the screenshots.
        /// </summary>
        private static void Watch()
        {
            ArenaPhase phase = ArenaController.Phase;
            // This relies on the enum order: every phase from Preparing to Finishing
            // counts.
            if (phase >= ArenaPhase.Preparing && phase <= ArenaPhase.Finishing)
            {
                // Keeps the peak number of units over the whole battle, not just the current
                // count.
                _maxUnits = Math.Max(_maxUnits, ArenaController.UnitCount);
            }
            // The intro shot is taken only for the round 5 champion; unscaled time is used, so
            // Time.timeScale changes do not stretch the 2.6 s delay.
            if (phase == ArenaPhase.IntroCinematic && !_introShot && Rounds[_battle] == 5) { _introShot = true; _introAt = Time.unscaledTime; }
            // Zeroing _introAt after the shot means the > 0f test also serves as the armed flag,
            // so the shot fires once.
            if (_introShot && _introAt > 0f && Time.unscaledTime - _introAt > 2.6f) { _introAt = 0f; SelfTest.ShotNow("endless_intro_champion"); }
            // Each battle gets one fight shot, 3 s after Fighting begins.
            if (phase == ArenaPhase.Fighting && !_fightShot) { _fightShot = true; _fightAt = Time.unscaledTime; }
            if (_fightShot && _fightAt > 0f && Time.unscaledTime - _fightAt > 3f) { _fightAt = 0f; SelfTest.ShotNow("endless_fight_r" + Rounds[_battle]); }
        }

        /// <summary>
        /// Finds or creates a fit fighter for the round and selects it in the hub.
        /// </summary>
        private static void EnsureFighter(int round)
        {
            GameSession game = Game;
            GladiatorData fighter = game.State.Gladiators.FirstOrDefault(game.IsFit);
            // Each pass rests a day and looks again; it stops when someone is fit, when everyone
            // left is maimed so rest cannot help, or after 40 days.
            for (int guard = 0; fighter == null && game.State.Gladiators.Any(g => !game.IsMaimed(g)) && guard < 40; guard++, fighter = game.State.Gladiators.FirstOrDefault(game.IsFit))
            {
                game.RestDay();
            }
            // No one can fight: hire the cheapest offer and arm it with a stone axe.
            if (fighter == null)
            {
                // Extra gold so the cheapest hire and a stone axe can be bought. The results of
                // these buys are not checked.
                game.State.Gold += 400;
                game.Save();
                MarketOffer offer = game.State.Market.OrderBy(o => o.Price).First();
                game.BuyGladiator(offer.Gladiator.Id);
                fighter = game.Gladiator(offer.Gladiator.Id);
                game.BuyItem("stoneaxe");
                game.Equip(fighter.Id, game.State.Inventory.Last().InstanceId);
            }
            // Only for round 100: extra gold, six items, a level floor of 22 and 18 training
            // sessions.
            if (round >= 100)
            {
                // plenty of strong gear, a good level and a few weeks of training: round 100 is dangerous but not hopeless
                game.State.Gold += 20000;
                foreach (string id in new[] { "barbariansword", "hopliteshield", "ancienthelmet2", "chest3", "wristguard", "ocrea" })
                {
                    game.BuyItem(id);
                    game.Equip(fighter.Id, game.State.Inventory.Last().InstanceId);
                }
                fighter.Level = Math.Max(fighter.Level, 22);
                for (int i = 0; i < 18; i++) game.Train(fighter.Id);
                game.Save();
            }
            // The hub selection is what Arm reads for powers and what starts the battle.
            HubScreen.SelectGladiator(fighter.Id);
        }

        /// <summary>
        /// Checks the history, the round advance, the payout, repeat-resolve protection,
        /// persistence and cleanup after each real battle, then adds the calibration entry.
        /// </summary>
        private static void AfterBattleChecks()
        {
            GameSession game = Game;
            int round = Rounds[_battle];
            EndlessCareer career = game.Career;
            // The newest history entry has to be the battle just fought.
            EndlessHistoryEntry entry = career.History.LastOrDefault();
            SelfTest.Expect(entry != null && entry.Round == round && entry.BattleId == _sessionId, "battle #" + round + ": recorded in the school history (" + (entry != null ? entry.Result.ToString() : "-") + ")");
            // The round advances by exactly one, even on a loss.
            SelfTest.Expect(career.Round == _roundBefore + 1, "[3] battle counter advanced after the fight, win or lose (" + _roundBefore + " → " + career.Round + ")");
            // Expected payout: the full purse on a win; on a loss, the loss purse while LossStreak
            // is at most LossPurseStreakLimit, otherwise 0. E.g. with a limit of 3 and a streak of
            // 4, nothing is paid.
            int expected = entry != null && entry.Result == DuelResult.Win
                ? _expectedPurse
                : (career.Stats.LossStreak <= game.Endless.LossPurseStreakLimit ? EndlessEconomyBalancer.LossPurse(game.Endless, _expectedPurse) : 0);
            // Both the entry and the treasury must show the payout exactly once, relative to the
            // gold before the battle.
            SelfTest.Expect(entry != null && entry.Gold == expected && game.State.Gold == _goldBefore + expected, "[12] purse paid once: " + _goldBefore + " → " + game.State.Gold + " (+" + expected + ")");
            // resolving the same battle twice must not pay twice
            int goldNow = game.State.Gold;
            // Resolving the same session again, even as a win, must report AlreadyRewarded and
            // change neither gold nor round.
            SelfTest.Expect(game.ResolveBattle(_sessionId, DuelResult.Win, null).AlreadyRewarded && game.State.Gold == goldNow && career.Round == _roundBefore + 1, "[12] resolving the same battle again pays nothing and does not move the round");
            // A fresh session loaded from disk must match gold, round and battle count, with no
            // active battle left.
            GameSession reloaded = Reload();
            SelfTest.Expect(reloaded.State.Gold == goldNow && reloaded.Career.Round == career.Round && reloaded.Career.Stats.BattlesFought == career.Stats.BattlesFought && reloaded.State.Active == null,
                "[11] progress survives a reload (gold " + reloaded.State.Gold + ", battle #" + reloaded.Career.Round + ")");
            SelfTest.Expect(_maxUnits == 2, "[18] only the two gladiators were combat units (max " + _maxUnits + "), the crowd did not count");
            SelfTest.Expect(!GladiatorArena.Built && CinematicDirectorGone(), "[17] arena, crowd and camera released after the battle");
            // The divisor is floored at 1, so zero opponent power cannot divide by zero; e.g. 120
            // vs 100 gives "r3 1.20→Win".
            Calibration.Add("r" + round + " " + (_myPower / Math.Max(1f, _theirPower)).ToString("F2") + "→" + (entry != null ? entry.Result.ToString() : "?"));
        }

        /// <summary>
        /// The director must be gone and the arena lock released.
        /// </summary>
        private static bool CinematicDirectorGone() { return CinematicDirector.Instance == null && !ArenaLock.Engaged; }

        /// <summary>
        /// Builds an independent session on the same save path, with the non-champion catalog and
        /// the live endless config, then loads it; Game itself is left unchanged.
        /// </summary>
        private static GameSession Reload()
        {
            GameSession reloaded = new GameSession(new SaveManager(SlotPath), Game.Config, Game.Catalog.Values.Where(i => !i.ChampionOnly));
            reloaded.EnableEndless(Game.Endless);
            reloaded.LoadOrCreate();
            return reloaded;
        }

        // ---------------------------------------------------------------- deaths and bankruptcy

        private static RewardSummary Resolve(GladiatorData gladiator, DuelResult result, bool fatal)
        {
            GameSession game = Game;
            BattleSession session = game.PrepareEndless();
            session.GladiatorId = gladiator.Id;
            if (!game.BeginBattle(session).Ok) return null;
            BattleInjuryReport report = new BattleInjuryReport { Fatal = fatal, CauseKey = fatal ? "cause.heart" : null };
            return game.ResolveBattle(session.SessionId, result, report);
        }

        /// <summary>
        /// Runs the crash recovery, death, replacement and zero-gold solvency checks, in that
        /// order, on the live endless session.
        /// </summary>
        private static void DeathChecks()
        {
            GameSession game = Game;
            EndlessCareer career = game.Career;
            // Extra gold so a hire is possible if the barracks are empty.
            game.State.Gold += 1000;
            game.Save();
            if (game.State.Gladiators.Count == 0 && game.State.Market.Count > 0)
            {
                game.BuyGladiator(game.State.Market.OrderBy(o => o.Price).First().Gladiator.Id);
            }
            // Prefers a fit gladiator, else takes any; First throws if there is still no one.
            GladiatorData loser = game.State.Gladiators.FirstOrDefault(game.IsFit) ?? game.State.Gladiators.First();
            // All injuries are cleared so the chosen loser can begin a battle.
            game.State.Gladiators.ForEach(x => x.Injuries.Clear());
            BattleSession pending = game.PrepareEndless();
            pending.GladiatorId = loser.Id;
            int goldBefore = game.State.Gold;
            int roundBefore = career.Round;
            int rosterBefore = game.State.Gladiators.Count;
            // Simulates a crash mid-battle: the battle is begun and saved, and a reload must show
            // the pre-battle gold, round and roster, no active battle, and the same opponent still
            // pending.
            SelfTest.Expect(game.BeginBattle(pending).Ok, "[19] battle begun (saved as running)");
            GameSession reloaded = Reload();
            SelfTest.Expect(reloaded.State.Gold == goldBefore && reloaded.Career.Round == roundBefore && reloaded.State.Gladiators.Count == rosterBefore &&
                reloaded.State.Active == null && reloaded.State.Pending.Values.Any(p => p.SessionId == pending.SessionId),
                "[19] after a crash mid-battle: same gold, same round, same fighters, same opponent, no active battle");
            // Cancelled in the live session so the next steps start without a running battle.
            game.CancelBattle(pending.SessionId);

            // a death kills the gladiator (hall of memory), releases its equipment, and pays only the fee
            GladiatorData victim = game.State.Gladiators.First();
            int fallenBefore = game.State.Fallen.Count;
            int deathsBefore = career.Stats.GladiatorsDied;
            goldBefore = game.State.Gold;
            RewardSummary summary = Resolve(victim, DuelResult.Loss, true);
            SelfTest.Expect(summary != null && summary.Died && game.Gladiator(victim.Id) == null && game.State.Fallen.Count == fallenBefore + 1 && career.Stats.GladiatorsDied == deathsBefore + 1,
                "[6] the gladiator died: hall of memory +1, career deaths +1");
            // Gold may move only by summary.Gold, which must be the loss purse for the pending
            // reward, or 0 once the loss streak is past the limit.
            SelfTest.Expect(game.State.Gold == goldBefore + summary.Gold && (summary.Gold == EndlessEconomyBalancer.LossPurse(game.Endless, pending.RewardGold) || (summary.Gold == 0 && career.Stats.LossStreak > game.Endless.LossPurseStreakLimit)),
                "[6] the death moved no money except the appearance fee (" + summary.Gold + ")");
            SelfTest.Expect(game.State.Inventory.All(i => i.EquippedBy != victim.Id), "[6] the fallen fighter's gear is back in storage");

            // [7] the school can replace the fighter
            foreach (GladiatorData survivor in game.State.Gladiators.ToList()) Resolve(survivor, DuelResult.Loss, true);
            // Every survivor was killed just above; gold is raised to at least 250 so the empty
            // school can still hire.
            game.State.Gold = Math.Max(game.State.Gold, 250);
            game.Save();
            MarketOffer offer = game.State.Market.OrderBy(o => o.Price).First();
            // No fighters but gold on hand must count as solvent.
            BankruptcyStatus statusA = game.UpdateBankruptcy(true);
            SelfTest.Expect(!statusA.Bankrupt && game.State.Gladiators.Count == 0, "[9] no fighters but " + game.State.Gold + " gold: not bankrupt (" + statusA.ReasonKey + ")");
            SelfTest.Expect(game.BuyGladiator(offer.Gladiator.Id).Ok, "[7] a new gladiator hired after the deaths");
            // Zero gold, but the gladiator just hired is fit.
            game.State.Gold = 0;
            game.Save();
            BankruptcyStatus statusA2 = game.UpdateBankruptcy(true);
            // 0 gold with a fit fighter: battles are still available, the school is solvent
            BattleSession probeA = game.PrepareEndless();
            // A probe battle shows that fights are still possible; it is cancelled if it began.
            probeA.GladiatorId = offer.Gladiator.Id;
            bool beginsA = game.BeginBattle(probeA).Ok;
            SelfTest.Expect(!statusA2.Bankrupt && beginsA, "[8] 0 gold with a fit fighter: not bankrupt, battle can begin (" + statusA2.ReasonKey + ")");
            if (beginsA) game.CancelBattle(probeA.SessionId);
        }

        /// <summary>
        /// Drives the school into bankruptcy: every fighter falls, spare gear is sold and the
        /// treasury is set to 40. It then checks the status, the save, and that no battle can be
        /// prepared.
        /// </summary>
        private static void BankruptChecks()
        {
            GameSession game = Game;
            EndlessCareer career = game.Career;
            // every remaining fighter falls and the spare gear is sold
            foreach (GladiatorData corpse in game.State.Gladiators.ToList()) Resolve(corpse, DuelResult.Loss, true);
            // The list is copied first, so selling does not change the sequence being enumerated;
            // only unequipped items are sold.
            foreach (ItemInstance item in game.State.Inventory.Where(i => i.EquippedBy == null).ToList()) game.SellItem(item.InstanceId);
            game.State.Gold = 40;
            game.Save();
            BankruptcyStatus status = game.UpdateBankruptcy(true);
            SelfTest.Write("   bankruptcy: liquidity " + status.Liquidity + ", cheapest hire " + status.CheapestHire + ", reason " + status.ReasonKey);
            // A bankrupt career must also refuse to prepare a battle, returning null.
            SelfTest.Expect(status.Bankrupt && career.Bankrupt && game.PrepareEndless() == null,
                "[10] no fighters, 40 gold, nothing to sell: bankrupt, no further battles");
            SelfTest.Expect(Reload().Career.Bankrupt, "[11] bankruptcy is saved");
            // Opens the hub so the NewCareer step can find the bankruptcy screen.
            HubScreen.Open(HubScreen.Tab.School);
            HubScreen.ShowTab(HubScreen.Tab.Arena);
        }

        // ---------------------------------------------------------------- pure logic

        private static void PureChecks()
        {
            // Checks that need no UI: generation, difficulty, champions, purses, simulated careers
            // and isolated solvency scenarios.
            GameSession game = Game;
            EndlessConfig cfg = game.Endless;
            // The simulator uses the same catalog filter as real sessions: no champion-only items.
            EndlessSimulator sim = new EndlessSimulator(game.Config, cfg, game.Catalog.Values.Where(i => !i.ChampionOnly));

            // Logs the DPS of each distinct main-hand or champion-only content, formatted with
            // invariant culture.
            SelfTest.Write("   weapon dps: " + string.Join(", ", game.Catalog.Values.Where(i => i.Slot == EquipmentSlot.MainHand || i.ChampionOnly)
                .Select(i => i.Content).Distinct().Select(c => c + "=" + ContentLookup.WeaponDps(c).ToString("F2", CultureInfo.InvariantCulture)).ToArray()));

            List<string> samples = new List<string>();
            // Rounds 1 to 1000 plus extreme rounds up to int.MaxValue - 2; the simulator appends
            // lines starting with "r<round> " to samples.
            List<int> rounds = Enumerable.Range(1, 1000).Concat(new[] { 5000, 10000, 100000, 1000000, int.MaxValue / 2, int.MaxValue - 2 }).ToList();
            List<string> problems = sim.CheckGeneration(rounds, samples);
            // First throws if no sample line exists for a listed round.
            foreach (int first in new[] { 1, 5, 10, 15, 20, 25, 30, 35, 100, 1000, 1000000 }) SelfTest.Write("   gen " + samples.First(l => l.StartsWith("r" + first + " ")));
            foreach (string problem in problems.Take(10)) SelfTest.Write("   problem: " + problem);
            SelfTest.Expect(problems.Count == 0, "[3][14][15][16] rounds 1..1000, 5000, 10^4..10^6, int.Max: power strictly rising, on budget, finite, champions every 5 (" + problems.Count + " problems, " + sim.Capped + " absurd rounds capped)");
            // Compares each round r with r + 1 for r from 1 to 999, covering rounds up to 1000.
            SelfTest.Expect(Enumerable.Range(1, 999).All(r => EndlessDifficultyManager.CombatPower(cfg, r + 1) > EndlessDifficultyManager.CombatPower(cfg, r)),
                "[3] CombatPower strictly increases after every round, champions included");
            // Champions must appear on the listed multiples of 5 and not on their neighbours 4, 6,
            // 99 and 101.
            SelfTest.Expect(new[] { 5, 10, 15, 20, 25, 30, 35, 100, 1000 }.All(r => game.PreviewEndless(r, r).Champion) && !new[] { 4, 6, 99, 101 }.Any(r => game.PreviewEndless(r, r).Champion),
                "[13] champions on every 5th round only");
            // With the second argument fixed at 7, rounds 5 to 30 must give six distinct champion
            // styles.
            List<string> styles = new[] { 5, 10, 15, 20, 25, 30 }.Select(r => game.PreviewEndless(r, 7).ChampionStyle).ToList();
            SelfTest.Expect(styles.Distinct().Count() == 6, "[13] rounds 5..30: six different champion styles (" + string.Join(", ", styles.ToArray()) + ")");
            SelfTest.Expect(game.PreviewEndless(15, 3).OpponentItems.Contains("champ_offgladius"), "[13] round 15 champion fights with two blades");
            SelfTest.Write("   purses: r1 " + EndlessEconomyBalancer.BaseReward(cfg, 1).ToString("F0") + ", r5 " + EndlessEconomyBalancer.BaseReward(cfg, 5).ToString("F0") +
                ", r10 " + EndlessEconomyBalancer.BaseReward(cfg, 10).ToString("F0") + ", r20 " + EndlessEconomyBalancer.BaseReward(cfg, 20).ToString("F0") +
                ", r30 " + EndlessEconomyBalancer.BaseReward(cfg, 30).ToString("F0") + ", r100 " + EndlessEconomyBalancer.BaseReward(cfg, 100).ToString("F0") +
                ", r1000 " + EndlessEconomyBalancer.BaseReward(cfg, 1000).ToString("F0"));

            // [15] simulation, one model, every strategy
            foreach (EndlessSimulator.Strategy strategy in Enum.GetValues(typeof(EndlessSimulator.Strategy)))
            {
                // Twenty careers per strategy, using seeds 900, 917 up to 1223, all with the k6
                // model.
                List<EndlessSimulator.CareerResult> careers = Enumerable.Range(0, 20)
                    .Select(i => sim.Run(strategy, new EndlessSimulator.Model { Name = "k6", K = 6 }, 900 + i * 17, 1000)).ToList();
                List<int> battles = careers.Select(r => r.Battles).OrderBy(x => x).ToList();
                // With 20 sorted results, the median is index 10 and p90 is index 18.
                SelfTest.Write("   sim " + strategy.ToString().PadRight(11) + " battles median " + battles[battles.Count / 2] + ", p90 " + battles[battles.Count * 9 / 10] +
                    ", win% " + (100.0 * careers.Sum(r => r.Wins) / Math.Max(1, careers.Sum(r => r.Battles))).ToString("F0") +
                    ", bankrupt " + careers.Count(r => r.Bankrupt) + "/20" +
                    ", highest round median " + careers.Select(r => r.HighestRound).OrderBy(x => x).ElementAt(10));
                // Only the None strategy has a hard expectation: every career must end bankrupt.
                if (strategy == EndlessSimulator.Strategy.None)
                {
                    SelfTest.Expect(careers.All(r => r.Bankrupt), "[15] a school that never invests always goes bankrupt (no endless loss farming)");
                }
            }

            // [8][9][10] the solvency situations, on an isolated save
            Func<Action<GameSession>, BankruptcyStatus> scenario = setup =>
            {
                // An in-memory save keeps the scenarios away from the real slot; market prices are
                // floored at 100, so 40 gold cannot cover a hire while 300 can.
                GameSession g = new GameSession(new SaveManager("scenario.json") { InMemory = true }, game.Config, game.Catalog.Values.Where(i => !i.ChampionOnly));
                g.EnableEndless(cfg);
                g.LoadOrCreate();
                foreach (MarketOffer o in g.State.Market) o.Price = Math.Max(o.Price, 100);
                setup(g);
                // Evaluated directly through BankruptcyManager after each setup.
                return BankruptcyManager.Evaluate(g);
            };
            Func<GameSession, GladiatorData> hire = g =>
            {
                // Adds 1000 for the purchase and removes it afterwards, so the net effect is the
                // offer price deducted from the starting gold; callers set gold explicitly
                // afterwards.
                g.State.Gold += 1000;
                MarketOffer offer = g.State.Market.First();
                g.BuyGladiator(offer.Gladiator.Id);
                g.State.Gold -= 1000;
                return g.Gladiator(offer.Gladiator.Id);
            };
            // A fit fighter at zero gold is solvent.
            BankruptcyStatus one = scenario(g => { hire(g); g.State.Gold = 0; });
            SelfTest.Expect(!one.Bankrupt, "[8] situation 1: 0 gold, a fit fighter → not bankrupt (" + one.ReasonKey + ")");
            // 40 gold with no one to field and nothing to sell is bankrupt.
            BankruptcyStatus two = scenario(g => { g.State.Gold = 40; });
            SelfTest.Expect(two.Bankrupt, "[10] situation 2: 40 gold, no fighters, cheapest hire " + two.CheapestHire + " → bankrupt");
            // 300 gold covers a hire priced at 100 or more.
            BankruptcyStatus three = scenario(g => { g.State.Gold = 300; });
            SelfTest.Expect(!three.Bankrupt, "[9] situation 3: no fighters, 300 gold → not bankrupt (" + three.ReasonKey + ")");
            // A fractured thigh that heals in 6 days keeps the school solvent.
            BankruptcyStatus four = scenario(g => { GladiatorData aide = hire(g); aide.Injuries.Add(new InjuryRecord { Region = BodyRegion.ThighL, State = InjuryState.Fractured, DaysLeft = 6 }); g.State.Gold = 0; });
            SelfTest.Expect(!four.Bankrupt, "situation 4: every fighter injured (healing) → not bankrupt (" + four.ReasonKey + ")");
            // Gear is bought with 1000 gold, then the treasury is set to 40, so Liquidity minus 40
            // is the value of the sellable gear.
            BankruptcyStatus five = scenario(g => { g.State.Gold = 1000; g.BuyItem("tribal_fur"); g.BuyItem("tribal_spikedclub"); g.BuyItem("tribal_bonehelmet"); g.State.Gold = 40; });
            SelfTest.Expect(!five.Bankrupt, "situation 5: no fighters, 40 gold, gear worth " + (five.Liquidity - 40) + " to sell → not bankrupt (" + five.ReasonKey + ")");
            // A permanently severed hand with HireCost lowered to 20 and no gold must still count
            // as bankrupt.
            BankruptcyStatus six = scenario(g => { GladiatorData aide = hire(g); aide.Injuries.Add(new InjuryRecord { Region = BodyRegion.HandR, State = InjuryState.Severed, Permanent = true }); aide.HireCost = 20; g.State.Gold = 0; });
            SelfTest.Expect(six.Bankrupt, "only a maimed fighter (sells for " + six.Liquidity + ") and no gold → bankrupt");
            // A balance of -50 must give a Liquidity of 0, not a debt.
            BankruptcyStatus negative = scenario(g => { g.State.Gold = -50; });
            SelfTest.Expect(negative.Bankrupt && negative.Liquidity == 0, "a negative balance counts as empty, never as debt");
        }
    }
}
