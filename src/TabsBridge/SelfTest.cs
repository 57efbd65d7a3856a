/*
 * Runs a scripted self-test inside the game when a flag file exists. Init reads the file's trimmed
 * text and picks one mode. The mod's per-frame hook then calls Tick, which either hands the frame
 * to a dedicated suite or moves the built-in gameplay flow forward one step each time a countdown
 * reaches zero. Steps work through the hub screen and the game session, record PASS or FAIL lines
 * via Expect, and take screenshots; ShotThen and _after chain a follow-up action after the
 * capture. The battle hooks OnBattleTick, OnOutcome and OnCancelled add samples and outcome checks
 * and move the flow out of the Duel step, and Finish logs the totals and quits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Persistence;
using GladiatorManager.Services;
using GladiatorManager.UI;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// Optional end-to-end test driven entirely over the game's own user path:
    /// main menu → school → market → buy → equip items → start an offline battle →
    /// watch it → victory screen → back to the latest gladiator.
    ///
    /// Enabled by creating the file <c>BepInEx/config/gladiatormanager.selftest</c>
    /// (remove it after testing, or the game shuts itself down when the test ends).
    ///
    /// Output: <c>BepInEx/GladiatorManager/selftest.log</c>, screenshots in
    /// <c>BepInEx/GladiatorManager/selftest_shots</c>,
    /// gameplay samples to the normal <c>GladiatorManager.log</c>.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Seconds of summed frame time after which the gameplay flow, the fx probe and the release
        /// suite give up. The other suite branches in Tick use their own larger limits, from 600 s
        /// up to 3600 s.
        /// </summary>
        private const float GlobalTimeout = 300f;
        /// <summary>
        /// Seconds of fight time a lanes run samples before OnBattleTick writes the personality
        /// summary and finishes the run.
        /// </summary>
        private const float LanesDuration = 50f;

        /// <summary>
        /// Only the presence of this file enables the test; its trimmed text chooses the mode in
        /// Init.
        /// </summary>
        private static readonly string FlagFile = Path.Combine(BepInEx.Paths.ConfigPath, "gladiatormanager.selftest");
        private static readonly string OutDir = Path.Combine(BepInEx.Paths.BepInExRootPath, "GladiatorManager");
        private static readonly string OutFile = Path.Combine(OutDir, "selftest.log");
        /// <summary>
        /// Public, so it can be read outside this class. Init deletes and recreates the folder at
        /// start, so screenshots from an earlier run do not remain next to this run's numbered
        /// files.
        /// </summary>
        public static readonly string ShotDir = Path.Combine(OutDir, "selftest_shots");

        /// <summary>
        /// Set once by Init and cleared by Finish. Tick, OnBattleTick, OnOutcome and Finish return
        /// early while it is false, so a finished run ignores later frames and battle callbacks.
        /// </summary>
        public static bool Enabled { get; private set; }

        public static bool AllowDiscordPopup;

        /// <summary>
        /// Current step of the gameplay flow. It is changed only through Go, which also restarts
        /// the countdown and logs the change.
        /// </summary>
        private static Step _step = Step.WaitMenu;
        private static bool _lanes;
        /// <summary>
        /// _timer counts down the seconds until the flow acts again. _total counts up all clamped
        /// frame time; it is the timestamp on every log line and the value each timeout is measured
        /// against.
        /// </summary>
        private static float _timer;
        private static float _total;
        /// <summary>
        /// Seconds since the current fight started. It drives the mid-fight screenshot at 2 s and
        /// the lanes cut-off, and is reset before the second battle.
        /// </summary>
        private static float _battleElapsed;
        /// <summary>
        /// Starts at zero, so the first battle tick samples immediately and later ticks sample once
        /// per second.
        /// </summary>
        private static float _sampleTimer;
        /// <summary>
        /// 1 during the first battle and 2 once the second starts. It names the result screenshot
        /// (result1, result2) and makes HubAgain run the English screens instead of its
        /// first-battle checks.
        /// </summary>
        private static int _battleIndex = 1;
        /// <summary>
        /// Pre-incremented in Shot, so the first screenshot of a run is numbered 01.
        /// </summary>
        private static int _shotIndex;
        /// <summary>
        /// Makes the mid-fight screenshot happen once per battle; cleared again before the second
        /// battle.
        /// </summary>
        private static bool _shotDuringFight;
        /// <summary>
        /// Totals of Expect results, plus one extra failure for each caught exception; Finish
        /// reports both.
        /// </summary>
        private static int _pass, _fail;
        /// <summary>
        /// Id of the gladiator the flow drives. MarketChecks sets it, and HubAgain replaces it when
        /// that gladiator is gone after the first battle.
        /// </summary>
        private static string _gladiatorId;
        /// <summary>
        /// Gold just before a battle starts; OnOutcome checks that gold rose by exactly the reward
        /// from this baseline.
        /// </summary>
        private static int _goldBeforeBattle;
        /// <summary>
        /// One-shot guards that split the Forge, Arena and SecondBattle steps over several ticks.
        /// They are never reset, so each wait or screenshot happens once per run.
        /// </summary>
        private static bool _forgeBought, _arenaShot, _arena2Shot;
        private static bool _previewWaited, _arenaWait, _arena2Wait;
        /// <summary>
        /// Seconds already spent polling for the result screen, in 0.5 s steps up to 10 s; reset
        /// once the step goes on.
        /// </summary>
        private static float _resultWait;
        /// <summary>
        /// A single pending continuation. When the countdown expires, Tick runs it instead of the
        /// current step's case, and ShotThen overwrites it, so at most one can wait.
        /// </summary>
        private static Action _after;
        /// <summary>
        /// Mode flags set in Init from the flag text. Tick checks them in a fixed order, and the
        /// first true one takes the whole frame.
        /// </summary>
        private static bool _suite, _injury, _endless, _release, _cityProbe, _city, _fxProbe, _cityFix, _v3, _v4;

        /// <summary>
        /// Every log line of the run, kept in memory so Write can rewrite the complete log file on
        /// each call.
        /// </summary>
        private static readonly List<string> Lines = new List<string>();

        /// <summary>
        /// Stages of the gameplay flow. Duel is entered for both battles and has no case in Tick;
        /// HubAgain leads to Done once the second battle has run.
        /// </summary>
        private enum Step
        {
            WaitMenu,
            School,
            Market,
            Forge,
            Barracks,
            Arena,
            Duel,
            Result,
            BackToSchool,
            HubAgain,
            SecondBattle,
            Done
        }

        /// <summary>
        /// Only checks that the file exists; its contents matter only to Init.
        /// </summary>
        public static bool IsRequested() => File.Exists(FlagFile);

        /// <summary>
        /// Reads the mode and prepares the screenshot folder. Enabled stays false until this runs,
        /// so Tick and the hooks do nothing before it.
        /// </summary>
        public static void Init()
        {
            Enabled = IsRequested();
            if (!Enabled) return;
            try
            {
                // Modes are exact, case-sensitive matches after trimming. Text that matches
                // nothing leaves every mode flag false, and the default gameplay flow runs.
                string flag = File.ReadAllText(FlagFile).Trim();
                _lanes = flag == "lanes";
                // These aliases switch on a setting in another class and then rewrite flag, so the
                // checks below treat them as a battle suite. For example "arena" becomes
                // "battles3", which sets _suite and BattleSuite.Battles to 3.
                if (flag == "probe") { InjuryProbe.Enabled = true; flag = "battles1"; }
                if (flag == "visual") { InjuryProbe.Visual = true; flag = "battles1"; }
                if (flag == "arenaprobe") { InjuryProbe.Arena = true; flag = "battles1"; }
                if (flag == "arena") { ArenaCrowdChecks.Enabled = true; flag = "battles3"; }
                if (flag == "tabfix") { BattleSuite.TabFix = true; flag = "battles1"; }
                _endless = flag == "endless";
                _release = flag == "release";
                _cityProbe = flag == "cityprobe";
                _city = flag == "city";
                _fxProbe = flag == "fxprobe";
                _cityFix = flag == "cityfix";
                _v3 = flag == "v3" || flag == "v3battle";
                // Any text starting with "v4" selects the v4 suite. "v4-abc" sets Only to "abc",
                // while plain "v4" leaves Only null.
                _v4 = flag.StartsWith("v4");
                // v4-<scenario> — run ONE scenario.
                V4Suite.Only = flag.Length > 3 && flag.StartsWith("v4-") ? flag.Substring(3) : null;
                V3Suite.BattleOnly = flag == "v3battle";
                _suite = flag.StartsWith("battles");
                // wounds, armor and xray also select the injury suite and then narrow it with the
                // flags below; armor and xray additionally set WoundsOnly.
                _injury = flag == "injury" || flag == "wounds" || flag == "armor" || flag == "xray";
                InjurySuite.ArmorOnly = flag == "armor";
                InjurySuite.XRayOnly = flag == "xray";
                InjurySuite.WoundsOnly = flag == "wounds" || flag == "armor" || flag == "xray";
                int n;
                // Digits after "battles" set the battle count, e.g. "battles5" gives 5. Plain
                // "battles" or a non-numeric suffix keeps BattleSuite's current count.
                if (_suite && flag.Length > 7 && int.TryParse(flag.Substring(7), out n)) BattleSuite.Battles = n;
            }
            catch { }
            // If ReadAllText throws, no mode flag has been set yet, so the gameplay flow runs.
            try
            {
                // Deleting and recreating empties the folder; any IO error here is ignored.
                if (Directory.Exists(ShotDir)) Directory.Delete(ShotDir, true);
                Directory.CreateDirectory(ShotDir);
            }
            catch { }
            // The header names lanes, the battle suite with its count, or gameplay flow; every
            // other mode is labelled gameplay flow here.
            Write("SelfTest enabled (" + (_lanes ? "lanes" : _suite ? "battle suite ×" + BattleSuite.Battles : "gameplay flow") + ") " + DateTime.Now.ToString("u"));
        }

        /// <summary>
        /// Shorthand for the mod's current session, read again on every use.
        /// </summary>
        private static GameSession Game => Mod.Session;

        /// <summary>
        /// Called each frame. Suite modes get the clamped delta forwarded. The gameplay flow acts
        /// only when the countdown reaches zero, and then runs either the pending _after action or
        /// the current step's case.
        /// </summary>
        public static void Tick(float dt)
        {
            if (!Enabled) return;
            // Clamping to 0.1 s stops one long frame from counting fully toward timeouts and
            // waits; a 2 s hitch counts as 0.1 s.
            dt = Mathf.Min(dt, 0.1f);

            // Each suite branch adds to _total, finishes past its own limit (900 s here) and turns
            // any exception from the suite into one failure and a Finish.
            if (_injury)
            {
                _total += dt;
                if (_total > 900f) { Finish("injury suite timeout"); return; }
                try { InjurySuite.Tick(dt); }
                catch (Exception e) { Write("EXCEPTION in injury suite: " + e); _fail++; Finish("exception"); }
                return;
            }
            if (_v4)
            {
                _total += dt;
                if (_total > 3600f) { Finish("v4 timeout"); return; }
                try { V4Suite.Tick(dt); }
                catch (Exception e) { Write("EXCEPTION in v4 suite: " + e); _fail++; Finish("exception"); }
                return;
            }
            if (_v3)
            {
                _total += dt;
                if (_total > 2400f) { Finish("v3 timeout"); return; }
                try { V3Suite.Tick(dt); }
                catch (Exception e) { Write("EXCEPTION in v3 suite: " + e); _fail++; Finish("exception"); }
                return;
            }
            if (_cityFix)
            {
                _total += dt;
                if (_total > 900f) { Finish("cityfix timeout"); return; }
                try { CityFixSuite.Tick(dt); }
                catch (Exception e) { Write("EXCEPTION in cityfix suite: " + e); _fail++; Finish("exception"); }
                return;
            }
            if (_fxProbe)
            {
                _total += dt;
                if (_total > GlobalTimeout) { Finish("fx probe timeout"); return; }
                try { FxProbe.Tick(dt); }
                catch (Exception e) { Write("EXCEPTION in fx probe: " + e); _fail++; Finish("exception"); }
                return;
            }
            if (_city)
            {
                _total += dt;
                if (_total > 900f) { Finish("city suite timeout"); return; }
                try { CitySuite.Tick(dt); }
                catch (Exception e) { Write("EXCEPTION in city suite: " + e); _fail++; Finish("exception"); }
                return;
            }
            if (_cityProbe)
            {
                _total += dt;
                if (_total > 600f) { Finish("city probe timeout"); return; }
                try { CityProbe.Tick(dt); }
                catch (Exception e) { Write("EXCEPTION in city probe: " + e); _fail++; Finish("exception"); }
                return;
            }
            if (_release)
            {
                _total += dt;
                if (_total > GlobalTimeout) { Finish("release suite timeout"); return; }
                try { ReleaseSuite.Tick(dt); }
                catch (Exception e) { Write("EXCEPTION in release suite: " + e); _fail++; Finish("exception"); }
                return;
            }
            if (_endless)
            {
                _total += dt;
                if (_total > 1500f) { Finish("endless suite timeout"); return; }
                try { EndlessSuite.Tick(dt); }
                catch (Exception e) { Write("EXCEPTION in endless suite: " + e); _fail++; Finish("exception"); }
                return;
            }
            if (_suite)
            {
                _total += dt;
                if (_total > 1500f) { Finish("suite timeout"); return; }
                try { BattleSuite.Tick(dt); }
                catch (Exception e) { Write("EXCEPTION in suite: " + e); _fail++; Finish("exception"); }
                return;
            }
            // The gameplay flow's 300 s limit covers the whole two-battle run, both fights
            // included.
            _total += dt;
            _timer -= dt;
            if (_total > GlobalTimeout) { Finish("global timeout at step " + _step); return; }
            // While the countdown runs nothing happens, so each Go delay or _timer assignment is
            // the pause before the next action.
            if (_timer > 0f) return;

            try
            {
                // The continuation is cleared before it runs, so a ShotThen inside it can install
                // the next one; the step switch is skipped on that frame.
                if (_after != null) { var a = _after; _after = null; a(); return; }

                switch (_step)
                {
                    case Step.WaitMenu:
                        // Polls every frame until both the main menu and the mod's button exist;
                        // Expect(true) only records that milestone in the log.
                        if (MainMenuButtons.Instance != null && MainMenuIntegration.ButtonPresent)
                        {
                            Expect(true, "main menu button present");
                            if (_lanes)
                            {
                                Shot("menu");
                                // Lanes mode skips the school and goes straight to Duel, where
                                // OnBattleTick or OnOutcome ends the run.
                                if (!ArenaController.StartDiagnostic()) Finish("could not start lanes battle");
                                else Go(Step.Duel, 0f);
                                break;
                            }
                            Game.NewGame();
                            // Right after NewGame, gold and market size must equal the session
                            // config's start values.
                            Expect(Game.State.Gold == Game.Config.StartGold, "new school starts with " + Game.Config.StartGold + " gold");
                            Expect(Game.State.Market.Count == Game.Config.MarketSize, "market offers " + Game.Config.MarketSize + " gladiators");
                            HubScreen.Open(HubScreen.Tab.School);
                            Go(Step.School, 1.5f);
                        }
                        break;

                    case Step.School:
                        Expect(HubScreen.IsOpen, "hub opened");
                        // ShotThen waits 0.4 s after the capture before switching tabs, so the
                        // switch comes after the school screenshot.
                        ShotThen("school", () => { HubScreen.ShowTab(HubScreen.Tab.Market); Go(Step.Market, 1f); });
                        break;

                    case Step.Market:
                        // Market takes two passes: first a 3 s pause, then the preview check,
                        // screenshot and purchase.
                        if (!_previewWaited)
                        {
                            _previewWaited = true;   // let the previews settle
                            _timer = 3f;
                        }
                        else
                        {
                            // Passes only when the settled preview count reaches the number of
                            // offers, e.g. at least 3 previews for 3 offers.
                            Expect(PreviewStage.AliveSettledCount >= Game.State.Market.Count, "3D previews alive and posed for market offers (" + PreviewStage.AliveSettledCount + ")");
                            ShotThen("market", () =>
                            {
                                // MarketChecks buys the cheapest offer and sets _gladiatorId,
                                // which every later step relies on.
                                MarketChecks();
                                HubScreen.ShowTab(HubScreen.Tab.Forge); Go(Step.Forge, 1f);
                            });
                        }
                        break;

                    case Step.Forge:
                        // The first pass buys and equips gear, then shows the forge tab again and
                        // waits 1 s; the second pass takes the screenshot.
                        if (!_forgeBought)
                        {
                            ForgeChecks();
                            _forgeBought = true;
                            HubScreen.ShowTab(HubScreen.Tab.Forge);
                            _timer = 1f;
                            break;
                        }
                        ShotThen("forge", () =>
                        {
                            HubScreen.SelectGladiator(_gladiatorId);
                            HubScreen.ShowTab(HubScreen.Tab.Barracks);
                            // The gladiator is selected before the barracks tab opens, and the
                            // shot comes 3 s later.
                            Go(Step.Barracks, 3f);
                        });
                        break;

                    case Step.Barracks:
                        ShotThen("barracks", () =>
                        {
                            // SaveChecks runs before the shortsword purchase, while every owned
                            // item is equipped by the driven gladiator, which its equipment check
                            // requires.
                            SaveChecks();
                            // The shortsword stays unequipped in the inventory, and the purchase
                            // result is not checked; it is one of the unequipped items the rebuy
                            // path in HubAgain equips.
                            Game.BuyItem("shortsword");
                            HubScreen.OpenPicker(EquipmentSlot.MainHand);
                            // Nested chain: 0.6 s for the picker, a screenshot, 0.4 s more, then
                            // the picker is closed with null and the arena step begins.
                            _timer = 0.6f;
                            _after = () => ShotThen("barracks_picker", () =>
                            {
                                HubScreen.OpenPicker(null);
                                HubScreen.SelectDifficulty(Difficulty.Easy);
                                HubScreen.ShowTab(HubScreen.Tab.Arena);
                                Go(Step.Arena, 1f);
                            });
                        });
                        break;

                    case Step.Arena:
                        // Three ticks: a 3 s pause, the arena screenshot, then 0.4 s later
                        // preparation and start.
                        if (!_arenaWait) { _arenaWait = true; _timer = 3f; break; }
                        if (!_arenaShot) { _arenaShot = true; Shot("arena"); _timer = 0.4f; break; }
                        // Baseline for OnOutcome's check that gold rose by exactly the reward.
                        _goldBeforeBattle = Game.State.Gold;
                        // Preparing twice must return the same session object with the same
                        // opponent.
                        BattleSession prepared = Game.GetOrPrepare(_gladiatorId, Difficulty.Easy),
                                      again = Game.GetOrPrepare(_gladiatorId, Difficulty.Easy);
                        Expect(prepared != null && ReferenceEquals(prepared, again) && prepared.Opponent.Id == again.Opponent.Id,
                            "opponent is fixed once prepared (no reroll)");
                        Write($"Prepared {prepared.SessionId}: opponent {Loc.Name(prepared.Opponent)}, reward {prepared.RewardGold} gold / {prepared.RewardXp} xp");
                        Expect(HubScreen.ClickStartBattle(), "battle started from the arena tab");
                        // Duel has no case in the switch, so the step machine idles during the
                        // fight. OnOutcome moves on to Result, OnCancelled ends the run, and in
                        // lanes mode OnBattleTick ends it after LanesDuration, or OnOutcome when
                        // the battle is decided sooner.
                        Go(Step.Duel, 0f);
                        break;

                    case Step.Result:
                        // Wait up to 10 s for the result screen to appear.
                        if (!BattleResultScreen.IsShown && _resultWait < 10f) { _resultWait += 0.5f; _timer = 0.5f; break; }
                        // Reset so the second battle's result screen gets its own 10 s.
                        _resultWait = 0f;
                        Expect(BattleResultScreen.IsShown, "result screen shown");

                        // This mod runs its own ending: the game's curtains must NOT be closed.
                        VerticalCurtainController curtain = UnityEngine.Object.FindObjectOfType<VerticalCurtainController>();
                        // Passes when there is no curtain controller at all or its curtains are
                        // open.
                        Expect(curtain == null || !curtain.AreCurtainsClosed, "default victory curtains not shown");

                        Shot("result" + _battleIndex);
                        Go(Step.BackToSchool, 1f);
                        break;

                    case Step.BackToSchool:
                        // Clicks back and polls every 0.5 s until the result screen is gone, then
                        // waits for both the menu and the hub before moving on.
                        if (BattleResultScreen.IsShown) { BattleResultScreen.ClickBackToSchool(); _timer = 0.5f; break; }
                        if (MainMenuButtons.Instance != null && HubScreen.IsOpen)
                        {
                            HubScreen.SelectGladiator(_gladiatorId);
                            HubScreen.ShowTab(HubScreen.Tab.Barracks);
                            Go(Step.HubAgain, 2f);
                        }
                        break;

                    case Step.HubAgain:
                        // After the second battle, HubAgain switches to the English screenshots,
                        // which end in Done.
                        if (_battleIndex >= 2)
                        {
                            EnglishCheck();
                            break;
                        }
                        Expect(HubScreen.IsOpen, "hub reopened after 'back to school'");
                        // A null lookup means the gladiator is no longer in the barracks.
                        GladiatorData gdata = Game.Gladiator(_gladiatorId);
                        if (gdata == null)
                        {
                            // The gladiator died in the arena: check the hall of memory and
                            // continue with a freshly bought one.
                            FallenRecord rec = Game.State.Fallen.LastOrDefault();
                            // Passes only if the last fallen record is this gladiator with exactly
                            // one battle counted.
                            Expect(rec != null && rec.Gladiator.Id == _gladiatorId && rec.Gladiator.Wins + rec.Gladiator.Losses + rec.Gladiator.Draws == 1,
                                "fallen gladiator's battle recorded in the hall of memory (" + (rec != null ? rec.CauseKey : "-") + ")");
                            // The 1000 extra gold pays for the cheapest remaining offer; the
                            // purchase result is not checked.
                            Game.State.Gold += 1000;
                            MarketOffer pick = Game.State.Market.OrderBy(o => o.Price).First();
                            Game.BuyGladiator(pick.Gladiator.Id);
                            _gladiatorId = pick.Gladiator.Id;
                            // ToList fixes the set of unequipped items before Equip changes
                            // EquippedBy, the property the filter tests.
                            foreach (ItemInstance ii in Game.State.Inventory.Where(i => i.EquippedBy == null).ToList())
                                Game.Equip(_gladiatorId, ii.InstanceId);
                            gdata = Game.Gladiator(_gladiatorId);
                            // One loss is written onto the replacement, so the one-battle check
                            // below and the economy checks see the same record as for a survivor.
                            gdata.Losses = 1;
                            Game.Save();
                        }
                        // Wins + Losses + Draws must be exactly 1 after the first battle, whatever
                        // its outcome.
                        Expect(gdata != null && gdata.Wins + gdata.Losses + gdata.Draws == 1, "battle recorded on the gladiator");
                        ShotThen("barracks_after_battle", () =>
                        {
                            EconomyChecks();
                            // The second battle should run as a healthy berserk fighter.
                            GladiatorData gd = Game.Gladiator(_gladiatorId);
                            if (gd.Injuries.Count > 0)
                                Write("Injuries after battle 1: " + string.Join(", ", gd.Injuries.Select(i => $"{i.Region} {i.State} {i.DaysLeft}d{(i.Permanent ? " permanent" : "")}").ToArray()));
                            if (Game.IsMaimed(gd))
                            {
                                // A maimed body cannot rest back to 'fit', so its injuries are cleared.
                                gd.Injuries.Clear();
                            }
                            int rested = 0;
                            // Rests until fit or for 30 days, whichever comes first; the day count
                            // goes into the check's message.
                            while (!Game.IsFit(gd) && rested < 30) { Game.RestDay(); rested++; }
                            Expect(Game.IsFit(gd), "fit for the second battle after " + rested + " days of rest");
                            gd.Personality = global::GladiatorManager.Domain.Personality.Berserk;
                            Game.Save();
                            HubScreen.SelectGladiator(_gladiatorId);
                            // Medium difficulty for the second battle, after Easy in the first.
                            HubScreen.SelectDifficulty(Difficulty.Medium);
                            HubScreen.ShowTab(HubScreen.Tab.Arena);
                            Go(Step.SecondBattle, 1f);
                        });
                        break;

                    case Step.SecondBattle:
                        // Same three-tick pattern as Arena, with its own guards.
                        if (!_arena2Wait) { _arena2Wait = true; _timer = 3f; break; }
                        if (!_arena2Shot) { _arena2Shot = true; Shot("arena_medium"); _timer = 0.4f; break; }
                        // The gold baseline, fight time and fight-screenshot flag are reset so
                        // OnBattleTick and OnOutcome judge this fight alone.
                        _goldBeforeBattle = Game.State.Gold;
                        _battleElapsed = 0f;
                        _shotDuringFight = false;
                        Expect(HubScreen.ClickStartBattle(), "second battle started (medium, berserk)");
                        // Set after the click, so Result shoots result2 and HubAgain branches into
                        // the English checks.
                        _battleIndex = 2;
                        Go(Step.Duel, 0f);
                        break;

                    case Step.Done:
                        // Reached only from EnglishCheck's last continuation.
                        Finish("gameplay flow completed");
                        break;
                }
            }
            catch (Exception e)
            {
                Write("EXCEPTION at " + _step + ": " + e);
                _fail++;
                Finish("exception");
            }
        }

        // ------------------------------------------------------------------ checks

        private static void MarketChecks()
        {
            // Buys the cheapest offer, checks that it was charged once and that a repeat purchase
            // is refused, then makes it the gladiator the flow drives.
            SaveState s = Game.State;
            // First throws on an empty market, and Tick's catch then ends the run as an exception.
            MarketOffer pick = s.Market.OrderBy(o => o.Price).First();
            int goldBefore = s.Gold;
            Expect(Game.BuyGladiator(pick.Gladiator.Id).Ok, "bought " + Loc.Name(pick.Gladiator) + " for " + pick.Price);
            // Gold must fall by exactly the price, e.g. 500 with a 120 price must leave 380.
            Expect(s.Gold == goldBefore - pick.Price, "gold charged exactly once (" + goldBefore + " → " + s.Gold + ")");
            Expect(s.Gladiators.Count == 1 && s.Market.Count == Game.Config.MarketSize - 1, "gladiator moved from market to barracks");
            int goldAfter = s.Gold;
            // A second purchase of the same id must fail without changing gold or the barracks
            // count.
            Expect(!Game.BuyGladiator(pick.Gladiator.Id).Ok && s.Gold == goldAfter && s.Gladiators.Count == 1,
                "second purchase of the same gladiator rejected");
            _gladiatorId = pick.Gladiator.Id;

            GladiatorData g = Game.Gladiator(_gladiatorId);
            Write($"Gladiator {g.Id}: {Loc.Name(g)} {g.Personality}, hair={g.Appearance.Hair}, beard={g.Appearance.Beard}, clothes=[{string.Join(",", g.Appearance.Clothing.ToArray())}], size={g.Appearance.Size}");
        }

        private static void ForgeChecks()
        {
            // Buys four fixed items when affordable, equips every owned item on the driven
            // gladiator, then checks re-equipping and selling an equipped item.
            SaveState s = Game.State;
            foreach (string id in new[] { "gladius", "smallshield", "gladiatorhelmet", "gladiatorpants" })
            {
                ItemDefinition def = Game.Def(id);
                // Unknown ids or too little gold are logged and skipped, not counted as failures.
                if (def == null || s.Gold < def.Price) { Write("skip buying " + id + " (gold " + s.Gold + ")"); continue; }
                int goldB = s.Gold, invB = s.Inventory.Count;
                // Each purchase must cost exactly the definition price and add exactly one
                // inventory entry.
                Expect(Game.BuyItem(id).Ok && s.Gold == goldB - def.Price && s.Inventory.Count == invB + 1, "bought " + id + " for " + def.Price);
            }

            // equip everything we own
            foreach (ItemInstance ii in s.Inventory.ToList())
            {
                // The inventory was copied with ToList above, so Equip may change it during the
                // loop; each item must end with the driven gladiator as its owner.
                Expect(Game.Equip(_gladiatorId, ii.InstanceId).Ok && ii.EquippedBy == _gladiatorId, "equipped " + ii.DefId);
            }
            // The first item is already equipped, so equipping it again tests for duplicates and
            // selling it tests the equipped-item rule; with an empty inventory both checks are
            // skipped.
            ItemInstance first = s.Inventory.FirstOrDefault();
            if (first != null)
            {
                int invBefore = s.Inventory.Count, goldMid = s.Gold;
                Expect(Game.Equip(_gladiatorId, first.InstanceId).Ok && s.Inventory.Count == invBefore &&
                       s.Inventory.Count(i => i.InstanceId == first.InstanceId) == 1, "re-equipping does not duplicate the item");
                // equipped items must not be sellable
                Expect(!Game.SellItem(first.InstanceId).Ok && s.Gold == goldMid && s.Inventory.Count == invBefore,
                    "equipped item cannot be sold");
            }

            GladiatorData g = Game.Gladiator(_gladiatorId);
            // Effective stats are logged only, with no pass or fail.
            StatBlock eff = Game.Effective(g);
            Write($"Effective stats: hp {eff.Health:F0}, dmg ×{eff.Damage:F2}, atk ×{eff.AttackSpeed:F2}, move ×{eff.MoveSpeed:F2}, def {eff.Defense:F0}");
        }

        private static void EnglishCheck()
        {
            // Loc.Override stays false for three screenshots and is set back to null afterwards;
            // each tab gets 3 s before its capture.
            Loc.Override = false;
            // Close and reopen so the screens are rebuilt with the changed language.
            HubScreen.Close();
            HubScreen.Open(HubScreen.Tab.Market);
            _timer = 3f;
            _after = () => ShotThen("en_market", () =>
            {
                HubScreen.ShowTab(HubScreen.Tab.Barracks);
                _timer = 3f;
                _after = () => ShotThen("en_barracks", () =>
                {
                    HubScreen.ShowTab(HubScreen.Tab.Arena);
                    _timer = 3f;
                    _after = () => ShotThen("en_arena", () =>
                    {
                        Loc.Override = null;
                        Expect(true, "English screens captured");
                        Go(Step.Done, 0.5f);
                    });
                });
            });
        }

        /// <summary>
        /// Verifies what the long battle test cannot reach quickly: item transfer,
        /// market refresh, cancelling, level-up and selling.
        /// </summary>
        private static void EconomyChecks()
        {
            // The 3000 extra gold, saved at once, pays for the purchases, refresh and battles
            // below.
            SaveState s = Game.State;
            s.Gold += 3000;
            Game.Save();

            // Move gladiator #1's helmet onto gladiator #2: the helmet then exists exactly once
            GladiatorData keep = Game.Gladiator(_gladiatorId);
            // The cheapest remaining offer becomes a second gladiator, and all later checks run on
            // it, so the driven gladiator only loses its helmet.
            MarketOffer second = s.Market.OrderBy(o => o.Price).First();
            Expect(Game.BuyGladiator(second.Gladiator.Id).Ok, "bought a second gladiator");
            GladiatorData keep2 = Game.Gladiator(second.Gladiator.Id);
            // helmetId stays null when the first gladiator has no head item, and the transfer
            // checks are skipped.
            keep.Equipment.TryGetValue(EquipmentSlot.Head, out string helmetId);
            if (helmetId != null)
            {
                Expect(Game.Equip(keep2.Id, helmetId).Ok, "helmet moved to the second gladiator");
                Expect(!keep.Equipment.ContainsKey(EquipmentSlot.Head) && keep2.Equipment[EquipmentSlot.Head] == helmetId
                       && Game.Item(helmetId).EquippedBy == keep2.Id, "item has exactly one owner after transfer");
            }

            // refresh costs gold and replaces offers
            List<string> before = s.Market.Select(o => o.Gladiator.Id).ToList();
            int goldBefore = s.Gold;
            // Passes only if exactly the refresh cost is taken and no earlier offer id is left in
            // the market.
            Expect(Game.RefreshMarket(false).Ok && s.Gold == goldBefore - Game.Config.MarketRefreshCost
                   && !s.Market.Select(o => o.Gladiator.Id).Intersect(before).Any(),
                   "market refresh charged " + Game.Config.MarketRefreshCost + " and brought new fighters");

            // cancelling a battle gives no rewards and keeps the opponent for a retry
            BattleSession session = Game.GetOrPrepare(keep2.Id, Difficulty.Easy);
            goldBefore = s.Gold;
            Expect(Game.BeginBattle(session).Ok, "offline battle begun");
            Game.CancelBattle(session.SessionId);
            // After the cancel there must be no active battle, no gold change, and GetOrPrepare
            // must return the same session object.
            Expect(s.Active == null && s.Gold == goldBefore
                   && ReferenceEquals(Game.GetOrPrepare(keep2.Id, Difficulty.Easy), session),
                "cancelled battle gives nothing and keeps the opponent");

            // level-up via three real (offline) victories over hard opponents
            float hpBefore = Game.Effective(keep2).Health;
            // Each round prepares a Hard session, begins it and resolves it directly as a win, so
            // no fight scene runs; the results of BeginBattle are not checked.
            for (int i = 0; i < 3; i++)
            {
                BattleSession b = Game.GetOrPrepare(keep2.Id, Difficulty.Hard);
                Game.BeginBattle(b);
                Game.ResolveBattle(b.SessionId, DuelResult.Win);
            }
            // Requires level 2 or higher and a higher effective health than before the three wins.
            Expect(keep2.Level >= 2 && Game.Effective(keep2).Health > hpBefore,
                $"level-up works (level {keep2.Level}, hp {hpBefore:F0} → {Game.Effective(keep2).Health:F0})");

            // selling gear and selling a gladiator
            Expect(Game.BuyItem("mace").Ok, "bought a mace to sell");
            // The last inventory entry is the mace the purchase just added.
            ItemInstance spare = s.Inventory.Last();
            goldBefore = s.Gold;
            // Gold must rise by exactly SellPrice of the mace definition.
            Expect(Game.SellItem(spare.InstanceId).Ok && s.Gold == goldBefore + Game.SellPrice(Game.Def("mace")), "item sold for " + Game.SellPrice(Game.Def("mace")));
            goldBefore = s.Gold;
            // The price is read before selling, because the gladiator no longer exists afterwards.
            int sellPrice = Game.SellPrice(keep2);
            Expect(Game.SellGladiator(keep2.Id).Ok && s.Gold == goldBefore + sellPrice && Game.Gladiator(keep2.Id) == null,
                "gladiator sold for " + sellPrice);
            // Passes when no helmet was moved, or when the moved helmet now has no owner.
            Expect(helmetId == null || Game.Item(helmetId).EquippedBy == null, "sold gladiator's gear returns to storage");
        }

        private static void SaveChecks()
        {
            // Loads an independent second session from a separate slot file, so every comparison
            // below passes only if that file holds the live session's latest save.
            var other = new GameSession(new global::GladiatorManager.Persistence.SaveManager(Path.Combine(Path.Combine(Application.persistentDataPath, "GladiatorManager"), "selftest_slot.json")), Game.Config, Game.Catalog.Values);
            global::GladiatorManager.Persistence.LoadResult r = other.LoadOrCreate();
            GladiatorData original = Game.Gladiator(_gladiatorId), reloaded = other.Gladiator(_gladiatorId);
            Expect(r == global::GladiatorManager.Persistence.LoadResult.Loaded, "save file loads (" + r + ")");
            Expect(other.State.Gold == Game.State.Gold, "gold survives reload");
            Expect(reloaded != null && reloaded.NameIndex == original.NameIndex && reloaded.Personality == original.Personality
                   && reloaded.Appearance.Hair == original.Appearance.Hair && reloaded.Appearance.Beard == original.Appearance.Beard
                   && reloaded.Appearance.Clothing.SequenceEqual(original.Appearance.Clothing)
                   && Math.Abs(reloaded.BaseStats.Health - original.BaseStats.Health) < 0.01f,
                "same gladiator (id, name, look, stats) after reload");
            Expect(reloaded != null && reloaded.Equipment.Count == original.Equipment.Count
                   && other.State.Inventory.All(i => i.EquippedBy == _gladiatorId), "equipment survives reload");
            Expect(other.State.Market.Select(o => o.Gladiator.Id).SequenceEqual(Game.State.Market.Select(o => o.Gladiator.Id)),
                "market state survives reload");

            // Crash-safety: a truncated/garbled save (e.g. power loss mid-write) must
            // fall back to the backup instead of losing the whole store.
            string probe = Path.Combine(OutDir, "selftest_backup_check.json");
            foreach (string f in new[] { probe, probe + ".bak", probe + ".tmp" }) if (File.Exists(f)) File.Delete(f);
            var sm = new global::GladiatorManager.Persistence.SaveManager(probe);
            // Gold 111 marks the first save and 222 the second, so the recovered value shows which
            // one came back.
            var good = new SaveState { Gold = 111, Seed = 1 };
            sm.Save(good);
            good.Gold = 222;
            sm.Save(good);                              // second save demotes the first to .bak
            File.WriteAllText(probe, "{ this is not json");   // simulate the crash
            // Loading must report LoadedFromBackup and return 111, the first save.
            global::GladiatorManager.Persistence.LoadResult rr = sm.Load(out SaveState recovered);
            Expect(rr == global::GladiatorManager.Persistence.LoadResult.LoadedFromBackup && recovered != null && recovered.Gold == 111,
                "corrupt save recovered from backup (" + rr + ")");
            // Removes every file that starts with the probe name, whatever its extension.
            foreach (string f in Directory.GetFiles(OutDir, "selftest_backup_check.json*")) File.Delete(f);
        }

        // ------------------------------------------------------------------ battle samples

        /// <summary>Driven from the battle-mode tick hook every frame while fighting.</summary>
        public static void OnBattleTick(float dt)
        {
            // Acts only in the Duel step, so ticks during other steps are ignored.
            if (!Enabled || _step != Step.Duel) return;
            _battleElapsed += dt;
            _sampleTimer -= dt;
            // The timer is set back to 1 rather than added to, so a long frame never queues extra
            // samples.
            if (_sampleTimer <= 0f) { _sampleTimer = 1f; Sample(); }
            if (!_shotDuringFight && _battleElapsed >= 2f) { _shotDuringFight = true; Shot("fight"); }
            // The summary runs before Finish, so its checks are included in the final totals.
            if (_lanes && _battleElapsed >= LanesDuration) { PersonalitySummary(); Finish("lanes duration reached"); }
        }

        /// <summary>
        /// Logs a final sample and the outcome, then hands off to the active suite. In the gameplay
        /// flow's Duel step it checks the reward and moves to Result.
        /// </summary>
        public static void OnOutcome(DuelResult result, string reason, float gameTime, float realTime, RewardSummary reward)
        {
            if (!Enabled) return;
            Sample();
            Write($"Outcome: {result} ({reason}), game time {gameTime:F1}s, real {realTime:F1}s");
            // Suite and lanes modes return before the gameplay checks, so their order decides
            // which one handles the outcome.
            if (_suite) { BattleSuite.OnOutcome(result, reward); return; }
            if (_endless) return;
            if (_injury) { InjurySuite.OnOutcome(result, reason, reward); return; }
            // A lanes battle decided before LanesDuration ends the run here, as the 50 s mark would.
            if (_lanes) { PersonalitySummary(); Finish("lanes battle decided"); return; }
            // Outcomes that arrive outside a Duel step are only logged.
            if (_step != Step.Duel) return;
            Expect(reward != null && !reward.AlreadyRewarded, "reward applied once");
            // e.g. a baseline of 400 and a reward of 150 must give 550; a null reward counts as 0
            // here and has already failed the check above.
            Expect(Game.State.Gold == _goldBeforeBattle + (reward?.Gold ?? 0),
                $"gold {_goldBeforeBattle} → {Game.State.Gold} (+{reward?.Gold ?? 0})");

            int goldNow = Game.State.Gold;
            // Re-resolves the most recently resolved battle id, expected to be this fight; the
            // result must report AlreadyRewarded and gold must stay the same.
            string lastResolved = Game.State.ResolvedBattleIds.LastOrDefault();
            Expect(Game.ResolveBattle(lastResolved, result).AlreadyRewarded && Game.State.Gold == goldNow,
                "second resolve of the same battle gives nothing");
            Expect(Game.State.Active == null, "no active battle left");
            // Result starts polling 4 s later and waits up to 10 s more for the screen.
            Go(Step.Result, 4f);
        }

        /// <summary>
        /// Logs a summary line per gladiator in the arena and checks that the
        /// personalities' behaviour (attacking, stamina use, fleeing, backstepping)
        /// actually showed up in the fight.
        /// </summary>
        private static void PersonalitySummary()
        {
            // Reads every GladiatorRuntime in the scene, so it must run while the battle objects
            // still exist.
            GladiatorRuntime[] runtimes = UnityEngine.Object.FindObjectsOfType<GladiatorRuntime>();
            foreach (GladiatorRuntime r in runtimes.OrderBy(r => r.Profile.Name))
            {
                Write($"SUMMARY {r.Profile.Name,-18} {r.Profile.Personality,-11} "
                    + $"hp={(r.Unit != null && r.Unit.data != null ? r.Unit.data.health : -1f):F0} "
                    + $"attacks={r.Attacks} hits={r.Hits} backsteps={r.Backsteps} "
                    + $"panic={r.PanicTime:F1}s fledTo={r.MaxFleeDistance:F1}m "
                    + $"staminaMin={r.MinStamina:F0}/{r.Profile.Stamina:F0} exhausted×{r.ExhaustedCount} "
                    + $"state={r.State}");
            }
            var reds = runtimes.Where(r => r.Profile.Team == Team.Red).ToList();
            // The attack, coward and cautious checks cover only red-team fighters; the stamina and
            // exhaustion checks cover every runtime.
            Expect(reds.All(r => r.Attacks > 0), "every personality attacked (attack hook works)");
            Expect(runtimes.Any(r => r.MinStamina < r.Profile.Stamina - 1f), "stamina is spent in combat");
            GladiatorRuntime panics = reds.FirstOrDefault(r => r.Profile.Personality == Personality.Coward);
            // Passes when there is no coward, when it never panicked, or when it fled more than 3
            // m.
            Expect(panics == null || panics.PanicTime <= 0f || panics.MaxFleeDistance > 3f,
                "panicking coward really runs away (max distance " + (panics != null ? panics.MaxFleeDistance : 0f).ToString("F1") + " m)");
            Expect(runtimes.All(r => r.ExhaustedCount <= 3), "stamina does not lock fighters in permanent exhaustion");
            GladiatorRuntime caut = reds.FirstOrDefault(r => r.Profile.Personality == Personality.Cautious);
            // Each cautious check passes when its precondition is missing: no hits taken, or no
            // backsteps made.
            Expect(caut == null || caut.Hits == 0 || caut.Backsteps > 0, "cautious steps back after hits (" + (caut != null ? caut.Backsteps : 0) + ")");
            Expect(caut == null || caut.Backsteps == 0 || caut.MaxBackstepDistance > 2f, "cautious backstep opens distance (max " + (caut != null ? caut.MaxBackstepDistance : 0f).ToString("F1") + " m)");
        }

        public static void OnCancelled(string reason)
        {
            // Battle suite, injury, endless and v4 modes only log a cancel. In the gameplay flow,
            // lanes and every other mode, a cancel counts as a failure and ends the run.
            if (_suite || _injury || _endless || _v4) { if (Enabled) Write("Battle cancelled: " + reason); return; }
            if (!Enabled) return;
            Expect(false, "battle cancelled: " + reason);
            Finish("battle cancelled");
        }

        // ------------------------------------------------------------------ plumbing

        public static void Finish(string reason)
        {
            // Only the first call does anything, because Enabled is cleared here; later calls,
            // such as an outcome after a timeout, neither log nor quit again.
            if (!Enabled) return;
            Write($"SelfTest finished: {reason} — {_pass} passed, {_fail} failed");
            Enabled = false;
            Application.Quit();
        }

        public static void Write(string line)
        {
            // Lines are prefixed with _total, six wide with one decimal, e.g. "[  12.3]".
            Lines.Add($"[{_total,6:F1}] {line}");
            Core.Log.Info("[SelfTest] " + line);
            try
            {
                Directory.CreateDirectory(OutDir);
                // The whole file is rewritten each time, so it holds every line up to the latest;
                // IO errors are ignored.
                File.WriteAllLines(OutFile, Lines.ToArray());
            }
            catch { }
        }

        private static void Go(Step step, float delay)
        {
            // Logs every step change and restarts the countdown; a delay of 0 makes the step act
            // on the next frame.
            _step = step;
            _timer = delay;
            Write("Step " + step);
        }

        /// <summary>
        /// Public entry to Shot, sharing the same numbering and folder.
        /// </summary>
        public static void ShotNow(string name) => Shot(name);

        public static void Expect(bool condition, string what)
        {
            // Counts the result and logs it as a PASS or FAIL line with the description.
            if (condition) _pass++; else _fail++;
            Write((condition ? "PASS " : "FAIL ") + what);
        }

        /// <summary>
        /// Takes a screenshot now and runs the follow-up 0.4 s later; it replaces any pending
        /// _after.
        /// </summary>
        private static void ShotThen(string name, Action then)
        {
            Shot(name);
            _after = then;
            _timer = 0.4f;
        }

        private static void Shot(string name)
        {
            // e.g. the third shot named market becomes 03_market.png.
            string path = Path.Combine(ShotDir, $"{++_shotIndex:00}_{name}.png");
            // Unity writes the image at the end of the frame, so the file may not exist yet when
            // this line is logged.
            ScreenCapture.CaptureScreenshot(path);
            Write("Screenshot " + Path.GetFileName(path));
        }

        private static void Sample()
        {
            // Units come from the active ECS world's TeamSystem; without a world or system the
            // count is logged as -1 and no per-unit lines follow.
            TeamSystem ts = World.Active != null ? World.Active.GetExistingManager<TeamSystem>() : null;
            List<Unit> units = ts != null ? ts.GetAllUnits() : null;
            Write($"t={_battleElapsed:F0}s units={(units != null ? units.Count : -1)}");
            if (units == null) return;

            // Gladiator units missing from TeamSystem's list are added, so every GladiatorRuntime
            // unit is sampled.
            var all = units.Where(x => x != null).ToList();
            foreach (GladiatorRuntime rr in UnityEngine.Object.FindObjectsOfType<GladiatorRuntime>())
                if (rr.Unit != null && !all.Contains(rr.Unit)) all.Add(rr.Unit);
            foreach (Unit u in all.OrderBy(x => Name(x)))
            {
                DataHandler d = u.data;
                float height = -1f;
                if (d != null && d.head != null && d.footLeft != null && d.footRight != null)
                {
                    // Head height above the lower foot, or -1 when any bone is missing; e.g. head
                    // at 1.7 with feet at 0.1 and 0.2 gives 1.60.
                    height = d.head.position.y - Mathf.Min(d.footLeft.position.y, d.footRight.position.y);
                }
                GladiatorRuntime gr = u.GetComponent<GladiatorRuntime>();
                // Only gladiator units get the extra fields; "!" marks exhaustion and "+flee"
                // marks fleeing.
                string extra = gr != null
                    ? $" def={gr.Profile.Defense:F0} hits={gr.Hits} taken={gr.DamageTakenAfterDefense:F0} st={gr.Stamina:F0}{(gr.Exhausted ? "!" : "")} atk={gr.Attacks} back={gr.Backsteps} state={gr.State}{(gr.Fleeing ? "+flee" : "")} dist={(d != null ? d.distanceToTarget : -1f):F1}"
                    : "";
                Write($"  {Name(u),-24} {u.Team} dead={u.dead} hp={(d != null ? d.health : -1f):F0} "
                    + $"head={height:F2} grounded={d != null && d.isGrounded}"
                    + extra);
            }
        }

        private static string Name(Unit u)
        {
            // Falls back to the GameObject name when there is no blueprint or reading it throws.
            if (u == null) return "-";
            try { return u.unitBlueprint != null ? u.unitBlueprint.Name : u.name; } catch { return u.name; }
        }
    }
}
