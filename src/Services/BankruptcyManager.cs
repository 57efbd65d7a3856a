using GladiatorManager.Domain;
using System;
using System.Linq;

namespace GladiatorManager.Services
{
    public class BankruptcyStatus
    {
        public bool Bankrupt;

        // Why the position is or is not desperate.
        public string ReasonKey;
        public int FitGladiators;
        public int Recovering;
        public int Maimed;
        public long Liquidity;
        public int CheapestHire;
    }

    public static class BankruptcyManager
    {
        public static BankruptcyStatus Evaluate(GameSession game)
        {
            var state = game.State;
            // Bankrupt stays false on every early return; only the final fallthrough sets it.
            var status = new BankruptcyStatus();

            // Mid-fight nothing is settled either way.
            if (state.Active != null && state.Active.State == BattleState.Running)
            {
                status.ReasonKey = "bk.inBattle";
                return status;
            }

            foreach (var g in state.Gladiators)
            {
                // Fit is tested first, so each fighter lands in exactly one bucket.
                if (game.IsFit(g)) status.FitGladiators++;
                else if (game.IsMaimed(g)) status.Maimed++;
                else status.Recovering++;
            }

            // A healthy fighter or one still recovering means the career goes on.
            if (status.FitGladiators > 0)
            {
                status.ReasonKey = "bk.fit";
                return status;
            }
            if (status.Recovering > 0)
            {
                status.ReasonKey = "bk.recovering";
                return status;
            }

            // Debt is clamped to zero so a negative balance does not cancel out the value of stock
            // and fighters.
            long gold = Math.Max(0, state.Gold);
            long stockValue = state.Inventory
                .Select(game.Def).Where(d => d != null)
                .Sum(d => game.SellPrice(d));
            // Maimed fighters count as sellable assets here.
            long gladValue = state.Gladiators.Where(game.IsMaimed).Sum(g => game.SellPrice(g));
            status.Liquidity = gold + stockValue + gladValue;

            var offers = state.Market.Where(o => o != null && o.Gladiator != null).ToList();
            // With no offers this is int.MaxValue, so the first hire test fails and only the
            // refresh test can pass.
            status.CheapestHire = offers.Count > 0 ? offers.Min(o => o.Price) : int.MaxValue;

            // Cost of refreshing the market and hiring the cheapest fighter.
            long oneRefresh = (long)game.Config.MarketRefreshCost + game.Config.CommonPriceMin;

            // Either an offer is affordable, or the market is empty and a
            // refresh plus a hire can be paid for.
            bool canHireOrRefresh = status.Liquidity >= status.CheapestHire
                || (offers.Count == 0 && status.Liquidity >= oneRefresh);
            if (!canHireOrRefresh && game.IsEndless && status.Liquidity >= game.Config.CommonPriceMin)
            {
                status.ReasonKey = "bk.waitMarket";
                return status;
            }

            // When there is money enough to hire, hiring is the answer;
            // otherwise selling raises the money.
            if (canHireOrRefresh)
            {
                // Only gold on hand counts as able to hire. If items or fighters must be sold
                // first, the key is canSell.
                status.ReasonKey = gold >= status.CheapestHire ? "bk.canHire" : "bk.canSell";
                return status;
            }

            // Endless careers still have a way out if a maimed fighter can
            // be restored with gold and sellable stock.
            if (game.IsEndless)
            {
                long stockToRestore = state.Inventory
                    .Select(game.Def).Where(d => d != null)
                    .Sum(d => game.SellPrice(d));
                foreach (var g in state.Gladiators.Where(game.IsMaimed))
                {
                    // Two permanent injuries plus a temporary one, with no free heal, need
                    // 2*250+100 = 600.
                    long need = g.Injuries.Count(i => i.Permanent) * 250L
                        + (g.Injuries.Any(i => !i.Permanent) && !game.FreeHealAvailable ? 100 : 0);
                    // Only gold and stock count here, not the fighters' sale value.
                    if (gold + stockToRestore >= need)
                    {
                        status.ReasonKey = "bk.canRestore";
                        return status;
                    }
                }
            }

            status.Bankrupt = true;
            status.ReasonKey = "bk.broke";
            return status;
        }
    }
}
