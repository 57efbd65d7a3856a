/*
 * Plays the town end to end through the host. Each test walks the player with mouse and key
 * scripts to a building, opens its menu with E, and clicks through it. It then checks both the ui
 * dump in the log and the career.json the game wrote. The walk fragments are joined by plain
 * string concatenation, so every fragment ends with "; ". CareerPath, Career and Save edit the
 * live story's file between two runs to stage what only a fight would produce. From cuts the log
 * at a command's echo so an assertion sees only what followed. SleepRuleTests repeats the night
 * rule in-process on TestBed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GladiatorManager.Domain;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GladiatorManager.Tests
{
    /// <summary>
    /// Jobs D1, E1 to E10 and F2 through Host.exe. The walks use the town's layout (CityWorld): the player
    /// starts on the street at (0, -12) facing south; a mouse unit turns him 2.4°; Shift runs.
    /// Where a job needs what only a fight gives (a wound, a death, a finished chapter), the save is edited
    /// between two runs, as a fight would have left it.
    /// </summary>
    public class TownTests
    {
        /// <summary>
        /// Starts from the main menu: closes the invite, opens the mod's menu, continues the story
        /// and gives the town a second to load, so every walk begins at the street start.
        /// </summary>
        internal const string Enter = "wait 0.5; click Close; click GLADIATOR MANAGER; click Continue the story; wait 1; ";
        /// <summary>
        /// Each walk turns with mouse units, runs with Shift and walks the last stretch. For
        /// example, mouse -60.1 turns him 60.1 × 2.4 ≈ 144°. The durations are tuned to the walk
        /// and run speeds, so a change to speed, turn rate or layout moves where he stops, and the
        /// E prompt the test expects never shows.
        /// </summary>
        const string ToMarket = "mouse -60.1 0; hold W+LeftShift 5.5; mouse 7.1 0; hold W 2.5; ";
        const string ToSmith = "mouse -40.7 0; hold W+LeftShift 6.6; mouse 7.5 0; hold W 0.8; ";
        const string ToPriest = "mouse 64.8 0; hold W+LeftShift 6; mouse -27.3 0; hold W+LeftShift 4; hold W 1.4; ";
        const string ToKeeper = "mouse 64.8 0; hold W+LeftShift 6; mouse -17 0; hold W+LeftShift 1.8; mouse 27 0; hold W+LeftShift 4.2; wait 0.5; mouse -70.5 0; hold W 0.8; ";
        const string ToHallSign = "mouse -37.5 0; hold W+LeftShift 3.6; mouse 37.5 0; hold W+LeftShift 4.2; mouse -63 0; hold W 2; ";
        const string ToYardMaster = "mouse 4.3 0; hold W+LeftShift 3.1; mouse 33.2 0; hold W+LeftShift 3; mouse -28.75 0; hold W 1; ";
        /// <summary>
        /// internal so other test classes can reuse the same entry and walk to the arena master.
        /// </summary>
        internal const string ToMaster = "mouse -65.6 0; hold W+LeftShift 3.3; mouse -11.8 0; hold W+LeftShift 8.3; mouse 5 0; hold W 2.2; ";
        // West along z -12 into the house's east wall, a step north to its door, and in.
        const string IntoHouse = "mouse 37.5 0; hold W+LeftShift 6; hold D 0.8; hold W 1; ";

        /// <summary>
        /// Single throws unless exactly one career.json lives outside the _deleted tree. These
        /// helpers therefore suit only tests with one live story; deleted stories move under
        /// careers/_deleted.
        /// </summary>
        internal static string CareerPath(HostRun host) =>
            Directory.GetFiles(Path.Combine(host.DataDir, "careers"), "career.json", SearchOption.AllDirectories).Single(p => !p.Contains("_deleted"));
        static JObject Career(HostRun host) => JObject.Parse(File.ReadAllText(CareerPath(host)));
        /// <summary>
        /// Rewrites the whole file with the edited object; the next Run loads it as the game's own
        /// save.
        /// </summary>
        static void Save(HostRun host, JObject career) => File.WriteAllText(CareerPath(host), career.ToString());

        /// <summary>What the host printed from the first line starting with <paramref name="command"/> on.</summary>
        internal static string From(string log, string command) => log.Substring(log.IndexOf("> " + command, StringComparison.Ordinal));

        internal static float[] Walker(string state)
        {
            // Captures x, y, z and an integer yaw, returned in that order. The pattern demands
            // "grounded", so a state taken mid-air fails the assert, with the whole state as the
            // message.
            var m = Regex.Match(state, @"walker \S+ at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\) yaw (\d+) grounded");
            Assert.True(m.Success, state);
            // The invariant culture parses "." decimals the same on every machine locale.
            return Enumerable.Range(1, 4).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>A fresh game: walks to the market and buys the offer in front; returns his name.</summary>
        static string Hire(HostRun host)
        {
            // Buy* matches the priced button whatever the offer costs.
            string log = host.Run(Enter + ToMarket + "key E; click Buy*; ui; click Leave; wait 0.5");
            // On a failed match Groups[1].Value is empty, so callers would build clicks on an
            // empty name.
            return Regex.Match(log, @"(\S+) is yours now").Groups[1].Value;
        }

        [Fact]
        public void D1_StoryMenu_NewLoadPagesPlayDeleteSettingsClose()
        {
            using (var host = new HostRun())
            {
                // Each repetition makes one more story from the main menu and returns there.
                // Together with the first new story, four of these make Stories 2 to 6.
                const string another = "click GLADIATOR MANAGER; click New story; click Start a new story; wait 1; key Escape; click Main menu; wait 0.5; ";
                string log = host.Run("wait 0.5; click Close; click GLADIATOR MANAGER; ui; click New story; ui; click Start a new story; wait 1; ui; "
                    + "key Escape; click Main menu; wait 0.5; " + another + another + another + another
                    + "click GLADIATOR MANAGER; click Load a story; ui; click Next →; ui; click Story 1*; ui; click Delete this story; click Yes*; "
                    + "click Load a story; ui; click Story 3*; click Play this story; wait 1; key Escape; click Main menu; wait 0.5; "
                    + "click GLADIATOR MANAGER; click Settings; click Invert mouse: off; click Sensitivity ×1.0; ui; click Back; click Close; ui");
                // Before anything else, the menu summarises the Story 1 that the first load
                // created.
                Assert.Contains("Current story: Story 1 — day 1, 0 gladiators, 500 gold, battle #1\n[Continue the story]\n[New story]\n[Load a story]\n[Settings]\n[Support the developer ❤]\n[Close]", log);
                Assert.Contains("Start a new gladiator story?", log);
                Assert.Contains("Gold: 500\nDay 1 · Endless arena: battle #1\nSchool house", From(log, "click Start a new story")); // a new story starts in the house
                string page1 = From(log, "click Load a story");
                // Pages hold five stories, newest first. The star marks the story played last,
                // here Story 6.
                Assert.Contains("Your stories (page 1 of 2):\n[★ Story 6 — day 1, 0 gladiators, 500 gold, battle #1]\n[Story 5", page1);
                Assert.Contains("[Story 2 — day 1, 0 gladiators, 500 gold, battle #1]\n[Next →]\n[Back]", page1);
                Assert.Contains("Your stories (page 2 of 2):\n[Story 1 — day 1, 0 gladiators, 500 gold, battle #1]\n[← Back]\n[Back]", page1);
                Assert.Contains("[Play this story]\n[Delete this story]\n[Back]", page1);
                Assert.Contains("[Careers] Story 1 deleted", log);
                // With Story 1 deleted, the remaining five fit on one page.
                Assert.Contains("Your stories (page 1 of 1):", From(log, "click Yes*"));
                Assert.DoesNotContain("[Story 1 ", From(log, "click Yes*"));
                Assert.Contains("Story 'Story 3' loaded", log);
                // The town loaded six times: five new stories plus Play Story 3.
                Assert.Contains("[City] town ready (load #6)", log);
                // One click each flips invert to on and steps sensitivity from ×1.0 to ×1.5.
                Assert.Contains("[Invert mouse: on]\n[Sensitivity ×1.5]\n[Join Discord]\n[Support the developer ❤]\n[Back]", log);
                // After the final Close, no mod dialogue may remain in the ui dump.
                Assert.DoesNotContain("GladiatorManager_Dialogue", log.Substring(log.LastIndexOf("> click Close", StringComparison.Ordinal)));

                string careers = Path.Combine(host.DataDir, "careers");
                var deleted = Directory.GetDirectories(Path.Combine(careers, "_deleted")).Single();
                Assert.True(File.Exists(Path.Combine(deleted, "career.json")));
                // Six stories made, one deleted, leaves five live folders. The _deleted folder
                // itself is not counted.
                Assert.Equal(5, Directory.GetDirectories(careers).Count(d => !d.EndsWith("_deleted")));
            }
        }

        [Fact]
        public void E1_E4_E10_EnterWalkLookHudUsePauseAndLeave()
        {
            using (var host = new HostRun())
            {
                // South, then west into the house's east wall, north along it to the door, in, and to the bed.
                string log = host.Run("wait 0.5; click Close; click GLADIATOR MANAGER; click Continue the story; ui; wait 1; state; ui; hold W 2; state; scroll 4; wait 0.6; state; "
                    + "mouse 37.5 0; hold W+LeftShift 6; state; hold W 1; state; hold D 2.8; hold W 1; mouse 7.5 0; hold W 3.5; ui; key E; ui; click Leave; "
                    + "key Escape; state; ui; click Invert mouse: off; click Sensitivity ×1.0; click DISCORD; ui; click Resume; state; "
                    + "key Escape; click Main menu; wait 1; state; ui");
                Assert.Contains("THE ARENA IS BEING PREPARED", From(log, "click Continue"));
                Assert.Contains("[City] town ready (load #1)", log);
                // Splitting on each "> state" echo and dropping the text before the first one
                // makes states[i] the output of the i-th state command: 0 at the start, 1 after W
                // 2, 2 after the scroll, 3 at the wall, 4 after pushing one more second, then
                // pause, resume and menu.
                string[] states = Regex.Split(log, "> state").Skip(1).ToArray();
                float[] start = Walker(states[0]), forward = Walker(states[1]), wall = Walker(states[3]), still = Walker(states[4]);
                // Only x, z and yaw are fixed at the start. The height is checked separately with
                // a small range because ground contact is not exact.
                Assert.Equal(new[] { 0f, -12f, 180f }, new[] { start[0], start[2], start[3] });
                Assert.True(forward[2] < -15f && forward[0] == 0f, "hold W 2 walks him south, through where the map's own column stood");
                Assert.InRange(forward[1], 0f, 0.1f);
                Assert.Equal(270f, wall[3]); // 37.5 mouse units turned him 90°
                Assert.InRange(wall[0], -18.4f, -17.9f); // the house's east wall stops him
                // Pushing into the wall for another second leaves x unchanged, so the collision
                // holds and does not let him slide through.
                Assert.Equal(wall[0], still[0]);
                Assert.InRange(still[1], 0f, 0.1f);
                Assert.Contains("cursor Locked hidden", states[0]);

                // Scrolling in brings the camera closer.
                Func<string, float> cameraDistance = s =>
                {
                    var c = Regex.Match(s, @"camera at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
                    float[] p = Enumerable.Range(1, 3).Select(i => float.Parse(c.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray(), w = Walker(s);
                    return (float)Math.Sqrt((p[0] - w[0]) * (p[0] - w[0]) + (p[1] - w[1]) * (p[1] - w[1]) + (p[2] - w[2]) * (p[2] - w[2]));
                };
                // The half-unit margin keeps small jitter from passing as a zoom.
                Assert.True(cameraDistance(states[2]) < cameraDistance(states[1]) - 0.5f);

                Assert.Contains("Gold: 500\nDay 1 · Endless arena: battle #1\nSchool house\nE — Go to sleep", From(log, "hold W 3.5"));
                Assert.Contains("End day 1 and go to sleep?\n[Go to sleep]\n[Leave]", From(log, "key E"));
                string pause = From(log, "key Escape");
                Assert.Contains("timeScale 1.00, cursor None", pause); // the mod's pause, not the game's escape menu
                Assert.Contains("Paused\nGladiator Manager — v0.2.0\n[Resume]\n[Invert mouse: off]\n[Sensitivity ×1.0]\n[DISCORD]\n[Main menu]", pause);
                // Each setting changes on a single click, and the new labels appear in the same
                // pause menu.
                Assert.Contains("[Resume]\n[Invert mouse: on]\n[Sensitivity ×1.5]\n[DISCORD]", pause);
                Assert.Contains("[Application.OpenURL] https://discord.gg/", pause);
                Assert.Contains("cursor Locked hidden", From(log, "click Resume"));
                string menu = From(log, "click Main menu");
                Assert.Contains("scene MainMenu, state MainMenu", menu);
                Assert.Contains("cursor None", menu);
                Assert.Contains("[START]\n[GLADIATOR MANAGER]", menu);
                Assert.DoesNotContain("CityHud", menu);

                // E4 belongs to the arena's jobs: here only the arena master's menu.
                string master = host.Run(Enter + ToMaster + "ui; key E; ui");
                Assert.Contains("Arena\nE — Talk to the arena master", master);
                Assert.Contains("Arena master\nWelcome to the arena! Which trial will you choose?\n[Endless mode]\n[Campaign]\n[Leave]", master);
            }
        }

        [Fact]
        public void E2_E3_MarketThenForge_BuyCraftSpearsEquipTakeOffAndRefusal()
        {
            using (var host = new HostRun())
            {
                string market = host.Run(Enter + ToMarket + "ui; key E; ui; click Buy*; wait 0.6; ui");
                Assert.Contains("Gladiator market\nE — Inspect the gladiator", market);
                // The price is read from the Buy label, so the test does not depend on which offer
                // the market generated.
                int price = int.Parse(Regex.Match(From(market, "key E"), @"\[Buy · (\d+)\]").Groups[1].Value);
                Assert.Contains("is yours now. You'll find him at the school house.", market);
                Assert.Contains("Gold: " + (500 - price), From(market, "wait 0.6"));
                var career = Career(host);
                Assert.Equal(500 - price, (int)career["Gold"]);
                Assert.Single((JArray)career["Gladiators"]);
                // A market of five loses the bought offer and keeps four.
                Assert.Equal(4, ((JArray)career["Market"]).Count);

                // What the tribal chapter leaves (spears for sale), and just enough gold for the errand.
                career["Gold"] = 315;
                // A completed tribal chapter is staged so the smith has spears for sale.
                career["Campaign"]["tribal"] = new JObject { ["Completed"] = 10, ["Done"] = true };
                Save(host, career);
                // Worked through: 315 − 40 club − 100 for four spears − 60 armour − 95 forge = 20
                // gold, checked below. With 20 left, both the forge and the 40-gold club become
                // unaffordable.
                string forge = host.Run(Enter + ToSmith + "ui; key E; ui; click Buy weapons; click Buy · 40; click Throwing spear (1–4); click Buy 4 — 100 gold; "
                    + "click Back; click Back; click Buy armour; click Buy · 60; click Back; click Craft an item; click Forge · 95; ui; "
                    + "click Back; click Buy weapons; ui; click Back; click Equip a fighter; click Put on: Wooden club; ui; click Take off: Weapon; ui; click Leave");
                Assert.Contains("Forge\nE — Talk to the smith", forge);
                Assert.DoesNotContain("Setting the duration", forge); // the smith's and the forge's sparks
                Assert.Contains("[Buy weapons]\n[Buy armour]\n[Craft an item]\n[Equip a fighter]\n[Leave]", forge);
                Assert.Contains("Done: Fine leg wraps. It's in the school's storage.", forge);
                string broke = From(forge, "click Forge · 95");
                // The slice stops at the next "> click Back", so only the craft screen shown after
                // forging is searched. No Forge button may remain there.
                Assert.DoesNotMatch(@"\[Forge · \d+\]\n", broke.Substring(0, broke.IndexOf("> click Back")));
                // "(off)" marks a button the player cannot afford.
                Assert.Contains("Wooden club  Damage ×1.54\n[Buy · 40] (off)", broke);
                Assert.Contains("[Throwing spear (1–4)]", broke);
                Assert.Contains("Wearing: Wooden club", From(forge, "click Put on"));
                Assert.Contains("Wearing: —\n[Put on: Wooden club]", From(forge, "click Take off"));

                career = Career(host);
                Assert.Equal(20, (int)career["Gold"]);
                var items = ((JArray)career["Inventory"]).Select(i => (string)i["DefId"] + ":" + (int)i["Count"]).OrderBy(s => s).ToArray();
                Assert.Equal(new[] { "fine_tribal_legwraps:1", "tribal_club:1", "tribal_leather:1", "tribal_throwspear:4" }, items);
                // After the take-off, no item in the inventory is tied to a fighter.
                Assert.All((JArray)career["Inventory"], i => Assert.Equal(JTokenType.Null, i["EquippedBy"].Type));
            }
        }

        [Fact]
        public void E5_Church_InjuredListWithPrice_HealCeremony_InjuryGone()
        {
            using (var host = new HostRun())
            {
                Hire(host);
                var career = Career(host);
                // The gold is read after hiring, so the heal's cost is measured on its own.
                int gold = (int)career["Gold"];
                career["Gladiators"][0]["Injuries"] = JArray.Parse(
                    "[{Region:'ThighL',State:'Fractured',DaysLeft:5,Permanent:false},{Region:'Chest',State:'Cut',DaysLeft:2,Permanent:false}]");
                // Setting the used day to day 1 makes today's free healing spent, so the 100-gold
                // price applies.
                career["FreeHealUsedDay"] = 1; // today's free healing is used
                Save(host, career);
                string log = host.Run(Enter + ToPriest + "ui; key E; ui; click Heal · 100; wait 1.5; ui; wait 9; ui");
                Assert.Contains("Church\nE — Talk to the priest", log);
                Assert.Contains("Today's free healing is used: 100 gold per fighter, 250 per limb.", log);
                Assert.Matches(@"\S+  cannot fight\nleft thigh — fracture, chest — cut\n\[Heal · 100\]\n\[Leave\]", log);
                Assert.Contains("[Church] healed", log);
                Assert.DoesNotContain("GladiatorManager_Dialogue", From(log, "wait 1.5").Substring(0, From(log, "wait 1.5").IndexOf("> wait 9"))); // the ceremony plays
                Assert.Matches(@"\S+ is healed\. Go in peace\.\n\[Someone else\]\n\[Leave\]", From(log, "wait 9"));
                career = Career(host);
                Assert.Empty((JArray)career["Gladiators"][0]["Injuries"]);
                // The ceremony costs exactly the listed 100 gold, and both injuries are gone.
                Assert.Equal(gold - 100, (int)career["Gold"]);
            }
        }

        [Fact]
        public void E6_House_OwnCard_Chest_SleepGivesNextDayNewMarketAndHealsLightWounds()
        {
            using (var host = new HostRun())
            {
                Hire(host);
                var career = Career(host);
                career["Gladiators"][0]["Injuries"] = JArray.Parse(
                    "[{Region:'ThighL',State:'Fractured',DaysLeft:5,Permanent:false},{Region:'Chest',State:'Cut',DaysLeft:1,Permanent:false}]");
                ((JArray)career["Inventory"]).Add(new JObject { ["InstanceId"] = "it_00001", ["DefId"] = "tribal_club", ["Count"] = 1, ["EquippedBy"] = null });
                // The sequence is moved past the hand-added it_00001, as the game would have left
                // it after creating that item.
                career["NextItemSeq"] = 2;
                Save(host, career);
                // The offers are recorded before the night so the new market can be compared
                // against them.
                var offers = career["Market"].Select(o => (string)o["Gladiator"]["Id"]).ToList();
                // Inside the house there are three stops, each confirmed by its E prompt: the
                // fighter's card, the chest, then the bed.
                string log = host.Run(Enter + IntoHouse + "mouse -26.9 0; hold W 1.5; ui; key E; ui; click Leave; "
                    + "mouse 56.3 0; hold W 2.3; mouse -29.3 0; hold W 2.8; ui; key E; ui; click Leave; "
                    + "mouse 51.1 0; hold W 1.2; ui; key E; click Go to sleep; wait 8; ui");
                Assert.Contains("School house\nE — Inspect the fighter", log);
                Assert.Matches(@"Wins 0 · losses 0 · draws 0\n\nInjuries:\nleft thigh — fracture \(5 d\)\nchest — cut \(1 d\)\n\nWearing: —\n\ncannot fight", log);
                Assert.Contains("School house\nE — Open the chest", log);
                Assert.Contains("In the chest and on the rack: 1 items. The smith can fit them.\n• Wooden club\n[Leave]", log);
                Assert.Contains("School house\nE — Go to sleep", log);
                Assert.Contains("[Day] the merchant slept: day 2, new market of 5", log);
                Assert.Contains("Day 2 · Endless arena: battle #1", From(log, "wait 8"));
                career = Career(host);
                Assert.Equal(2, (int)career["Day"]);
                // None of the old offers survive the night.
                Assert.Empty(career["Market"].Select(o => (string)o["Gladiator"]["Id"]).Intersect(offers));
                // The cut had one day left and heals overnight, leaving only the fracture.
                var wound = Assert.Single((JArray)career["Gladiators"][0]["Injuries"]);
                Assert.Equal("Fractured", (string)wound["State"]); // a fracture waits for the church
            }
        }

        [Fact]
        public void E7_E8_F2_CemeteryBurial_BookAndStory_HallLedgerPortraitsSupport()
        {
            using (var host = new HostRun())
            {
                string name = Hire(host);
                // He fell in the arena after two wins, at level 1 (the market also offers higher levels).
                var career = Career(host);
                // The hired fighter is moved from Gladiators to Fallen with a death record, as if
                // he had died in the arena.
                var g = (JObject)career["Gladiators"][0];
                ((JArray)career["Gladiators"]).Clear();
                g["Level"] = 1; g["Wins"] = 2; g["Losses"] = 1;
                g["Bio"]["DiedDay"] = 1; g["Bio"]["CauseKey"] = "cause.heart"; g["Bio"]["KilledByEn"] = "Brutus";
                ((JArray)career["Fallen"]).Add(new JObject { ["Gladiator"] = g, ["KilledByNameEn"] = "Brutus", ["CauseKey"] = "cause.heart" });
                Save(host, career);

                // The script buries him, then steps to the new stone and reads it, then turns to
                // the book of the dead.
                string cemetery = host.Run(Enter + ToKeeper + "ui; key E; ui; click Bury " + name + "; ui; click Bury him; ui; wait 6; ui; click Leave; "
                    + "hold W 0.8; ui; key E; ui; click Leave; mouse 75 0; hold W 2.5; ui; key E; ui");
                Assert.Contains("E — talk to the gravekeeper", cemetery);
                Assert.Contains("Your school's fighters rest here. Awaiting burial: 1.\n[Bury " + name + "]\n[The book of the dead]\n[Leave]", cemetery);
                Assert.Contains("Bury " + name + "? He will not come back — this keeps his memory.\n[Bury him]\n[Back]", cemetery);
                Assert.DoesNotContain("GladiatorManager_Dialogue", From(cemetery, "click Bury him").Substring(0, From(cemetery, "click Bury him").IndexOf("> wait 6")));
                Assert.Contains(name + " rests in peace.\n[Leave]", cemetery);
                Assert.Contains("Gladiators' cemetery\nE — read the gravestone", cemetery); // the new stone stands
                Assert.Contains("Gravestone\n" + name + " †\nLevel 1 · 2 wins · 1 losses · 0 draws", cemetery);
                Assert.Contains("Fell on day 1: pierced heart (killed by Brutus)", cemetery);
                Assert.Contains("Book of the dead\nPage 1 of 1\n† " + name + "  —  Lv 1 · 2 wins / 1 losses · fell on day 1", cemetery);
                // The burial stores a grave record under his name.
                Assert.Equal(name, (string)Career(host)["Graves"][0]["Name"]);

                // In the hall: the support sign and its window first, then the fighter's story,
                // then the roll of fame.
                string hall = host.Run(Enter + ToHallSign + "ui; key E; ui; state; click DonationAlerts; click Close; state; "
                    + "mouse 45.2 0; hold W 2.4; mouse -18.9 0; hold W 2; mouse -24.2 0; hold W 2.2; ui; key E; ui; click Leave; "
                    + "mouse -61.25 0; hold W 0.4; ui; key E; ui");
                Assert.Contains("E — Support the developer", hall);
                Assert.Contains("SUPPORT THE DEVELOPER ❤", hall);
                Assert.Contains("[DonationAlerts]\n[Close]", hall);
                Assert.Contains("cursor None", From(hall, "key E")); // the window frees the cursor
                Assert.Contains("[Application.OpenURL] https://www.donationalerts.com/", hall);
                Assert.Contains("cursor Locked", From(hall, "click Close"));
                Assert.Contains("Hall of Fame\nE — the fighter's story", hall);
                Assert.Contains("Hall of Fame\n" + name + " †\nLevel 1 · 2 wins", hall);
                Assert.Contains("Hall of Fame\nE — the roll of fame", hall);
                Assert.Contains("Roll of fame\nThe school's greatest fighters:\n1. " + name + " †  —  fame 23 · wins 2 · lv 1", hall);

                // His portrait, painted for the hall, is a PNG: signature, a 256 × 320 header, an end chunk.
                string png = Directory.GetFiles(Path.GetDirectoryName(CareerPath(host)), "*.png", SearchOption.AllDirectories).Single();
                byte[] b = File.ReadAllBytes(png);
                // The fixed 8-byte PNG signature.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, b.Take(8).ToArray());
                // The first chunk's type starts at byte 12, after the signature and its 4-byte
                // length.
                Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(b, 12, 4));
                // IHDR data starts at byte 16: width, then height, each a big-endian 4-byte
                // integer.
                Assert.Equal(new byte[] { 0, 0, 1, 0, 0, 0, 1, 64 }, b.Skip(16).Take(8).ToArray());
                // The last chunk's type sits 8 bytes from the end because its 4-byte CRC follows
                // it.
                Assert.Equal("IEND", System.Text.Encoding.ASCII.GetString(b, b.Length - 8, 4));
            }
        }

        [Fact]
        public void E9_Yard_AssignCancelAssign_PaidAfterSleep()
        {
            using (var host = new HostRun())
            {
                string name = Hire(host);
                // The script assigns Weights, reopens his row, cancels it, assigns Running, then
                // walks to the bed and sleeps so the night pays out.
                string log = host.Run(Enter + ToYardMaster + "ui; key E; ui; click " + name + "; ui; click Weights*; ui; key E; ui; click " + name + "*; click Cancel*; ui; "
                    + "click Running*; mouse 64.9 0; hold W+LeftShift 3.6; mouse -29.5 0; hold W+LeftShift 2.3; hold W 0.8; key E; click Go to sleep; wait 8");
                Assert.Contains("E — talk to the drill master", log);
                Assert.Contains("Nobody trains today.\n[" + name + "]\n[Leave]", log);
                Assert.Contains("[Weights  strength, max HP]", log);
                Assert.Contains("Assigned: Weights", log);
                Assert.Contains(name + " — Weights\n[" + name + "  ·  Weights]", log);
                Assert.Contains("Training cancelled.", log);
                Assert.Contains("[Day] the merchant slept: day 2", log);
                var progress = Career(host)["Gladiators"][0]["Progress"];
                // Only Running was in place at night, paying 1 speed and 0.3 endurance. The
                // assignment is cleared once paid.
                Assert.Equal(1f, (float)progress["Speed"], 3);
                Assert.Equal(0.3f, (float)progress["Endurance"], 3);
                Assert.Equal(0f, (float)progress["Strength"]); // the cancelled weights paid nothing
                Assert.Equal(JTokenType.Null, progress["Training"].Type);
            }
        }
    }

    /// <summary>The night's rule behind E6, in-process.</summary>
    public class SleepRuleTests : TestBed
    {
        [Fact]
        public void Sleep_NextDay_NewMarket_LightWoundsTickHeavyOnesWait_OnlyOnce()
        {
            // The same night as E6, run in-process on a fresh TestBed session.
            var game = Session();
            var g = Hire(game);
            g.Injuries.Add(new InjuryRecord { Region = BodyRegion.Chest, State = InjuryState.Cut, DaysLeft = 1 });
            g.Injuries.Add(new InjuryRecord { Region = BodyRegion.ThighL, State = InjuryState.Fractured, DaysLeft = 5 });
            var offers = game.State.Market.Select(o => o.Gladiator.Id).ToList();
            Assert.True(game.Sleep(1).Ok);
            Assert.Equal(2, game.State.Day);
            Assert.Equal(5, game.State.Market.Count);
            Assert.Empty(game.State.Market.Select(o => o.Gladiator.Id).Intersect(offers));
            // The one-day cut is gone and the five-day fracture is untouched.
            Assert.Equal(5, Assert.Single(g.Injuries).DaysLeft);
            // Sleeping day 1 again after the day moved on is refused with err.gone and the day
            // stays 2, so a night cannot be slept twice.
            Assert.Equal("err.gone", game.Sleep(1).Error);
            Assert.Equal(2, game.State.Day);
        }
    }
}
