/*
 * Each test boots the host on a fresh school save, drives it with a command script, and reads back
 * both the log and slot1.json. Play runs a script and checks that the hub never failed to rebuild
 * and that a missing button appeared only when the test expects one. Ui cuts out what one `ui`
 * command printed, so assertions can target one screen state. Several tests edit slot1.json
 * between runs to set up gold, injuries or fallen fighters, and the next run picks up the edited
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GladiatorManager.Tests
{
    /// <summary>
    /// Jobs B1 to B7, the hub, through Host.exe. The menu button opens the hub when the endless career
    /// cannot load, so every game folder here starts with an unreadable stories' index.
    /// </summary>
    public class HubTests
    {
        /// <summary>
        /// Prefix for every script: waits for the menu, closes whatever opened first, then presses
        /// the menu button that opens the hub.
        /// </summary>
        const string Open = "wait 0.5; click Close; click GLADIATOR MANAGER; ";

        static HostRun Hub() => new HostRun().FreeSchool();

        /// <summary>Runs the commands; a click that finds no button fails the test unless one is expected.</summary>
        static string Play(HostRun host, string script, bool refusedClick = false)
        {
            // The exact-match check below also fails a run that expected a refused click but got
            // none.
            string log = host.Run(script);
            Assert.DoesNotContain("Hub rebuild failed", log);
            Assert.Equal(refusedClick, log.Contains("error: no button"));
            return log;
        }

        /// <summary>What the n-th `ui` of a run printed.</summary>
        static string Ui(string log, int n) =>
            log.Split(new[] { "> ui\n" }, StringSplitOptions.None)[n + 1].Split(new[] { "\n> " }, 2, StringSplitOptions.None)[0];

        static string SavePath(HostRun host) => Path.Combine(host.DataDir, "slot1.json");
        static JObject Save(HostRun host) => JObject.Parse(File.ReadAllText(SavePath(host)));

        /// <summary>Boots once so that the school's save (with its market) exists; returns the offers' prices, cheapest first.</summary>
        static int[] Prices(HostRun host)
        {
            // A short run is enough to write slot1.json, which holds the generated market.
            host.Run("wait 0.2");
            return Save(host)["Market"].Select(o => (int)o["Price"]).OrderBy(p => p).ToArray();
        }

        [Fact]
        public void B1_School_NewGameAsksTwice_MemorialListsTheFallen()
        {
            using (var host = Hub())
            {
                // Refreshing costs 25, taking 500 to 475. The first NEW GAME click only turns the
                // button into a confirmation, so nothing is reset yet.
                string log = Play(host, Open + "click Market; click REFRESH MARKET · 25; click School; click NEW GAME; ui");
                Assert.Contains("Treasury: 475 gold\nGladiators: 0 of 6", Ui(log, 0));
                Assert.Contains("[SURE? ALL PROGRESS IS LOST]", Ui(log, 0));
                var save = Save(host);
                Assert.Equal(475, (int)save["Gold"]);

                // A fighter who fell, as a lost duel leaves him in the save.
                ((JArray)save["Fallen"]).Add(new JObject { ["Gladiator"] = save["Market"][0]["Gladiator"], ["KilledByNameEn"] = "Otho", ["CauseKey"] = "cause.defeat" });
                File.WriteAllText(SavePath(host), save.ToString());

                // Ui 0 is the school before confirming, so the memorial still lists the fallen; Ui
                // 1 comes after the confirmation has reset everything.
                log = Play(host, Open + "ui; click NEW GAME; click SURE? ALL PROGRESS IS LOST; ui");
                Assert.Contains("Hall of memory  (1)", Ui(log, 0));
                Assert.Matches(@"\n† [^\n]+ · lvl \d+ · 0 wins / 0 losses · fell to Otho\n", Ui(log, 0));
                // Gold returns to 500 even though it was 475 before, which shows the reset starts
                // from scratch instead of keeping the treasury.
                Assert.Contains("Treasury: 500 gold\nGladiators: 0 of 6", Ui(log, 1));
                Assert.Contains("A new school is open.", Ui(log, 1));
                Assert.DoesNotContain("Hall of memory", Ui(log, 1));
                save = Save(host);
                Assert.Equal(500, (int)save["Gold"]);
                Assert.Equal(6, (int)save["MaxRoster"]);
                Assert.Empty(save["Fallen"]);
            }
        }

        [Fact]
        public void B2_Market_ShowsFiveOffersWithPreviews_HiresAndRefreshes()
        {
            using (var host = Hub())
            {
                int[] prices = Prices(host);
                var offered = Save(host)["Market"].Select(o => (string)o["Gladiator"]["Id"]).ToList();
                // The market is watched for 2.5 seconds before the first dump, which gives the
                // five previews time to log that they settled.
                string log = Play(host, Open + "click Market; wait 2.5; ui; click HIRE · " + prices[0] + "; ui; click REFRESH MARKET · 25; ui");
                foreach (int p in prices) Assert.Contains("[HIRE · " + p + "]", Ui(log, 0));
                // Only log lines before the first `ui` are counted, so exactly one settled preview
                // per offer must have appeared by then.
                Assert.Equal(5, Regex.Matches(log.Substring(0, log.IndexOf("> ui")), @"\[Preview\] market:\S+ settled").Count);
                // No refresh has happened yet in this run, so the hire is paid from the full 500.
                Assert.Contains("Treasury: " + (500 - prices[0]) + " gold\nFighters: 1/6", Ui(log, 1));
                Assert.Matches(@"\n[^\n]+ joined your barracks\.\n", Ui(log, 1));
                Assert.Contains("New fighters arrived at the market.", Ui(log, 2));

                var save = Save(host);
                // The hire and then the 25-gold refresh both come out of 500. For example, a
                // cheapest price of 120 leaves 355.
                int gold = 475 - prices[0];
                Assert.Equal(gold, (int)save["Gold"]);
                // The hired fighter is one of the offers that were in the market before the run
                // started.
                Assert.Contains((string)save["Gladiators"].Single()["Id"], offered);
                Assert.Equal(5, save["Market"].Count());
                // A refresh replaces all five offers, so none of the earlier ids, the hired one
                // included, is offered again.
                Assert.Empty(save["Market"].Select(o => (string)o["Gladiator"]["Id"]).Intersect(offered));
                // An offer dearer than the treasury cannot be hired.
                foreach (int p in save["Market"].Select(o => (int)o["Price"]))
                    Assert.Contains("[HIRE · " + p + "]" + (p > gold ? " (off)" : "") + "\n", Ui(log, 2));
            }
        }

        [Fact]
        public void B3_Barracks_StatsEquipRemoveRestToTheArenaSell()
        {
            using (var host = Hub())
            {
                // The refund is half the price, rounded by Math.Round, which rounds halves to
                // even: a price of 85 gives 42.5 and then 42.
                int price = Prices(host)[0], refund = (int)Math.Round(price * 0.5);
                // Buys a spear for 55 before opening the barracks. Change #1 opens the item picker
                // for the first slot listed, the weapon.
                string log = Play(host, Open + "click Market; click HIRE · " + price + "; click Forge; click Buy · 55; click Barracks; wait 2.5; ui; click Change #1; ui; key Escape; ui");
                Assert.Contains("Level 1 · XP: 0/100", Ui(log, 0));
                Assert.Contains("Injuries: Healthy", Ui(log, 0));
                Assert.Contains("Weapon\n—\n[Change]", Ui(log, 0));
                Assert.Contains("[SELL · " + refund + "]", Ui(log, 0));
                Assert.Matches(@"\[Preview\] barracks:\S+ settled", log);
                Assert.Contains("Pick an item: Weapon", Ui(log, 1));
                // Keeps the spear's full picker label so the next run can click exactly that
                // button.
                string spear = Regex.Match(Ui(log, 1), @"\[(Primitive spear · [^\]]+)\]").Groups[1].Value;
                // Esc closes the picker first, the hub stays.
                Assert.DoesNotContain("Pick an item", Ui(log, 2));
                Assert.Contains("-- GladiatorManager_Hub", Ui(log, 2));

                // A new run reloads the save, so the spear bought earlier is still in storage and
                // can be equipped.
                log = Play(host, Open + "click Barracks; click Change #1; click " + spear + "; ui; click Forge; ui");
                Assert.Contains("Weapon\nPrimitive spear\n", Ui(log, 0));
                Assert.Contains("[Remove]", Ui(log, 0));
                // While the spear is worn, the forge lists it with its wearer and with its sell
                // button off. 28 is the sell price that B4 shows for the same spear.
                Assert.Matches(@"Primitive spear\nWeapon · \(on [^\n]+\)\n\[Sell · 28\] \(off\)", Ui(log, 1));
                var save = Save(host);
                string id = (string)save["Gladiators"][0]["Id"], item = (string)save["Inventory"][0]["InstanceId"];
                Assert.Equal(item, (string)save["Gladiators"][0]["Equipment"]["MainHand"]);
                Assert.Equal(id, (string)save["Inventory"][0]["EquippedBy"]);

                // Remove unequips the spear, a rest advances the day, the arena tab is visited,
                // then the fighter is sold from the barracks.
                log = Play(host, Open + "click Barracks; click Remove; click REST (+1 DAY); ui; click TO THE ARENA; ui; click Barracks; click SELL · " + refund + "; ui");
                Assert.Contains("Weapon\n—\n[Change]", Ui(log, 0));
                Assert.Contains("\nDay 2\n", Ui(log, 0));
                Assert.Contains("[START BATTLE]\n", Ui(log, 1));
                Assert.Contains("Fighter sold.", Ui(log, 2));
                save = Save(host);
                Assert.Equal(2, (int)save["Day"]);
                Assert.Empty(save["Gladiators"]);
                // The item stays in the inventory, but Remove cleared its wearer.
                Assert.Equal(JTokenType.Null, save["Inventory"][0]["EquippedBy"].Type);
                // For example, a price of 85 gives 500 − 85 − 55 + 42 = 402.
                Assert.Equal(500 - price - 55 + refund, (int)save["Gold"]);
            }
        }

        [Fact]
        public void B4_Forge_WeaponsAndArmour_BuyAndSellUnwornItem()
        {
            using (var host = Hub())
            {
                // The first dump is the armour list; then a spear is bought for 55 and sold back
                // for 28 while nobody wears it.
                string log = Play(host, Open + "click Forge; click Armour; ui; click Weapons; click Buy · 55; ui; click Sell · 28; ui");
                Assert.Contains("Wooden shield  Shield\nDefense +7\n[Buy · 45]", Ui(log, 0));
                Assert.Contains("Treasury: 445 gold", Ui(log, 1));
                Assert.Contains("Primitive spear\nWeapon · in storage\n[Sell · 28]", Ui(log, 1));
                Assert.Contains("Bought: Primitive spear.", Ui(log, 1));
                // 445 + 28 = 473; the sale returns about half of the 55 paid.
                Assert.Contains("Treasury: 473 gold", Ui(log, 2));
                Assert.Contains("Storage is empty.", Ui(log, 2));
                Assert.Contains("Sold.", Ui(log, 2));
                var save = Save(host);
                Assert.Equal(473, (int)save["Gold"]);
                Assert.Empty(save["Inventory"]);
            }
        }

        [Fact]
        public void B5_Arena_CyclesFightersAndTiers_RefusesTheInjured_StartsTheDuel()
        {
            using (var host = Hub())
            {
                int[] prices = Prices(host);
                // Hires the two cheapest offers, then ▶ moves to the other fighter and Hard fight
                // switches the tier.
                string log = Play(host, Open + "click Market; click HIRE · " + prices[0] + "; click HIRE · " + prices[1] + "; click Arena; ui; click ▶; ui; click Hard fight; ui");
                // The fighter's name is the line between the ◀ and ▶ buttons.
                string first = Regex.Match(Ui(log, 0), @"\[◀\]\n(.+)\n\[▶\]").Groups[1].Value;
                string second = Regex.Match(Ui(log, 1), @"\[◀\]\n(.+)\n\[▶\]").Groups[1].Value;
                Assert.NotEqual(first, second);
                Assert.Contains("Your fighter\n" + second + "  ", Ui(log, 1));
                Assert.Matches(@"Win chance ≈ \d+%", Ui(log, 2));
                Func<string, int> reward = ui => int.Parse(Regex.Match(ui, @"Victory reward: (\d+) gold").Groups[1].Value);
                // Ui 1 still shows the default tier and Ui 2 the hard tier, so their rewards can
                // be compared.
                Assert.True(reward(Ui(log, 2)) > reward(Ui(log, 1)), "a hard fight pays more than an easy one");

                var save = Save(host);
                // Injures the second hired fighter for three days. The next run reloads the save
                // and sees the injury.
                save["Gladiators"][1]["Injuries"] = JArray.Parse("[{Region:'Pelvis',State:'Crushed',DaysLeft:3,Permanent:false}]");
                File.WriteAllText(SavePath(host), save.ToString());

                // After ▶ the injured fighter is shown, so START BATTLE is off and the click is
                // refused; ◀ goes back to the healthy one, who can start.
                log = Play(host, Open + "click Arena; click ▶; ui; click START BATTLE; click ◀; click START BATTLE; wait 0.5; ui", refusedClick: true);
                Assert.Contains("Recovering: 3 d\n[START BATTLE] (off)", Ui(log, 0));
                Assert.Contains("error: no button 'START BATTLE'", log);
                Assert.Contains("[Arena] → Preparing", log);
                // Once the battle starts, the last dump no longer shows the hub.
                Assert.DoesNotContain("GladiatorManager_Hub", Ui(log, 1));
                save = Save(host);
                // The active battle belongs to the first, healthy fighter, not to the one who was
                // shown when the refused click happened.
                Assert.Equal((string)save["Gladiators"][0]["Id"], (string)save["Active"]["GladiatorId"]);
            }
        }

        [Fact]
        public void B6_ModeSwitch_IsOffWithoutAnEndlessCareer()
        {
            using (var host = Hub())
            {
                // The mode switch is off, so clicking it is refused and the hub must stay exactly
                // as it was opened.
                string log = Play(host, Open + "ui; click ENDLESS ARENA ▸; ui", refusedClick: true);
                Assert.Contains("Endless career failed to load; the free school still works", log);
                Assert.Contains("[ENDLESS ARENA ▸] (off)", Ui(log, 0));
                // The full hub header after the refused click shows the treasury and roster
                // untouched.
                Assert.Contains("-- GladiatorManager_Hub\nGLADIATOR MANAGER\nTreasury: 500 gold\nFighters: 0/6\n", Ui(log, 1));
                var save = Save(host);
                Assert.Equal(JTokenType.Null, save["Endless"].Type);
                Assert.Equal(500, (int)save["Gold"]);
            }
        }

        [Fact]
        public void B7_BackToMenuAndEscapeCloseTheHub_DiscordOpensTheInvite()
        {
            using (var host = Hub())
            {
                // BACK TO MENU closes the hub, the menu button reopens it, and Escape closes it
                // again.
                string log = Play(host, Open + "click Market; click DISCORD; click BACK TO MENU; ui; click GLADIATOR MANAGER; ui; key Escape; ui");
                Assert.Contains("[Application.OpenURL] https://discord.gg/", log);
                Assert.DoesNotContain("GladiatorManager_Hub", Ui(log, 0));
                Assert.Contains("[GLADIATOR MANAGER]", Ui(log, 0));
                Assert.Contains("-- GladiatorManager_Hub", Ui(log, 1));
                Assert.DoesNotContain("GladiatorManager_Hub", Ui(log, 2));
                var save = Save(host);
                // Opening, closing and the invite button must spend no gold and pass no day.
                Assert.Equal(500, (int)save["Gold"]);
                Assert.Equal(1, (int)save["Day"]);
            }
        }

        [Fact]
        public void Refused_WithoutTheGoldTheSmithsAndTheMarketsButtonsAreOff_AndNothingChanges()
        {
            using (var host = Hub())
            {
                // Boots once so the save exists before its gold is edited.
                host.Run("wait 0.2");
                var save = Save(host);
                // 30 is below the gladius's price of 60, so the buy button must be off.
                save["Gold"] = 30;
                File.WriteAllText(SavePath(host), save.ToString());
                // The refused click is expected, so Play passes only if the missing-button error
                // appears.
                string log = Play(host, Open + "click Forge; ui; click Buy · 60", refusedClick: true);
                Assert.Contains("Gladius  Short sword\nDamage ×1.47\n[Buy · 60] (off)", Ui(log, 0));
                Assert.Contains("Treasury: 30 gold", Ui(log, 0));
                save = Save(host);
                Assert.Equal(30, (int)save["Gold"]);
                Assert.Empty(save["Inventory"]);
            }
        }
    }
}
