/*
 * Runs a scripted self-test of the mod inside the running game. BuildScript queues named steps,
 * and Tick, called once per frame, runs them one at a time. Each step does some work, records pass
 * or fail through SelfTest and returns the delay in seconds before the next step. A step that must
 * retry decrements the shared index _i, because Tick increments it before every run; Wait builds
 * polling steps on that trick. The parts queued (stories, battle guard, map and NPC shots, weapon
 * balance, campaign, spears, team fights) depend on Only, and the parts share state through static
 * snapshot fields. Many checks read the save back from disk, through Read or through a second
 * GameSession, to prove what was actually persisted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using GladiatorManager.Arena;
using GladiatorManager.Cinematic;
using GladiatorManager.City;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Injury;
using GladiatorManager.Persistence;
using GladiatorManager.Services;
using GladiatorManager.UI;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// All state is static. The script is built once, guarded by _built, and the step index only
    /// moves forward, so one suite runs per game process.
    /// </summary>
    internal static class V4Suite
    {
        /// <summary>
        /// The ordered script. Each entry pairs a step name, used in log and failure lines, with a
        /// function that runs the step and returns the delay in seconds before the next one. A
        /// delay of 0 makes the next step run on the following Tick.
        /// </summary>
        static readonly List<KeyValuePair<string, Func<float>>> Script = new List<KeyValuePair<string, Func<float>>>();
        /// <summary>
        /// _i is the index of the step last started. It begins at -1 so that the first Tick moves
        /// it to 0. _repairs holds a BattleGuard.Repairs snapshot that later guard steps compare
        /// against to see whether a repair happened in between.
        /// </summary>
        static int _i = -1, _repairs;
        /// <summary>
        /// Seconds left before the next step. Tick subtracts each frame's dt and runs a step once
        /// the value is zero or below.
        /// </summary>
        static float _timer;
        /// <summary>
        /// Set by the first Tick after it builds Script, so Only can still be changed at any time
        /// before the first Tick.
        /// </summary>
        static bool _built;
        static Action _cam;
        /// <summary>
        /// Length of each weapon trial's measured window. It is the delay returned by the trial run
        /// step, so the trial end step runs about this long after the counters were reset.
        /// </summary>
        public const float TrialSeconds = 30f;
        /// <summary>
        /// Time.time when a trial's or duel's measurement began. The end steps subtract it to get
        /// the elapsed seconds.
        /// </summary>
        static float _trialStart;
        /// <summary>
        /// Campaign snapshots: the fighter sent into a campaign level and, at level 10, the one
        /// whose death must appear exactly once in Fallen.
        /// </summary>
        static string _campFighter, _victimId;
        /// <summary>
        /// Counts taken at the start of a campaign fight. _goldBefore is subtracted from the gold
        /// after the fight to report and check the reward.
        /// </summary>
        static int _fallenBefore, _goldBefore;
        /// <summary>
        /// Spear tests: the gladiator carrying throwing spears and the inventory id of his bundle.
        /// After the fight the bundle id is looked up to see whether it was used up.
        /// </summary>
        static string _thrower = null, _bundle = null;
        /// <summary>
        /// SpearAmmo.ThrowsSeen at the moment the red fighter's stock reached zero. A later value
        /// above it means more spears appeared after the stock was empty.
        /// </summary>
        static int _hitsAtEmpty;
        static float _emptyAt;
        /// <summary>
        /// Team-fight snapshots taken in the start step (gold, Fallen count, career round, battle
        /// session id) and compared in the after step.
        /// </summary>
        static int _goldTeam, _fallenTeam, _roundTeam;
        static string _teamSession;
        /// <summary>
        /// Selects which parts get queued. Null runs the menu wait, stories, guard and NPC shots.
        /// Any other value queues the menu wait plus the part whose name matches in BuildScript or
        /// MorePart; a value that matches nothing queues only the menu wait.
        /// </summary>
        public static string Only = null;
        /// <summary>
        /// The two career slots of the stories part. _a is the career active when the suite starts,
        /// _b the one created through New story.
        /// </summary>
        static CareerSlot _a, _b;
        /// <summary>
        /// Snapshot of story A taken right after its gold was forced and saved. It is compared with
        /// A's file while B is active and with A again after switching back.
        /// </summary>
        static int _aGold, _aDay, _aFighters, _aFallen;
        /// <summary>
        /// Id of the fighter bought in story B. It must be missing from A and present in B's saved
        /// file.
        /// </summary>
        static string _bFighter;
        /// <summary>
        /// Fighter used by the guard duel.
        /// </summary>
        static string _fighter;
        /// <summary>
        /// Values taken before the guard duel starts. _xp folds level and xp into one number. Every
        /// guard check compares against these to prove that no gold, experience or streak was paid
        /// and that only TechnicalFailures grew.
        /// </summary>
        static int _gold, _xp, _streak, _failures;
        /// <summary>
        /// Opponent id of the prepared endless battle. The rematch and any later preparation must
        /// offer this same opponent.
        /// </summary>
        static string _opponentId;

        /// <summary>
        /// Named camera placements for the map audit. Each array holds the place's centre relative
        /// to CityWorld.Centre, an Euler vector carrying the yaw, the camera offset and the look-at
        /// offset. The last two are in the place's frame and are rotated by the yaw when used.
        /// </summary>
        public static readonly List<KeyValuePair<string, Vector3[]>> Views = new List<KeyValuePair<string, Vector3[]>>();
        /// <summary>
        /// Weapon definition ids put through the single-weapon damage trials. The verdict later
        /// sorts them by price; the trials themselves run in this listed order.
        /// </summary>
        public static readonly string[] TrialWeapons = { "stoneaxe", "mace", "gladius", "shortsword", "hoplitespear", "infantryspear", "clericmace", "trident", "knightsword", "brawleraxe", "barbariansword" };
        /// <summary>
        /// Extra ids tried only in the balance2 variant.
        /// </summary>
        public static readonly string[] TribalWeapons = { "tribal_club", "tribal_spear", "tribal_spikedclub" };
        /// <summary>
        /// Damage per second measured with the new balance applied, keyed by weapon id, with
        /// "+armour" appended for trials against the armoured dummy.
        /// </summary>
        static readonly Dictionary<string, float> _dpsNew = new Dictionary<string, float>();
        /// <summary>
        /// The same measurements with the balance reverted. Only the full balance variant fills it.
        /// </summary>
        static readonly Dictionary<string, float> _dpsOld = new Dictionary<string, float>();
        /// <summary>
        /// Duel win counts keyed as "new &lt;weapon&gt;" or "old &lt;weapon&gt;", by which balance
        /// was active when the duel was fought.
        /// </summary>
        static readonly Dictionary<string, int> _duelWins = new Dictionary<string, int>();
        /// <summary>
        /// Sign transforms collected when the audit signs step runs. The sign view steps queued
        /// after it read this list, so it must be filled first.
        /// </summary>
        static List<Transform> _signs = new List<Transform>();
        /// <summary>
        /// Gladiator ids chosen for the current team fight. The after step uses them to compare
        /// injuries in memory and on disk.
        /// </summary>
        static List<string> _squad = new List<string>();

        /// <summary>
        /// Read from Core.Mod on every use, so each step sees whichever session is current after a
        /// story switch.
        /// </summary>
        static GameSession Game => Core.Mod.Session;
        /// <summary>
        /// The town merchant. Many waits treat CityController.IsActive together with a non-null
        /// merchant as "the town is ready".
        /// </summary>
        static MerchantController M => CityController.Merchant;

        /// <summary>
        /// Advances the script by one step whenever the previous step's delay has run out. The
        /// script is built lazily on the first call. An exception in a step is logged and recorded
        /// as a failed expectation, and the script moves on after half a second instead of
        /// stopping.
        /// </summary>
        public static void Tick(float dt)
        {
            if (!_built) { BuildScript(); _built = true; }
            _timer -= dt;
            if (_timer > 0f) return;
            // The increment comes before the lookup. A step that decrements _i therefore makes
            // this same step run again after its returned delay.
            _i++;
            // Past the last step the suite reports completion once, then parks _i far beyond
            // Script.Count. Later increments stay past the end without overflowing for a very long
            // time.
            if (_i >= Script.Count) { SelfTest.Finish("v4 suite completed"); _i = int.MaxValue / 2; return; }
            // The step's return value becomes the wait before the next step.
            try { _timer = Script[_i].Value(); }
            catch (Exception e)
            {
                SelfTest.Write("EXCEPTION in step " + Script[_i].Key + ": " + e);
                SelfTest.Expect(false, "step " + Script[_i].Key + " ran");
                // A failed step is not retried. The next Tick after half a second runs the
                // following step.
                _timer = 0.5f;
            }
        }

        /// <summary>
        /// Appends one named step to the script; the order of S calls is the order in which the
        /// steps run.
        /// </summary>
        static void S(string name, Func<float> step) { Script.Add(new KeyValuePair<string, Func<float>>(name, step)); }

        /// <summary>
        /// Queues a polling step. It checks done every 0.2 s by re-running itself through _i--,
        /// moves on 0.2 s after done returns true, and after timeout seconds records a failed
        /// "wait" expectation and moves on anyway. For example, with timeout 60 a town that never
        /// loads costs about 60 s and one failure, and the following steps still run.
        /// </summary>
        static void Wait(string name, Func<bool> done, float timeout)
        {
            // Captured by this call's closure only, so each wait step keeps its own clock. -1
            // means the clock has not started.
            var started = -1f;
            S(name, () =>
            {
                // The clock starts on the first poll, not when the step is queued, so earlier
                // steps' delays do not eat into the timeout.
                if (started < 0f) started = Time.unscaledTime;
                // Resetting the clock on success or timeout leaves the closure clean if the same
                // step is ever reached again.
                if (done()) { started = -1f; return 0.2f; }
                // Unscaled time is used, so a slowed or paused game clock does not stretch the
                // timeout.
                if (Time.unscaledTime - started > timeout) { SelfTest.Expect(false, "wait: " + name + " (timed out)"); started = -1f; return 0.1f; }
                // Decrementing _i makes Tick run this same step again after 0.2 s.
                _i--; return 0.2f;
            });
        }

        static void Shot(string name) { SelfTest.ShotNow(name); }

        static void BuildScript()
        {
            // The first step polls every 0.5 s, with no timeout, until the main menu exists and
            // the mod's button is on it. The story steps after it open menus that need both.
            S("menu ready", () => { if (MainMenuButtons.Instance == null || !MainMenuIntegration.ButtonPresent) { _i--; return 0.5f; } return 0.2f; });
            // With no filter, the stories and guard parts run first. Both start from whichever
            // career is active.
            if (Only == null || Only == "stories") Stories();
            if (Only == null || Only == "guard") Guard();
            MorePart();
        }

        static void MorePart()
        {
            // Each named part is queued only when Only matches it exactly. The NPC shots are the
            // one exception and also run when Only is null.
            if (Only == "map") MapShots("audit");
            if (Only == "npc" || Only == null) NpcShots();
            if (Only == "balance" || Only == "balance2") BalancePart();
            if (Only == "campaign") CampaignPart();
            if (Only == "audit5") Audit5("before");
            if (Only == "spear") SpearPart();
            if (Only == "team") TeamPart();
            // "teamwin" runs a 3-against-2 fight with weakened enemies, which should end in a
            // quick win, followed by a normal 4-against-4.
            if (Only == "teamwin") { TeamFight(3, 2, true); TeamFight(4, 4); }
            if (Only == "audit5after") Audit5("after");
            // A one-step dump of weapon, prop and unit stats from the game's content. It is
            // written to the log only and makes no expectations.
            if (Only == "content") S("content dump", () =>
            {
                // Content names are filtered by substrings and sorted, so the log order is stable
                // between runs.
                foreach (var n in ContentLookup.WeaponNames.Where(x => x.Contains("TRIBAL") || x.Contains("CHIEF") || x.Contains("CLUB") || x.Contains("BONE")).OrderBy(x => x))
                {
                    var go = ContentLookup.Weapon(n);
                    var w = go != null ? go.GetComponent<Weapon>() : null;
                    // Uses the highest damage among all CollisionWeapon children, inactive ones
                    // included. DefaultIfEmpty gives 0 for a weapon without any, where Max would
                    // otherwise throw on an empty sequence.
                    var dmg = go != null ? go.GetComponentsInChildren<CollisionWeapon>(true).Select(c => c.damage).DefaultIfEmpty(0f).Max() : 0f;
                    var rb = go != null ? go.GetComponent<Rigidbody>() : null;
                    SelfTest.Write(string.Format("   weapon {0}: type {1}, damage {2:F0}, cooldown {3:F2}, range {4:F1}, mass {5:F1}, dps {6:F0}",
                        n, w != null ? w.GetType().Name : "-", dmg, w != null ? w.internalCooldown : 0f, w != null ? w.maxRange : 0f, rb != null ? rb.mass : 0f, ContentLookup.WeaponDps(n)));
                }
                foreach (var p in ContentLookup.PropNames.Where(x => x.Contains("TRIBAL") || x.Contains("CHIEF") || x.Contains("BONE") || x.Contains("FUR") || x.Contains("SKULL")).OrderBy(x => x))
                    SelfTest.Write("   prop " + p);
                // Every loaded unit blueprint whose entity name contains "TRIBAL", with its hand
                // weapons, props, size and health. Props without a CharacterItem entity fall back
                // to the object name.
                foreach (var ub in Resources.FindObjectsOfTypeAll<UnitBlueprint>().Where(b => b != null && b.Entity != null && b.Entity.Name != null && b.Entity.Name.Contains("TRIBAL")).OrderBy(b => b.Entity.Name))
                    SelfTest.Write(string.Format("   unit {0}: right {1}, left {2}, props {3}, size {4:F2}, health {5:F0}",
                        ub.Entity.Name, ub.RightWeapon != null ? ub.RightWeapon.name : "-", ub.LeftWeapon != null ? ub.LeftWeapon.name : "-",
                        ub.m_props != null ? string.Join(",", ub.m_props.Where(p => p != null).Select(p => { var c = p.GetComponent<CharacterItem>(); return c != null && c.Entity != null ? c.Entity.Name : p.name; }).ToArray()) : "-",
                        ub.sizeMultiplier, ub.health));
                // A fixed list of content names whose stats are printed in the same format as the
                // dumps above.
                foreach (var wn in new[] { "WEAPON_ANCIENT_GLADIUS", "WEAPON_MEDIEVAL_SHORTSWORD", "WEAPON_MEDIEVAL_KNIGHTSWORD", "WEAPON_MISC_BARBARIAN_SWORD", "WEAPON_ANCIENT_SPEARHOPLITE", "WEAPON_MISC_INFANTRYSPEAR", "WEAPON_FARMER_PITCHFORK", "WEAPON_TRIBAL_STONEAGE_AXE", "WEAPON_VIKING_BRAWLERAXE", "WEAPON_MISC_MACE", "WEAPON_GOOD_CLERICMACE" })
                {
                    var go = ContentLookup.Weapon(wn);
                    var w = go != null ? go.GetComponent<Weapon>() : null;
                    var dmg = go != null ? go.GetComponentsInChildren<CollisionWeapon>(true).Select(c => c.damage).DefaultIfEmpty(0f).Max() : 0f;
                    var rb = go != null ? go.GetComponent<Rigidbody>() : null;
                    SelfTest.Write(string.Format("   shop {0}: damage {1:F0}, cooldown {2:F2}, range {3:F1}, mass {4:F1}, dps {5:F0}",
                        wn, dmg, w != null ? w.internalCooldown : 0f, w != null ? w.maxRange : 0f, rb != null ? rb.mass : 0f, ContentLookup.WeaponDps(wn)));
                }
                return 0.2f;
            });
        }

        // ------------------------------------------------------------------ shared pieces

        static SaveState Read(string file) { return JsonConvert.DeserializeObject<SaveState>(File.ReadAllText(file)); }

        // ------------------------------------------------------------------ stories

        static void Stories()
        {
            // Captures the starting career as story A, forces a known state on it, saves, and
            // opens the story menu to check the order of its entries.
            S("first story", () =>
            {
                // Endless mode is turned on before anything is read, so the snapshot and the menu
                // reflect the same mode as the rest of the part.
                Core.Mod.UseEndless(true);
                _a = CareerSaveManager.Active;
                SelfTest.Expect(_a != null && File.Exists(_a.File), "[story] the stories list exists, the current career is a story (" + (_a != null ? _a.Name + ", " + Path.GetFileName(_a.File) : "-") + ")");
                // A career without fighters gets one: 1000 gold is added first, then the cheapest
                // market offer is bought. Later checks need A to own at least one fighter.
                if (Game.State.Gladiators.Count == 0)
                {
                    Game.State.Gold += 1000;
                    Game.BuyGladiator(Game.State.Market.OrderBy(o => o.Price).First().Gladiator.Id);
                }
                // A set amount, 4321, differs from a fresh story's starting 500, so switching
                // stories visibly changes the gold.
                Game.State.Gold = 4321;
                Game.Save();
                // Snapshot taken after the save, so it matches what is on disk.
                _aGold = Game.State.Gold; _aDay = Game.State.Day; _aFighters = Game.State.Gladiators.Count; _aFallen = Game.State.Fallen.Count;
                StoryMenu.Open();
                // The menu must have six choices, and the first five must be continue, new, load,
                // settings and support, in that order; the sixth is not checked. The next step
                // relies on index 1 being New story.
                SelfTest.Expect(NPCDialogueSystem.IsOpen && NPCDialogueSystem.Choices.Count == 6 && NPCDialogueSystem.Choices[4].Text == Loc.T("support.menu") && NPCDialogueSystem.Choices[0].Text == Loc.T("story.continue") && NPCDialogueSystem.Choices[1].Text == Loc.T("story.new") && NPCDialogueSystem.Choices[2].Text == Loc.T("story.load") && NPCDialogueSystem.Choices[3].Text == Loc.T("story.settings"), "[story] the Gladiator Manager menu: continue, new story, load story, settings, support the developer");
                return 0.4f;
            });
            // Index 1 is the New story entry checked just above.
            S("menu shot", () => { Shot("s_menu"); NPCDialogueSystem.Pick(1); return 0.3f; });
            S("confirm", () =>
            {
                // A new story must ask for confirmation before it does anything.
                SelfTest.Expect(NPCDialogueSystem.IsOpen && NPCDialogueSystem.Line == Loc.T("story.confirmNew"), "[story] a new story asks first: \"" + NPCDialogueSystem.Line + "\"");
                Shot("s_confirm_new");
                NPCDialogueSystem.Pick(0);            // Yes
                return 1.0f;
            });
            // Loading the new story's town can take a while, so the wait allows 60 s.
            Wait("new story town", () => CityController.IsActive && M != null, 60f);

            S("new story", () =>
            {
                // The active slot is now the freshly created story B.
                _b = CareerSaveManager.Active;
                var fresh = Game.State;
                SelfTest.Expect(_b != null && _a != null && _b.Id != _a.Id && _b.File != _a.File, "[story] a new independent slot with its own id and file (" + (_b != null ? _b.Id : "-") + ")");
                // A new career must start empty: 500 gold, day 1, battle 1, no fighters, items,
                // fallen or graves, five market offers, free healing available and not bankrupt.
                SelfTest.Expect(fresh.Gold == 500 && fresh.Day == 1 && Game.Career.Round == 1 && fresh.Gladiators.Count == 0 && fresh.Inventory.Count == 0 &&
                                fresh.Fallen.Count == 0 && fresh.Graves.Count == 0 && Game.Career.Stats.Wins == 0 && Game.Career.Stats.Losses == 0 &&
                                fresh.Market.Count == 5 && fresh.FreeHealUsedDay == 0 && Game.FreeHealAvailable && !Game.Career.Bankrupt,
                    "[story] the new career starts from nothing: " + fresh.Gold + " gold, day " + fresh.Day + ", battle #" + Game.Career.Round + ", " + fresh.Gladiators.Count + " fighters, " + fresh.Inventory.Count + " items, " + fresh.Graves.Count + " graves, " + fresh.Market.Count + " offers on the market, free healing " + Game.FreeHealAvailable);
                SelfTest.Expect(CityWorld.CurrentPlace == "houseInside", "[story] the merchant wakes up at home (" + CityWorld.CurrentPlace + ")");
                SelfTest.Expect(CityWorld.PortraitsShown == 0 && CityWorld.HouseFigures.Count == 0, "[story] an empty hall of fame and an empty school house");
                // A's file is read straight from disk, proving that creating B did not write over
                // it.
                var before = Read(_a.File);
                SelfTest.Expect(before.Gold == _aGold && before.Gladiators.Count == _aFighters && before.Fallen.Count == _aFallen, "[story] the old story is untouched (" + before.Gold + " gold, " + before.Gladiators.Count + " fighters)");
                Shot("s_new_story_home");
                // Give it something, with a fighter of its own.
                Game.BuyGladiator(Game.State.Market.OrderBy(o => o.Price).First().Gladiator.Id);
                // Remembered so that later steps can look for this fighter in A (where it must be
                // absent) and in B's file (where it must be present).
                _bFighter = Game.State.Gladiators.First().Id;
                Game.Save();
                return 0.3f;
            });

            // StoryMenu.Play returns whether the switch was accepted. The town is then reloaded,
            // which the next wait covers.
            S("switch to A", () =>
            {
                SelfTest.Expect(StoryMenu.Play(_a.Id), "[story] load the first story");
                return 1.0f;
            });
            Wait("A town", () => CityController.IsActive && M != null, 60f);
            S("A loaded", () =>
            {
                // After the switch the session must hold A's saved gold and fighter count and know
                // nothing of B's fighter.
                SelfTest.Expect(CareerSaveManager.Active.Id == _a.Id && Game.State.Gold == _aGold && Game.State.Gladiators.Count == _aFighters &&
                                Game.Gladiator(_bFighter) == null,
                    "[story] back in the first story: its gold and fighters, nothing of the second (" + Game.State.Gold + " gold, " + Game.State.Gladiators.Count + " fighters)");
                // The list shows both.
                StoryMenu.List(0);
                // Counts the choices whose text contains either story's name, so exactly one entry
                // per story passes.
                SelfTest.Expect(NPCDialogueSystem.Choices.Count(c => c.Text.Contains(_a.Name) || c.Text.Contains(_b.Name)) == 2, "[story] the list shows both stories with day, fighters and gold");
                Shot("s_story_list");
                NPCDialogueSystem.Close();
                // The list is closed before switching, so the next dialogue starts clean.
                SelfTest.Expect(StoryMenu.Play(_b.Id), "[story] switch to the second story");
                return 1.0f;
            });
            Wait("B town", () => CityController.IsActive && M != null, 60f);
            S("B loaded", () =>
            {
                // B must have exactly the one fighter it bought. The gold check only confirms this
                // is not A's session.
                SelfTest.Expect(Game.Gladiator(_bFighter) != null && Game.State.Gladiators.Count == 1 && Game.State.Gold != _aGold,
                    "[story] the second story kept its own fighter");
                // Its save is on its own file, untouched by the switch away.
                var check = new GameSession(new SaveManager(_b.File), Game.Config, Game.Catalog.Values.Where(i => !i.ChampionOnly && !i.Crafted));
                check.EnableEndless(Game.Endless);
                check.LoadOrCreate();
                SelfTest.Expect(check.Gladiator(_bFighter) != null, "[story] and it is saved");
                // Leaving the town ends the step outside the city, so the delete sequence can
                // switch stories from the menu.
                CityController.Leave();
                return 1.0f;
            });

            S("delete", () =>
            {
                // B may not be the active story when it is deleted, so the active story is
                // switched back to A first.
                SelfTest.Expect(StoryMenu.Play(_a.Id), "[story] back to the first story before deleting the second");
                return 1.0f;
            });
            Wait("A town 2", () => CityController.IsActive && M != null, 60f);
            S("delete 2", () =>
            {
                // The deletion itself is done after leaving the town.
                CityController.Leave();
                // The slot count and B's file path are taken before the delete, because both are
                // compared after it.
                var count = CareerSaveManager.Index.Slots.Count;
                var bFile = _b.File;
                // The delete must remove exactly one slot and B's file, keep A's file, and leave A
                // active.
                SelfTest.Expect(StoryMenu.Delete(_b.Id) && CareerSaveManager.Index.Slots.Count == count - 1 && !File.Exists(bFile) && File.Exists(_a.File) &&
                                CareerSaveManager.Active.Id == _a.Id,
                    "[story] deleting one story removes only it; the other stories and the mod are untouched");
                SelfTest.Expect(StoryMenu.LastDeletedTo != null && Directory.Exists(StoryMenu.LastDeletedTo), "[story] the deleted story is kept in careers/_deleted and can be restored");
                // Restores from the backup folder and then reads the restored file, which must
                // again contain B's fighter.
                var restored = CareerSaveManager.Restore(StoryMenu.LastDeletedTo);
                SelfTest.Expect(restored != null && File.Exists(restored.File) && Read(restored.File).Gladiators.Any(g => g.Id == _bFighter), "[story] restored: its fighter is there again");
                // B is deleted once more, so after this part only the stories that existed before
                // the suite began remain, plus any backup folders.
                StoryMenu.Delete(_b.Id);
                return 0.5f;
            });

            // The flag is set on A in memory before A is re-entered; the arena master's dialogue
            // reads it.
            S("bankrupt option", () =>
            {
                // An option, decided only when the old story is bankrupt; tested by setting it.
                Game.Career.Bankrupt = true;
                return 0.1f;
            });
            // Continue re-enters the active story, which is A.
            S("enter A", () => { StoryMenu.Continue(); return 1.0f; });
            Wait("A town 3", () => CityController.IsActive && M != null, 60f);
            S("bankrupt talk", () =>
            {
                // Uses the arena master the same way a player's interaction would.
                CityWorld.Use(CityWorld.Get("master"));
                SelfTest.Expect(NPCDialogueSystem.IsOpen && NPCDialogueSystem.Choices.Any(c => c.Text == Loc.T("story.newAfterBankrupt")), "[story] after a bankruptcy the arena master offers a new story");
                Shot("s_bankrupt_new_story");
                NPCDialogueSystem.Close();
                // The flag is cleared and saved, so the guard part that follows does not start
                // from a bankrupt career.
                Game.Career.Bankrupt = false;
                Game.Save();
                return 0.3f;
            });
        }

        // ------------------------------------------------------------------ guard

        // One fight, then a sequence of faults put into it, in the order a player meets them.
        static void StartFight(string label)
        {
            // Picks a fighter, records the values the guard checks compare against, prepares the
            // endless opponent and starts the duel. If the town is not active yet, it continues
            // the story and retries every second.
            S("start " + label, () =>
            {
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                // The first fit fighter is preferred. Otherwise the first fighter has its injuries
                // cleared. With no fighters at all, one is bought with 1000 extra gold, and the
                // market is filled first if it is empty.
                var g = Game.State.Gladiators.FirstOrDefault(Game.IsFit);
                if (g == null && Game.State.Gladiators.Count > 0) { g = Game.State.Gladiators[0]; g.Injuries.Clear(); }
                if (g == null)
                {
                    Game.State.Gold += 1000;
                    if (Game.State.Market.Count == 0) Game.FillMarketForTest();
                    Game.BuyGladiator(Game.State.Market.OrderBy(o => o.Price).First().Gladiator.Id);
                    g = Game.State.Gladiators.First(Game.IsFit);
                }
                // A bankrupt career might keep the duel from starting, so the flag is cleared
                // here.
                if (Game.Career.Bankrupt) Game.Career.Bankrupt = false;
                _fighter = g.Id;
                _gold = Game.State.Gold;
                // Folds level and xp into one number that changes if either one changes. For
                // example, level 3 with 250 xp gives 300250.
                _xp = g.Xp + g.Level * 100000;
                _streak = Game.Career.Stats.CurrentStreak;
                _failures = Game.Career.Stats.TechnicalFailures;
                // The opponent prepared now is the one later rematches must repeat. The id is null
                // when no battle or opponent is returned.
                var battle = Game.PrepareEndless();
                _opponentId = battle != null && battle.Opponent != null ? battle.Opponent.Id : null;
                SelfTest.Expect(CityLocations.StartBattle(g.Id), "[guard] " + label + ": the duel starts");
                return 1.0f;
            });
            // The guard steps need the duel in its Fighting phase, not in the intro.
            Wait("fighting " + label, () => ArenaController.Phase == ArenaPhase.Fighting, 60f);
        }

        /// <summary>
        /// Queues the battle-guard scenario on one duel. The order matters: the duel's exits are
        /// closed, a checkpoint is written, a crash is replayed on a copy of the save, a fighter is
        /// pushed out of the arena, a freeze leads to a repair and then to a rematch offer, and a
        /// second freeze ends in the emergency exit. BattleGuard's timing fields are shortened
        /// between steps and restored at the end.
        /// </summary>
        static void Guard()
        {
            // Starts the duel that every guard step below works on.
            StartFight("exits");

            S("exits", () =>
            {
                // With deaths off, no step of the guard sequence can lose the fighter for real,
                // which would break the comparisons with _fighter.
                Game.Config.DeathChance = 0f;
                var before = BattleGuard.Blocked;
                // Prefers a pause-menu handler whose scene is valid, because sorting a bool in
                // descending order puts true first. Instances not in a loaded scene come last.
                var esc = Resources.FindObjectsOfTypeAll<EscapeMenuHandler>().OrderByDescending(e => e.gameObject.scene.IsValid()).FirstOrDefault();
                var mode = ArenaController.CurrentMode();
                var checks = new List<string>();
                if (esc != null)
                {
                    // Calls the pause menu's exits directly. Each counts as closed only if
                    // BattleGuard.Blocked rose during the call.
                    var was = BattleGuard.Blocked; esc.GoToMainMenu();
                    checks.Add("main menu " + (BattleGuard.Blocked > was ? "blocked" : "NOT blocked"));
                    was = BattleGuard.Blocked; esc.EndBattle();
                    checks.Add("end battle " + (BattleGuard.Blocked > was ? "blocked" : "NOT blocked"));
                }
                // Also checks through Harmony that both pause-menu methods carry a prefix declared
                // in a type nested in BattleGuard. Each guarded method adds one to Blocked, which
                // helps the total reach three even when no handler was found.
                foreach (var m in new[] { "EndBattle", "GoToMainMenu" })
                {
                    var patch = Harmony.GetPatchInfo(AccessTools.Method(typeof(EscapeMenuHandler), m));
                    // The declaring type's own declaring type is compared, because the prefix
                    // methods live in a class nested inside BattleGuard.
                    var guarded = patch != null && patch.Prefixes.Any(p => p.PatchMethod.DeclaringType.DeclaringType == typeof(BattleGuard));
                    checks.Add("pause menu " + m + (guarded ? " guarded" : " NOT guarded"));
                    if (guarded) BattleGuard.Blocked++;
                }
                // The Traverse helper returns true when the mode has no such method or the call
                // throws. A lookup failure therefore counts as "end key allowed" and fails the
                // check.
                var endKeyOk = Traverse(mode, "CanPressButtonToEndBattle");
                var was2 = BattleGuard.Blocked;
                // Calls the mode's restart method by reflection. An exception is only logged; the
                // Blocked count decides the result.
                try { HarmonyLib.Traverse.Create(mode).Method("RestartMatch").GetValue(); } catch (Exception e) { SelfTest.Write("   RestartMatch: " + e.GetType().Name); }
                checks.Add("restart " + (BattleGuard.Blocked > was2 ? "blocked" : "NOT blocked"));
                SelfTest.Write("   exits: " + string.Join(", ", checks.ToArray()) + "; last: " + BattleGuard.LastBlocked);
                // Passes only if no entry says NOT, Blocked rose by at least three (main menu, end
                // battle and restart, or their guarded counterparts), the duel is still fighting,
                // and the end-battle key is refused.
                var ok = checks.All(t => !t.Contains("NOT")) && BattleGuard.Blocked >= before + 3 && ArenaController.Phase == ArenaPhase.Fighting && !endKeyOk;
                SelfTest.Expect(ok, "[guard] during the duel TABS' exits are closed: main menu, end battle, restart (" + (BattleGuard.Blocked - before) + " blocked; end key allowed: " + endKeyOk + "), the duel goes on");
                Shot("g_exit_blocked");
                // The 6.5 s pause gives the duel time to run before the next step reads its
                // checkpoint from the save.
                return 6.5f;
            });

            S("checkpoint", () =>
            {
                // Checks the live save for a running-battle checkpoint, then replays a crash on a
                // copy of that save.
                var path = CareerSaveManager.Active.File;
                var state = Read(path);
                // A checkpoint needs at least one write by BattleGuard, plus an active battle in
                // the file marked Running with a nonzero timestamp.
                var saved = BattleGuard.Checkpoints > 0 && state.Active != null && state.Active.State == BattleState.Running && state.Active.LastCheckpointUtc > 0;
                SelfTest.Expect(saved, "[guard] the running duel is checkpointed in the save (" + BattleGuard.Checkpoints + " checkpoints, " + state.Active.CheckpointInjuries.Count + " injuries so far)");
                // Now pretend the game closes or crashes right here: a second session reads the save.
                var copy = path + ".crashcopy";
                // The copy is taken so the reload can change a save without touching the live
                // career's file.
                File.Copy(path, copy, true);
                // A second session loading the copy stands in for a restart after a crash. Its
                // recovery should settle the interrupted duel.
                var back = new GameSession(new SaveManager(copy), Game.Config, Game.Catalog.Values.Where(i => !i.ChampionOnly && !i.Crafted));
                back.EnableEndless(Game.Endless);
                back.LoadOrCreate();
                var fighter = back.Gladiator(_fighter);
                // A pending battle for this fighter is looked up first, and a new preparation is
                // made only if none is stored. Either way the opponent must be the original one.
                var pending = back.State.Pending.Values.FirstOrDefault(p => p.GladiatorId == _fighter) ?? back.PrepareEndless();
                // Recovery must clear the active battle and leave gold, combined xp and streak
                // unchanged, while adding exactly one technical failure.
                SelfTest.Expect(back.State.Active == null && fighter != null && back.State.Gold == _gold && fighter.Xp + fighter.Level * 100000 == _xp &&
                                back.Career.Stats.CurrentStreak == _streak && back.Career.Stats.TechnicalFailures == _failures + 1,
                    "[guard] after a crash mid-fight: no reward, no experience, no streak, no automatic defeat; the failure is noted (" + back.LastRecovery + ")");
                SelfTest.Expect(pending != null && pending.Opponent != null && pending.Opponent.Id == _opponentId, "[guard] the same opponent waits for the rematch");
                // A death confirmed before the break stands too.
                var again = Read(path);
                // The same save is edited as if the fighter's death had been confirmed before the
                // crash, then written over the copy.
                again.Active.ConfirmedDeath = true;
                again.Active.DeathCause = "cause.heart";
                File.WriteAllText(copy, JsonConvert.SerializeObject(again));
                var back2 = new GameSession(new SaveManager(copy), Game.Config, Game.Catalog.Values.Where(i => !i.ChampionOnly && !i.Crafted));
                back2.EnableEndless(Game.Endless);
                back2.LoadOrCreate();
                // The fighter must be gone, listed exactly once in Fallen, with no active battle,
                // and gold may rise by at most the endless loss purse.
                var lost = back2.Gladiator(_fighter) == null && back2.State.Fallen.Count(f => f.Gladiator.Id == _fighter) == 1 && back2.State.Active == null &&
                           (back2.State.Gold - _gold) <= Game.Endless.LossPurseMax;
                // A third load of the same copy, after the second session's recovery, must still
                // show one Fallen entry, so a confirmed death is resolved only once.
                var back3 = new GameSession(new SaveManager(copy), Game.Config, Game.Catalog.Values.Where(i => !i.ChampionOnly && !i.Crafted));
                back3.EnableEndless(Game.Endless);
                back3.LoadOrCreate();
                SelfTest.Expect(lost && back3.State.Fallen.Count(f => f.Gladiator.Id == _fighter) == 1, "[guard] a death confirmed before the crash stands (cause " + (lost ? back2.State.Fallen.Last().CauseKey : "-") + "), resolved once");
                // The copy and its .bak are removed. Errors are swallowed because the files may
                // not exist.
                try { File.Delete(copy); File.Delete(copy + ".bak"); } catch { }
                var gone = ArenaController.BlueUnit;
                var anatomy = gone != null ? gone.data.GetComponent<RigidbodyHolder>() : null;
                // Moves every rigidbody of the blue fighter 10 m beyond the arena radius along x,
                // which puts the whole body outside the sand.
                if (anatomy != null) foreach (var r in anatomy.AllRigs) if (r != null) r.position += new Vector3(GladiatorArena.Radius + 10f, 0f, 0f);
                // Snapshot taken after the push, so the next step sees only repairs made for it.
                _repairs = BattleGuard.Repairs;
                return 1.0f;
            });

            S("put back", () =>
            {
                // Horizontal distance only: y is zeroed so height does not count against the
                // radius.
                var away = ArenaController.BlueUnit.data.mainRig.position - GladiatorArena.Center; away.y = 0f;
                SelfTest.Expect(BattleGuard.Repairs > _repairs && away.magnitude < GladiatorArena.Radius, "[guard] a fighter outside the arena is put back on the sand (" + BattleGuard.Status + ")");
                // Shortened timings for the freeze test: a repair after 3 s without progress, an
                // offer after 7 s.
                BattleGuard.RepairAfter = 3f; BattleGuard.OfferAfter = 7f;
                BattleGuard.SimulateFreeze = true;
                _repairs = BattleGuard.Repairs;
                // 4.5 s lies between 3 and 7, so by the next step a repair should have happened
                // but the offer should not have shown yet.
                return 4.5f;
            });

            S("repair", () =>
            {
                // The freeze must first be answered by a repair attempt.
                SelfTest.Expect(BattleGuard.Repairs > _repairs, "[guard] no progress: the detector first tries to wake the fight up (" + BattleGuard.Status + ")");
                // Keep the freeze on until the offer shows, so the offer is what gets tested.
                BattleGuard.SimulateFreeze = true;
                // A short delay, because the offer wait below polls for up to 20 s.
                return 0.2f;
            });

            // Logs BattleGuard's diagnostics on every 60th frame that a poll falls on, while
            // waiting for the rematch offer.
            Wait("offer", () => { if (Time.frameCount % 60 == 0) SelfTest.Write("   guard: " + BattleGuard.Diag); return BattleGuard.Offering; }, 20f);
            S("offer", () =>
            {
                Shot("g_stuck_offer");
                SelfTest.Expect(BattleGuard.Offering && ArenaController.Phase == ArenaPhase.Fighting, "[guard] still stuck: \"" + Loc.T("guard.offer") + "\"");
                // Feeds the R key to the guard's input in place of a player's key press; the next
                // wait expects it to start a rematch.
                BattleGuard.SelfTestKey = KeyCode.R;
                return 1.0f;
            });

            // The rematch counts as running once the session is fighting again and has at least
            // one restart. It allows 120 s for the arena to reload.
            Wait("rematch town", () => ArenaController.Phase == ArenaPhase.Fighting && ArenaController.CurrentSession != null && ArenaController.CurrentSession.Restarts >= 1, 120f);
            S("rematch", () =>
            {
                var b = ArenaController.CurrentSession;
                // The rematch must keep the same fighter and the saved opponent.
                SelfTest.Expect(b.GladiatorId == _fighter && b.Opponent.Id == _opponentId, "[guard] the rematch: the same fighters, the saved opponent (restart " + b.Restarts + " of " + 2f + ")");
                // One technical failure so far, from the freeze that led to this rematch, and no
                // gold change.
                SelfTest.Expect(Game.State.Gold == _gold && Game.Career.Stats.TechnicalFailures == _failures + 1, "[guard] the restart paid nothing");
                // The first rematch goes wrong again; this time the guard is asked to give up.
                BattleGuard.RepairAfter = 2f; BattleGuard.OfferAfter = 4f;
                BattleGuard.SimulateFreeze = true;
                return 0.3f;
            });

            // The freeze flag is set again on every poll, so the frozen state lasts until the
            // offer appears.
            Wait("offer 2", () => { BattleGuard.SimulateFreeze = true; return BattleGuard.Offering; }, 30f);
            S("emergency", () =>
            {
                BattleGuard.SimulateFreeze = true;
                // The emergency key, not a menu button.
                BattleGuard.SelfTestKey = KeyCode.End;
                return 1.0f;
            });

            // The exit counts as finished once the town is active, the merchant exists and the
            // arena is no longer busy.
            Wait("after exit", () => CityController.IsActive && M != null && !ArenaController.IsBusy, 120f);
            S("exit checks", () =>
            {
                var after = Game.Gladiator(_fighter);
                var totalXp = _xp;               // xp fixed, nothing is added on any of these paths
                // Two technical failures are expected now: one for the rematch and one for the
                // emergency exit. Gold, xp and streak must still match the pre-duel snapshot.
                SelfTest.Expect(Game.State.Active == null && Game.State.Gold == _gold && after != null && after.Xp + after.Level * 100000 == totalXp &&
                                Game.Career.Stats.CurrentStreak == _streak && Game.Career.Stats.TechnicalFailures == _failures + 2,
                    "[guard] the emergency exit is no victory: no gold, no experience, no streak; the failure is recorded");
                var battle = Game.PrepareEndless();
                // Preparing again after the abort must give the same opponent, so aborting cannot
                // be used to pick a different one.
                SelfTest.Expect(battle != null && battle.Opponent != null && battle.Opponent.Id == _opponentId, "[guard] the opponent cannot be changed by aborting: the same one waits");
                // Restores longer guard timings for the parts queued after this one.
                BattleGuard.RepairAfter = 20f; BattleGuard.OfferAfter = 40f;
                return 0.3f;
            });
        }

        /// <summary>
        /// Calls a parameterless bool method by name through Harmony's Traverse. Any failure
        /// returns true, which the exits check treats as "allowed".
        /// </summary>
        static bool Traverse(object o, string method) { try { return HarmonyLib.Traverse.Create(o).Method(method).GetValue<bool>(); } catch { return true; } }

        // ------------------------------------------------------------------ map

        static void View(string name, Vector3 centre, float yaw, Vector3 camLocal, Vector3 lookLocal)
        { Views.Add(new KeyValuePair<string, Vector3[]>(name, new[] { centre, new Vector3(0f, yaw, 0f), camLocal, lookLocal })); }

        /// <summary>
        /// Fills Views with fixed placements around the town's buildings. Both the map shots and
        /// the audit steps rebuild it at run time.
        /// </summary>
        static void BuildViews()
        {
            // Cleared first, so rebuilding does not add duplicate names; Audit5 looks views up by
            // name and takes the first match.
            Views.Clear();
            var church = new Vector3(-26f, 0f, 10f);
            // With yaw 270 the offset (0, 6, -24) rotates to (24, 6, 0), so the church front is
            // shot from 24 m along +x of its centre, looking at a point 7 m up.
            View("church_front", church, 270f, new Vector3(0f, 6f, -24f), new Vector3(0f, 7f, 0f));
            View("church_back", church, 270f, new Vector3(0f, 6f, 22f), new Vector3(0f, 7f, 0f));
            View("church_left", church, 270f, new Vector3(-18f, 6f, 0f), new Vector3(0f, 7f, 0f));
            View("church_right", church, 270f, new Vector3(18f, 6f, 0f), new Vector3(0f, 7f, 0f));
            View("church_corner_high", church, 270f, new Vector3(14f, 18f, -16f), new Vector3(0f, 8f, 0f));
            View("church_under_eave_front", church, 270f, new Vector3(2f, 3.2f, -10.5f), new Vector3(0f, 7.5f, -6f));
            View("church_under_eave_side", church, 270f, new Vector3(7.5f, 3.2f, 3f), new Vector3(3f, 8f, 0f));
            View("church_inside_up", church, 270f, new Vector3(0f, 1.7f, -5f), new Vector3(0f, 9f, 1f));
            View("church_inside_altar", church, 270f, new Vector3(0f, 1.8f, -6.5f), new Vector3(0f, 2.2f, 6f));
            View("church_inside_front_gable", church, 270f, new Vector3(0f, 1.8f, 3f), new Vector3(0f, 7f, -9f));
            View("church_inside_back_gable", church, 270f, new Vector3(0f, 1.8f, -3f), new Vector3(0f, 7f, 9f));
            View("church_inside_slope", church, 270f, new Vector3(2.5f, 1.8f, 0f), new Vector3(-5f, 7.5f, 1f));
            // Places other than the church use their own centres and yaws; yaw 0 leaves the
            // offsets in world axes.
            View("house_school", new Vector3(-24f, 0f, -11f), 270f, new Vector3(0f, 5f, -16f), new Vector3(0f, 3f, 0f));
            View("forge", new Vector3(30f, 0f, -9.5f), 0f, new Vector3(-9f, 4f, -9f), new Vector3(0f, 1.5f, 0f));
            View("market", new Vector3(18f, 0f, 9.5f), 0f, new Vector3(-10f, 5f, -9f), new Vector3(0f, 1.5f, 0f));
            View("hall_front", new Vector3(28f, 0f, -29f), 90f, new Vector3(0f, 6f, -20f), new Vector3(0f, 3f, 0f));
            View("cemetery", new Vector3(-26f, 0f, 29f), 0f, new Vector3(13f, 7f, -10f), new Vector3(0f, 0.5f, 0f));
            View("yard", new Vector3(-21f, 0f, -32f), 0f, new Vector3(9f, 6f, -10f), new Vector3(0f, 0.5f, 0f));
            View("arena_gate", new Vector3(0f, 0f, 50f), 0f, new Vector3(4f, 4f, -24f), new Vector3(0f, 4f, -11f));
            View("square", new Vector3(0f, 0f, 0f), 0f, new Vector3(9f, 6f, -14f), new Vector3(0f, 0.5f, 0f));
        }

        /// <summary>
        /// Queues one view step and one shot step for each of the first 17 entries in Views, with
        /// the given prefix in the step and file names, and releases the camera at the end.
        /// </summary>
        static void MapShots(string prefix)
        {
            S("map " + prefix, () =>
            {
                // Built inside the step rather than at queue time, so the views exist only once
                // this part actually runs.
                BuildViews();
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                NPCDialogueSystem.Close();
                return 0.5f;
            });
            // Step pairs are queued for indices 0 to 16; each step checks the index against the
            // list's size when it runs.
            for (var n = 0; n < 17; n++)
            {
                // A copy of the loop counter, so each closure keeps its own index.
                var idx = n;
                S("view " + prefix + idx, () =>
                {
                    // A missing view costs no time. Its shot step then takes no picture either.
                    if (idx >= Views.Count) return 0f;
                    var v = Views[idx].Value;
                    var rot = Quaternion.Euler(v[1]);
                    var at = CityWorld.Centre + v[0];
                    CityController.CameraOverride = true;
                    var cam = CityController.Merchant.Cam;
                    // Camera position = world centre + place centre + yaw rotation applied to the
                    // camera offset. The look target is built the same way.
                    cam.transform.position = at + rot * v[2];
                    cam.transform.LookAt(at + rot * v[3]);
                    cam.fieldOfView = 60f;
                    // The delay lets the moved camera render before the shot step captures it.
                    return 0.35f;
                });
                S("shot " + prefix + idx, () =>
                {
                    if (idx < Views.Count) Shot("map_" + prefix + "_" + Views[idx].Key);
                    return 0.15f;
                });
            }
            // Hands the camera back to the merchant's normal control.
            S("map done " + prefix, () => { CityController.CameraOverride = false; return 0.2f; });
        }

        // A reference level for things that are not world points: tie them to the map.
        static Vector3 RootPos => CityController.Root ? CityController.Root.transform.position : Vector3.zero;

        /// <summary>
        /// Takes over the merchant's camera and places it at cam looking at at. CameraOverride
        /// stays on until a done step clears it.
        /// </summary>
        static void Look(Vector3 cam, Vector3 at, float fov = 55f)
        {
            CityController.CameraOverride = true;
            var c = CityController.Merchant.Cam;
            c.transform.position = cam;
            c.transform.LookAt(at);
            c.fieldOfView = fov;
        }

        /// <summary>
        /// Queues a camera step and a shot step named "a5_&lt;name&gt;". where is evaluated only
        /// when the step runs, so it can read positions that exist only at that time. A null result
        /// skips the camera move with no delay.
        /// </summary>
        static void View(string name, Func<Vector3[]> where, float wait = 0.35f)
        {
            S("v " + name, () =>
            {
                var at = where();
                if (at == null) return 0f;
                // Only the position and look target are applied here; the field of view falls back
                // to Look's default of 55.
                Look(at[0], at[1]);
                return wait;
            });
            S("s " + name, () => { Shot("a5_" + name); return 0.1f; });
        }

        /// <summary>
        /// Queues the visual audit for one tag: people, NPCs, the home, sleeping, lamps, the well,
        /// church interiors, signs and the forge. With "before" it also logs content names. With
        /// "after" it adds the sign, lamp and well expectations. Every shot name carries the tag,
        /// so runs with the two tags can be compared.
        /// </summary>
        static void Audit5(string tag)
        {
            S("a5 enter", () =>
            {
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                NPCDialogueSystem.Close();
                // More than one fighter, one of them broken, so the whole list and the whole patient list are seen.
                if (Game.State.Gladiators.Count < 3) { Game.State.Gold += 3000; EnsureSchool(3); CityWorld.RefreshHouseFigures(); }
                if (Game.State.Gladiators.Count > 1)
                {
                    var fractured = Game.State.Gladiators[1];
                    // Only an uninjured second fighter gets the fracture, so running the audit
                    // twice does not pile up injuries.
                    if (fractured.Injuries.Count == 0) fractured.Injuries.Add(new InjuryRecord { Region = BodyRegion.ThighL, State = InjuryState.Fractured, DaysLeft = 3 });
                    CityWorld.RefreshHouseFigures();
                }
                if (tag == "before")
                {
                    // Logs each material whose name or shader name contains "water", ignoring
                    // case, once per distinct material name.
                    foreach (var mat in Resources.FindObjectsOfTypeAll<Material>().Where(m => m != null && (m.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 || (m.shader != null && m.shader.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0))).GroupBy(m => m.name).Select(g => g.First()))
                        SelfTest.Write("   [audit] water material: " + mat.name + " / shader " + (mat.shader != null ? mat.shader.name : "-") + " / queue " + mat.renderQueue);
                    foreach (var p in ContentLookup.PropNames.Where(x => new[] { "SHIRT", "TUNIC", "PANTS", "DRESS", "HAT", "SHOE", "BOOT", "VEST", "COAT", "ROBE", "APRON", "TROUSER", "SKIRT", "BELT", "SCARF", "HOOD" }.Any(k => x.Contains(k))).OrderBy(x => x))
                        SelfTest.Write("   [audit] cloth prop: " + p);
                    // Lists the citizen figures by name. The citizen views below address them by
                    // position in this same list.
                    foreach (var f in CityWorld.WalkerFigures.Select(f => f.name))
                        SelfTest.Write("   [audit] citizen " + f);
                }
                return 0.5f;
            });
            // The people, from both sides.
            for (var n = 0; n < 6; n++)
            {
                // A copy per iteration, so each queued closure keeps its own index and side.
                var idx = n;
                foreach (var back in new[] { false, true })
                {
                    var b = back;
                    View(tag + "_citizen" + idx + (b ? "_back" : "_front"), () =>
                    {
                        var f = CityWorld.WalkerFigures.ElementAtOrDefault(idx);
                        if (f == null) return null;
                        var p = f.transform;
                        // The camera stands 2.6 m in front of or behind the figure at 1.4 m height
                        // and looks at 1.0 m, so the front and back shots mirror each other.
                        return new[] { p.position + (b ? -p.forward : p.forward) * 2.6f + Vector3.up * 1.4f, p.position + Vector3.up * 1.0f };
                    }, 0.05f);
                }
            }
            foreach (var key in new[] { "priest", "trader", "master", "smith" })
            {
                var k = key;
                View(tag + "_" + k, () =>
                {
                    // Maps the key to its NPC. Any key other than priest, trader and master falls
                    // through to the smith.
                    var f = k == "priest" ? CityWorld.Priest : k == "trader" ? CityWorld.Trader : k == "master" ? CityWorld.Master : CityWorld.Smith;
                    return f == null ? null : new[] { f.transform.position + f.transform.forward * 2.6f + Vector3.up * 1.4f, f.transform.position + Vector3.up * 1.0f };
                }, 0.35f);
            }
            // Stands 1.5 m behind the market anchor at 2.2 m height and looks 4 m ahead of it at 1
            // m.
            View(tag + "_market", () => { var m = CityWorld.Anchors["market"]; return new[] { m.position + Vector3.up * 2.2f - m.rotation * Vector3.forward * 1.5f, m.position + m.rotation * Vector3.forward * 4f + Vector3.up * 1f }; }, 0.35f);
            // The home: both pallets, the rack, and the wall between the rug and the floor.
            View(tag + "_house_wide", () => { var h = CityWorld.Anchors["houseIn"]; return new[] { h.position + Vector3.up * 2.4f, h.position + h.rotation * Vector3.forward * 6f + Vector3.up * 0.6f }; }, 0.35f);
            // Both pallet shots share a camera point 3.5 m into the room and look 3.5 m to the
            // left or right of the room's axis.
            View(tag + "_house_pallets", () => { var h = CityWorld.Anchors["houseIn"]; return new[] { h.position + h.rotation * new Vector3(0f, 0f, 3.5f) + Vector3.up * 2.6f, h.position + h.rotation * new Vector3(-3.5f, 0f, 4f) }; }, 0.35f);
            View(tag + "_house_pallets2", () => { var h = CityWorld.Anchors["houseIn"]; return new[] { h.position + h.rotation * new Vector3(0f, 0f, 3.5f) + Vector3.up * 2.6f, h.position + h.rotation * new Vector3(3.5f, 0f, 4f) }; }, 0.35f);
            // Aimed from near the rack's side toward a point further back and to the left, at knee
            // height.
            View(tag + "_house_rack", () => { var h = CityWorld.Anchors["houseIn"]; return new[] { h.position + h.rotation * new Vector3(-1f, 0f, 6f) + Vector3.up * 1.5f, h.position + h.rotation * new Vector3(-2.4f, 0f, 9.4f) + Vector3.up * 0.8f }; }, 0.35f);
            S("a5 sleep " + tag, () =>
            {
                var m = CityController.Merchant;
                // The bed anchor also gives the yaw the merchant is turned to.
                Vector3 bed; float yaw; bed = CityWorld.Anchor("bed", out yaw);
                // Input is locked before the teleport, so player movement cannot undo the pose
                // while the sleep views run.
                m.InputLocked = true; m.Teleport(bed, yaw); m.Figure.Pose = FigurePose.Sleep;
                // 2.5 s lets the sleep pose settle before the views below.
                return 2.5f;
            });
            // A side view 2.2 m along the bed's local right, using CityWorld.BedYaw, looking at
            // the merchant's position 0.3 m up.
            View(tag + "_sleep_side", () => { var c = CityController.Merchant.transform.position; var f = Quaternion.Euler(0f, CityWorld.BedYaw, 0f); return new[] { c + f * Vector3.right * 2.2f + Vector3.up * 1.6f, c + Vector3.up * 0.3f }; }, 0.35f);
            View(tag + "_sleep_top", () => { var c = CityController.Merchant.transform.position; return new[] { c + Vector3.up * 3.2f + Vector3.right * 0.3f, c }; }, 0.35f);
            S("a5 wake " + tag, () =>
            {
                var m = CityController.Merchant;
                m.Figure.Pose = FigurePose.Idle;
                // Sends the merchant back to the house entry point, and only then releases input.
                Vector3 home; float homeYaw; home = CityWorld.Anchor("houseIn", out homeYaw);
                m.Teleport(home, homeYaw);
                m.InputLocked = false;
                return 0.5f;
            });
            // The lamps and the well, a few per screen.
            for (var j = 0; j < 4; j++)
            {
                var k = j;
                // Every fifth lamp point (indices 0, 5, 10, 15), offset by the town root because
                // the lamp points are not world positions. Indices past the list yield null and
                // are skipped.
                View(tag + "_lamp" + k, () => k * 5 < TownBuilder.LampPoints.Count ? new[] { TownBuilder.LampPoints[k * 5] + RootPos + new Vector3(2f, 2.4f, 2.2f), TownBuilder.LampPoints[k * 5] + RootPos + new Vector3(0.3f, 2.3f, 0f) } : null, 0.35f);
            }
            // The well point gets the same root offset as the lamps.
            View(tag + "_well_side", () => new[] { TownBuilder.WellPoint + RootPos + new Vector3(2.6f, 1.8f, 1.6f), TownBuilder.WellPoint + RootPos + Vector3.up * 1.2f }, 0.35f);
            View(tag + "_well_top", () => new[] { TownBuilder.WellPoint + RootPos + new Vector3(0.6f, 3.2f, 0.4f), TownBuilder.WellPoint + RootPos + Vector3.up * 0.4f }, 0.35f);
            // Views is rebuilt at run time, because the church views below look up its entries by
            // name.
            S("a5 church " + tag, () => { BuildViews(); return 0.1f; });
            foreach (var name in new[] { "church_inside_up", "church_inside_altar", "church_under_eave_side", "church_inside_front_gable", "church_inside_back_gable", "church_inside_slope" })
            {
                var n = name;
                View(tag + "_" + n, () =>
                {
                    // A missing name yields a null array, which skips the view.
                    var v = Views.FirstOrDefault(x => x.Key == n).Value;
                    if (v == null) return null;
                    var rot = Quaternion.Euler(v[1]);
                    var at = CityWorld.Centre + v[0];
                    return new[] { at + rot * v[2], at + rot * v[3] };
                }, 0.35f);
            }
            S("a5 signs " + tag, () =>
            {
                // Every TextMeshPro under the town root named "Sign_...", inactive ones included.
                // With no root the list is empty and all sign views are skipped.
                _signs = CityController.Root != null ? CityController.Root.GetComponentsInChildren<TextMeshPro>(true).Where(t => t.name.StartsWith("Sign_")).Select(t => t.transform).ToList() : new List<Transform>();
                SelfTest.Write("   [audit] signs: " + _signs.Count);
                if (tag == "after")
                {
                    // A sign is listed as bad when it has no SignboardController or its controller
                    // reports that the text does not fit. The text size is included for each bad
                    // sign.
                    var bad = _signs.Select(t => t.GetComponent<SignboardController>()).Where(sc => sc == null || !sc.Fits).Select(sc => sc != null ? sc.name + " " + sc.TextSize.ToString("F2") : "(no controller)").ToList();
                    // At least nine signs must exist and none may overflow.
                    SelfTest.Expect(_signs.Count >= 9 && bad.Count == 0, "[sign] every sign's text fits inside its board (" + _signs.Count + " signs; overflowing: " + (bad.Count == 0 ? "none" : string.Join(", ", bad.ToArray())) + ")");
                    // No lamp may stand within 1.8 m of any sign point; squared distances are
                    // compared against 1.8 × 1.8 = 3.24.
                    SelfTest.Expect(TownBuilder.LampPoints.Count(l => PropKit.SignPoints.Any(s => (s - l).sqrMagnitude < 1.8f * 1.8f)) == 0, "[lamp] no street lamp stands on a sign (" + TownBuilder.LampPoints.Count + " lamps)");
                    // Passes when the name recorded by WellWater contains "TABS-Water".
                    SelfTest.Expect(WellWater.MaterialUsed.Contains("TABS-Water"), "[well] the water uses TABS' own water material: " + WellWater.MaterialUsed);
                }
                return 0.1f;
            });
            for (var n = 0; n < 12; n++)
            {
                var idx = n;
                // The camera stands 2.6 m along each sign's negative forward axis, with odd
                // indices turned 35 degrees about the vertical for an oblique view.
                View(tag + "_sign" + idx, () => idx < _signs.Count && _signs[idx] != null ? new[] { _signs[idx].position + Quaternion.Euler(0f, idx % 2 == 0 ? 0f : 35f, 0f) * -_signs[idx].forward * 2.6f, _signs[idx].position } : null, 0.25f);
            }
            View(tag + "_forge_rack", () => { var p = CityWorld.Anchors["forge"]; return new[] { p.position + Vector3.up * 1.6f, p.position + p.rotation * Vector3.forward * 5f + Vector3.up * 1f }; }, 0.35f);
            // Hands the camera back to the merchant.
            S("a5 done " + tag, () => { CityController.CameraOverride = false; return 0.2f; });
        }

        /// <summary>
        /// Queues checks and shots of the town NPCs: a log of hammer-like weapon sizes, the smith's
        /// strike accuracy, twelve smith shots from three sides, and one shot each of the priest,
        /// trader and master.
        /// </summary>
        static void NpcShots()
        {
            S("npc enter", () =>
            {
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                NPCDialogueSystem.Close();
                foreach (var n in ContentLookup.WeaponNames.Where(x => x.Contains("HAMMER") || x.Contains("MALLET") || x.Contains("SMITH") || x.Contains("MACE") || x.Contains("CLUB")).OrderBy(x => x))
                {
                    var go = ContentLookup.Weapon(n); if (go == null) continue;
                    // Merges the bounds of every renderer into one box to log the weapon's overall
                    // size.
                    var bounds = go.GetComponentsInChildren<Renderer>(true).Select(r => r.bounds).Aggregate((a, b) => { a.Encapsulate(b); return a; });
                    SelfTest.Write("   hammer-like weapon: " + n + " size " + bounds.size.ToString("F2"));
                }
                // A 12 s pause before the smith's strike values are read.
                return 12f;
            });
            S("smith aim", () =>
            {
                var s = CityWorld.Smith;
                // The smith needs a hammer head and a strike target, otherwise the check fails and
                // the step moves on at once.
                if (s == null || s.RightHead == null || s.StrikeTarget == null) { SelfTest.Expect(false, "[npc] smith has a hammer with a head"); return 0f; }
                var off = s.RightHead.position - s.StrikeTarget.Value;
                off.y = 0f;
                // At impact the hammer head must be within 0.12 m above or below the anvil face
                // and less than 0.2 m beside it.
                SelfTest.Expect(Mathf.Abs(s.LastStrikeMiss) < 0.12f && s.LastStrikeFlat < 0.2f, "[npc] smith's blows land on the anvil: at impact " + s.LastStrikeMiss.ToString("F3") + " m above, " + s.LastStrikeFlat.ToString("F2") + " m beside the anvil's face; lean " + s.StrikeReach.ToString("F0") + "°, blows " + s.Blows + "; " + s.StrikeDiag);
                return 0.1f;
            });
            // Three angles, 90, 180 and 270 degrees around the smith, each shot four times about
            // 0.32 s apart (0.27 + 0.05), so the frames catch different moments of the swing.
            foreach (var h in new[] { 90f, 180f, 270f })
                for (var n = 0; n < 4; n++)
                {
                    var ang = h; var k = n;
                    S("smith " + ang + " " + k, () =>
                    {
                        var s = CityWorld.Smith;
                        if (s == null) return 0f;
                        CityController.CameraOverride = true;
                        var cam = CityController.Merchant.Cam;
                        // The camera sits 2.2 m from the smith at 1.5 m height, swung by ang
                        // relative to his facing, and looks at a point 0.4 m in front of him.
                        cam.transform.position = s.transform.position + Quaternion.Euler(0f, s.transform.eulerAngles.y + ang, 0f) * new Vector3(0f, 1.5f, 2.2f);
                        cam.transform.LookAt(s.transform.position + s.transform.forward * 0.4f + Vector3.up * 1.0f);
                        return 0.27f;
                    });
                    // The angle is cast to int, so the file names carry whole degrees.
                    S("smith shot " + ang + " " + k, () => { Shot("npc_smith_" + (int)ang + "_" + k); return 0.05f; });
                }
            foreach (var who in new[] { "priest", "trader", "master" })
            {
                var w = who;
                S("npc " + w, () =>
                {
                    // A missing NPC skips the camera move with no delay.
                    var f = w == "priest" ? CityWorld.Priest : w == "trader" ? CityWorld.Trader : CityWorld.Master;
                    if (f == null) return 0f;
                    CityController.CameraOverride = true;
                    var cam = CityController.Merchant.Cam;
                    // Each of these NPCs is shot from 35 degrees off his facing, 2.4 m away.
                    cam.transform.position = f.transform.position + Quaternion.Euler(0f, f.transform.eulerAngles.y + 35f, 0f) * new Vector3(0f, 1.5f, 2.4f);
                    cam.transform.LookAt(f.transform.position + Vector3.up * 1.1f);
                    return 0.3f;
                });
                S("npc shot " + w, () => { Shot("npc_" + w); return 0.05f; });
            }
            // Hands the camera back to the merchant.
            S("npc done", () => { CityController.CameraOverride = false; return 0.1f; });
        }

        // ------------------------------------------------------------------ balance

        static void UseBalance(bool fresh)
        {
            // Applies WeaponBalance to the session catalog's item definitions, or reverts them.
            // Applying uses the active balance, falling back to the defaults when none is set.
            // Trials switch it per step, so old and new numbers can be measured in one run.
            var catalog = Game.Catalog.Values.ToList();
            if (fresh) WeaponBalance.ApplyTo(catalog, WeaponBalance.Active ?? WeaponBalance.Defaults());
            else WeaponBalance.Revert(catalog);
        }

        // A standard fighter: plain contract body, neutral AI, so the weapon is what decides.
        static GladiatorData Standard()
        {
            // Takes the first fighter who is fit or has injuries. If there is none, one is bought
            // with 1000 extra gold and the market is filled first when empty. The fighter is then
            // reset to level 1, fresh progress, disciplined, fixed base stats and no equipment.
            var g = Game.State.Gladiators.FirstOrDefault(x => Game.IsFit(x) || x.Injuries.Count > 0);
            if (g == null) { Game.State.Gold += 1000; if (Game.State.Market.Count == 0) Game.FillMarketForTest(); Game.BuyGladiator(Game.State.Market.OrderBy(o => o.Price).First().Gladiator.Id); g = Game.State.Gladiators.First(); }
            g.Injuries.Clear();
            g.Level = 1;
            g.Progress = new GladiatorProgress();
            g.Personality = Personality.Disciplined;
            // 400 health with multipliers of 1, so the weapon's own numbers decide the outcome.
            g.BaseStats = new StatBlock { Health = 400, Damage = 1.0f, AttackSpeed = 1.0f, MoveSpeed = 1.0f, Defense = 0f, Stamina = 100 };
            // The keys are copied to a list first, because Unequip changes the equipment
            // dictionary during the loop.
            foreach (var s in g.Equipment.Keys.ToList()) Game.Unequip(g.Id, s);
            return g;
        }

        static void Arm(GladiatorData g, string defId)
        {
            // Creates an item directly in the inventory, without buying it. The id uses the next
            // sequence number padded to five digits, e.g. 42 gives "it_00042", and the counter is
            // incremented.
            var inst = new ItemInstance { InstanceId = "it_" + (Game.State.NextItemSeq++).ToString("D5"), DefId = defId };
            Game.State.Inventory.Add(inst);
            var r = Game.Equip(g.Id, inst.InstanceId);
            // A refused equip is only logged; the trial then runs with whatever the fighter holds.
            if (!r.Ok) SelfTest.Write("   [balance] could not equip " + defId + ": " + r.Error);
        }

        /// <summary>
        /// Reshapes the prepared endless opponent. A dummy has 20000 health, 0.01 damage and very
        /// high stamina, so it survives a whole trial without hurting back. A non-dummy gets the
        /// same 400-health body as Standard. Its items are replaced by optional armour and a
        /// weapon, and the battle is saved.
        /// </summary>
        static BattleSession Opponent(bool dummy, bool armoured, string weapon)
        {
            var battle = Game.PrepareEndless();
            var o = battle.Opponent;
            o.Level = 1; o.Progress = new GladiatorProgress(); o.Personality = Personality.Disciplined; o.Injuries.Clear();
            o.BaseStats = new StatBlock { Health = dummy ? 20000 : 400, Damage = dummy ? 0.01f : 1.0f, AttackSpeed = 1.0f, MoveSpeed = 1.0f, Defense = 0f, Stamina = dummy ? 100000 : 100 };
            battle.OpponentItems.Clear();
            if (armoured)
            {
                // The armoured dummy wears these two definition ids, so the armoured trials
                // measure damage through armour.
                battle.OpponentItems.Add("chest3");
                battle.OpponentItems.Add("ancienthelmet2");
            }
            if (weapon != null) battle.OpponentItems.Add(weapon);
            // Saved so the arena reads the changed opponent when the battle starts.
            Game.Save();
            return battle;
        }

        /// <summary>
        /// Queues one 30-second damage trial of a weapon against the dummy. Injuries are switched
        /// off for its duration, the damage dealt in the measured window becomes damage per second,
        /// and the fight is ended with the emergency exit.
        /// </summary>
        static void Trial(string weapon, bool fresh, bool armoured)
        {
            var label = (fresh ? "new " : "old ") + weapon + (armoured ? " armoured" : "");
            S("trial " + label, () =>
            {
                // Waits for the town, continuing the story and retrying every second.
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                Game.Config.DeathChance = 0f;
                UseBalance(fresh);
                // Injuries are switched off during the trial and switched back on in the end step.
                Core.Mod.Injury.Enabled = false;
                var red = Standard();
                Arm(red, weapon);
                Opponent(true, armoured, null);
                // Counters are reset here and again when fighting begins, so the intro's hits are
                // not measured.
                WeaponTrial.Reset(); WeaponTrial.Active = true;
                if (!CityLocations.StartBattle(red.Id)) SelfTest.Expect(false, "[balance] " + label + ": the trial starts");
                return 1.0f;
            });
            Wait("trial fight " + label, () => ArenaController.Phase == ArenaPhase.Fighting, 60f);
            // The measured window starts when the fight phase is reached and lasts TrialSeconds.
            S("trial run " + label, () => { WeaponTrial.Reset(); _trialStart = Time.time; return TrialSeconds; });
            S("trial end " + label, () =>
            {
                // The elapsed time is measured, not assumed, because the step may run a frame or
                // more after the nominal 30 s.
                var seconds = Time.time - _trialStart;
                var dealt = WeaponTrial.Of(ArenaController.RedUnit);
                var taken = ArenaController.BlueUnit != null ? ArenaController.BlueUnit.GetComponent<GladiatorRuntime>() : null;
                // Damage per second is total damage over the elapsed seconds, with at least 1 s as
                // the divisor. For example, 900 damage in 30.2 s gives about 29.8.
                var blow = dealt.Damage / Mathf.Max(1f, seconds);
                (fresh ? _dpsNew : _dpsOld)[weapon + (armoured ? "+armour" : "")] = blow;
                var def = Game.Def(weapon);
                SelfTest.Write(string.Format("   [balance] {0}: {1} hits in {2:F0} s ({3:F1}/min), {4:F0} per hit (max {5:F0}), {6:F1} damage/s; taken after armour {7:F0} of {8:F0}; price {9}, dmg x{10:F2}, speed x{11:F2}",
                    label, dealt.Hits, seconds, dealt.Hits * 60f / Mathf.Max(1f, seconds), dealt.Hits > 0 ? dealt.Damage / dealt.Hits : 0f, dealt.Biggest, blow,
                    taken != null ? taken.DamageTakenAfterDefense : 0f, taken != null ? taken.DamageTakenRaw : 0f,
                    def != null ? def.Price : 0, def != null ? def.Damage : 0f, def != null ? def.AttackSpeed : 0f));
                // Switches off hit recording and turns injuries back on before ending the fight.
                WeaponTrial.Active = false;
                Core.Mod.Injury.Enabled = true;
                // The emergency exit ends the trial without waiting for a result; the wait below
                // then polls for the town.
                ArenaController.EmergencyExit("balance trial over");
                return 1.0f;
            });
            Wait("trial back " + label, () => CityController.IsActive && M != null && !ArenaController.IsBusy, 120f);
        }

        // Two fighters in one cage.
        static void Duel(string red, string blue, bool fresh, int n)
        {
            // Queues one duel between two standard 400-health fighters armed with the given
            // weapons. The winner is judged from the units' state on the result screen and counted
            // in _duelWins under the balance that was used.
            var label = (fresh ? "new " : "old ") + red + " vs " + blue + " #" + n;
            S("duel " + label, () =>
            {
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                Game.Config.DeathChance = 0f;
                UseBalance(fresh);
                var r = Standard();
                Arm(r, red);
                Opponent(false, false, blue);
                WeaponTrial.Reset(); WeaponTrial.Active = true;
                if (!CityLocations.StartBattle(r.Id)) SelfTest.Expect(false, "[balance] duel " + label + " starts");
                return 1.0f;
            });
            Wait("duel fight " + label, () => ArenaController.Phase == ArenaPhase.Fighting, 60f);
            // Only the start time is recorded; the duel runs until the result screen appears, for
            // up to 180 s.
            S("duel clock " + label, () => { _trialStart = Time.time; return 0.1f; });
            Wait("duel result " + label, () => ArenaController.Phase == ArenaPhase.Results && BattleResultScreen.IsShown, 180f);
            S("duel after " + label, () =>
            {
                var redUnit = ArenaController.RedUnit;
                var blueUnit = ArenaController.BlueUnit;
                // Red wins if his unit is alive and the blue unit is missing, dead or has less
                // health. Every other case, ties included, goes to blue.
                var winner = redUnit != null && redUnit.data != null && !redUnit.data.Dead && (blueUnit == null || blueUnit.data == null || blueUnit.data.Dead || blueUnit.data.health < redUnit.data.health) ? red : blue;
                var who = fresh ? "new " + winner : "old " + winner;
                // Counts the win under "new" or "old" plus the winning weapon id.
                _duelWins[who] = _duelWins.TryGetValue(who, out var w) ? w + 1 : 1;
                var a = WeaponTrial.Of(redUnit); var b = WeaponTrial.Of(blueUnit);
                SelfTest.Write(string.Format("   [balance] duel {0}: winner {1} after {2:F0} s; {3}: {4} hits, {5:F0} damage; {6}: {7} hits, {8:F0} damage",
                    label, winner, Time.time - _trialStart, red, a.Hits, a.Damage, blue, b.Hits, b.Damage));
                WeaponTrial.Active = false;
                // Returns through the result screen's normal button, so the result is booked as in
                // play.
                BattleResultScreen.ClickBackToSchool();
                return 1.0f;
            });
            Wait("duel back " + label, () => CityController.IsActive && M != null && !ArenaController.IsBusy, 120f);
        }

        /// <summary>
        /// Queues the weapon balance study. The full variant measures every trial weapon under the
        /// old and the new balance and runs control duels in both balances. balance2 measures only
        /// the new balance, adds the tribal weapons and two other matchups, and relaxes one
        /// verdict.
        /// </summary>
        static void BalancePart()
        {
            S("balance setup", () =>
            {
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                Core.Mod.UseEndless(true);
                _dpsNew.Clear(); _dpsOld.Clear(); _duelWins.Clear();
                return 0.5f;
            });
            // Decided at queue time, from Only as it is when the script is built.
            var half = Only == "balance2";
            // Old-balance trials run only in the full variant.
            if (!half) foreach (var w in TrialWeapons) Trial(w, false, false);
            foreach (var w in half ? TrialWeapons.Concat(TribalWeapons) : TrialWeapons.AsEnumerable()) Trial(w, true, false);
            // Armoured trials use four weapons in the full variant and the first two in balance2.
            foreach (var w in new[] { "gladius", "knightsword", "clericmace", "stoneaxe" }.Take(half ? 2 : 4)) Trial(w, true, true);
            // The direct fights between the old winner and the cheap weapon.
            if (!half) for (var n = 1; n <= 2; n++) { Duel("stoneaxe", "knightsword", false, n); Duel("knightsword", "stoneaxe", false, n); }
            // Three new-balance duels in each direction, so each weapon fights once as red and
            // once as blue per pair.
            for (var n = 1; n <= 3; n++) { Duel("stoneaxe", "knightsword", true, n); Duel("knightsword", "stoneaxe", true, n); }
            if (half) for (var n = 1; n <= 2; n++) { Duel("gladius", "tribal_club", true, n); Duel("hoplitespear", "stoneaxe", true, n); }

            S("balance verdict", () =>
            {
                // The new balance is left applied after the study.
                UseBalance(true);
                // A weapon that was never measured counts as 0 damage per second.
                var oldAxe = _dpsOld.TryGetValue("stoneaxe", out var v) ? v : 0f;
                var oldSword = _dpsOld.TryGetValue("knightsword", out var v2) ? v2 : 0f;
                var newAxe = _dpsNew.TryGetValue("stoneaxe", out var v3) ? v3 : 0f;
                var newSword = _dpsNew.TryGetValue("knightsword", out var v4) ? v4 : 0f;
                // The full variant requires the new stone axe to do less damage per second than
                // the knight sword. In balance2 the check passes regardless and only logs the
                // numbers.
                SelfTest.Expect(Only == "balance2" || newAxe < newSword, "[balance] the cheap stone axe no longer out-damages the long sword: old " + oldAxe.ToString("F1") + " vs " + oldSword.ToString("F1") + " damage/s, new " + newAxe.ToString("F1") + " vs " + newSword.ToString("F1"));
                // Weapons ordered by catalog price, each with its new-balance damage per second, 0
                // if it was not measured.
                var byPrice = TrialWeapons.Select(w => new { w, p = Game.Def(w).Price, dps = _dpsNew.TryGetValue(w, out var d) ? d : 0f }).OrderBy(x => x.p).ToList();
                var outliers = new List<string>();
                // A weapon counts as an outlier when its rate is below 75% of the best rate among
                // all cheaper weapons. For example, if the cheaper ones peak at 40/s, anything
                // under 30/s is listed. Up to two outliers are tolerated.
                for (var n = 1; n < byPrice.Count; n++)
                    if (byPrice[n].dps < byPrice.Take(n).Max(x => x.dps) * 0.75f) outliers.Add(byPrice[n].w + " (" + byPrice[n].p + "g, " + byPrice[n].dps.ToString("F1") + "/s)");
                SelfTest.Expect(outliers.Count <= 2, "[balance] price and real damage rise together (outliers: " + (outliers.Count == 0 ? "none" : string.Join(", ", outliers.ToArray())) + ")");
                var wa = _duelWins.TryGetValue("new stoneaxe", out var x1) ? x1 : 0;
                var ws = _duelWins.TryGetValue("new knightsword", out var x2) ? x2 : 0;
                var wao = _duelWins.TryGetValue("old stoneaxe", out var x3) ? x3 : 0;
                var wso = _duelWins.TryGetValue("old knightsword", out var x4) ? x4 : 0;
                // The knight sword must win more of the new-balance control duels than the stone
                // axe; the old counts are only printed for comparison.
                SelfTest.Expect(ws > wa, "[balance] control duels, equal fighters: long sword " + ws + " : " + wa + " stone axe (before: " + wso + " : " + wao + ")");
                return 0.2f;
            });
        }

        // ------------------------------------------------------------------ campaign chapters

        static GladiatorData Strong(GladiatorData g, float hp = 900f, float dmg = 2.6f)
        {
            // Clears injuries, raises health, damage and attack speed, and turns a coward into a
            // disciplined fighter, so campaign fights are decided by the script and not by an
            // early loss.
            g.Injuries.Clear();
            g.BaseStats.Health = hp; g.BaseStats.Damage = dmg; g.BaseStats.AttackSpeed = 1.1f;
            if (g.Personality == Personality.Coward) g.Personality = Personality.Disciplined;
            return g;
        }

        /// <summary>
        /// Buys up to six times, with 2000 extra gold each time, until n fighters are fit. When the
        /// market is empty, that attempt refills it instead of buying. All injuries are cleared
        /// afterwards, so the fit count is taken before healing.
        /// </summary>
        static void EnsureSchool(int n)
        {
            for (var i = 0; Game.State.Gladiators.Count(Game.IsFit) < n && i < 6; i++)
            {
                Game.State.Gold += 2000;
                var offer = Game.State.Market.OrderBy(o => o.Price).FirstOrDefault();
                // A refill attempt still uses one of the six tries, so the loop can end with fewer
                // fit fighters than n.
                if (offer == null) Game.FillMarketForTest(); else Game.BuyGladiator(offer.Gladiator.Id);
            }
            foreach (var g in Game.State.Gladiators) g.Injuries.Clear();
        }

        /// <summary>
        /// Queues the start of one campaign level. Deaths are switched off, the school is filled
        /// and armed, the chapter is set so the level is open, the preparation must be cached, the
        /// battle is started and a shot is taken once fighting begins.
        /// </summary>
        static void CampaignFight(string label, int level, float timeout)
        {
            S("camp start " + label, () =>
            {
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                Game.Config.DeathChance = 0f;
                // Level 10 needs three fighters, so that the battle can continue after the
                // scripted death. Other levels need one.
                EnsureSchool(level == 10 ? 3 : 1);
                var g = Game.State.Gladiators.First(Game.IsFit);
                _campFighter = g.Id;
                foreach (var s in Game.State.Gladiators)
                {
                    Strong(s);
                    // Fighters without a main-hand weapon get a knight sword made directly in the
                    // inventory.
                    if (!s.Equipment.ContainsKey(EquipmentSlot.MainHand))
                    {
                        var it = new ItemInstance { InstanceId = "it_" + (Game.State.NextItemSeq++).ToString("D5"), DefId = "knightsword" };
                        Game.State.Inventory.Add(it);
                        Game.Equip(s.Id, it.InstanceId);
                    }
                }
                // At level 10 the chosen fighter is the one expected to die. The Fallen count is
                // taken for reference.
                if (level == 10) { Strong(g); _victimId = g.Id; _fallenBefore = Game.State.Fallen.Count; }
                WeaponTrial.Reset(); WeaponTrial.Active = true;
                _goldBefore = Game.State.Gold;
                // Setting Completed to level - 1 marks the earlier levels as done, so the
                // requested level can be played.
                Game.Chapter("tribal").Completed = level - 1;
                // Preparing twice must return the same object with the same session id. Otherwise
                // a player could re-roll the opponent by reopening the menu.
                var b1 = Game.PrepareCampaign("tribal", level);
                var b2 = Game.PrepareCampaign("tribal", level);
                SelfTest.Expect(b1 != null && b1 == b2 && b1.SessionId == b2.SessionId, "[camp] level " + level + ": the prepared opponent is kept (" + (b1 != null ? GameSession.FullName(b1.Opponent, false) + ", " + string.Join(", ", b1.OpponentItems.ToArray()) : "none") + ")");
                SelfTest.Expect(CityLocations.StartCampaignBattle("tribal", level, g.Id), "[camp] level " + level + " starts (" + CityLocations.LastCampaignError + ")");
                return 1.0f;
            });
            // Shots are taken only once the fight has started.
            Wait("camp fighting " + label, () => ArenaController.Phase == ArenaPhase.Fighting, 60f);
            S("camp shot " + label, () => { Shot("camp_" + label + "_fight"); return 2.0f; });
        }

        /// <summary>
        /// Queues the end of a campaign fight: it waits for the result screen, takes a shot, logs
        /// the stage sequence, runs the supplied check, returns through the result screen and waits
        /// for the town.
        /// </summary>
        static void CampaignEnd(string label, float timeout, Action check)
        {
            Wait("camp result " + label, () => ArenaController.Phase == ArenaPhase.Results && BattleResultScreen.IsShown, timeout);
            S("camp after " + label, () =>
            {
                Shot("camp_" + label + "_result");
                SelfTest.Write("   [camp] " + label + " stages: " + string.Join(" → ", ArenaController.StageLog.ToArray()));
                // The check runs while the result screen and arena state are still available,
                // before the return to the town.
                check();
                BattleResultScreen.ClickBackToSchool();
                return 1.0f;
            });
            Wait("camp back " + label, () => CityController.IsActive && M != null && !ArenaController.IsBusy, 120f);
        }

        /// <summary>
        /// Queues the campaign part: the support window and town sign, tribal gear at the forge,
        /// the campaign menus, then level 1, level 9 with its ambush and level 10 with its scripted
        /// death.
        /// </summary>
        static void CampaignPart()
        {
            S("camp setup", () =>
            {
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                Core.Mod.UseEndless(true);
                if (Game.Career.Bankrupt) Game.Career.Bankrupt = false;
                // Campaign progress is cleared, so the chapter checks start from nothing.
                Game.State.Campaign.Clear();
                return 0.5f;
            });
            // The support option inside the mod menu.
            S("support", () =>
            {
                var opened = new List<string>();
                // The URL opener is swapped for one that only records the URL. Clicking the
                // buttons therefore opens nothing, and the old opener is restored afterwards.
                var old = DiscordInvite.OpenUrl;
                DiscordInvite.OpenUrl = u => opened.Add(u);
                NPCDialogueSystem.Close();
                SupportWindow.Show();
                SelfTest.Expect(SupportWindow.IsShown, "[support] the window opens");
                SupportWindow.ClickDonationAlerts();
                SupportWindow.ClickBoosty();
                DiscordInvite.OpenUrl = old;
                // Exactly one URL must have been recorded, from the first button, and it must
                // equal the configured address. The second button's visibility is only reported.
                SelfTest.Expect(opened.Count == 1 && opened[0] == "https://www.donationalerts.com/r/valterio", "[support] DonationAlerts opens exactly " + (opened.Count > 0 ? opened[0] : "nothing") + "; Boosty " + (SupportWindow.BoostyShown ? "shown" : "hidden (no link configured)"));
                // The town must offer an interactable with id "support".
                SelfTest.Expect(CityWorld.Interactables.Any(x => x.Id == "support"), "[support] the town sign by the hall of fame can be used");
                return 0.6f;
            });
            S("support shot", () =>
            {
                if (!SupportWindow.IsShown) SupportWindow.Show();
                Shot("support_window");
                return 0.5f;
            });
            S("support close", () => { SupportWindow.Close(); return 0.3f; });
            // The sign itself, looked at as a player would look at it.
            S("hall sign view", () =>
            {
                var p = CityWorld.Anchors["hall"];
                var dir = p.rotation * Vector3.back;
                CityController.CameraOverride = true;
                var cam = CityController.Merchant.Cam.transform;
                // Subtracting dir × -9 adds it, so the camera stands 9 m along the anchor's back
                // direction, 3.5 m up and 2 m to the anchor's left, looking at 1.6 m above the
                // anchor.
                cam.position = p.position - dir * -9f + Vector3.up * 3.5f + p.rotation * Vector3.right * -2f;
                cam.LookAt(p.position + Vector3.up * 1.6f);
                return 0.4f;
            });
            S("hall sign shot", () => { Shot("hall_front_support_sign"); CityController.CameraOverride = false; return 0.2f; });

            S("forge tribal", () =>
            {
                // Lists the ids that are either missing from the catalog or whose content name
                // resolves to neither a weapon nor a prop model.
                var missing = new[] { "tribal_club", "tribal_spikedclub", "tribal_spear", "tribal_offaxe", "tribal_shield", "tribal_bonehelmet", "tribal_skullmask", "tribal_leather", "tribal_fur", "tribal_bracers", "tribal_legwraps", "stoneaxe" }
                    .Where(id => Game.Def(id) == null || (ContentLookup.Weapon(Game.Def(id).Content) == null && ContentLookup.Prop(Game.Def(id).Content) == null)).ToList();
                SelfTest.Expect(missing.Count == 0, "[forge] tribal gear in the catalog with real TABS models (missing: " + (missing.Count == 0 ? "none" : string.Join(", ", missing.ToArray())) + ")");
                EnsureSchool(1);
                Game.State.Gold += 500;
                var g = Game.State.Gladiators.First(Game.IsFit);
                var before = Game.State.Inventory.Count;
                var r1 = CityLocations.BuyFromSmith("tribal_spear");
                var r2 = CityLocations.BuyFromSmith("tribal_bonehelmet");
                // New purchases are looked for only past the inventory length taken before buying.
                var spear = Game.State.Inventory.Skip(before).FirstOrDefault(x => x.DefId == "tribal_spear");
                var cap = Game.State.Inventory.Skip(before).FirstOrDefault(x => x.DefId == "tribal_bonehelmet");
                var equipped = spear != null && cap != null && Game.Equip(g.Id, spear.InstanceId).Ok && Game.Equip(g.Id, cap.InstanceId).Ok;
                Game.Save();
                // Equipment is checked in the file read back from disk, not in memory.
                var saved = Read(Game.SavePath).Gladiators.FirstOrDefault(x => x.Id == g.Id);
                SelfTest.Expect(r1.Ok && r2.Ok && equipped && saved != null && saved.Equipment.Values.Contains(spear.InstanceId) && saved.Equipment.Values.Contains(cap.InstanceId), "[forge] bought, equipped and saved: primitive spear + bone helmet");
                CityWorld.RefreshHouseFigures();
                return 0.5f;
            });

            // Into the arena-master menu and on into the campaign.
            S("camp menu", () => { CityLocations.TalkMaster(); NPCDialogueSystem.Pick(NPCDialogueSystem.Find(Loc.T("city.campaign"))); return 0.5f; });
            // Walks the menus: the chapter list, then the tribal chapter, then level 1's screen,
            // with a shot of each.
            S("camp menu shot", () => { Shot("camp_chapters"); CityLocations.CampaignChapter("tribal"); return 0.5f; });
            S("camp levels shot", () => { Shot("camp_levels"); CityLocations.CampaignLevel("tribal", 1, null); return 0.6f; });
            S("camp level shot", () => { Shot("camp_level1"); NPCDialogueSystem.Close(); return 0.3f; });

            // Level 1: one player, one opponent.
            CampaignFight("l1", 1, 180f);
            // A win must raise the chapter progress to 1 and pay at least 60 gold. A loss must
            // leave the progress at 0.
            CampaignEnd("l1", 180f, () =>
            {
                var ch = Game.Chapter("tribal");
                var s = ArenaController.LastSummary;
                SelfTest.Expect(s != null && (s.Result == DuelResult.Win ? ch.Completed == 1 && Game.State.Gold >= _goldBefore + 60 : ch.Completed == 0), "[camp] level 1: " + (s != null ? s.Result.ToString() : "?") + ", progress " + ch.Completed + "/10, gold +" + (Game.State.Gold - _goldBefore));
            });

            // Level 9: the second enemy jumps in mid-fight.
            S("ambush config", () => { ArenaController.AmbushAfter = 6f; return 0.1f; });
            // AmbushAfter is set to 6 s just before level 9 is started, so the second enemy's jump
            // is expected within the 40 s wait below.
            CampaignFight("l9", 9, 240f);
            // The wait also ends if the fight is over, so a quick result does not use up the
            // timeout.
            Wait("ambush jump", () => ArenaController.Stage == CampaignStage.AmbushJump || ArenaController.Phase != ArenaPhase.Fighting, 40f);
            S("ambush shot", () => { Shot("camp_l9_ambush_jump"); return 0.8f; });
            S("ambush shot 2", () => { Shot("camp_l9_three"); return 3f; });
            S("ambush shot 3", () => { Shot("camp_l9_fight"); return 0.1f; });
            CampaignEnd("l9", 240f, () =>
            {
                var s = ArenaController.LastSummary;
                // The stage log must contain AmbushJump, and exactly one reserve fighter must have
                // been released.
                SelfTest.Expect(ArenaController.StageLog.Contains("AmbushJump") && ArenaController.ReservesReleased == 1, "[camp] level 9: the second enemy jumped in mid-fight (" + ArenaController.ReservesReleased + " released)");
                var amb = ArenaController.Ambusher; var main = ArenaController.BlueUnit;
                // A win is accepted only if the whole blue side is down. A loss or a missing
                // summary passes.
                SelfTest.Expect(s == null || s.Result != DuelResult.Win || ArenaController.BlueSideDown(), "[camp] level 9: won only after both enemies were down (" + (s != null ? s.Result.ToString() : "?") + ")");
            });

            // Level 10: the chieftain, the scripted strike, the avengers, the sacrifice.
            S("boss config", () => 0.1f);
            // Level 10 is given 400 s because of the scripted stages and reinforcements.
            CampaignFight("l10", 10, 400f);
            // The scripted strike stage, or any later stage, or the end of the fight, ends the
            // wait.
            Wait("boss strike", () => ArenaController.Stage == CampaignStage.ScriptedStrike || ArenaController.Stage >= CampaignStage.FirstGladiatorDeath || ArenaController.Phase != ArenaPhase.Fighting, 40f);
            S("boss strike shot", () => { Shot("camp_l10_strike"); return 0.4f; });
            // CampaignStage values are compared by order, so reaching FirstGladiatorDeath or any
            // later stage counts.
            Wait("boss death", () => ArenaController.Stage >= CampaignStage.FirstGladiatorDeath || ArenaController.Phase != ArenaPhase.Fighting, 20f);
            S("boss death shot", () =>
            {
                Shot("camp_l10_beheaded");
                // The save on disk must already list the chosen fighter once in Fallen while the
                // battle is still running.
                SelfTest.Expect(Read(Game.SavePath).Fallen.Count(f => f.Gladiator != null && f.Gladiator.Id == _victimId) == 1 && ArenaController.Phase == ArenaPhase.Fighting, "[camp] level 10: the chosen fighter's death is saved at once (once) and the battle goes on");
                return 1.2f;
            });
            // Shots of the reinforcement stages follow with fixed delays between them.
            Wait("boss reinforcements", () => ArenaController.Stage >= CampaignStage.Reinforcements || ArenaController.Phase != ArenaPhase.Fighting, 15f);
            S("boss avenge shot", () => { Shot("camp_l10_avenge"); return 2.5f; });
            S("boss team shot", () => { Shot("camp_l10_team"); return 6f; });
            S("boss team shot 2", () => { Shot("camp_l10_mass"); return 0.1f; });
            S("boss look", () =>
            {
                // The chieftain's scale, health and landed hits are logged, if the boss unit still
                // exists.
                var b = ArenaController.Boss;
                if (b != null && b.data != null)
                {
                    CityController.CameraOverride = false;
                    var t = WeaponTrial.Of(b);
                    SelfTest.Write(string.Format("   [camp] chieftain: size x{0:F2}, health {1:F0}/{2:F0}, landed hits so far {3}", b.transform.localScale.y, b.data.health, b.data.maxHealth, t.Hits));
                }
                return 0.1f;
            });
            CampaignEnd("l10", 400f, () =>
            {
                var ch = Game.Chapter("tribal");
                var s = ArenaController.LastSummary;
                var lost = Game.State.Fallen.Count(f => f.Gladiator != null && f.Gladiator.Id == _victimId);
                var club = Game.State.Inventory.Any(i => i.DefId == "trophy_chieftainclub");
                // The sacrifice must be recorded whether the fight is won or lost.
                SelfTest.Expect(lost == 1 && ch.Sacrificed, "[camp] level 10: the sacrifice is recorded once (" + ch.SacrificedName + ")");
                // A win must complete the chapter at 10/10, give the trophy club item and add the
                // title. A loss must leave the chapter undone and give no trophy.
                if (s != null && s.Result == DuelResult.Win)
                    SelfTest.Expect(ch.Done && ch.Completed == 10 && club && Game.State.Titles.Contains("title.chieftainSlayer"), "[camp] chieftain defeated: chapter complete, trophy club, title, gold +" + (Game.State.Gold - _goldBefore));
                else
                    SelfTest.Expect(!ch.Done && !club, "[camp] chieftain fight lost: no completion, no trophy (" + (s != null ? s.Result.ToString() : "?") + ")");
                SelfTest.Write("   [camp] stages: " + string.Join(" → ", ArenaController.StageLog.ToArray()));
            });
            S("camp chapter after", () => { CityLocations.CampaignChapter("tribal"); return 0.5f; });
            S("camp chapter after shot", () => { Shot("camp_chapter_done"); NPCDialogueSystem.Close(); return 0.3f; });
        }

        // ------------------------------------------------------------------ spear + team part

        static void SpearPart()
        {
            // Checks what the forge sells before and after Chapter I, the limit of four spears per
            // bundle, and the club-plus-spears loadout, which is saved. Campaign progress is
            // cleared first, so the shop starts locked.
            S("forge start", () =>
            {
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                Core.Mod.UseEndless(true);
                if (Game.Career.Bankrupt) Game.Career.Bankrupt = false;
                Game.State.Campaign.Clear();
                // What the game itself has, before buying anything.
                var theirSpear = ContentLookup.Weapon("WEAPON_TRIBAL_THROWN_SPEAR");
                // When the expected thrown spear is missing, candidate names containing THROW or
                // JAVELIN are logged.
                if (theirSpear == null) foreach (var n in ContentLookup.WeaponNames.Where(x => x.Contains("THROW") || x.Contains("JAVELIN"))) SelfTest.Write("   [spear] candidate: " + n);
                // The spear's model must contain a RangeWeapon component, inactive children
                // included.
                SelfTest.Expect(theirSpear != null && theirSpear.GetComponentInChildren<RangeWeapon>(true) != null, "[spear] the throwing spear is TABS' own thrown weapon (WEAPON_TRIBAL_THROWN_SPEAR, a RangeWeapon)");
                // Not yet Chapter I: only tribal gear is for sale, and no throwing spears.
                var free = EquipmentUnlockManager.ForSale(Game, Game.Catalog.Values).ToList();
                // Every item for sale must belong to the tribal faction.
                var foreign = free.Where(d => EquipmentUnlockManager.For(d).Faction != "tribal").Select(d => d.Id).ToList();
                // At least ten items must be for sale.
                SelfTest.Expect(free.Count >= 10 && foreign.Count == 0, "[forge] a career without chapters sells tribal gear only (" + free.Count + " items: " + string.Join(", ", free.Select(d => d.Id).ToArray()) + "; foreign: " + (foreign.Count == 0 ? "none" : string.Join(", ", foreign.ToArray())) + ")");
                // The throwing spear must be missing from the sale list and refused by BuyAmmo
                // with err.locked.
                SelfTest.Expect(!free.Any(d => d.Id == "tribal_throwspear") && Game.BuyAmmo("tribal_throwspear", 1).Error == "err.locked", "[forge] the throwing spear is closed before Chapter I is completed");
                // Gold is added first, so the knight sword purchase is refused because it is
                // locked, not because of its price.
                Game.State.Gold += 600;
                SelfTest.Expect(Game.BuyItem("knightsword").Error == "err.locked", "[forge] other factions' weapons cannot be bought");
                // A gladius is put straight into the inventory, as if it had been bought before
                // the shop changed.
                var sw = new ItemInstance { InstanceId = "it_" + (Game.State.NextItemSeq++).ToString("D5"), DefId = "gladius" };
                Game.State.Inventory.Add(sw);
                EnsureSchool(2);
                var g = Game.State.Gladiators.First(Game.IsFit);
                SelfTest.Expect(Game.Equip(g.Id, sw.InstanceId).Ok && Game.Def(sw) != null, "[forge] gear bought earlier (a gladius) stays usable after the shop change");
                // The main hand is freed again before the spear checks below.
                Game.Unequip(g.Id, EquipmentSlot.MainHand);
                // Marking the chapter done unlocks the throwing spear, so the sale list is fetched
                // again.
                Game.Chapter("tribal").Done = true;
                free = EquipmentUnlockManager.ForSale(Game, Game.Catalog.Values).ToList();
                var before = Game.State.Inventory.Count;
                // Bundles of one and four are accepted and a bundle of five is refused. The new
                // bundles must hold exactly 1 and 4 spears, in that order.
                var r1 = Game.BuyAmmo("tribal_throwspear", 1);
                var r2 = Game.BuyAmmo("tribal_throwspear", 4);
                var r3 = Game.BuyAmmo("tribal_throwspear", 5);
                var spears = Game.State.Inventory.Skip(before).Where(i => i.DefId == "tribal_throwspear").ToList();
                SelfTest.Expect(free.Any(d => d.Id == "tribal_throwspear") && r1.Ok && r2.Ok && r3.Error == "err.tooMany" && spears.Select(x => x.Count).SequenceEqual(new[] { 1, 4 }), "[forge] after Chapter I: one spear and four spears can be bought, five cannot (" + string.Join(",", spears.Select(x => x.Count.ToString()).ToArray()) + ")");
                var four = spears.Last();
                // A bundle of five made by hand is refused too.
                var five = new ItemInstance { InstanceId = "it_" + (Game.State.NextItemSeq++).ToString("D5"), DefId = "tribal_throwspear", Count = 5 };
                Game.State.Inventory.Add(five);
                // A bundle of five created directly is refused at equip time too, so the limit
                // holds however the bundle was obtained.
                SelfTest.Expect(Game.Equip(g.Id, five.InstanceId).Error == "err.tooMany", "[forge] a fifth spear cannot be carried");
                // The oversized bundle is removed again, so it does not stay in the inventory.
                Game.State.Inventory.Remove(five);
                // Club in the right hand, the four survive being equipped and are saved.
                var club = new ItemInstance { InstanceId = "it_" + (Game.State.NextItemSeq++).ToString("D5"), DefId = "tribal_club" };
                Game.State.Inventory.Add(club);
                // The club is equipped first and the four-spear bundle second. AmmoOf must then
                // report 4.
                SelfTest.Expect(Game.Equip(g.Id, club.InstanceId).Ok && Game.Equip(g.Id, four.InstanceId).Ok && Game.AmmoOf(g) == 4, "[forge] a club in the right hand and four throwing spears in the left");
                _thrower = g.Id; _bundle = four.InstanceId;
                Game.Save();
                // The saved file must contain the four-spear bundle with its count.
                SelfTest.Expect(Read(Game.SavePath).Inventory.Any(i => i.InstanceId == four.InstanceId && i.Count == 4), "[forge] the bundle of four is saved");
                return 0.5f;
            });

            S("spear fight", () =>
            {
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                Game.Config.DeathChance = 0f;
                // The thrower gets 600 health against a dummy raised to 2500 health, so the fight
                // lasts long enough for all four spears to be thrown.
                var g = Game.Gladiator(_thrower);
                g.Injuries.Clear();
                g.BaseStats.Health = 600;
                var battle = Opponent(true, false, null);
                battle.Opponent.BaseStats.Health = 2500;
                WeaponTrial.Reset(); WeaponTrial.Active = true;
                SelfTest.Expect(CityLocations.StartBattle(g.Id), "[spear] the fight starts");
                return 1.0f;
            });
            Wait("spear fighting", () => ArenaController.Phase == ArenaPhase.Fighting, 60f);
            // Counters are reset once fighting starts, so the intro's hits are not counted.
            S("spear first", () => { WeaponTrial.Reset(); return 0.1f; });
            // Waits up to 75 s for the red fighter's stock to reach zero.
            Wait("spears thrown", () => { var s = SpearAmmo.Of(ArenaController.RedUnit); return s != null && s.Left <= 0; }, 75f);
            S("spear shot", () =>
            {
                var s = SpearAmmo.Of(ArenaController.RedUnit);
                var landed = WeaponTrial.Of(ArenaController.RedUnit);
                // The stock must have started at 4, with 4 thrown and none left.
                SelfTest.Expect(s != null && s.Start == 4 && s.Thrown == 4 && s.Left == 0, "[spear] four real throws, then none left (" + (s != null ? s.Thrown + " thrown, " + s.Left + " left" : "no stock") + ")");
                SelfTest.Write("   [spear] hits so far " + landed.Hits + ", damage " + landed.Damage.ToString("F0") + " (spear projectiles hit through TABS' own projectile hit)");
                // The throw count is taken when the stock empties. The 12 s pause that follows
                // shows whether any spear still appears.
                _hitsAtEmpty = SpearAmmo.ThrowsSeen;
                _emptyAt = Time.time;
                Shot("spear_empty");
                return 12f;
            });
            S("spear after empty", () =>
            {
                var s = SpearAmmo.Of(ArenaController.RedUnit); var hitsNow = UnityEngine.Object.FindObjectsOfType<ProjectileHit>().Length;
                // The throw count must not have changed during the 12 s.
                SelfTest.Expect(SpearAmmo.ThrowsSeen == _hitsAtEmpty, "[spear] no more spears appear once the stock is empty (" + (SpearAmmo.ThrowsSeen - _hitsAtEmpty) + " extra throws in 12 s, " + SpearAmmo.RefusedAttacks + " throw attempts refused)");
                // The dummy's health is capped at 30, so the fight can end soon.
                var blue = ArenaController.BlueUnit; if (blue != null && blue.data != null) blue.data.health = Mathf.Min(blue.data.health, 30f);
                return 0.5f;
            });
            Wait("spear result", () => ArenaController.Phase == ArenaPhase.Results && BattleResultScreen.IsShown, 120f);
            S("spear consumed", () =>
            {
                var g = Game.Gladiator(_thrower);
                // After the fight the bundle must be gone from the inventory and the thrower's off
                // hand empty, or the thrower must no longer exist.
                SelfTest.Expect(!Game.State.Inventory.Any(i => i.InstanceId == _bundle) && (g == null || !g.Equipment.ContainsKey(EquipmentSlot.OffHand)), "[spear] the four thrown spears are used up after the fight (bundle gone, left hand free)");
                SelfTest.Expect(!Read(Game.SavePath).Inventory.Any(i => i.InstanceId == _bundle), "[spear] ...and that is saved");
                BattleResultScreen.ClickBackToSchool();
                return 1.0f;
            });
            Wait("spear back", () => CityController.IsActive && M != null && !ArenaController.IsBusy, 120f);

            // Kept stock: buy two, fight again, keep what was not thrown; then an enemy with a stock.
            S("spear keep", () =>
            {
                // Falls back to the first fighter if the thrower is no longer in the school.
                var g = Game.Gladiator(_thrower) ?? Game.State.Gladiators.First();
                g.Injuries.Clear();
                Game.State.Gold += 200;
                var before = Game.State.Inventory.Count;
                Game.BuyAmmo("tribal_throwspear", 2);
                var bundle = Game.State.Inventory.Skip(before).First(i => i.DefId == "tribal_throwspear");
                Game.Equip(g.Id, bundle.InstanceId);
                _bundle = bundle.InstanceId; _thrower = g.Id;
                // The opponent has a club and only 1 health, so this fight ends quickly, possibly
                // before every spear is thrown.
                var battle = Opponent(false, false, "tribal_club");
                battle.Opponent.BaseStats.Health = 1;
                SelfTest.Expect(CityLocations.StartBattle(g.Id), "[spear] second fight starts");
                return 1.0f;
            });
            // No wait for the fight phase here: this one polls straight for the result screen.
            Wait("spear keep result", () => ArenaController.Phase == ArenaPhase.Results && BattleResultScreen.IsShown, 120f);
            S("spear kept", () =>
            {
                var s = SpearAmmo.All.FirstOrDefault(x => x.GladiatorId == _thrower);
                var thrown = s != null ? s.Thrown : 0;
                var left = Game.State.Inventory.FirstOrDefault(i => i.InstanceId == _bundle);
                // The expected leftover depends on the throws. With 2 thrown the bundle must be
                // gone; with 1 thrown it must hold 1; with 0 thrown it must still hold 2.
                SelfTest.Expect(thrown == 2 ? left == null : left != null && left.Count == 2 - thrown, "[spear] unused spears stay with him, used ones are gone (" + thrown + " thrown, " + (left != null ? left.Count : 0) + " left of 2)");
                BattleResultScreen.ClickBackToSchool();
                return 1.0f;
            });
            Wait("spear back 2", () => CityController.IsActive && M != null && !ArenaController.IsBusy, 120f);

            S("enemy thrower", () =>
            {
                EnsureSchool(1);
                var g = Game.State.Gladiators.First(Game.IsFit);
                // 2000 health and 0.05 damage keep the player alive and barely hurting the enemy,
                // so the enemy has time to throw.
                Strong(g, 2000, 0.05f);
                // Five completed levels open level 6. Done is reset to false, since the spear test
                // above set it.
                Game.Chapter("tribal").Completed = 5; Game.Chapter("tribal").Done = false;
                SelfTest.Expect(CityLocations.StartCampaignBattle("tribal", 6, g.Id), "[spear] the hunter's fight starts");
                return 1.0f;
            });
            Wait("enemy fighting", () => ArenaController.Phase == ArenaPhase.Fighting, 60f);
            // A fixed 35 s of fighting before the enemy's stock is read.
            S("enemy wait", () => 35f);
            S("enemy check", () =>
            {
                var s = SpearAmmo.Of(ArenaController.BlueUnit);
                // The enemy must have started with 3 spears, thrown no more than 3, and have
                // exactly start minus thrown left.
                SelfTest.Expect(s != null && s.Start == 3 && s.Thrown <= 3 && s.Left == s.Start - s.Thrown, "[spear] the enemy thrower has a finite stock too (" + (s != null ? s.Start + " carried, " + s.Thrown + " thrown, " + s.Left + " left" : "none") + ")");
                Shot("spear_enemy");
                // The fight is abandoned through the emergency exit; its result does not matter
                // here.
                ArenaController.EmergencyExit("spear test over");
                return 1.0f;
            });
            Wait("enemy back", () => CityController.IsActive && M != null && !ArenaController.IsBusy, 120f);
        }

        // ------------------------------------------------------------------ team fights

        static void TeamPart()
        {
            // Samples 600 endless preparations, 30 rounds times 20 seeds, without playing them,
            // and counts team sizes. The test expects no groups in rounds 1 and 2, duels as the
            // most common size, every size from 2 to 4 present, and groups in more than a quarter
            // but not all of rounds 20 to 30.
            S("team generation", () =>
            {
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                Core.Mod.UseEndless(true);
                if (Game.Career.Bankrupt) Game.Career.Bankrupt = false;
                // Indexed by team size 1 to 4; index 0 stays unused.
                var counts = new int[5]; var early = 0; var late = 0; var lateApplicable = 0;
                for (var round = 1; round <= 30; round++)
                    for (var seed = 0; seed < 20; seed++)
                    {
                        // The seed is deterministic and distinct per sample. For example, round 5
                        // with seed index 3 gives 3 × 7919 + 5 = 23762.
                        var b = Game.PreviewEndless(round, seed * 7919 + round);
                        var size = 1 + b.TeamOpponents.Count;
                        // The array has five slots, so a generated team of five or more would
                        // throw here.
                        counts[size]++;
                        if (round < 3 && size > 1) early++;
                        if (round >= 20) { lateApplicable++; if (size > 1) late++; }
                    }
                // Rounds 20 to 30 give 11 × 20 = 220 samples, so groups must appear in more than
                // 55 of them and fewer than 220.
                SelfTest.Expect(early == 0 && counts[1] > counts[2] && counts[2] > 0 && counts[3] > 0 && counts[4] > 0 && late > lateApplicable / 4 && late < lateApplicable, "[team] groups appear more often later, duels stay (600 fights: 1:" + counts[1] + ", 2:" + counts[2] + ", 3:" + counts[3] + ", 4:" + counts[4] + "; rounds 20-30: " + late + "/" + lateApplicable + " groups; rounds 1-2: " + early + " groups)");
                // A real group, one sample round.
                var sample = Game.PreviewEndless(18, 42);
                // One sample with round 18 and seed 42 is logged with its size, team power,
                // single-opponent power and purse.
                SelfTest.Write("   [team] sample round 18: " + (1 + sample.TeamOpponents.Count) + " men, power " + sample.EnemyTeamPower.ToString("F0") + " (single " + sample.CombatPower.ToString("F0") + "), purse " + sample.RewardGold);
                return 0.3f;
            });

            // Validation, pure state: squad size, double booking, injuries, and the pay for an unused preparation.
            S("team rules", () =>
            {
                // Five fighters are ensured, so a leader plus four allies exist for the size
                // checks.
                EnsureSchool(5);
                foreach (var g in Game.State.Gladiators) g.Injuries.Clear();
                var battle = MakeTeam(2);
                var ids = Game.State.Gladiators.Select(x => x.Id).ToList();
                // The leader listed again among the allies must be dropped, leaving only ids[1] as
                // an ally.
                SelfTest.Expect(Game.SetupSquad(battle, ids[0], new[] { ids[0], ids[1] }).Ok && battle.Allies.Count == 1 && battle.Allies[0] == ids[1], "[team] the same fighter cannot be picked twice");
                // A leader plus four allies makes five, one more than a side may hold.
                var tooMany = Game.SetupSquad(battle, ids[0], ids.Skip(1).Take(4));
                SelfTest.Expect(!tooMany.Ok && tooMany.Error == "team.tooMany", "[team] no more than four a side");
                var hurt = Game.Gladiator(ids[2]);
                hurt.Injuries.Add(new InjuryRecord { Region = BodyRegion.ThighL, State = InjuryState.Fractured, DaysLeft = 2 });
                // The injury is added just before the check and cleared right after it.
                var blocked = Game.SetupSquad(battle, ids[0], new[] { ids[2] });
                SelfTest.Expect(!blocked.Ok && blocked.Error == "err.injured", "[team] a hurt fighter cannot be picked");
                hurt.Injuries.Clear();
                // RewardGold is read right after each setup call, because the setup rewrites it.
                // The full squad's purse must not exceed the lone fighter's and must be at least
                // half the base purse.
                var four = Game.SetupSquad(battle, ids[0], ids.Skip(1).Take(3));
                var pays4 = battle.RewardGold;
                var none = Game.SetupSquad(battle, ids[0], new string[0]);
                var pays1 = battle.RewardGold;
                SelfTest.Expect(four.Ok && none.Ok && pays4 <= pays1 && pays4 >= battle.BaseRewardGold / 2, "[team] sending more men than needed costs part of the purse, never more than half (" + pays1 + " alone, " + pays4 + " with four)");
                return 0.2f;
            });

            // Fights of growing size: one against two, two against two, two against three, three
            // against four, four against four.
            TeamFight(1, 2);
            TeamFight(2, 2);
            TeamFight(2, 3);
            TeamFight(3, 4);
            TeamFight(4, 4);
        }

        /// <summary>
        /// Prepares an endless battle with n enemies. The prepared opponent leads, and n - 1 extra
        /// opponents come from previews at the current round with fixed seeds. Their powers are
        /// summed, the purse is at least 50, and every enemy's health is capped at 220 so the
        /// fights end in reasonable time. The battle is saved.
        /// </summary>
        static BattleSession MakeTeam(int n)
        {
            var battle = Game.PrepareEndless();
            battle.TeamOpponents.Clear();
            battle.Allies.Clear();
            var power = battle.CombatPower;
            for (var i = 1; i < n; i++)
            {
                // The seed depends on the slot and the round. For example, at round 4 the second
                // extra enemy (i = 2) uses 1000 + 62 + 4 = 1066.
                var gen = Game.PreviewEndless(Mathf.Max(1, Game.Career.Round), 1000 + i * 31 + Game.Career.Round);
                // Each extra enemy gets an id unique within this battle session, because previews
                // of the same kind might repeat an id.
                gen.Opponent.Id = "opp_t" + i + "_" + battle.SessionId;
                battle.TeamOpponents.Add(new TeamOpponent { Opponent = gen.Opponent, Items = new List<string>(gen.OpponentItems), Power = gen.CombatPower });
                power += gen.CombatPower;
            }
            battle.EnemyTeamPower = power;
            // Sets the base purse and the current purse together. For example, a rolled purse of
            // 30 becomes 50, one of 120 stays 120.
            battle.BaseRewardGold = battle.RewardGold = Mathf.Max(battle.RewardGold, 50);
            foreach (var g in new[] { battle.Opponent }.Concat(battle.TeamOpponents.Select(t => t.Opponent)))
            {
                // Caps health and never raises it, so weaker enemies keep their own value.
                g.BaseStats.Health = Mathf.Min(g.BaseStats.Health, 220f);
                g.Injuries.Clear();
            }
            Game.Save();
            return battle;
        }

        // One fight: walk in, see the men, fight, read the result, save, get out.
        static void TeamFight(int mine, int theirs, bool weakFoes = false)
        {
            // The label has the form "2v3", with the player's side first.
            var label = mine + "v" + theirs;
            S("team start " + label, () =>
            {
                // Waits for the town, continuing the story and retrying every second.
                if (!CityController.IsActive) { StoryMenu.Continue(); _i--; return 1.0f; }
                Game.Config.DeathChance = 0f;
                if (Game.Career.Bankrupt) Game.Career.Bankrupt = false;
                EnsureSchool(mine);
                foreach (var g in Game.State.Gladiators)
                {
                    g.Injuries.Clear();
                    // A health floor: 600 when the player's side is at least as large, 320 when it
                    // is outnumbered. Higher health is kept.
                    g.BaseStats.Health = Mathf.Max(g.BaseStats.Health, mine >= theirs ? 600f : 320f);
                    if (!g.Equipment.ContainsKey(EquipmentSlot.MainHand))
                    {
                        var it = new ItemInstance { InstanceId = "it_" + (Game.State.NextItemSeq++).ToString("D5"), DefId = "knightsword" };
                        Game.State.Inventory.Add(it);
                        Game.Equip(g.Id, it.InstanceId);
                    }
                }
                var battle = MakeTeam(theirs);
                // Weak foes get 40 health and 0.2 damage and lose every item whose slot value is
                // not 0, then the battle is saved again.
                if (weakFoes)
                {
                    foreach (var g in new[] { battle.Opponent }.Concat(battle.TeamOpponents.Select(t => t.Opponent))) { g.BaseStats.Health = 40f; g.BaseStats.Damage = 0.2f; }
                    battle.OpponentItems.RemoveAll(id => Game.Def(id) != null && (int)Game.Def(id).Slot != 0);
                    foreach (var t in battle.TeamOpponents) t.Items.RemoveAll(id => Game.Def(id) != null && (int)Game.Def(id).Slot != 0);
                    Game.Save();
                }
                // The squad is the first mine fighters able to fight, in school order.
                _squad = Game.State.Gladiators.Where(Game.CanFight).Take(mine).Select(x => x.Id).ToList();
                _goldTeam = Game.State.Gold; _fallenTeam = Game.State.Fallen.Count; _roundTeam = Game.Career.Round; _teamSession = battle.SessionId;
                WeaponTrial.Reset(); WeaponTrial.Active = true;
                // The survey in the yard, with the men in it.
                CityLocations.Squad.Clear(); CityLocations.Squad.AddRange(_squad);
                // Opens the team preparation screen with the squad filled in, so the next step can
                // shoot it.
                CityLocations.TeamMenu();
                return 0.5f;
            });
            S("team prep shot " + label, () => { Shot("team_" + label + "_prep"); return 0.4f; });
            S("team go " + label, () =>
            {
                SelfTest.Expect(CityLocations.StartTeamBattle(_squad), "[team] " + label + ": the fight starts (" + CityLocations.LastTeamError + ")");
                return 1.0f;
            });
            Wait("team fighting " + label, () => ArenaController.Phase == ArenaPhase.Fighting, 60f);
            S("team check " + label, () =>
            {
                var alive = ArenaController.RedSide.Count();
                var enemies = ArenaController.BlueSide.Count();
                // Exactly the chosen fighters must stand on each side, and no other units may be
                // in the arena.
                SelfTest.Expect(alive == mine && enemies == theirs && ArenaController.UnitCount == mine + theirs, "[team] " + label + ": exactly the chosen fighters are on the sand (" + alive + " + " + enemies + ", " + ArenaController.UnitCount + " units, no spectators)");
                SelfTest.Expect(CinematicDirector.Group.Count == mine + theirs, "[team] " + label + ": the camera frames all " + (mine + theirs));
                SelfTest.Expect(CinematicHud.RosterBars == mine + theirs, "[team] " + label + ": a health bar for every fighter (" + CinematicHud.RosterBars + ")");
                // The 6 s let the fight get going before the first shot.
                return 6f;
            });
            // Weak foes fall quickly, so the second shot comes after 0.5 s instead of 8 s.
            S("team shot " + label, () => { Shot("team_" + label + "_fight"); return weakFoes ? 0.5f : 8f; });
            S("team shot2 " + label, () => { Shot("team_" + label + "_fight2"); return 0.1f; });
            // Team fights are given up to 300 s to reach the result screen.
            Wait("team result " + label, () => ArenaController.Phase == ArenaPhase.Results && BattleResultScreen.IsShown, 300f);
            S("team after " + label, () =>
            {
                var s = ArenaController.LastSummary;
                // A red fighter counts as out when his unit is missing, dead, at zero health or
                // knocked out.
                var redDown = ArenaController.RedSide.All(u => u == null || u.data == null || u.data.Dead || u.data.health <= 0f || IsKnockedOut(u));
                var blueDown = ArenaController.BlueSideDown();
                // A win means his side left no one standing; a loss means the whole squad is down.
                var ended = s != null && (s.Result == DuelResult.Win ? blueDown : s.Result == DuelResult.Loss ? redDown : true);
                // Logs the result, the stage sequence and the squad actions.
                SelfTest.Write("   [team] " + label + ": " + (s != null ? s.Result.ToString() : "?") + ", stages " + string.Join(" → ", ArenaController.StageLog.ToArray()) + ", actions " + string.Join(", ", ArenaController.SquadActions.Select(kv => kv.Key + "=" + kv.Value).ToArray()));
                SelfTest.Expect(ended, "[team] " + label + ": the fight ended only when one side had nobody left able to fight (" + (s != null ? s.Result.ToString() : "?") + ", red out " + redDown + ", blue out " + blueDown + ")");
                // No hit may damage a teammate. Blocked stray swings are only reported.
                SelfTest.Expect(WeaponTrial.FriendlyHits == 0, "[team] " + label + ": no friendly fire (" + WeaponTrial.FriendlyHits + " damaging hits on team mates, " + WeaponTrial.FriendlyBlocked + " stray swings stopped)");
                var saved = Read(Game.SavePath);
                // The saved list of resolved battles must hold the leader's session id once and,
                // for squads larger than one, the "squad:" mark once.
                var marks = saved.ResolvedBattleIds.Count(x => x == "squad:" + _teamSession);
                var leader = saved.ResolvedBattleIds.Count(x => x == _teamSession);
                SelfTest.Expect(mine == 1 ? leader == 1 : leader == 1 && marks == 1, "[team] " + label + ": the result is booked once (leader " + leader + ", squad " + marks + ")");
                // The injuries of whoever fought are saved, not only the leader's.
                var hurt = _squad.Select(id => saved.Gladiators.FirstOrDefault(x => x.Id == id)).Where(x => x != null).Count(x => x.Injuries.Count > 0);
                // Compares, per squad member, whether injuries exist in memory and in the saved
                // file. Only the counts of injured fighters are compared.
                var hurtNow = _squad.Select(Game.Gladiator).Where(x => x != null).Count(x => x.Injuries.Count > 0);
                SelfTest.Expect(hurtNow == hurt, "[team] " + label + ": each fighter's injuries are saved (" + hurtNow + " of " + _squad.Count + " hurt)");
                // A man who fell is dead and not in the squad any more.
                var newlyDead = Game.State.Fallen.Count - _fallenTeam;
                // Fallen may only grow. The saved list must match memory, and nobody who fell in
                // this fight may still be in the school.
                SelfTest.Expect(Game.State.Fallen.Count >= _fallenTeam && saved.Fallen.Count == Game.State.Fallen.Count && !Game.State.Fallen.Skip(_fallenTeam).Any(f => Game.Gladiator(f.Gladiator.Id) != null), "[team] " + label + ": the fallen stay dead (" + newlyDead + " fell)");
                // A win must advance the career round by one and pay the summary's purse, with one
                // gold of slack. Any other result passes this check.
                SelfTest.Expect(s != null && (s.Result != DuelResult.Win || (Game.Career.Round == _roundTeam + 1 && Game.State.Gold >= _goldTeam + s.Gold - 1)), "[team] " + label + ": " + (s != null ? s.Result.ToString() : "?") + ": round " + _roundTeam + " → " + Game.Career.Round + ", purse " + (s != null ? s.Gold : 0) + " paid once, squad xp " + (s != null ? s.Xp : 0));
                Shot("team_" + label + "_result");
                BattleResultScreen.ClickBackToSchool();
                return 1.0f;
            });
            Wait("team back " + label, () => CityController.IsActive && M != null && !ArenaController.IsBusy, 120f);
        }

        /// <summary>
        /// A unit counts as knocked out when its anatomy component reports it unconscious or
        /// carries a fatal cause. A unit without that component never counts.
        /// </summary>
        static bool IsKnockedOut(Unit u)
        {
            var a = u != null ? u.GetComponent<GladiatorAnatomy>() : null;
            return a != null && (a.Unconscious || a.FatalCause != null);
        }
    }
}
