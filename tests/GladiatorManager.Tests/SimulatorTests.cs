using System.Linq;
using System.Reflection;
using GladiatorManager.Services;
using Xunit;

namespace GladiatorManager.Tests
{
    /// <summary>The headless career simulator's bot and its generation check (GAPS slips 2 and 3).</summary>
    public class SimulatorTests : TestBed
    {
        static EndlessSimulator Simulator(GameSession game) =>
            new EndlessSimulator(game.Config, game.Endless, game.Catalog.Values.Where(i => !i.ChampionOnly));

        [Fact]
        public void Upgrade_GearsUpWithWhatTheMerchantSells()
        {
            var game = Session(endless: true);
            var g = Hire(game);
            game.State.Gold = 1000;
            typeof(EndlessSimulator).GetMethod("Upgrade", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Simulator(game), new object[] { game, g, 6, 100 });
            // 900 gold to spend and six steps: a piece in every slot, all from the merchant's stock.
            Assert.Equal(6, g.Equipment.Count);
            Assert.All(game.EquippedDefs(g), d => Assert.Contains(d, EquipmentUnlockManager.ForSale(game, game.Catalog.Values)));
        }

        [Fact]
        public void CheckGeneration_FindsNoProblemOnTeamRounds()
        {
            var game = Session(endless: true);
            Assert.Contains(Enumerable.Range(1, 60), n => game.PreviewEndless(n, 1000 + n).TeamOpponents.Count > 0);
            Assert.Empty(Simulator(game).CheckGeneration(Enumerable.Range(1, 60), null));
        }
    }
}
