/*
 * Drives GameSession directly for both the free school and the endless career, with no UI. Each
 * test changes State fields directly to set up its case, calls one operation, and checks its Ok or
 * Error result together with the gold, roster, market, inventory and day. Refused operations are
 * always checked again, to prove that gold and collections stayed exactly as they were.
 */
using System;
using System.IO;
using System.Linq;
using GladiatorManager.Domain;
using GladiatorManager.Persistence;
using GladiatorManager.Services;
using Xunit;

namespace GladiatorManager.Tests
{
    /// <summary>The school's and the endless career's rules, through GameSession.</summary>
    public class RuleTests : TestBed
    {
        [Fact]
        public void NewGame_Has500GoldFiveOffersAndSixSlots()
        {
            // Built by hand with the slot path; LoadOrCreate reports NoSave and writes the new
            // save at once.
            var game = new GameSession(new SaveManager(SlotPath), new EconomyConfig(), DefaultCatalog.Items());
            Assert.Equal(LoadResult.NoSave, game.LoadOrCreate());
            Assert.Equal(500, game.State.Gold);
            Assert.Equal(5, game.State.Market.Count);
            Assert.True(File.Exists(SlotPath));

            // The gold is large enough that only the roster limit can refuse a hire. Five hires, a
            // free refresh and one more hire fill all six slots.
            game.State.Gold = 100000;
            foreach (var o in game.State.Market.ToList()) Assert.True(game.BuyGladiator(o.Gladiator.Id).Ok);
            Assert.True(game.RefreshMarket(free: true).Ok);
            Assert.True(game.BuyGladiator(game.State.Market[0].Gladiator.Id).Ok);
            Assert.Equal(6, game.State.Gladiators.Count);
            // The seventh hire is refused with err.roster, and the roster stays at six.
            Assert.Equal("err.roster", game.BuyGladiator(game.State.Market[0].Gladiator.Id).Error);
            Assert.Equal(6, game.State.Gladiators.Count);
        }

        [Fact]
        public void HireAndSell_PayAndRefund_AndHiringWithoutGoldChangesNothing()
        {
            var game = Session();
            var offer = game.State.Market.OrderBy(o => o.Price).First();
            // One gold short of the cheapest offer, so the price is the only thing that can refuse
            // the hire.
            game.State.Gold = offer.Price - 1;
            Assert.Equal("err.gold", game.BuyGladiator(offer.Gladiator.Id).Error);
            Assert.Equal(offer.Price - 1, game.State.Gold);
            Assert.Empty(game.State.Gladiators);
            Assert.Contains(offer, game.State.Market);

            game.State.Gold = 500;
            Assert.True(game.BuyGladiator(offer.Gladiator.Id).Ok);
            Assert.Equal(500 - offer.Price, game.State.Gold);
            Assert.Equal(offer.Gladiator.Id, game.State.Gladiators.Single().Id);
            // The hired offer leaves the market, taking it from 5 offers to 4.
            Assert.Equal(4, game.State.Market.Count);

            Assert.True(game.SellGladiator(offer.Gladiator.Id).Ok);
            // The refund is half the price under Math.Round's round-half-to-even: a price of 85
            // refunds 42.
            Assert.Equal(500 - offer.Price + (int)Math.Round(offer.Price * 0.5), game.State.Gold);
            Assert.Empty(game.State.Gladiators);
        }

        [Fact]
        public void MarketRefresh_Costs25AndBringsFiveNewOffers()
        {
            var game = Session();
            var before = game.State.Market.Select(o => o.Gladiator.Id).ToList();
            Assert.True(game.RefreshMarket().Ok);
            Assert.Equal(475, game.State.Gold);
            Assert.Equal(5, game.State.Market.Count);
            Assert.Empty(game.State.Market.Select(o => o.Gladiator.Id).Intersect(before));

            game.State.Gold = 24;
            var now = game.State.Market.ToList();
            Assert.Equal("err.gold", game.RefreshMarket().Error);
            Assert.Equal(24, game.State.Gold);
            // The market is compared item by item against the copy taken before the refused
            // refresh, so both order and contents must be unchanged.
            Assert.Equal(now, game.State.Market);
        }

        [Fact]
        public void Forge_BuysRefusesLockedEquipsUnequipsAndSells()
        {
            var game = Session();
            var g = Hire(game);
            game.State.Gold = 500;
            // A second session, the endless career, saved to its own file, where the gladius is
            // still locked.
            var career = Session(endless: true, path: Path.Combine(Dir, "career.json"));
            int gold = career.State.Gold;
            Assert.Equal("err.locked", career.BuyItem("gladius").Error);
            Assert.Equal(gold, career.State.Gold);
            Assert.Empty(career.State.Inventory);

            Assert.True(game.BuyItem("stoneaxe").Ok);
            // The stone axe costs 70 (500 − 430) and sells back for 35 (430 + 35 = 465).
            Assert.Equal(430, game.State.Gold);
            var axe = game.State.Inventory.Single();
            Assert.True(game.Equip(g.Id, axe.InstanceId).Ok);
            Assert.Equal(axe.InstanceId, g.Equipment[EquipmentSlot.MainHand]);
            Assert.Equal(g.Id, axe.EquippedBy);
            // A worn item cannot be sold until it is unequipped.
            Assert.Equal("err.equipped", game.SellItem(axe.InstanceId).Error);

            Assert.True(game.Unequip(g.Id, EquipmentSlot.MainHand).Ok);
            Assert.False(g.Equipment.ContainsKey(EquipmentSlot.MainHand));
            Assert.Null(axe.EquippedBy);
            Assert.True(game.SellItem(axe.InstanceId).Ok);
            Assert.Equal(465, game.State.Gold);
            Assert.Empty(game.State.Inventory);
            // The same gladius that was locked in the career can be bought in the free school.
            Assert.True(game.BuyItem("gladius").Ok);
        }

        /// <summary>
        /// An ordinary injury that heals in 3 days.
        /// </summary>
        static InjuryRecord Cut(BodyRegion r) => new InjuryRecord { Region = r, State = InjuryState.Cut, DaysLeft = 3 };
        /// <summary>
        /// A permanent loss with no healing time.
        /// </summary>
        static InjuryRecord Lost(BodyRegion r) => new InjuryRecord { Region = r, State = InjuryState.Severed, Permanent = true };

        [Fact]
        public void Heal_OneFreeADayThen100And250PerPermanentInjury()
        {
            var game = Session();
            var g = Hire(game);
            game.State.Gold = 1000;
            g.Injuries.AddRange(new[] { Cut(BodyRegion.ForearmL), Cut(BodyRegion.Head), Lost(BodyRegion.HandR) });
            // Two cuts are covered by the day's free ordinary heal, and one permanent injury costs
            // 250.
            var q = game.QuoteHeal(g.Id);
            Assert.Equal(2, q.Ordinary);
            Assert.True(q.OrdinaryFree);
            Assert.Equal(250, q.Total);
            Assert.True(game.Heal(g.Id, out _).Ok);
            Assert.Equal(750, game.State.Gold);
            Assert.Empty(g.Injuries);

            g.Injuries.AddRange(new[] { Cut(BodyRegion.Chest), Lost(BodyRegion.HandL), Lost(BodyRegion.FootR) });
            Assert.False(game.QuoteHeal(g.Id).OrdinaryFree);
            // The free heal was used earlier the same day, so the cut costs 100: 100 + 2 × 250 =
            // 600, and 750 − 600 = 150.
            Assert.True(game.Heal(g.Id, out var paid).Ok);
            Assert.Equal(600, paid.Total);
            Assert.Equal(150, game.State.Gold);

            g.Injuries.Add(Lost(BodyRegion.HandL));
            // 150 is short of 250, so the heal is refused and the injury stays.
            Assert.Equal("err.gold", game.Heal(g.Id, out _).Error);
            Assert.Equal(150, game.State.Gold);
            Assert.Single(g.Injuries);

            g.Injuries.Clear();
            // Sleeping through the current day starts a new day, which makes the next ordinary
            // heal free again.
            Assert.True(game.Sleep(game.State.Day).Ok);
            g.Injuries.Add(Cut(BodyRegion.Chest));
            Assert.Equal(0, game.QuoteHeal(g.Id).Total);
        }

        [Fact]
        public void PaidTraining_Costs80ThenGrows16Percent_AndRaisesStatsAtOnce()
        {
            var game = Session(endless: true);
            var g = Hire(game);
            float health = g.BaseStats.Health;
            // A first paid session costs 80 and at once adds 12 health.
            Assert.Equal(80, game.TrainingCost(g));
            int gold = game.State.Gold;
            Assert.True(game.Train(g.Id).Ok);
            Assert.Equal(gold - 80, game.State.Gold);
            Assert.Equal(1, g.Training);
            Assert.Equal(health + 12f, g.BaseStats.Health, 3);
            Assert.Equal(95, game.TrainingCost(g));

            // 94 is one short of the next session's 95, so this training is refused.
            game.State.Gold = 94;
            Assert.Equal("err.gold", game.Train(g.Id).Error);
            Assert.Equal(94, game.State.Gold);
            Assert.Equal(1, g.Training);
        }

        [Fact]
        public void YardTraining_PaysOnSleepOnce()
        {
            var game = Session();
            var g = Hire(game);
            Assert.True(game.AssignTraining(g.Id, TrainingKind.Running).Ok);
            Assert.True(game.IsTraining(g));
            // A fighter cannot be assigned a second yard training while one is already running.
            Assert.Equal("train.already", game.AssignTraining(g.Id, TrainingKind.Running).Error);
            Assert.Equal(0f, g.Progress.Speed);

            // Sleep takes the day it is meant to end. Here it pays the running session: speed +1,
            // endurance +0.3 and 15 XP, then clears the assignment.
            Assert.True(game.Sleep(1).Ok);
            Assert.Equal(2, game.State.Day);
            Assert.Equal(1f, g.Progress.Speed, 3);
            Assert.Equal(0.3f, g.Progress.Endurance, 3);
            Assert.Equal(15, g.Xp);
            Assert.Null(g.Progress.Training);
            // The day is now 2, so sleeping through day 1 again is refused.
            Assert.Equal("err.gone", game.Sleep(1).Error);

            // No training is assigned any more, so this sleep changes neither stats nor XP.
            Assert.True(game.Sleep(2).Ok);
            Assert.Equal(1f, g.Progress.Speed, 3);
            Assert.Equal(15, g.Xp);
        }

        [Fact]
        public void Battle_PaysItsRewardOnce()
        {
            var game = Session();
            var g = Hire(game);
            // Asking again for the same fighter and tier returns the same prepared battle, not a
            // new one.
            var s = game.GetOrPrepare(g.Id, Difficulty.Medium);
            Assert.Same(s, game.GetOrPrepare(g.Id, Difficulty.Medium));
            // The medium reward lies between 150 and 250 and is a multiple of 5.
            Assert.InRange(s.RewardGold, 150, 250);
            Assert.Equal(0, s.RewardGold % 5);
            Assert.True(game.BeginBattle(s).Ok);
            int gold = game.State.Gold;

            // A win pays the reward, counts the win, advances the day and clears the active
            // battle.
            var won = game.ResolveBattle(s.SessionId, DuelResult.Win);
            Assert.Equal(s.RewardGold, won.Gold);
            Assert.Equal(gold + s.RewardGold, game.State.Gold);
            Assert.Equal(1, g.Wins);
            Assert.Equal(2, game.State.Day);
            Assert.Null(game.State.Active);
            Assert.Equal(BattleState.Rewarded, s.State);

            // Resolving the same battle again is flagged AlreadyRewarded and pays nothing.
            var again = game.ResolveBattle(s.SessionId, DuelResult.Win);
            Assert.True(again.AlreadyRewarded);
            Assert.Equal(0, again.Gold);
            Assert.Equal(gold + s.RewardGold, game.State.Gold);
            Assert.Equal(1, g.Wins);
            // A battle that has been rewarded cannot be started again.
            Assert.Equal("err.gone", game.BeginBattle(s).Error);
        }

        [Fact]
        public void EndlessRounds_ChampionOnTheFifth_PursePaidOnce_History()
        {
            var game = Session(endless: true);
            var g = Hire(game);
            for (int round = 1; round <= 5; round++)
            {
                var s = game.PrepareEndless();
                // Until the prepared round is resolved, PrepareEndless keeps returning the same
                // session, and only round 5 is a champion's.
                Assert.Same(s, game.PrepareEndless());
                Assert.Equal(round, s.Round);
                Assert.Equal(round == 5, s.Champion);
                s.GladiatorId = g.Id;
                Assert.True(game.BeginBattle(s).Ok);
                int gold = game.State.Gold;
                var won = game.ResolveBattle(s.SessionId, DuelResult.Win);
                Assert.Equal(round + 1, won.NextRound);
                Assert.Equal(gold + s.RewardGold, game.State.Gold);
                // A repeated resolve of each round pays no second purse.
                Assert.True(game.ResolveBattle(s.SessionId, DuelResult.Win).AlreadyRewarded);
                Assert.Equal(gold + s.RewardGold, game.State.Gold);
            }
            var c = game.Career;
            // After five wins the career waits on round 6, and its history holds one entry per
            // round.
            Assert.Equal(6, c.Round);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, c.History.Select(h => h.Round));
            Assert.Equal(5, c.History.Single(h => h.Champion).Round);
            Assert.Equal(1, c.Stats.ChampionsDefeated);
            Assert.Equal(5, c.Stats.Wins);
            // The career's earned gold equals the sum of the purses recorded in its history.
            Assert.Equal(c.History.Sum(h => h.Gold), c.Stats.GoldEarned);
        }

        [Fact]
        public void Bankruptcy_NoFighterAndNoMoneyToHire_EndsTheCareer()
        {
            var game = Session(endless: true);
            // A fresh career with no fighter still has the gold to hire, so it is not bankrupt.
            var status = game.UpdateBankruptcy();
            Assert.False(status.Bankrupt);
            Assert.Equal("bk.canHire", status.ReasonKey);

            // With no fighter and no gold nobody can be hired, which makes the career bankrupt.
            game.State.Gold = 0;
            status = game.UpdateBankruptcy();
            Assert.True(status.Bankrupt);
            Assert.Equal("bk.broke", status.ReasonKey);
            Assert.True(game.Career.Bankrupt);
            Assert.Null(game.PrepareEndless());
            // A new endless session loads the same career and finds the bankruptcy saved, so it is
            // permanent.
            Assert.True(Session(endless: true).Career.Bankrupt);
        }
    }
}
