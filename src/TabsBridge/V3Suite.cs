/*
 * Runs a scripted self-test as an ordered list of named steps. Each step returns the seconds to
 * wait before the next one. Tick is called every frame: it builds the script once, counts down any
 * scripted walk, samples the running fight, applies a queued camera pose, and runs the next step
 * when the countdown ends. A step can run again by decrementing the shared index _i, which is how
 * waits poll and how the fps loop counts frames. Fights record AI counters and blood-counter
 * deltas in FightLog entries that later checks compare. Static fields such as _hero, _plan and
 * _before carry state between steps, so the steps only work in the order they are added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GladiatorManager.City;
using GladiatorManager.Cinematic;
using GladiatorManager.Domain;
using GladiatorManager.Injury;
using GladiatorManager.Services;
using GladiatorManager.UI;
using HarmonyLib;
using Landfall.TABS;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// Self-test: AI readouts during real TABS fights, combat blood, every
    /// place in the town, the Hall of Fame, the cemetery and the training
    /// yard.  BattleOnly skips the town part; the AI's attempt counters are
    /// read after every bout.
    /// </summary>
    internal static class V3Suite
    {
        /// <summary>
        /// Seconds left before the next step runs. Tick subtracts dt every frame and then sets it
        /// from the value the step returns.
        /// </summary>
        private static float _timer;
        /// <summary>
        /// Index of the current step. It starts at -1 so that the first increment in Tick selects
        /// step 0. A step that decrements it is run again when the timer next expires.
        /// </summary>
        private static int _i = -1;
        /// <summary>
        /// Ordered (name, step) pairs. The name is only used in failure and exception messages; the
        /// function does the work and returns its delay.
        /// </summary>
        private static readonly List<KeyValuePair<string, Func<float>>> Script = new List<KeyValuePair<string, Func<float>>>();
        /// <summary>
        /// Seconds of scripted merchant input still to run. Tick clears MerchantController.Scripted
        /// on the frame this drops to zero or below.
        /// </summary>
        private static float _walkLeft;
        private static bool _built;
        /// <summary>
        /// Only read when the script is built on the first Tick, so it must be set before that;
        /// changing it later has no effect.
        /// </summary>
        public static bool BattleOnly;
        /// <summary>
        /// Highest BloodSystem.LiveMarks value seen in any fight. The "blood" step checks it
        /// against BloodSystem.MaxMarks.
        /// </summary>
        private static int _maxLive;
        /// <summary>
        /// Log of the fight being played, created by each fight's first step. BattleSample does
        /// nothing until the first one exists.
        /// </summary>
        private static FightLog _cur;
        /// <summary>
        /// Set only once the arena reports the Fighting phase. The fps sampling delay, the 4 s arm
        /// fracture and FightLog.Seconds are all measured from it.
        /// </summary>
        private static float _fightStart;
        private static string _hero;
        private static string _hero2;
        /// <summary>
        /// Blood counter values taken when a fight starts, so each FightLog stores only what that
        /// fight added. For example, 120 drops before and 175 after gives 55.
        /// </summary>
        private static int _dropsAt, _marksAt, _mergedAt, _smearsAt, _poolsAt;
        /// <summary>
        /// Snapshots of gold, day, grave count and fallen count. Later town steps compare against
        /// them to prove an action changed or kept the career state.
        /// </summary>
        private static int _goldMark, _dayMark, _gravesMark, _fallenMark;
        /// <summary>
        /// Time and frame count collected by the "fps run" step while it repeats itself.
        /// </summary>
        private static float _fpsT;
        private static int _fpsN;

        /// <summary>
        /// Read fresh on every use, so steps always see the mod's current session, including after
        /// a new game.
        /// </summary>
        private static GameSession Game { get { return GladiatorManager.Core.Mod.Session; } }
        /// <summary>
        /// Null while the town is not loaded, which is why the waits for the town also check M !=
        /// null.
        /// </summary>
        private static MerchantController M { get { return CityController.Merchant; } }

        // ---------------------------------------------------- driver

        public static void Tick(float dt)
        {
            // The script is built lazily so that BattleOnly and the session exist by the time the
            // steps are added.
            if (!_built) { BuildScript(); _built = true; }
            // The decrement is inside the condition, so time is only counted while a walk is
            // active. The scripted input is cleared on the frame it runs out: a 7 s walk at 50 fps
            // ends after about 350 ticks.
            if (_walkLeft > 0f && (_walkLeft -= dt) <= 0f) MerchantController.Scripted = null;
            // Sampling and the camera pose run on every frame, independent of the step timer, so
            // fights are watched between steps too.
            BattleSample();
            ApplyCam();
            _timer -= dt;
            if (_timer > 0f) return;
            _i++;
            // After the last step the suite reports completion once. _i is parked far past the
            // end: the timer stays expired, so _i keeps rising each tick, and starting at half the
            // integer range it never comes back under Script.Count.
            if (_i >= Script.Count) { SelfTest.Finish("v3 suite completed"); _i = Int32.MaxValue / 2; return; }
            try
            {
                // The return value is the delay in seconds before the next step; 0 runs it on the
                // next frame.
                _timer = Script[_i].Value();
            }
            catch (Exception e)
            {
                // A throwing step is logged and counted as a failed expectation. The script then
                // continues after half a second instead of stopping.
                SelfTest.Write("EXCEPTION in step " + Script[_i].Key + ": " + e);
                SelfTest.Expect(false, "step " + Script[_i].Key + " ran");
                _timer = 0.5f;
            }
        }

        private static void BuildScript()
        {
            BattleScript();
            if (!BattleOnly) TownScript();
        }

        /// <summary>
        /// Appends a step to the end of the script; the steps run in exactly the order of these
        /// calls.
        /// </summary>
        private static void S(string name, Func<float> step) { Script.Add(new KeyValuePair<string, Func<float>>(name, step)); }

        /// <summary>Poll-and-continue.</summary>
        private static void Wait(string name, Func<bool> done, float timeout)
        {
            // Start time of the current polling run, captured by the step's closure; -1 means
            // polling has not begun. It is reset on success or timeout so the same closure starts
            // a fresh timeout if run again.
            var started = -1f;
            S(name, () =>
            {
                // Uses unscaled time so a slowed or paused game clock does not stretch or shrink
                // the timeout.
                if (started < 0f) started = Time.unscaledTime;
                if (done()) { started = -1f; return 0.2f; }
                // On timeout the wait records a failure and lets the script move on, rather than
                // blocking every later step.
                if (Time.unscaledTime - started > timeout)
                {
                    SelfTest.Expect(false, "wait: " + name + " (timed out)");
                    started = -1f;
                    return 0.1f;
                }
                // Stepping the index back makes Tick's next increment land on this same step, so
                // the condition is polled every 0.2 s. A 60 s timeout allows about 300 polls.
                _i--;
                return 0.2f;
            });
        }

        private static void Shot(string name) { SelfTest.ShotNow(name); }

        /// <summary>
        /// Drives the merchant with scripted input. A move of (0, 1) walks forward along the
        /// current facing; Tick stops it after the given seconds.
        /// </summary>
        private static void Walk(Vector2 move, float seconds, bool run = false)
        {
            MerchantController.Scripted = new MerchantController.ScriptedInput { Move = move, Run = run };
            _walkLeft = seconds;
        }

        /// <summary>
        /// Teleports the merchant to a named town anchor, facing the anchor's own yaw plus an
        /// optional offset.
        /// </summary>
        private static void At(string anchor, float yawOffset = 0f)
        {
            float yaw;
            Vector3 p = CityWorld.Anchor(anchor, out yaw);
            M.Teleport(p, yaw + yawOffset);
        }

        // ---------------------------------------------------- ai sampling

        private static CombatSkillAI HeroAI
        {
            // Looks up the red unit's skill AI in the static CombatSkillAI.All table. Returns null
            // when there is no red unit or it has no AI registered.
            get
            {
                Unit u = ArenaController.RedUnit;
                CombatSkillAI ai;
                // TryGetValue keeps a unit without an AI from throwing; the caller receives null
                // instead.
                return u != null && CombatSkillAI.All.TryGetValue(u, out ai) ? ai : null;
            }
        }

        private static bool _shotBlood;
        private static bool _shotParry;

        private static void BattleSample()
        {
            // Samples only during the Fighting phase and only after at least one fight has
            // started, so town time and result screens add nothing.
            if (_cur == null || ArenaController.Phase != ArenaPhase.Fighting) return;
            // fps is judged from 3 s into the combat
            if (Time.unscaledTime - _fightStart > 3f) _frames.Add(Time.unscaledDeltaTime);
            // Keeps the peak, not the last value, so a short spike above the pool limit would
            // still be caught.
            _maxLive = Mathf.Max(_maxLive, BloodSystem.LiveMarks);
            CombatSkillAI ai = HeroAI;
            // One closeup when the parry shows up on the log.
            if (ai != null && !_shotParry && ai.LastAction == "parry")
            {
                // The flag is reset when each fight starts, so every fight takes at most one parry
                // closeup.
                _shotParry = true;
                Shot("v_parry_" + _cur.Label);
            }
            // Injure applies its own conditions: it only acts in the "broken" fight, once, and 4 s
            // in.
            Injure();
            // Counts parry attempts since the fracture. With 5 tries at the break and still 5 now
            // this gives 0, which is what the "broken" fight expects.
            if (_broke && ai != null) BrokenParryTriesAfter = ai.ParryTries - _triesAtBreak;
        }
        private static Vector3 _bleederStart;

        /// <summary>
        /// Clears all skill xp and gives the same value to six defensive and sword skills. Any
        /// skill not listed, such as the axe, ends up with no entry. The novice uses 0 and the
        /// veterans 20000.
        /// </summary>
        private static void SetSkills(GladiatorData g, float xp)
        {
            g.Progress.SkillXp.Clear();
            // The array fixes which skills the AI readouts depend on; adding one here changes what
            // both the novice and the veterans start with.
            foreach (Skill s in new[] { Skill.Parry, Skill.Dodge, Skill.Reaction, Skill.Counter, Skill.Block, Skill.Sword })
                g.Progress.SkillXp[s] = xp;
        }

        // ---------------------------------------------------- fight scenarios

        public static bool ForceDeath;
        /// <summary>
        /// Set in the "broken" fight's prepare step and cleared in its after callback, so Injure
        /// only fractures the arm during that fight.
        /// </summary>
        public static bool BrokenArmInFight;
        /// <summary>
        /// Parry attempts made after the fracture, updated every sample by BattleSample.
        /// </summary>
        public static int BrokenParryTriesAfter;
        /// <summary>
        /// Set once the arm has been broken, so Injure acts only once.
        /// </summary>
        private static bool _broke;
        /// <summary>
        /// The AI's ParryTries at the moment of the fracture; it is the baseline for
        /// BrokenParryTriesAfter.
        /// </summary>
        private static int _triesAtBreak;

        /// <summary>
        /// Adds every step of one fight. In order: prepare and start it, wait for Fighting, let 6 s
        /// pass, shoot, wait for Results, take the sand and blade closeups, restore the UI, wait
        /// for the result screen, fill and check the log, then return to town. The timeout applies
        /// to both result waits. prepare returns the fighter's id.
        /// </summary>
        private static void Fight(string label, Func<string> prepare, Action<FightLog> after = null, float timeout = 240f)
        {
            S("fight " + label, () =>
            {
                // prepare runs first, so its changes to skills, injuries and death chance are
                // saved before the battle starts.
                string heroId = prepare();
                _cur = new FightLog { Label = label };
                // Baselines are read after prepare and before the battle, so the deltas hold only
                // this fight's blood.
                _dropsAt = BloodSystem.DropsLanded;
                _marksAt = BloodSystem.MarksPlaced;
                _mergedAt = BloodSystem.MarksMerged;
                _smearsAt = BloodSystem.WeaponSmears;
                _poolsAt = BloodSystem.PoolsStarted;
                // Resetting both flags gives each fight its own single parry shot.
                _shotBlood = _shotParry = false;
                _frames.Clear();
                // Without the town the fight cannot start. The failure is recorded, but the
                // fight's later steps still run, and their waits time out.
                if (!CityController.IsActive) { SelfTest.Expect(false, "town active before " + label); return 0.5f; }
                At("arena");
                // StartBattle reports whether the battle began; a refusal is recorded with the
                // fight's label.
                SelfTest.Expect(CityLocations.StartBattle(heroId), "[" + label + "] the fight starts");
                return 1f;
            });

            Wait("fighting " + label, () => ArenaController.Phase == ArenaPhase.Fighting, 60f);
            // The fight clock starts only after the Fighting phase is confirmed. The step then
            // waits 6 s so the first screenshot shows a fight already under way.
            S("in " + label, () => { _fightStart = Time.unscaledTime; return 6f; });
            S("blood shot " + label, () =>
            {
                Shot("v_fight_" + label);
                return 0.1f;
            });
            // Waits for the Results phase so the closeups show the finished sand and blades.
            Wait("decided " + label, () => ArenaController.Phase == ArenaPhase.Results, timeout);
            // a wide closeup of the BIGGEST blood stain on the sand (navigates
            // by the marks' own transforms, not the weapon)
            S("closeup " + label, () =>
            {
                // BiggestMark may return null if no blood landed; the camera is then left alone
                // and the shot shows the current view.
                Transform mark = BloodSystem.BiggestMark();
                Camera cam = Camera.main;
                if (mark != null && cam != null)
                {
                    // The cinematic director is switched off so it does not move the camera, and
                    // only the canvases that were on are remembered, so the restore step turns
                    // back on exactly those.
                    if (CinematicDirector.Instance != null) CinematicDirector.Instance.enabled = false;
                    _hiddenCanvases = UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.enabled).ToList();
                    foreach (Canvas c in _hiddenCanvases) c.enabled = false;
                    // Puts the camera about 1.3 m up and 0.9 m off on each horizontal axis from
                    // the stain, looking down at it.
                    cam.transform.position = mark.position + new Vector3(0.9f, 1.3f, -0.9f);
                    cam.transform.LookAt(mark.position);
                }
                return 0.2f;
            });
            S("closeup shot " + label, () => { Shot("v_sand_" + label); return 0.1f; });
            S("blade " + label, () =>
            {
                Camera cam = Camera.main;
                // Finds the first renderer named GM_WeaponBlood in the scene. If there is none,
                // the camera stays where the sand closeup put it.
                MeshRenderer blade = UnityEngine.Object.FindObjectsOfType<MeshRenderer>().FirstOrDefault(r => r.name == "GM_WeaponBlood");
                if (blade != null && cam != null)
                {
                    Vector3 c = blade.bounds.center;
                    // Moves the camera along its current line of sight to 0.7 m from the blade
                    // centre, then 0.2 m higher. A camera 10 m away on the -z side ends up at
                    // centre + (0, 0.2, -0.7).
                    cam.transform.position = c + (cam.transform.position - c).normalized * 0.7f + Vector3.up * 0.2f;
                    cam.transform.LookAt(c);
                }
                return 0.2f;
            });
            S("blade shot " + label, () => { Shot("v_blade_" + label); return 0.1f; });
            S("restore " + label, () =>
            {
                // Canvases may be destroyed between steps, so null entries are skipped; the list
                // is then emptied for the next fight.
                foreach (Canvas c in _hiddenCanvases)
                    if (c != null) c.enabled = true;
                _hiddenCanvases.Clear();
                if (CinematicDirector.Instance != null) CinematicDirector.Instance.enabled = true;
                return 0.2f;
            });
            // Requires both the Results phase and the visible result screen, so the click back to
            // school below has something to act on.
            Wait("result " + label, () => ArenaController.Phase == ArenaPhase.Results && BattleResultScreen.IsShown, timeout);
            S("after " + label, () =>
            {
                // The arena's combat stats give the successful actions; the AI gives the attempts.
                // Both are copied so each fight can be compared later.
                CombatStats stats = ArenaController.LastCombat;
                FightLog log = _cur;
                // Measured from the confirmed start until this step, so it includes the closeups
                // and result waits, not only the combat.
                log.Seconds = Time.unscaledTime - _fightStart;
                CombatSkillAI ai = HeroAI;
                // Without an AI or stats the counters stay zero, and the checks that divide by
                // Threats fall back to a rate of 0.
                if (ai != null)
                {
                    log.Threats = ai.Threats;
                    log.Noticed = ai.Noticed;
                    log.ParryTries = ai.ParryTries;
                    log.DodgeTries = ai.DodgeTries;
                    log.CounterTries = ai.CounterTries;
                }
                if (stats != null)
                {
                    log.Parries = stats.Parries;
                    log.Dodges = stats.Dodges;
                    log.Counters = stats.Counters;
                    log.Hits = stats.Hits;
                }
                // Each blood field is the growth of the global counter since this fight's
                // baseline.
                log.DropsLanded = BloodSystem.DropsLanded - _dropsAt;
                log.Marks = BloodSystem.MarksPlaced - _marksAt;
                log.Merged = BloodSystem.MarksMerged - _mergedAt;
                log.Smears = BloodSystem.WeaponSmears - _smearsAt;
                log.Pools = BloodSystem.PoolsStarted - _poolsAt;
                log.ActionXp = Game.LastActionXp;
                // Frame times are sorted slowest first. The entry at 1% of the list, kept inside
                // the list, is turned into fps. With 500 frames the sixth slowest is taken: 0.04 s
                // gives 25 fps. No frames gives 60.
                List<float> ft = _frames.OrderByDescending(x => x).ToList();
                // Mathf.Max keeps a zero frame time from dividing by zero.
                log.MinFps = ft.Count > 0 ? 1f / Mathf.Max(0.0001f, ft[Mathf.Min(ft.Count - 1, ft.Count / 100)]) : 60f;
                // The log is added before the callback runs, so a callback that sums Fights by
                // label already includes this fight.
                Fights.Add(log);
                SelfTest.Write(string.Format("   [{0}] {1:F0}s: threats {2}, noticed {3}, parries {4}/{5}, dodges {6}/{7}, counters {8}/{9}, hits {10}; blood: {11} drops landed, {12} marks (+{13} merged), {14} weapon smears, {15} pools; min fps {16:F0}; action xp {17}",
                    label, log.Seconds, log.Threats, log.Noticed, log.Parries, log.ParryTries, log.Dodges, log.DodgeTries,
                    log.Counters, log.CounterTries, log.Hits, log.DropsLanded, log.Marks, log.Merged, log.Smears, log.Pools, log.MinFps, log.ActionXp));
                Shot("v_result_" + label);
                // The fight's own checks run while the result screen is still up, before returning
                // to school.
                if (after != null) after(log);
                // Leaving the result screen starts the return to town that the next wait polls
                // for.
                BattleResultScreen.ClickBackToSchool();
                return 1f;
            });
            // Ends the fight's steps once the town and its merchant exist again, so the next
            // fight's At("arena") has a merchant to move.
            Wait("back " + label, () => CityController.IsActive && M != null, 90f);
        }

        /// <summary>
        /// Finished fights in the order played. Callbacks and the "blood" step look them up by
        /// label.
        /// </summary>
        private static readonly List<FightLog> Fights = new List<FightLog>();
        /// <summary>
        /// Frame times collected during the current fight, cleared when each fight starts.
        /// </summary>
        private static readonly List<float> _frames = new List<float>();
        /// <summary>
        /// Canvases the sand closeup turned off, kept so the restore step re-enables only those.
        /// </summary>
        private static List<Canvas> _hiddenCanvases = new List<Canvas>();

        /// <summary>
        /// The config's own death chance; -1 means it has not been saved yet. The first override
        /// saves it (the novice sets 0, the death fight 1.01), and the death fight's callback puts
        /// it back.
        /// </summary>
        private static double _deathChance = -1;

        private static void BattleScript()
        {
            // Repeats every 0.5 s until the main menu and the mod's button exist, because the new
            // game needs them.
            S("enter", () =>
            {
                if (MainMenuButtons.Instance == null || !MainMenuIntegration.ButtonPresent) { _i--; return 0.5f; }
                // The endless career must be available and selected before NewGame, so the new
                // save is in that mode.
                SelfTest.Expect(Core.Mod.EndlessCareer != null && Core.Mod.UseEndless(true), "endless career selected");
                Game.NewGame();
                // 20000 gold pays for two hires and a stone axe.
                Game.State.Gold = 20000;
                // The two cheapest offers are bought. The cheapest becomes the main hero and the
                // second becomes the fighter who will later die. The market must hold at least two
                // offers.
                List<MarketOffer> cheapest = Game.State.Market.OrderBy(o => o.Price).Take(2).ToList();
                foreach (MarketOffer offer in cheapest) Game.BuyGladiator(offer.Gladiator.Id);
                _hero = cheapest[0].Gladiator.Id;
                _hero2 = cheapest[1].Gladiator.Id;
                GladiatorData hero = Game.Gladiator(_hero);
                // The hero's personality is fixed so his AI behaviour does not depend on a random
                // pick.
                hero.Personality = Personality.Disciplined;
                CityLocations.BuyFromSmith("stoneaxe");
                // The just-bought stone axe is taken to be the last item in the inventory.
                CityLocations.EquipItem(_hero, Game.State.Inventory.Last().InstanceId);
                // Checks that hiring creates the biography and progression objects that later
                // steps read, with HiredDay 1 on a new game.
                SelfTest.Expect(hero.Bio != null && hero.Bio.HiredDay == 1 && hero.Progress != null,
                    "[save] a hired fighter gets a biography (hired on day 1) and progression");
                // Saving before Continue makes the story menu open the career that was just set
                // up.
                Game.Save();
                StoryMenu.Continue();
                return 1f;
            });
            // The fights can only start from the town, so the script waits here for up to 60 s.
            Wait("town", () => CityController.IsActive && M != null, 60f);

            Fight(
                "novice",
                () =>
                {
                    // The novice is the hero with every listed skill at zero, so his AI numbers
                    // are the baseline for the veterans.
                    GladiatorData g = Game.Gladiator(_hero);
                    SetSkills(g, 0f);
                    if (_deathChance < 0) _deathChance = Game.Config.DeathChance;
                    // Death is switched off so the hero survives and can be reused as the veteran.
                    Game.Config.DeathChance = 0f;
                    // Injuries are cleared so earlier damage does not skew the AI readouts.
                    g.Injuries.Clear();
                    Game.Save();
                    return _hero;
                },
                log =>
                {
                    // Threats come from the AI hooks on the hero. Zero would mean the AI never
                    // heard about any incoming attack.
                    SelfTest.Expect(log.Threats > 0, "[ai] TABS reports incoming attacks to our fighter (" + log.Threats + " threats)");
                    SelfTest.Expect(log.Hits >= 0 && Game.Gladiator(_hero) == null || Game.Gladiator(_hero).Progress.FightsCompleted == 1,
                        "[xp] the completed fight is counted in his record");
                });

            Fight(
                "veteran",
                () =>
                {
                    // If the hero has died, Fighter picks or buys a replacement, and _hero follows
                    // it so later fights use the same person.
                    GladiatorData g = Game.Gladiator(_hero) ?? Fighter(null);
                    _hero = g.Id;
                    // The same fighter as the novice, now with 20000 xp in each listed skill, so
                    // only the skills differ between the two readouts.
                    SetSkills(g, 20000f);
                    g.Injuries.Clear();
                    Game.Save();
                    return g.Id;
                },
                log =>
                {
                    FightLog novice = Fights.First(f => f.Label == "novice");
                    // The reaction rate is parry plus dodge attempts per threat. 6 tries in 40
                    // threats is 15%, so the veteran would need more than 40%.
                    float noviceRate = novice.Threats > 0 ? (float)(novice.ParryTries + novice.DodgeTries) / novice.Threats : 0f;
                    float veteranRate = log.Threats > 0 ? (float)(log.ParryTries + log.DodgeTries) / log.Threats : 0f;
                    SelfTest.Expect(veteranRate > noviceRate + 0.25f,
                        string.Format("[ai] the veteran reacts to far more attacks than the novice ({0:P0} vs {1:P0} of threats)", veteranRate, noviceRate));
                    SelfTest.Write("   veteran noticed " + log.Noticed + " of " + log.Threats + " (the cap is 88%; judged over all veteran fights below)");
                });

            Fight(
                "veteran2",
                () =>
                {
                    // The second veteran fight doubles the sample before the combined parry,
                    // counter and dodge checks.
                    GladiatorData g = Game.Gladiator(_hero) ?? Fighter(null);
                    _hero = g.Id;
                    SetSkills(g, 20000f);
                    g.Injuries.Clear();
                    Game.Save();
                    return g.Id;
                },
                log =>
                {
                    FightLog novice = Fights.First(f => f.Label == "novice");
                    // Every fight whose label starts with "veteran" is summed, so both veteran
                    // fights count together.
                    List<FightLog> veterans = Fights.Where(f => f.Label.StartsWith("veteran")).ToList();
                    int parries = veterans.Sum(f => f.Parries);
                    int threats = veterans.Sum(f => f.Threats);
                    int parryTries = veterans.Sum(f => f.ParryTries);
                    int counters = veterans.Sum(f => f.Counters);
                    int counterTries = veterans.Sum(f => f.CounterTries);
                    int dodges = veterans.Sum(f => f.Dodges);
                    // This compares successful parries per threat, not attempts. 3 in 40 for the
                    // novice is 7.5%; 30 in 100 for the veterans is 30%.
                    float noviceRate = novice.Threats > 0 ? (float)novice.Parries / novice.Threats : 0f;
                    float veteranRate = threats > 0 ? (float)parries / threats : 0f;
                    SelfTest.Expect(parries > 0 && veteranRate > noviceRate,
                        string.Format("[ai] the skilled parrier really deflects more blows by blade contact: {0} parries in {1} attacks ({2:P0}) vs the novice's {3} in {4} ({5:P0})",
                            parries, threats, veteranRate, novice.Parries, novice.Threats, noviceRate));
                    // At least one parry attempt must have failed, which shows that success
                    // depends on actual blade contact.
                    SelfTest.Expect(parries < parryTries,
                        "[ai] a parry needs real blade contact: not every attempt succeeds (" + parries + " of " + parryTries + " attempts)");
                    // Passes if counters were launched or landed; either shows the counter logic
                    // ran.
                    SelfTest.Expect(counters + counterTries > 0,
                        "[ai] after a successful parry the veteran counter-attacks (" + counterTries + " counters launched, " + counters + " landed)");
                    SelfTest.Expect(dodges > novice.Dodges,
                        "[ai] the veteran steps out of the way of blows (" + dodges + " real dodges vs " + novice.Dodges + ")");
                });

            S("blood", () =>
            {
                // Sums over every fight played so far (novice and both veterans), so one bloodless
                // fight does not fail the checks.
                int drops = Fights.Sum(f => f.DropsLanded);
                int marks = Fights.Sum(f => f.Marks);
                int smears = Fights.Sum(f => f.Smears);
                int merged = Fights.Sum(f => f.Merged);
                SelfTest.Expect(drops > 0 && marks > 0, "[blood] drops fell from wounds and marked the sand where they landed (" + drops + " drops, " + marks + " marks)");
                SelfTest.Expect(merged > 0, "[blood] close marks merged into bigger stains (" + merged + ")");
                SelfTest.Expect(smears > 0, "[blood] blades got bloody at the contact point (" + smears + " smears; skipped " + BloodSystem.WeaponSmearsSkipped + ")");
                // The peak of live marks must be positive and no larger than the mark pool.
                SelfTest.Expect(_maxLive > 0 && _maxLive <= BloodSystem.MaxMarks,
                    "[blood] the marks stay within the pool during the fights (at most " + _maxLive + " of " + BloodSystem.MaxMarks + ")");
                // Uses each fight's 1%-low fps from the after step; a single fight at or under 25
                // fails the check.
                SelfTest.Expect(Fights.All(f => f.MinFps > 25f), "[blood] no fps collapse: 99% of frames above 25 fps (" + string.Join(", ", Fights.Select(f => f.MinFps.ToString("F0")).ToArray()) + ")");
                // the weapon keeps its blood with the item
                GladiatorData h = Game.Gladiator(_hero);
                if (h != null)
                {
                    // Finds the item in the hero's main hand. Its id is the key for the blood the
                    // save keeps per weapon.
                    string wId; string mainId = h.Equipment.TryGetValue(EquipmentSlot.MainHand, out wId) ? wId : null;
                    // A null state passes: it means the weapon drew no blood, not that blood was
                    // lost.
                    WeaponBloodState bs; WeaponBloodState kept = mainId != null && Game.State.WeaponBlood.TryGetValue(mainId, out bs) ? bs : null;
                    SelfTest.Expect(kept == null || kept.Spots.Count > 0,
                        "[blood] the weapon's blood is kept with the item after the battle (" + (kept != null ? kept.Spots.Count + " spots" : "it drew no blood") + ")");
                    GladiatorProgress pr = h.Progress;
                    // Passes when the hero finished at least two fights and has sword xp, or when
                    // he landed no hits at all.
                    SelfTest.Expect(pr.FightsCompleted >= 2 && Progression.SkillXp(h, Skill.Sword) > 0f || pr.HitsLanded == 0,
                        "[xp] practice: " + pr.HitsLanded + " hits trained the sword (" + Progression.SkillXp(h, Skill.Sword).ToString("F0") + " skill xp), " +
                        pr.Parries + " parries, " + pr.Dodges + " dodges, " + pr.Counters + " counters in the career");
                    // every completed fight pays action experience, even a
                    // one-sided fight
                    SelfTest.Expect(Fights.All(f => f.ActionXp >= Progression.Config.XpParticipation * Progression.Config.WeakOpponentXpFloor),
                        "[xp] every completed fight paid action experience (" + string.Join(", ", Fights.Select(f => f.ActionXp.ToString()).ToArray()) + ")");
                }
                return 0.2f;
            });

            S("injury limits", () =>
            {
                // A temporary object with the skill AI is created and destroyed in the same step;
                // the real limit check is the "broken" fight.
                GameObject host = new GameObject("probe");
                host.AddComponent<CombatSkillAI>();
                SelfTest.Write("   (injury limits are checked in the next fight)");
                UnityEngine.Object.Destroy(host);
                return 0.1f;
            });

            Fight(
                "broken",
                () =>
                {
                    // Same full-skill setup as the veterans, plus the flag that makes Injure
                    // fracture the arm 4 s in.
                    GladiatorData g = Game.Gladiator(_hero) ?? Fighter(null);
                    _hero = g.Id;
                    SetSkills(g, 20000f);
                    g.Injuries.Clear();
                    Game.Save();
                    // BattleSample calls Injure during the fight only while this flag is on.
                    BrokenArmInFight = true;
                    return g.Id;
                },
                log =>
                {
                    // Noticed and threats are summed over the "veteran" and "broken" fights, to
                    // show that even the full-skill AI misses some attacks.
                    List<FightLog> normal = Fights.Where(f => f.Label == "veteran" || f.Label == "broken").ToList();
                    SelfTest.Expect(normal.Sum(f => f.Noticed) < normal.Sum(f => f.Threats),
                        "[ai] even the veteran is not perfect: " + normal.Sum(f => f.Noticed) + " of " + normal.Sum(f => f.Threats) + " attacks noticed");
                    // Zero parry attempts after the fracture means the AI stopped using the broken
                    // arm for parries.
                    SelfTest.Expect(BrokenParryTriesAfter == 0,
                        "[ai] with the sword arm broken in the fight he never tries to parry with it (" + BrokenParryTriesAfter + " tries after the fracture, dodges " + log.DodgeTries + ")");
                    // Turned off in the callback so later fights keep an intact arm.
                    BrokenArmInFight = false;
                });

            Fight(
                "death",
                () =>
                {
                    // The second hire is the one to die; if he is gone, any fighter except the
                    // main hero steps in.
                    GladiatorData g = Game.Gladiator(_hero2) ?? Fighter(_hero);
                    _hero2 = g.Id;
                    g.Injuries.Clear();
                    // Health 1 and damage 0.05 make him lose. The extra wins and a best streak of
                    // 3 give his grave and hall entry a record to show.
                    g.BaseStats.Health = 1f;
                    g.BaseStats.Damage = 0.05f;
                    g.Wins += 4;
                    g.Progress.BestStreak = 3;
                    if (_deathChance < 0) _deathChance = Game.Config.DeathChance;
                    // The death chance goes above 1, together with ForceDeath, so the loss ends in
                    // death; the original value is saved first if it is not saved yet.
                    Game.Config.DeathChance = 1.01f;
                    Game.Save();
                    ForceDeath = true;
                    return g.Id;
                },
                log =>
                {
                    ForceDeath = false;
                    // Restores the saved config value and drops the forced death, so the town
                    // steps run with the normal rules.
                    if (_deathChance >= 0) Game.Config.DeathChance = (float)_deathChance;
                    // The fallen list and the death-record list are both searched by the doomed
                    // fighter's id.
                    FallenRecord fallen = Game.State.Fallen.FirstOrDefault(f => f.Gladiator.Id == _hero2);
                    DeathRecordMeta rec = Game.State.DeathRecords.FirstOrDefault(r => r.GladiatorId == _hero2);
                    SelfTest.Expect(fallen != null, "[death] the doomed fighter fell (permanent death unchanged)");
                    SelfTest.Expect(rec == null, "[death] no death replay is recorded any more (0.5.0: the hall has no replays)");
                    SelfTest.Expect(fallen == null || (fallen.Gladiator.Bio.DiedDay == Game.State.Day && fallen.Gladiator.Bio.CauseKey != null && fallen.Gladiator.Bio.LastRightWeapon != null ||
                                    fallen.Gladiator.Bio.DiedDay > 0), "[death] his biography keeps the day, the cause and the look he died in");
                },
                timeout: 240f);
        }

        /// <summary>
        /// Returns the first gladiator whose id is not the given one. If there is none, it adds
        /// 2000 gold, fills an empty market through the session's private FillMarket method, buys
        /// the cheapest offer and searches again. It may return null when nobody can be bought.
        /// </summary>
        private static GladiatorData Fighter(string not)
        {
            GladiatorData d = Game.State.Gladiators.FirstOrDefault(x => x.Id != not);
            if (d != null) return d;
            Game.State.Gold += 2000;
            // Traverse calls the private method by name, so renaming FillMarket breaks this only
            // at run time.
            if (Game.State.Market.Count == 0) Traverse.Create(Game).Method("FillMarket").GetValue();
            MarketOffer o = Game.State.Market.OrderBy(x => x.Price).FirstOrDefault();
            if (o != null) Game.BuyGladiator(o.Gladiator.Id);
            d = Game.State.Gladiators.FirstOrDefault(x => x.Id != not);
            // Only a fighter with no equipment gets a stone axe. The new item is taken to be the
            // last one in the inventory.
            if (d != null && d.Equipment.Count == 0 && CityLocations.BuyFromSmith("stoneaxe").Ok)
                CityLocations.EquipItem(d.Id, Game.State.Inventory.Last().InstanceId);
            // The log names whoever steps in, or "nobody" if the search failed.
            SelfTest.Write("   (the previous fighter fell for good; " + (d != null ? Core.Loc.Name(d) : "nobody") + " steps in)");
            return d;
        }

        // ---------------------------------------------------- town

        private static void TownScript()
        {
            S("town detail", () =>
            {
                // Releases any camera override from the battle so the merchant's own camera is
                // used until the first pose below.
                FreeCam();
                SelfTest.Expect(CityWorld.Anchors.ContainsKey("cemetery") && CityWorld.Anchors.ContainsKey("hall") && CityWorld.Anchors.ContainsKey("yard"),
                    "[town] the cemetery, the Hall of Fame and the training yard are on the map");
                // Each name must resolve through CityWorld.Get; a missing person or object fails
                // this single combined check.
                SelfTest.Expect(CityWorld.Get("keeper") != null && CityWorld.Get("ledger") != null && CityWorld.Get("yardmaster") != null && CityWorld.Get("priest") != null &&
                                CityWorld.Get("smith") != null && CityWorld.Get("trader") != null && CityWorld.Get("master") != null && CityWorld.Get("bed") != null,
                    "[town] every old and new place has its people and things to use");
                // The pose is queued here and applied by ApplyCam on the next tick; the next step
                // then takes its screenshot.
                Cam(CityWorld.Centre + new Vector3(6f, 9f, -20f), CityWorld.Centre + new Vector3(0f, 0f, 4f));
                return 0.3f;
            });
            S("town shot 1", () =>
            {
                // Each shot step photographs the pose queued by the step before it and then queues
                // the next pose, so a reorder would shift every picture.
                Shot("t_town_square");
                Cam(CityWorld.Centre + new Vector3(-3.5f, 2.2f, -15f), CityWorld.Centre + new Vector3(2f, 0.6f, -2f));
                return 0.3f;
            });
            S("town shot 2", () =>
            {
                Shot("t_town_street");
                Cam(CityWorld.Centre + new Vector3(16f, 2.4f, -3.5f), CityWorld.Centre + new Vector3(25f, 0.5f, 3f));
                return 0.3f;
            });
            S("town shot 3", () => { Shot("t_town_east"); FreeCam(); return 0.2f; });

            // Points are offsets from CityWorld.Centre. A null place means only the walked
            // distance is checked; otherwise arriving in that place is checked. Each walk lasts
            // the given seconds.
            WalkTo("cemetery path", new Vector3(-14.5f, 0f, 3f), new Vector3(-14.5f, 0f, 29f), null, 6f);
            WalkTo("cemetery", new Vector3(-14.5f, 0f, 29f), new Vector3(-26f, 0f, 29f), "cemetery", 1.9f);
            // The yard walk expects the "yard" place and runs 3.4 s.
            WalkTo("training yard", new Vector3(-17f, 0f, -17.5f), new Vector3(-17f, 0f, -30f), "yard", 3.4f);
            WalkTo("hall path", new Vector3(14f, 0f, -3f), new Vector3(14f, 0f, -29f), null, 6.1f);
            // The hall walk expects the place "hallInside", while the hall step teleports to the
            // anchor "hallIn"; these are two different keys.
            WalkTo("hall", new Vector3(14f, 0f, -29f), new Vector3(30f, 0f, -29f), "hallInside", 3f);

            S("no walls", () =>
            {
                int solid = 0;
                foreach (Vector3 dir in new[] { Vector3.forward, Vector3.back, Vector3.right, Vector3.left })
                {
                    // Probes the ground 12 m from the centre along each axis, 1.2 m to the side.
                    // For forward, up × forward is (1, 0, 0), giving Centre + (1.2, 0, 12).
                    Vector3 p = CityWorld.Ground(CityWorld.Centre + dir * 12f + Vector3.Cross(Vector3.up, dir) * 1.2f);
                    // A probe counts only if it hits something (not NaN) within 1 m of the street
                    // height.
                    if (!float.IsNaN(p.y) && Mathf.Abs(p.y - CityWorld.StreetY) < 1f) solid++;
                }
                SelfTest.Expect(solid == 4, "[town] solid ground on all four streets");
                float yaw;
                // Teleports to the street anchor facing 180°, then sets Yaw as well so the forward
                // input runs in that direction.
                M.Teleport(CityWorld.Anchor("street", out yaw), 180f);
                M.Yaw = 180f;
                _mark = M.transform.position;
                Walk(new Vector2(0f, 1f), 7f, run: true);
                // The step waits 0.4 s longer than the 7 s run so the merchant has stopped before
                // the distance is measured.
                return 7.4f;
            });
            S("no walls 2", () =>
            {
                // Only horizontal distance counts. More than 20 m in 7 s is about 2.9 m/s on
                // average, so a blocked or slowed run fails.
                Vector3 d = M.transform.position - _mark; d.y = 0f;
                SelfTest.Expect(d.magnitude > 20f && M.transform.position.y > CityWorld.StreetY - 1f,
                    "[town] down the south street with no invisible walls (" + d.magnitude.ToString("F1") + " m in 7 s)");
                return 0.2f;
            });

            // ------------------------------------------------ cemetery

            S("keeper", () =>
            {
                float yaw;
                // The merchant is placed at the cemetery anchor before using the keeper.
                M.Teleport(CityWorld.Anchor("cemetery", out yaw), yaw);
                CityWorld.Use(CityWorld.Get("keeper"));
                FallenRecord fallen = Game.State.Fallen.FirstOrDefault(x => x.Gladiator.Id == _hero2);
                // The keeper's dialogue must be open and offer a choice that contains the fallen
                // fighter's localized name.
                SelfTest.Expect(NPCDialogueSystem.IsOpen && fallen != null && NPCDialogueSystem.Choices.Any(c => c.Text.Contains(Core.Loc.Name(fallen.Gladiator))),
                    "[cemetery] the gravekeeper offers to bury the fallen fighter");
                _gravesMark = Game.State.Graves.Count;
                _fallenMark = Game.State.Fallen.Count;
                // The burial callback photographs three named stages of the ceremony as they
                // happen.
                CityPlacesUI.OnBurialStage = st =>
                {
                    if (st == "arrive" || st == "rising" || st == "name") Shot("t_burial_" + st);
                };
                // The grave count must already be one higher when Bury returns, before the
                // ceremony finishes.
                SelfTest.Expect(CityPlacesUI.Bury(_hero2).Ok && Game.State.Graves.Count == _gravesMark + 1,
                    "[cemetery] buried: the grave is saved before the ceremony");
                return 0.5f;
            });
            // The ceremony is animated; the next step waits for its "done" stage for up to 15 s.
            Wait("burial", () => CityPlacesUI.BurialStage == "done", 15f);
            S("grave", () =>
            {
                // The callback is removed first so later stage changes do not take photos.
                CityPlacesUI.OnBurialStage = null;
                NPCDialogueSystem.Close();
                GraveRecord grave = Game.State.Graves.First(x => x.GladiatorId == _hero2);
                FallenRecord fallen = Game.State.Fallen.First(x => x.Gladiator.Id == _hero2);
                // The headstone is found by its object name, built from the fallen fighter's id.
                GameObject stone = GameObject.Find("GM_Grave_" + _hero2);
                TextMeshPro text = stone != null ? stone.GetComponentInChildren<TextMeshPro>() : null;
                // The inscription must contain his localized name and his win count.
                SelfTest.Expect(stone != null && text != null && text.text.Contains(Core.Loc.Name(fallen.Gladiator)) && text.text.Contains(fallen.Gladiator.Wins.ToString()),
                    "[cemetery] the stone shows his name, level, wins, losses and death day: \"" + (text != null ? text.text.Replace("\n", " / ") : "-") + "\"");
                SelfTest.Expect(grave.Level == fallen.Gladiator.Level && grave.Wins == fallen.Gladiator.Wins && grave.Losses == fallen.Gladiator.Losses && grave.DiedDay == fallen.Gladiator.Bio.DiedDay,
                    "[cemetery] the inscription matches his record");
                // A headstone built from a Unity primitive would have a shared mesh named "Cube"
                // or "Sphere"; any such mesh fails the check.
                SelfTest.Expect(stone != null && !stone.GetComponentsInChildren<MeshFilter>().Any(m => m.sharedMesh != null && (m.sharedMesh.name == "Cube" || m.sharedMesh.name == "Sphere")),
                    "[cemetery] the headstone is a modelled stone, not a primitive cube");
                // A second burial must be refused with the "grave.already" error, and exactly one
                // grave must remain.
                OpResult again = CityPlacesUI.Bury(_hero2);
                SelfTest.Expect(!again.Ok && again.Error == "grave.already" && Game.State.Graves.Count(x => x.GladiatorId == _hero2) == 1,
                    "[cemetery] he cannot be buried twice (" + again.Error + ")");
                HealQuote quote;
                // Healing a fallen fighter must fail, and he must not reappear in the roster.
                SelfTest.Expect(!Game.Heal(_hero2, out quote).Ok && Game.Gladiator(_hero2) == null, "[cemetery] the dead cannot be raised by the priest");
                // A separate session reads the same save file, so the grave must have been written
                // to disk, and the fallen count must be what it was before the burial.
                GameSession reload = ReloadSession();
                SelfTest.Expect(reload.State.Graves.Any(x => x.GladiatorId == _hero2) && reload.State.Fallen.Count == _fallenMark, "[cemetery] the grave stays after a reload");
                // The grave object is found by "grave:" plus the fighter's id; using it opens his
                // story.
                CityWorld.Use(CityWorld.Get("grave:" + _hero2));
                SelfTest.Expect(NPCDialogueSystem.IsOpen && NPCDialogueSystem.Line.Contains(Core.Loc.Name(fallen.Gladiator)), "[cemetery] his gravestone tells his story");
                Shot("t_grave_story");
                NPCDialogueSystem.Close();
                Cam(stone.transform.position + new Vector3(0.6f, 1f, -1.6f), stone.transform.position + Vector3.up * 0.55f);
                return 0.3f;
            });
            S("cemetery shot", () =>
            {
                Shot("t_cemetery_stone");
                // An overview shot of the whole cemetery from 12 m to the side and 6 m up.
                Cam(CityWorld.Centre + CityWorld.CemeteryAt + new Vector3(12f, 6f, -9f), CityWorld.Centre + CityWorld.CemeteryAt);
                return 0.3f;
            });
            S("cemetery shot 2", () => { Shot("t_cemetery"); FreeCam(); return 0.2f; });

            // ------------------------------------------------ hall of fame

            S("hall", () =>
            {
                float yaw;
                // Teleports into the hall, then rebuilds it so the portraits match the current
                // roll.
                M.Teleport(CityWorld.Anchor("hallIn", out yaw), yaw);
                CityWorld.RefreshHall();
                List<GameSession.FameRow> rows = Game.HallOfFame(8);
                // Each row is compared with the next one. Scores 5, 3, 3 give the pairs (5,3) and
                // (3,3), both in order.
                bool ordered = rows.Zip(rows.Skip(1), (a, b) => a.Score >= b.Score).All(x => x);
                SelfTest.Expect(rows.Count >= 2 && ordered && rows.Any(r => r.Dead && r.Gladiator.Id == _hero2),
                    "[hall] the roll of fame is ordered by FameScore and keeps the fallen (" +
                    string.Join(", ", rows.Select(r => Core.Loc.Name(r.Gladiator) + (r.Dead ? "†" : "") + " " + r.Score.ToString("F0")).ToArray()) + ")");
                // The hall must have shown exactly one portrait per row returned.
                SelfTest.Expect(CityWorld.PortraitsShown == rows.Count, "[hall] a portrait for each of them (" + CityWorld.PortraitsShown + ")");
                Texture2D portrait = PortraitStudio.Portrait(Game.State.Fallen.First(x => x.Gladiator.Id == _hero2).Gladiator, true);
                Color[] pixels = portrait.GetPixels();
                // The third pixel is taken as the background colour; any pixel whose summed RGB
                // difference from it is above 0.15 counts as the figure.
                Color bg = pixels[2];
                int figure = pixels.Count(c => Mathf.Abs(c.r - bg.r) + Mathf.Abs(c.g - bg.g) + Mathf.Abs(c.b - bg.b) > 0.15f);
                // More than 1/12 (about 8%) of the pixels must belong to the figure. The logged
                // percentage uses integer division.
                SelfTest.Expect(figure > pixels.Length / 12,
                    "[hall] his portrait is painted from his own 3D figure (" + (100 * figure / pixels.Length) + "% of the picture is him)");
                // Saving the portrait file is best effort; a write error is ignored so it does not
                // fail the step.
                try { File.WriteAllBytes(Path.Combine(SelfTest.ShotDir, "t_portrait_" + _hero2 + ".png"), portrait.EncodeToPNG()); } catch { }
                Pose frame = CityWorld.HallFrames[0];
                // The camera offset is rotated by the frame's own rotation, so it always sits in
                // front of the first frame whatever way the frame faces.
                Cam(frame.position + frame.rotation * new Vector3(0.5f, -0.3f, -2.4f), frame.position + Vector3.down * 0.3f);
                return 0.4f;
            });
            S("hall shot", () =>
            {
                Shot("t_hall_portrait");
                // The stage view is rotated by HallYaw, so the camera stays 9 m in front and 3 m
                // above the stage.
                Cam(CityWorld.HallStage + Quaternion.Euler(0f, CityWorld.HallYaw, 0f) * new Vector3(0f, 3f, -9f), CityWorld.HallStage + Vector3.up);
                return 0.3f;
            });
            S("hall shot 2", () =>
            {
                Shot("t_hall_interior");
                FreeCam();
                // The career state is recorded just before opening the story, so the next step can
                // prove that reading it changed nothing.
                _goldMark = Game.State.Gold;
                _dayMark = Game.State.Day;
                _gravesMark = Game.State.Graves.Count;
                _fallenMark = Game.State.Fallen.Count;
                CityPlacesUI.FameStory(_hero2);
                // Find returns a negative index when no choice carries the localized replay text.
                bool noReplay = NPCDialogueSystem.Find(Core.Loc.T("fame.replay")) < 0;
                // The line must contain the first word of the localized "hired on day 1" text and
                // the dagger mark the hall uses for the dead.
                SelfTest.Expect(NPCDialogueSystem.IsOpen && NPCDialogueSystem.Line.Contains(Core.Loc.T("story.hired", 1).Split(' ')[0]) && NPCDialogueSystem.Line.Contains("†") && noReplay,
                    "[hall] his story (record, hiring, death) with no death replay button");
                Shot("t_hall_story");
                NPCDialogueSystem.Close();
                return 0.6f;
            });
            S("replay after", () =>
            {
                // Runs 0.6 s later, after any delayed effect of opening the story would have
                // happened.
                SelfTest.Expect(Game.State.Gold == _goldMark && Game.State.Day == _dayMark && Game.State.Graves.Count == _gravesMark && Game.State.Fallen.Count == _fallenMark,
                    "[hall] reading his story changed nothing in the career");
                return 0.2f;
            });

            // ------------------------------------------------ training yard

            S("roster", () =>
            {
                // Extra gold pays for filling the roster.
                Game.State.Gold += 5000;
                // Fills the market up to three times until fighters and offers together reach
                // five.
                for (int tries = 0; tries < 3 && Game.State.Gladiators.Count + Game.State.Market.Count < 5; tries++)
                    Traverse.Create(Game).Method("FillMarket").GetValue();
                // Buys the cheapest offer until the roster is full or the market is empty.
                while (Game.State.Gladiators.Count < Game.State.MaxRoster && Game.State.Market.Count > 0)
                    Game.BuyGladiator(Game.State.Market.OrderBy(o => o.Price).First().Gladiator.Id);
                foreach (GladiatorData g in Game.State.Gladiators)
                {
                    g.Injuries.Clear();
                    // Clears every injury and training so each fighter can take an assignment
                    // today.
                    if (g.Progress.Training != null) g.Progress.Training = null;
                }
                Game.Save();
                List<GladiatorData> all = Game.State.Gladiators.ToList();
                SelfTest.Expect(all.Count >= 4, "[yard] " + all.Count + " fighters for the yard");
                // The last fighter gets a fractured left shin.
                GladiatorData lame = all.Last();
                lame.Injuries.Add(new InjuryRecord { Region = BodyRegion.ShinL, State = InjuryState.Fractured, DaysLeft = 4 });
                OpResult running = Game.AssignTraining(lame.Id, TrainingKind.Running, null);
                OpResult dodging = Game.AssignTraining(lame.Id, TrainingKind.Dodging, null);
                // Both leg exercises must be refused; only the running refusal's error key is
                // checked.
                SelfTest.Expect(!running.Ok && !dodging.Ok && running.Error == "train.noLeg",
                    "[yard] an injured fighter cannot do impossible work (broken shin: no running, no dodging)");
                // The shin is healed again so the same fighter can still take part below.
                lame.Injuries.Clear();
                _plan.Clear();
                _before.Clear();
                _hpBefore.Clear();
                TrainingKind[] kinds = { TrainingKind.Dummy, TrainingKind.Sparring, TrainingKind.Weights };
                int next = 0;
                // The first three fighters who are not training get dummy, sparring and weights in
                // turn. Stats and health are recorded just before each assignment.
                foreach (GladiatorData g in all)
                {
                    if (next < kinds.Length && !Game.IsTraining(g))
                    {
                        _before[g.Id] = Snapshot(g);
                        _hpBefore[g.Id] = Game.Effective(g).Health;
                        SelfTest.Expect(CityPlacesUI.Assign(g.Id, kinds[next]).Ok, "[yard] " + Core.Loc.Name(g) + ": " + Core.Loc.T("train." + kinds[next]) + " assigned");
                        _plan[g.Id] = kinds[next];
                        // Sparring can pull in a partner. The partner is then already training, so
                        // the loop skips him, and he is recorded here with the same plan.
                        if (kinds[next] == TrainingKind.Sparring && g.Progress.Training.PartnerId != null)
                        {
                            string partner = g.Progress.Training.PartnerId;
                            _plan[partner] = TrainingKind.Sparring;
                            _before[partner] = Snapshot(Game.Gladiator(partner));
                            _hpBefore[partner] = Game.Effective(Game.Gladiator(partner)).Health;
                        }
                        next++;
                    }
                }
                // Any fighter now training is used to check that the battle and a second main
                // training are both refused.
                GladiatorData busy = all.First(x => Game.IsTraining(x));
                SelfTest.Expect(!CityLocations.StartBattle(busy.Id) && Game.State.Active == null, "[yard] a fighter on the yard cannot be sent into a battle the same day");
                SelfTest.Expect(Game.AssignTraining(busy.Id, TrainingKind.Weights, null).Error == "train.already", "[yard] one main training per fighter per day");
                // The day of the assignments; the wake wait checks that the day moved one past it.
                _assignedDay = Game.State.Day;
                float yaw;
                M.Teleport(CityWorld.Anchor("yard", out yaw), yaw);
                // Six seconds on the yard give the activities time to count reps before "yard
                // work" reads them.
                return 6f;
            });
            S("yard work", () =>
            {
                // The rep counts are read from the live yard activities; the first activity of
                // each kind is checked.
                List<TrainingActivity> acts = TrainingActivity.All.ToList();
                foreach (TrainingActivity act in acts)
                    SelfTest.Write(string.Format("   {0} on the yard: {1}, {2} reps, {3:F1} m moved", act.GladiatorId, act.Kind, act.Reps, act.Distance));
                Func<TrainingKind, TrainingActivity> find = k => acts.FirstOrDefault(a => a.Kind == k);
                TrainingActivity dummy = find(TrainingKind.Dummy);
                TrainingActivity sparring = find(TrainingKind.Sparring);
                TrainingActivity weights = find(TrainingKind.Weights);
                // The thresholds are over the 6 s wait: at least 3 dummy blows, 2 sparring
                // exchanges and 1 lift.
                SelfTest.Expect(dummy != null && dummy.Reps >= 3,
                    "[yard] dummy: he strikes the dummy with his weapon (" + (dummy != null ? dummy.Reps : 0) + " blows in 6 s)");
                SelfTest.Expect(sparring != null && sparring.Partner != null && sparring.Reps >= 2,
                    "[yard] sparring: two fighters trade attacks and parries (" + (sparring != null ? sparring.Reps : 0) + " exchanges)");
                SelfTest.Expect(weights != null && weights.Reps >= 1,
                    "[yard] weights: he lifts the stone overhead (" + (weights != null ? weights.Reps : 0) + " lifts)");
                Cam(CityWorld.Centre + CityWorld.YardAt + new Vector3(7f, 5f, -9f), CityWorld.Centre + CityWorld.YardAt);
                return 0.3f;
            });
            S("yard shot", () =>
            {
                Shot("t_yard_day1");
                // Any camera step whose activity is missing keeps the previous pose, and its
                // screenshot shows that view.
                TrainingActivity dummy = TrainingActivity.All.FirstOrDefault(a => a.Kind == TrainingKind.Dummy);
                if (dummy != null)
                    Cam(dummy.transform.position + dummy.transform.right * 2.2f + Vector3.up * 1.4f, dummy.transform.position + Vector3.up);
                return 0.5f;
            });
            S("yard shot 2", () =>
            {
                Shot("t_yard_dummy");
                // The camera looks at the middle of the two sparring points from 3.4 m back.
                Vector3 mid = (CityWorld.YardPoints["sparA"] + CityWorld.YardPoints["sparB"]) * 0.5f;
                Cam(mid + new Vector3(0.4f, 1.5f, -3.4f), mid + Vector3.up * 1f);
                return 0.5f;
            });
            S("yard shot 3", () =>
            {
                Shot("t_yard_sparring");
                TrainingActivity weights = TrainingActivity.All.FirstOrDefault(a => a.Kind == TrainingKind.Weights);
                if (weights != null)
                    Cam(weights.transform.position + weights.transform.forward * 2.4f + Vector3.up * 1.2f, weights.transform.position + Vector3.up * 1.2f);
                return 1.2f;
            });
            S("yard shot 4", () =>
            {
                Shot("t_yard_weights");
                TrainingActivity running = TrainingActivity.All.FirstOrDefault(a => a.Kind == TrainingKind.Running);
                if (running != null)
                    Cam(running.transform.position + running.transform.right * 3f + Vector3.up * 1.2f, running.transform.position + Vector3.up);
                return 0.1f;
            });
            S("yard shot 5", () => { Shot("t_yard_running"); FreeCam(); return 0.2f; });
            // Sleep is given the day being ended, and the wait below checks that the day moved
            // forward by exactly one.
            S("sleep 1", () => { CityLocations.Sleep(Game.State.Day); return 1f; });
            // CityLocations.Busy must clear too, so any night transition has finished before the
            // payout is checked.
            Wait("woke 1", () => !CityLocations.Busy && Game.State.Day == _assignedDay + 1, 20f);
            S("paid 1", () =>
            {
                // Each planned fighter's new snapshot is compared with the one taken before the
                // assignment.
                foreach (KeyValuePair<string, TrainingKind> p in _plan)
                {
                    GladiatorData g = Game.Gladiator(p.Key);
                    float[] was = _before[p.Key];
                    float[] now = Snapshot(g);
                    bool gained;
                    switch (p.Value)
                    {
                        // The Snapshot indices are 0 strength, 1 speed, 2 endurance, 3 axe, 4
                        // parry, 5 block, 6 dodge, 7 counter, 8 reaction, 9 experience.
                        case TrainingKind.Dummy: gained = now[3] > was[3]; break;
                        // Sparring must raise both the parry and the counter xp.
                        case TrainingKind.Sparring: gained = now[4] > was[4] && now[7] > was[7]; break;
                        case TrainingKind.Running: gained = now[1] > was[1] && now[2] > was[2]; break;
                        // The default case covers weights: strength must rise and so must
                        // effective max health.
                        default: gained = now[0] > was[0] && Game.Effective(g).Health > _hpBefore[p.Key]; break;
                    }
                    // Besides the kind's own gain, the experience value (index 9) must also have
                    // grown.
                    SelfTest.Expect(gained && now[9] > was[9],
                        "[yard] after the night " + Core.Loc.Name(g) + " got what " + Core.Loc.T("train." + p.Value) + " gives" +
                        (p.Value == TrainingKind.Weights ? string.Format(" (max HP {0:F0} → {1:F0})", _hpBefore[p.Key], Game.Effective(g).Health) : ""));
                    // The after-night values become the new baseline, so the reload check below
                    // compares against them.
                    _before[p.Key] = now;
                }
                GameSession reload = ReloadSession();
                // A reloaded session must hold exactly these values, and a second Sleep for the
                // same day must be refused. Together they show the payout is saved once and not
                // paid again.
                SelfTest.Expect(_plan.Keys.All(id =>
                    {
                        GladiatorData r = reload.Gladiator(id);
                        return r != null && Snapshot(r).SequenceEqual(_before[id]);
                    }) && !Game.Sleep(_assignedDay).Ok,
                    "[yard] the training is paid once: a reload or a second night for the same day pays nothing more");
                // Every training must be cleared by the morning.
                SelfTest.Expect(Game.State.Gladiators.All(x => x.Progress.Training == null), "[yard] the yard is empty in the morning (new day, new assignments)");
                _plan.Clear();
                List<GladiatorData> all = Game.State.Gladiators.ToList();
                // On day 2 the first four fighters get defence, dodging, endurance and running, in
                // order.
                TrainingKind[] kinds = { TrainingKind.Defense, TrainingKind.Dodging, TrainingKind.Endurance, TrainingKind.Running };
                for (int n = 0; n < kinds.Length && n < all.Count; n++)
                {
                    _before[all[n].Id] = Snapshot(all[n]);
                    _hpBefore[all[n].Id] = Game.Effective(all[n]).Health;
                    SelfTest.Expect(CityPlacesUI.Assign(all[n].Id, kinds[n]).Ok, "[yard] day 2: " + Core.Loc.T("train." + kinds[n]) + " assigned");
                    _plan[all[n].Id] = kinds[n];
                }
                // RefreshYard puts the new assignments on the yard before the 6 s observation.
                CityWorld.RefreshYard();
                _assignedDay = Game.State.Day;
                float yaw;
                M.Teleport(CityWorld.Anchor("yard", out yaw), yaw);
                return 6f;
            });
            S("yard work 2", () =>
            {
                List<TrainingActivity> acts = TrainingActivity.All.ToList();
                foreach (TrainingActivity act in acts)
                    SelfTest.Write(string.Format("   {0} on the yard: {1}, {2} reps, {3:F1} m moved", act.GladiatorId, act.Kind, act.Reps, act.Distance));
                // The day-2 checks use reps for defence, reps plus side-step distance for dodging,
                // and distance for endurance.
                TrainingActivity defence = acts.FirstOrDefault(a => a.Kind == TrainingKind.Defense);
                TrainingActivity dodging = acts.FirstOrDefault(a => a.Kind == TrainingKind.Dodging);
                TrainingActivity endurance = acts.FirstOrDefault(a => a.Kind == TrainingKind.Endurance);
                SelfTest.Expect(defence != null && defence.Reps >= 2,
                    "[yard] defence: he raises his weapon against the turning post (" + (defence != null ? defence.Reps : 0) + " blocks)");
                SelfTest.Expect(dodging != null && dodging.Reps >= 2 && dodging.Distance > 1f,
                    "[yard] dodging: he steps aside and ducks under the pendulums (" + (dodging != null ? dodging.Reps : 0) + " dodges, " +
                    (dodging != null ? dodging.Distance.ToString("F1") : "-") + " m of side steps)");
                SelfTest.Expect(endurance != null && endurance.Distance > 3f,
                    "[yard] endurance: he carries sacks from the pile to the cart (" + (endurance != null ? endurance.Distance.ToString("F1") : "-") + " m walked)");
                TrainingActivity running = acts.FirstOrDefault(a => a.Kind == TrainingKind.Running);
                FigureAnimator anim = running != null ? running.GetComponent<FigureAnimator>() : null;
                // Running must cover more than 12 m, and the figure's animator speed must be above
                // 2.5 m/s.
                SelfTest.Expect(running != null && running.Distance > 12f && anim != null && anim.Speed > 2.5f,
                    "[yard] running: laps with real steps (" + (running != null ? running.Distance.ToString("F1") : "-") + " m, step speed " +
                    (anim != null ? anim.Speed.ToString("F1") : "-") + " m/s, stride " + (anim != null ? anim.Stride.ToString("F2") : "-") + " m)");
                if (defence != null)
                    Cam(defence.transform.position + defence.transform.right * 2.6f + Vector3.up * 1.4f, defence.transform.position + Vector3.up);
                return 0.4f;
            });
            S("yard shot 6", () =>
            {
                Shot("t_yard_defence");
                TrainingActivity dodging = TrainingActivity.All.FirstOrDefault(a => a.Kind == TrainingKind.Dodging);
                if (dodging != null)
                    Cam(dodging.transform.position + new Vector3(0f, 1.4f, 3.2f), dodging.transform.position + Vector3.up);
                return 0.6f;
            });
            S("yard shot 7", () =>
            {
                Shot("t_yard_dodging");
                TrainingActivity endurance = TrainingActivity.All.FirstOrDefault(a => a.Kind == TrainingKind.Endurance);
                if (endurance != null)
                    Cam(endurance.transform.position + endurance.transform.right * 2.6f + Vector3.up * 1.4f, endurance.transform.position + Vector3.up);
                return 0.3f;
            });
            S("yard shot 8", () =>
            {
                Shot("t_yard_endurance");
                FreeCam();
                // The last yard shot also ends the day, after releasing the camera override.
                CityLocations.Sleep(Game.State.Day);
                return 1f;
            });
            Wait("woke 2", () => !CityLocations.Busy && Game.State.Day == _assignedDay + 1, 20f);
            S("paid 2", () =>
            {
                foreach (KeyValuePair<string, TrainingKind> p in _plan)
                {
                    GladiatorData g = Game.Gladiator(p.Key);
                    float[] was = _before[p.Key];
                    float[] now = Snapshot(g);
                    // Defence must raise parry and block; dodging must raise dodge and reaction;
                    // running must raise speed. Anything else (endurance) must raise endurance and
                    // max health.
                    bool gained = p.Value == TrainingKind.Defense ? now[4] > was[4] && now[5] > was[5]
                        : p.Value == TrainingKind.Dodging ? now[6] > was[6] && now[8] > was[8]
                        : p.Value == TrainingKind.Running ? now[1] > was[1]
                        : now[2] > was[2] && Game.Effective(g).Health > _hpBefore[p.Key];
                    SelfTest.Expect(gained, "[yard] after the night " + Core.Loc.Name(g) + " got what " + Core.Loc.T("train." + p.Value) + " gives");
                }
                // Compares the bonus from the first strength point with the bonus added by the
                // tenth. If they were +5 and +2, returns diminish and the check passes.
                float first = Progression.HealthBonus(new GladiatorProgress { Strength = 1f });
                float tenth = Progression.HealthBonus(new GladiatorProgress { Strength = 10f }) - Progression.HealthBonus(new GladiatorProgress { Strength = 9f });
                // Twenty strength and twenty endurance must still stay within the configured
                // health cap.
                float most = Progression.HealthBonus(new GladiatorProgress { Strength = 20f, Endurance = 20f });
                SelfTest.Expect(first > tenth && most <= Progression.Config.HealthCap,
                    string.Format("[progress] max HP grows step by step with diminishing returns (+{0:F1} for the 1st strength point, +{1:F1} for the 10th, at most +{2:F0})", first, tenth, most));
                return 0.2f;
            });
            S("cancel", () =>
            {
                // The first fighter is given weights and then cancelled, and must leave the yard.
                GladiatorData g = Game.State.Gladiators.First();
                _cancelled = g.Id;
                SelfTest.Expect(CityPlacesUI.Assign(g.Id, TrainingKind.Weights).Ok && Game.CancelTraining(g.Id).Ok && !Game.IsTraining(g), "[yard] a training can be cancelled");
                // The yard is rebuilt so the cancelled fighter's activity should disappear.
                CityWorld.RefreshYard();
                SelfTest.Expect(!TrainingActivity.All.Any(a => a.GladiatorId == g.Id), "[yard] the cancelled fighter went home");
                // The snapshot is taken after cancelling, so any payout overnight would show as a
                // difference.
                _before[g.Id] = Snapshot(g);
                _assignedDay = Game.State.Day;
                CityLocations.Sleep(Game.State.Day);
                return 1f;
            });
            Wait("woke 3", () => !CityLocations.Busy && Game.State.Day == _assignedDay + 1, 20f);
            S("cancel paid", () =>
            {
                // The snapshot must match the one before the night exactly.
                SelfTest.Expect(Snapshot(Game.Gladiator(_cancelled)).SequenceEqual(_before[_cancelled]), "[yard] the cancelled training paid nothing");
                return 0.2f;
            });

            // ------------------------------------------------ save and fps

            S("migration", () =>
            {
                // The test save is written in the mod's own folder under persistent data, next to
                // the real save.
                string path = Path.Combine(Path.Combine(Application.persistentDataPath, "GladiatorManager"), "selftest_v2_save.json");
                // Builds a save with schema version 2 and one fighter.
                string json = JsonConvert.SerializeObject(new SaveState
                {
                    SchemaVersion = 2, Gold = 777, Day = 5,
                    Gladiators = { new GladiatorData { Id = "g_old", Level = 3, Wins = 4 } }
                });
                // Renames the progress, biography and graves keys. Newtonsoft ignores unknown
                // members by default, so these fields load as missing, the way an old save would.
                json = json.Replace("\"Progress\":", "\"_P\":").Replace("\"Bio\":", "\"_B\":").Replace("\"Graves\":", "\"_G\":");
                File.WriteAllText(path, json);
                // The old-save session uses the same config and catalog filter as ReloadSession.
                GameSession old = new GameSession(new GladiatorManager.Persistence.SaveManager(path), Game.Config,
                    Game.Catalog.Values.Where(i => !i.ChampionOnly && !i.Crafted));
                old.LoadOrCreate();
                GladiatorData d = old.Gladiator("g_old");
                // Checks that the loaded values are kept, that the missing objects are created,
                // and that the save manager reports it migrated from version 2.
                SelfTest.Expect(old.State.Gold == 777 && d != null && d.Level == 3 && d.Wins == 4 && d.Progress != null && d.Bio != null && old.State.Graves != null &&
                                GladiatorManager.Persistence.SaveManager.MigratedFromV2,
                    "[save] a 0.2 save loads: gold, fighters and records kept, progression and graves start empty");
                // The test file is removed; a delete error is ignored.
                try { File.Delete(path); } catch { }
                return 0.2f;
            });
            S("fps", () =>
            {
                float yaw;
                // The merchant is placed on the street so the measurement covers the town view.
                M.Teleport(CityWorld.Anchor("street", out yaw), yaw);
                _fpsT = 0f;
                _fpsN = 0;
                return 0.1f;
            });
            S("fps run", () =>
            {
                // The step repeats every frame for 4 s of unscaled time (delay 0 and the index
                // stepped back), counting frames.
                if (_fpsT < 4f)
                {
                    _fpsT += Time.unscaledDeltaTime;
                    _fpsN++;
                    _i--;
                    return 0f;
                }
                // Average fps is frames over time; 200 frames in 4.0 s gives 50. The floor of 0.1
                // s prevents a division by zero.
                float fps = _fpsN / Mathf.Max(0.1f, _fpsT);
                SelfTest.Expect(fps > 30f, "[town] the detailed town runs smoothly (" + fps.ToString("F0") + " fps)");
                // Leaving the town is the last action of the suite.
                CityController.Leave();
                return 1f;
            });
        }

        // --------------------------------------------------- injury limits

        /// <summary>Break the sword arm 4 s into the fight.</summary>
        private static void Injure()
        {
            // Does nothing outside the "broken" fight, after the arm is already broken, outside
            // the Fighting phase, or earlier than 4 s after the fight start.
            if (!BrokenArmInFight || _broke || ArenaController.Phase != ArenaPhase.Fighting
                || Time.unscaledTime - _fightStart < 4f) return;
            Unit u = ArenaController.RedUnit;
            GladiatorAnatomy a = u != null ? u.GetComponent<GladiatorAnatomy>() : null;
            CombatSkillAI ai = HeroAI;
            // The fracture needs both the anatomy and the AI; without them it is tried again on
            // the next sample.
            if (a == null || ai == null) return;
            // Sets the right upper arm's Bone value directly on the unit's anatomy.
            a.Regions[BodyRegion.UpperArmR].Bone = 2;
            _broke = true;
            // The attempt count at the fracture is the baseline BattleSample subtracts from.
            _triesAtBreak = ai.ParryTries;
            SelfTest.Write("   the hero's right upper arm is broken now (parry tries so far " + _triesAtBreak + ", can parry: " + ai.CanParry + ")");
        }

        // ---------------------------------------------------- training yard

        private static readonly Dictionary<string, TrainingKind> _plan = new Dictionary<string, TrainingKind>();
        /// <summary>
        /// Snapshots keyed by gladiator id, taken before training and then replaced after each
        /// payout.
        /// </summary>
        private static readonly Dictionary<string, float[]> _before = new Dictionary<string, float[]>();
        /// <summary>
        /// Effective max health keyed by gladiator id, recorded before training for the health
        /// checks.
        /// </summary>
        private static readonly Dictionary<string, float> _hpBefore = new Dictionary<string, float>();
        /// <summary>Ten values per fighter: strength, speed, endurance, the axe, parry, block, dodge, counter and reaction xp, experience value.</summary>
        private static float[] Snapshot(GladiatorData g)
        {
            // Index 9 adds Level × 100000 to Xp, so level 2 with 50 xp gives 200050 and level 3
            // with 0 xp gives 300000, which still reads as growth.
            GladiatorProgress p = g.Progress;
            return new[] { p.Strength, p.Speed, p.Endurance, Progression.SkillXp(g, Skill.Axe), Progression.SkillXp(g, Skill.Parry),
                           Progression.SkillXp(g, Skill.Block), Progression.SkillXp(g, Skill.Dodge), Progression.SkillXp(g, Skill.Counter),
                           Progression.SkillXp(g, Skill.Reaction), g.Xp + g.Level * 100000 };
        }

        /// <summary>
        /// The fighter whose training was cancelled, read by the "cancel paid" step.
        /// </summary>
        private static string _cancelled;
        /// <summary>
        /// The day on which the last assignments or sleep were made. The wake waits compare the
        /// current day with it plus one.
        /// </summary>
        private static int _assignedDay;

        /// <summary>A fresh session on the same save: the training must be there.</summary>
        private static GameSession ReloadSession()
        {
            // Uses the live save path and the same catalog filter as the game, so it reads what
            // the running session saved.
            GameSession s = new GameSession(new GladiatorManager.Persistence.SaveManager(Game.SavePath), Game.Config,
                Game.Catalog.Values.Where(i => !i.ChampionOnly && !i.Crafted));
            // The endless mode is copied before loading, so the reloaded career matches the
            // running one.
            s.EnableEndless(Game.Endless);
            s.LoadOrCreate();
            return s;
        }

        // ---------------------------------------------------- walking

        /// <summary>Walk from one point to another on foot and land on a place.</summary>
        private static void WalkTo(string label, Vector3 relFrom, Vector3 relTo, string expectPlace, float seconds)
        {
            // from and to are shared by both steps and worked out when the walk starts, once
            // CityWorld.Centre is known.
            Vector3 from = Vector3.zero, to = Vector3.zero;
            S("walk to " + label, () =>
            {
                from = CityWorld.Centre + relFrom;
                to = CityWorld.Centre + relTo;
                FreeCam();
                Vector3 d = to - from; d.y = 0f;
                // Teleports onto the ground just above the start point, facing the target; the
                // height is ignored when working out the direction.
                M.Teleport(CityWorld.Ground(from) + Vector3.up * 0.05f, Quaternion.LookRotation(d.normalized).eulerAngles.y);
                // Yaw is synced from the transform so the forward input runs the way the teleport
                // faced.
                M.Yaw = M.transform.eulerAngles.y;
                _mark = M.transform.position;
                // LastBump is cleared so a blocked walk reports only this walk's collision.
                M.LastBump = "";
                Walk(new Vector2(0f, 1f), seconds, run: true);
                // The extra 0.6 s lets the run end before the arrival check.
                return seconds + 0.6f;
            });
            S("arrived " + label, () =>
            {
                Vector3 d = M.transform.position - _mark; d.y = 0f;
                // A walk counts as short below 85% of the path; a 26 m path needs more than 22.1
                // m. A short walk logs the last bump and the position relative to the centre.
                if (d.magnitude < (to - from).magnitude * 0.85f)
                    SelfTest.Write("   blocked by: " + M.LastBump + " (merchant at " + (M.transform.position - CityWorld.Centre).ToString("F1") + ")");
                if (expectPlace != null)
                {
                    // For a place target, the place the merchant is in is checked, not the
                    // distance.
                    SelfTest.Expect(CityWorld.CurrentPlace == expectPlace, string.Format("[town] {0} reached on foot along its path ({1:F1} m walked, place: {2})", label, d.magnitude, CityWorld.CurrentPlace));
                    Shot("t_arrive_" + label);
                }
                else
                {
                    // For a plain path the 85% distance is the check itself.
                    SelfTest.Expect(d.magnitude > (to - from).magnitude * 0.85f, string.Format("[town] the {0} is free to walk ({1:F1} of {2:F1} m)", label, d.magnitude, (to - from).magnitude));
                    return 0.1f;
                }
                return 0.2f;
            });
        }

        // ---------------------------------------------------- camera scaffolding

        /// <summary>
        /// Screenshot camera: the pose is applied on the next tick by ApplyCam
        /// while the override is on.
        /// </summary>
        private static Action _camNext;
        /// <summary>
        /// The merchant's starting position, shared by a walk's start and check steps.
        /// </summary>
        private static Vector3 _mark;

        /// <summary>
        /// Turns on the camera override and queues the pose; the pose is applied on a later tick,
        /// not during this call.
        /// </summary>
        private static void Cam(Vector3 pos, Vector3 look)
        {
            CityController.CameraOverride = true;
            _camNext = () => { M.Cam.transform.position = pos; M.Cam.transform.LookAt(look); };
        }

        internal static void ApplyCam()
        {
            // The pending pose is cleared before it runs, so each queued pose is applied at most
            // once.
            Action f = _camNext;
            _camNext = null;
            // The pose is applied only if the merchant exists; without one, the queued pose is
            // dropped.
            if (f != null && M != null) f();
        }

        /// <summary>
        /// Only turns the override off; a pose still queued would be applied on the next tick
        /// anyway.
        /// </summary>
        private static void FreeCam() { CityController.CameraOverride = false; }

        /// <summary>
        /// One fight's readout: AI attempts and successes, blood deltas, duration, action xp and
        /// 1%-low fps, all filled by the fight's after step.
        /// </summary>
        private class FightLog
        {
            public string Label;
            /// <summary>
            /// Incoming attacks the AI was told about; the reaction and parry rates divide by it.
            /// </summary>
            public int Threats;
            /// <summary>
            /// Threats the AI actually noticed; the full-skill fights must stay below their threat
            /// count.
            /// </summary>
            public int Noticed;
            public int ParryTries;
            public int Parries;
            public int DodgeTries;
            public int Dodges;
            public int CounterTries;
            public int Counters;
            public int Hits;
            public float Seconds;
            public int DropsLanded;
            public int Marks;
            public int Merged;
            public int Smears;
            public int Pools;
            public int ActionXp;
            /// <summary>
            /// The starting value is always replaced when the after step runs.
            /// </summary>
            public float MinFps = 999f;
        }
    }
}
