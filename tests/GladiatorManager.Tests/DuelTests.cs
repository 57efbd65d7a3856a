/*
 * Plays one full duel through the scripted host: open the hub, hire an offer, start a battle from
 * the arena tab, wait for the result screen, then press Tab. The log is checked for the built
 * arena, the running battle, an injury change and a result screen that leads back to the hub. The
 * saved slot must show one day passed and exactly one battle resolved.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GladiatorManager.Tests
{
    /// <summary>Job C1 through Host.exe: a duel from the hub's arena tab and back.</summary>
    public class DuelTests
    {
        [Fact]
        public void C1_DuelFromTheArenaTab_ResultOnce_BackToTheHub()
        {
            using (var host = new HostRun().FreeSchool())
            {
                string log = host.Run("wait 0.5; click Close; click GLADIATOR MANAGER; wait 0.5; click Market; click HIRE*; click Arena; wait 0.5; "
                    + "click START*; " + HostRun.WaitForTheResult + "; ui; key Tab; wait 1; ui");
                Assert.Contains("[Arena] built: centre", log);
                Assert.Contains("spectators", log);
                Assert.Contains("[Arena] Battle running", log);
                Assert.Matches(@"\[Injury\] \w+: \w+ Healthy→", log);
                // From the result screen's dump onwards, so the verdict and XP checks cannot match
                // text logged earlier in the run.
                string result = log.Substring(log.IndexOf("-- GladiatorManager_Result"));
                Assert.Matches("VICTORY|DEFEAT|DRAW", result);
                Assert.Contains("XP", result);
                // Only what follows the Tab key press counts, which proves that Tab is what
                // returned the player to the hub.
                Assert.Contains("-- GladiatorManager_Hub", result.Substring(result.IndexOf("> key Tab")));
                Assert.DoesNotMatch(@"\[Error\s*:Gladiator Manager\] \[", log);

                var save = JObject.Parse(File.ReadAllText(Path.Combine(host.DataDir, "slot1.json")));
                // The game starts on day 1, so 2 means the duel advanced the calendar exactly
                // once.
                Assert.Equal(2, (int)save["Day"]);
                Assert.Equal(1, (int)save["BattlesFought"]);
                Assert.Single((JArray)save["ResolvedBattleIds"]);
            }
        }
    }
}
