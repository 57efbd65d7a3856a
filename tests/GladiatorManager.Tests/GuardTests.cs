using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GladiatorManager.Tests
{
    /// <summary>
    /// Job C6 through Host.exe: a duel cannot be left, and a battle cut short is recovered. The school's
    /// fighter wears a helmet from its forge: one cut to a bare head can knock a man out in the first
    /// seconds, and the duel must still be on when the player acts (the fight starts 6 s after START).
    /// </summary>
    public class GuardTests : TestBed
    {
        private const string ToTheDuel = "wait 0.5; click Close; click GLADIATOR MANAGER; wait 0.5; click Arena; wait 0.5; click START*; ";

        private HostRun School()
        {
            var host = new HostRun().FreeSchool();
            var game = Session(path: Path.Combine(host.DataDir, "slot1.json"));
            var man = Hire(game);
            Assert.True(game.BuyItem("ancienthelmet2").Ok);
            Assert.True(game.Equip(man.Id, game.State.Inventory.Single().InstanceId).Ok);
            return host;
        }

        [Fact]
        public void C6_EscapeMenuExitsAreRefusedDuringTheDuel()
        {
            using (var host = School())
            {
                string log = host.Run(ToTheDuel + "wait 8; key Escape; click MAIN MENU; click END BATTLE; click RESUME; wait 0.5; state");
                Assert.Contains("[Guard] blocked during the duel: escape menu: main menu", log);
                Assert.Contains("[Guard] blocked during the duel: escape menu: end battle", log);
                Assert.Contains("scene Simulation_18_Arena, state BattleState", log);
            }
        }

        [Fact]
        public void C6_ABattleCutShortIsRecovered_InjuriesKept_SameOpponent()
        {
            using (var host = School())
            {
                // Quit after the first checkpoint, 5 s into the fight.
                string first = host.Run(ToTheDuel + "wait 12.5");
                string opponent = Regex.Match(first, @"\[Arena\] \w+ \(hp \d+, def \d+\) vs (\w+)").Groups[1].Value;
                string slot = Path.Combine(host.DataDir, "slot1.json");
                var active = JObject.Parse(File.ReadAllText(slot))["Active"];
                Assert.Equal("Running", (string)active["State"]);
                var checkpoint = ((JArray)active["CheckpointInjuries"]).Select(i => (string)i["Region"]).ToList();
                Assert.True((long)active["LastCheckpointUtc"] > 0);

                string second = host.Run("wait 0.5; click Close; click GLADIATOR MANAGER; wait 0.5; click Arena; wait 0.3; ui");
                Assert.Contains("ended without a result (the game closed during the battle)", second);
                Assert.Contains(opponent + "  ", second.Substring(second.IndexOf("Opponent")));
                var fighter = JObject.Parse(File.ReadAllText(slot))["Gladiators"][0];
                Assert.Equal(checkpoint, ((JArray)fighter["Injuries"]).Select(i => (string)i["Region"]).ToList());
            }
        }
    }
}
