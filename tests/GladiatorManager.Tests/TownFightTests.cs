using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GladiatorManager.Domain;
using GladiatorManager.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using static GladiatorManager.Tests.TownTests;

namespace GladiatorManager.Tests
{
    /// <summary>
    /// Jobs C3 and C4 from the town's arena master through Host.exe, and the boss team's rule in-process.
    /// Between two runs the story's save is opened with the mod's own rules (hiring, the round, the
    /// prepared opponent), as the school and the master's menu would have left it.
    /// </summary>
    public class TownFightTests : TestBed
    {
        // From the arena gate's anchor (facing north) to the master, 45° to the right.
        const string GateToMaster = "mouse 18.75 0; hold W 0.8; ";

        /// <summary>A new story with <paramref name="men"/> hired; the save as GameSession.</summary>
        GameSession Story(HostRun host, int men)
        {
            host.Run(Enter);
            var game = Session(endless: true, path: CareerPath(host));
            game.State.Gold = 5000;
            while (game.State.Gladiators.Count < men) Assert.True(game.BuyGladiator(game.State.Market[0].Gladiator.Id).Ok);
            game.State.Gold = 500;
            game.Save();
            return game;
        }

        [Fact]
        public void C3_TeamFight_ThreeAgainstTwo_ResultListsEveryFighter_BackInTown()
        {
            using (var host = new HostRun())
            {
                var game = Story(host, 3);
                // Round 3 may bring a group; the master's menu would show the one prepared here.
                game.Career.Round = 3;
                BattleSession s;
                do { game.State.Pending.Clear(); s = game.PrepareEndless(); } while (s.TeamOpponents.Count != 1);
                string[] ours = game.State.Gladiators.Select(g => Names.Get(g.NameIndex, false)).ToArray();
                string[] foes = { GameSession.FullName(s.Opponent, false), GameSession.FullName(s.TeamOpponents[0].Opponent, false) };

                string log = host.Run(Enter + ToMaster + "key E; click Endless mode; click [  ]*; click [  ]*; ui; click Fight: 3 against 2; "
                    + "wait 12; state; " + HostRun.WaitForTheResult + "; ui; key Tab; wait 1; state; ui");
                Assert.Contains("Fight 3: a group of 2 is waiting.", log);
                Assert.All(ours, n => Assert.Contains("[[x] " + n + "  lvl", log));
                string fight = From(log, "state");
                Assert.Equal(5, Regex.Matches(fight.Substring(0, fight.IndexOf("> " + HostRun.WaitForTheResult)), @"^unit .* (Red|Blue) health", RegexOptions.Multiline).Count);
                Assert.Contains("[Campaign] stage → TeamBattle", log);
                string result = From(log, HostRun.WaitForTheResult);
                Assert.Matches("VICTORY|DEFEAT|DRAW", result);
                // The versus line names every fighter: the leader first, the ticked companions, then the foes.
                var versus = Regex.Match(result, @"\n(\w+, \w+, \w+) vs (.+)\n");
                Assert.True(versus.Success, result);
                Assert.StartsWith(ours[0] + ", ", versus.Groups[1].Value);
                Assert.Equal(ours.OrderBy(n => n), versus.Groups[1].Value.Split(new[] { ", " }, 0).OrderBy(n => n));
                Assert.Equal(string.Join(", ", foes), versus.Groups[2].Value);
                Assert.Contains("Battle #3 · next: #4", result);
                Assert.DoesNotMatch(@"\[Error\s*:Gladiator Manager\]", log);

                // Back in town, 3 m south of the arena gate, with the next round in the HUD and the save.
                float[] walker = Walker(From(log, "key Tab"));
                Assert.Equal(new[] { 0f, 34.8f, 0f }, new[] { walker[0], walker[2], walker[3] });
                Assert.Contains("Endless arena: battle #4", From(log, "key Tab"));
                var save = JObject.Parse(System.IO.File.ReadAllText(CareerPath(host)));
                Assert.Equal(4, (int)save["Endless"]["Round"]);
                Assert.Contains("squad:" + s.SessionId, save["ResolvedBattleIds"].Select(t => (string)t));
                var entry = save["Endless"]["History"].Single();
                Assert.Equal(500 + (int)entry["Gold"], (int)save["Gold"]); // the purse, once
            }
        }

        [Fact]
        public void C2_EndlessRound_TheFifthBringsAChampion_PaidOnce_Recorded()
        {
            using (var host = new HostRun())
            {
                var game = Story(host, 1);
                game.Career.Round = 5;
                game.Save();
                string log = host.Run(Enter + ToMaster + "key E; click Endless mode; wait 0.5; ui; click Fight!; " + HostRun.WaitForTheResult + "; ui; key Tab; wait 1; ui");
                Assert.Contains("battle #5. Who will you send?  CHAMPION:", From(log, "ui"));
                string result = From(log, HostRun.WaitForTheResult);
                Assert.Matches("VICTORY|DEFEAT|DRAW", result);
                Assert.Contains("Battle #5 · next: #6", result);
                // Hits landed are the blows his skill counted until the verdict, and at most one already on its
                // way per weapon in hand (a draw leaves both men fighting on).
                int landed = int.Parse(Regex.Match(result, @"Hits: (\d+) landed").Groups[1].Value);
                if (!result.Contains("DRAW")) Assert.InRange(landed - int.Parse(Regex.Match(log, @"Skills in action: hits (\d+)").Groups[1].Value), 0, 2);
                Assert.Contains("Endless arena: battle #6", From(log, "key Tab"));
                var save = JObject.Parse(System.IO.File.ReadAllText(CareerPath(host)));
                Assert.Equal(6, (int)save["Endless"]["Round"]);
                var entry = save["Endless"]["History"].Single();
                Assert.True((bool)entry["Champion"]);
                Assert.Equal(500 + (int)entry["Gold"], (int)save["Gold"]); // the purse, once
            }
        }

        [Fact]
        public void C4_CampaignLevel1_FromTheTown_AWinOpensTheNextLevel_ALossCountsADefeat()
        {
            using (var host = new HostRun())
            {
                var game = Story(host, 1);
                // A seasoned fighter with a club from the smith, for the warm-up.
                game.State.Gladiators[0].Level = 10;
                Assert.True(game.BuyItem("tribal_club").Ok);
                Assert.True(game.Equip(game.State.Gladiators[0].Id, game.State.Inventory.Single().InstanceId).Ok);
                game.State.Gold = 500;
                game.Save();
                string log = host.Run(Enter + ToMaster + "key E; click Campaign; click ► Chapter I*; ui; click ► 1.*; ui; click Fight!; "
                    + HostRun.WaitForTheResult + "; ui; key Tab; wait 1; " + GateToMaster + "key E; click Campaign; click ► Chapter I*; ui");
                Assert.Contains("[► 1. The First Club]\n[· 2. Stone Axe] (off)", log);
                // A campaign level pays no purse on a defeat, and its menu says so.
                Assert.Contains("Victory: 60 gold and 40 XP · defeat or draw: 0 gold", From(log, "click ► 1."));
                Assert.Contains("[Campaign] stage → Duel", log);
                // The man may win or not (two club blows to the head knock anyone out); a defeat or a draw pays nothing.
                string outcome = Regex.Match(log, @"\[Campaign\] tribal level 1: (\w+); completed").Groups[1].Value;
                bool won = outcome == "Win";
                Assert.Contains("[Campaign] tribal level 1: " + outcome + "; completed " + (won ? 1 : 0) + "/10", log);
                Assert.Contains(won ? "VICTORY" : outcome == "Loss" ? "DEFEAT" : "DRAW", From(log, HostRun.WaitForTheResult));
                Assert.Contains((won ? "+60" : "+0") + " gold", From(log, HostRun.WaitForTheResult));
                string menu = From(log, "click Campaign");
                menu = menu.Substring(menu.LastIndexOf("Fights won", System.StringComparison.Ordinal));
                Assert.StartsWith(won ? "Fights won: 1 of 10.\n[★ 1. The First Club] (off)\n[► 2. Stone Axe]\n[· 3. The Spear] (off)"
                    : "Fights won: 0 of 10.\n[► 1. The First Club]\n[· 2. Stone Axe] (off)", menu);
                var save = JObject.Parse(System.IO.File.ReadAllText(CareerPath(host)));
                Assert.Equal(won ? 1 : 0, (int)save["Campaign"]["tribal"]["Completed"]);
                Assert.Equal(won ? 0 : 1, (int)save["Campaign"]["tribal"]["Defeats"]);
                Assert.Equal(won ? 500 + 60 : 500, (int)save["Gold"]); // paid once, a defeat pays nothing
            }
        }

        /// <summary>Level 10 after the sacrifice: the avengers are resolved man by man, the trophy and title once.</summary>
        [Fact]
        public void ResolveBossTeam_BuriesTheFallen_RewardsSurvivors_TrophyOnce_LossCountsADefeat()
        {
            var game = Session(endless: true);
            game.State.Gold = 5000;
            var chosen = Hire(game);
            var a = Hire(game);
            var b = Hire(game);
            game.Chapter(CampaignData.Tribal).Completed = 9;
            var s = game.PrepareCampaign(CampaignData.Tribal, 10);
            game.SetupBossFight(s, chosen.Id);
            Assert.True(s.Sacrifice);
            Assert.Equal(new[] { a.Id, b.Id }, s.Allies);
            Assert.Equal(CampaignData.BossHealth(2), s.Opponent.BaseStats.Health);

            // The scripted strike: the chosen man falls first, and the sacrifice is remembered.
            Assert.True(game.BeginBattle(s).Ok);
            var fatal = new BattleInjuryReport { Fatal = true, CauseKey = "cause.decapitation", Injuries = new List<InjuryRecord>() };
            Assert.True(game.ResolveBattle(s.SessionId, DuelResult.Loss, fatal).Died);
            Assert.True(game.Chapter(CampaignData.Tribal).Sacrificed);

            int gold = game.State.Gold, xpB = b.Xp, levelB = b.Level;
            var reports = new Dictionary<string, BattleInjuryReport>
            {
                [a.Id] = new BattleInjuryReport { Fatal = true, CauseKey = "cause.skull", Injuries = new List<InjuryRecord>() },
                [b.Id] = new BattleInjuryReport { Injuries = new List<InjuryRecord> { new InjuryRecord { Region = BodyRegion.Chest, State = InjuryState.Cut, DaysLeft = 2 } } }
            };
            var won = game.ResolveBossTeam(s, DuelResult.Win, reports);
            Assert.False(won.AlreadyRewarded);
            Assert.True(won.Died);
            Assert.Equal(s.RewardGold, won.Gold);
            Assert.Equal(gold + s.RewardGold, game.State.Gold);
            Assert.Null(game.Gladiator(a.Id));
            Assert.Equal("cause.skull", game.State.Fallen.Last().CauseKey);
            Assert.Equal(1, b.Wins);
            Assert.True(b.Level > levelB || b.Xp == xpB + s.RewardXp);
            Assert.Equal(InjuryState.Cut, Assert.Single(b.Injuries).State);
            Assert.Equal(CampaignData.TrophyId, Assert.Single(game.State.Inventory).DefId);
            Assert.Contains(CampaignData.BossTitle, game.State.Titles);
            var chapter = game.Chapter(CampaignData.Tribal);
            Assert.True(chapter.Done);
            Assert.Equal(10, chapter.Completed);
            Assert.Equal(0, game.NextLevel(CampaignData.Tribal));

            // The same fight again pays nothing.
            Assert.True(game.ResolveBossTeam(s, DuelResult.Win, reports).AlreadyRewarded);
            Assert.Single(game.State.Inventory);
            Assert.Equal(gold + s.RewardGold, game.State.Gold);

            // A lost attempt of another story: a defeat, the chapter stays open, no trophy.
            var other = Session(endless: true, path: System.IO.Path.Combine(Dir, "other.json"));
            other.State.Gold = 5000;
            var c2 = Hire(other);
            var ally = Hire(other);
            other.Chapter(CampaignData.Tribal).Completed = 9;
            var lost = other.PrepareCampaign(CampaignData.Tribal, 10);
            other.SetupBossFight(lost, c2.Id);
            var summary = other.ResolveBossTeam(lost, DuelResult.Loss, new Dictionary<string, BattleInjuryReport>());
            Assert.Equal(0, summary.Gold);
            Assert.Equal(1, ally.Losses);
            Assert.Equal(1, other.Chapter(CampaignData.Tribal).Defeats);
            Assert.False(other.Chapter(CampaignData.Tribal).Done);
            Assert.Empty(other.State.Inventory);
            Assert.Empty(other.State.Titles);
        }
    }
}
