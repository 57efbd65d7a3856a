/*
 * Drives the game host through scripted runs and checks the log it prints and the files it leaves
 * behind. The scripts cover the first load, the mod's main-menu entry and its Russian labels, the
 * once-only invite, and how hand-edited configs behave on the next start. Each test owns one
 * HostRun. Every Run call plays a semicolon-separated script and returns the printed log. The
 * tests rely on one run's files being what the next run reads.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GladiatorManager.Tests
{
    /// <summary>Jobs A1, A2, F1, G2 and G3, through Host.exe.</summary>
    public class StartTests
    {
        [Fact]
        public void A1_LoadsWritesItsConfigsAndTheSchoolSave()
        {
            using (var host = new HostRun())
            {
                // Half a second is long enough here for the plugin to load and write every config
                // and the first slot.
                string log = host.Run("wait 0.5");
                Assert.Contains("Gladiator Manager 0.2.0 loaded.", log);
                Assert.DoesNotContain("Harmony patching failed", log);
                // All five configs must exist after a first start. The file name is passed as the
                // assertion message, so a failure names the missing file.
                foreach (string f in new[] { "economy.json", "items.json", "injury.json", "endless.json", "weapon_balance.json" })
                    Assert.True(File.Exists(Path.Combine(host.PluginDir, f)), f);
                Assert.True(File.Exists(Path.Combine(host.DataDir, "slot1.json")));
                Assert.Contains("Gladiator Manager 0.2.0 loaded.", File.ReadAllText(Path.Combine(host.Game, "BepInEx", "LogOutput.log")));
            }
        }

        [Fact]
        public void A2_MenuButtonOpensTheStoryMenu_InTheGamesLanguage()
        {
            using (var host = new HostRun())
            {
                string log = host.Run("wait 0.5; ui; click GLADIATOR MANAGER; wait 0.5; ui");
                // The newline between the two labels pins the mod's entry directly after the
                // game's own START button in the ui dump.
                Assert.Contains("[START]\n[GLADIATOR MANAGER]", log);
                Assert.Contains("[Continue the story]", log);
                // The second argument goes to the host and switches the game to Russian; the mod's
                // menu must follow that language.
                string ru = host.Run("wait 0.5; ui", "--lang ru");
                Assert.Contains("[ШКОЛА ГЛАДИАТОРОВ]", ru);
                Assert.Contains("[Больше не показывать]", ru);
            }
        }

        [Fact]
        public void F1_DiscordInviteShowsOnceJoinsAndCanBeSwitchedOff()
        {
            using (var host = new HostRun())
            {
                // Close hides the invite for this run only, so nothing printed after the ui
                // command may show it.
                string first = host.Run("wait 0.5; click Close; ui");
                // If "> ui" was never echoed, IndexOf gives -1 and Substring throws, so a missing
                // echo fails the test instead of passing it.
                Assert.DoesNotContain("JOIN OUR DISCORD!", first.Substring(first.IndexOf("> ui")));
                // The invite appears again here because Close did not switch it off. Join opens
                // the invite link, and Don't show again removes the window.
                string second = host.Run("wait 0.5; click Join Discord; click Don't show again; ui");
                Assert.Contains("[Application.OpenURL] https://discord.gg/", second);
                Assert.DoesNotContain("[Don't show again]", second.Substring(second.IndexOf("> ui")));
                // A third run shows no invite at all, so the off switch was stored between runs.
                Assert.DoesNotContain("JOIN OUR DISCORD!", host.Run("wait 1; ui"));
            }
        }

        [Fact]
        public void G2_HandEditsAreKept_MissingItemsReturn_BrokenEconomyFallsBack()
        {
            using (var host = new HostRun())
            {
                // A first run writes the default items.json and economy.json so there is something
                // to edit.
                host.Run("wait 0.2");
                string items = Path.Combine(host.PluginDir, "items.json"), economy = Path.Combine(host.PluginDir, "economy.json");
                var list = JArray.Parse(File.ReadAllText(items));
                // The edited price on the first entry must survive the restart. The removed second
                // entry must be added back.
                list[0]["Price"] = 777;
                list.RemoveAt(1);
                File.WriteAllText(items, list.ToString());
                // Invalid JSON forces the economy loader onto its defaults.
                File.WriteAllText(economy, "{broken");

                string log = host.Run("wait 0.2");
                Assert.Contains("[Catalog] added 1 new items", log);
                Assert.Contains("economy.json is invalid, using defaults", log);
                Assert.Equal(777, (int)JArray.Parse(File.ReadAllText(items))[0]["Price"]);
                // The returned item is written into the file, once.
                Assert.Equal(list.Count + 1, JArray.Parse(File.ReadAllText(items)).Count);
                // A third run finds nothing missing and prints no catalog message, so the returned
                // item is written once and not every start.
                Assert.DoesNotContain("[Catalog] added", host.Run("wait 0.2"));
                // The fallback leaves the broken file exactly as the user left it instead of
                // overwriting it with defaults.
                Assert.Equal("{broken", File.ReadAllText(economy));
            }
        }
    }
}
