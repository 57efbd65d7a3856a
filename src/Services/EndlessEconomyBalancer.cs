using System;
using GladiatorManager.Domain;

namespace GladiatorManager.Services
{
    /// <summary>
    /// Endless reward balancing: round number -> victory gold (from the config's milestone
    /// points, interpolated), round -> XP, and loss purse capping.
    ///
    /// Pure function of config; the caller supplies the random source. All tunables live
    /// in EndlessConfig.
    /// </summary>
    public static class EndlessEconomyBalancer
    {
        /// <summary>Round reward BEFORE spread and champion multiplier: piecewise-linear over the
        /// milestone points, then the per-round growth beyond the final milestone.</summary>
        public static double BaseReward(EndlessConfig cfg, int round)
        {
            int[] rs = cfg.RewardRounds;
            int[] gold = cfg.RewardGold;
            // Only paired entries are used. RewardRounds is read as ascending, and Max(1, ...)
            // keeps equal neighbours from dividing by zero.
            int n = Math.Min(rs != null ? rs.Length : 0, gold != null ? gold.Length : 0);
            // Fallback when either array is null or empty: 100 at round 1, plus 30 for each round
            // after.
            if (n == 0) return 100.0 + 30.0 * (round - 1.0);

            if (round <= rs[0]) return gold[0];
            for (int i = 1; i < n; i++)
            {
                if (round <= rs[i])
                {
                    // Rounds {1, 10} and gold {100, 400}, round 4: t = 3/9, giving 100 + 300 * 3/9
                    // = 200.
                    double t = (double)(round - rs[i - 1]) / Math.Max(1, rs[i] - rs[i - 1]);
                    return gold[i - 1] + (gold[i] - gold[i - 1]) * t;
                }
            }
            // Past the last milestone the reward grows linearly by RewardPerRoundAfter per round.
            return gold[n - 1] + Math.Max(0f, cfg.RewardPerRoundAfter) * (round - (double)rs[n - 1]);
        }

        /// <summary>Round gold reward, rounded to a tidy 5. Clamped to a sane 5..50000000 band.</summary>
        public static int RewardGold(EndlessConfig cfg, int round, bool champion, Random rng)
        {
            // A uniform multiplier in [1 - s, 1 + s). A spread of 0.1 gives 0.9 to 1.1.
            double spread = 1.0 + ((rng.NextDouble() * 2.0 - 1.0) * Math.Max(0f, cfg.RewardSpread));
            double raw = BaseReward(cfg, round) * spread
                       * (champion ? Math.Max(1f, cfg.ChampionRewardMultiplier) : 1.0);
            // Nearest multiple of 5: 123 becomes 125.
            return ClampInt(Math.Round(raw / 5.0) * 5.0, 5, 50000000);
        }

        /// <summary>Round XP reward, driven by the config's XpBase / XpPerRound knobs and
        /// clamped to 1..50000000.</summary>
        public static int RewardXp(EndlessConfig cfg, int round, bool champion)
        {
            double raw = (cfg.XpBase + cfg.XpPerRound * (Math.Max(1, round) - 1.0))
                       * (champion ? Math.Max(1f, cfg.ChampionXpMultiplier) : 1.0);
            return ClampInt(Math.Round(raw), 1, 50000000);
        }

        /// <summary>Capped loss purse for an endless defeat.</summary>
        public static int LossPurse(EndlessConfig cfg, int victoryPurse)
        {
            double raw = victoryPurse * Math.Max(0f, cfg.LossPurseFraction);
            // A negative LossPurseMax caps the purse at 0.
            return ClampInt(Math.Round(raw / 5.0) * 5.0, 0, Math.Max(0, cfg.LossPurseMax));
        }

        public static int ClampInt(double v, int min, int max)
        {
            // NaN would pass straight through Math.Min and Math.Max, so it is mapped to min first.
            if (double.IsNaN(v)) return min;
            return (int)Math.Max(min, Math.Min(max, v));
        }
    }
}
