using System;
using GladiatorManager.Domain;

namespace GladiatorManager.Services
{
    /// <summary>
    /// The endless ladder's difficulty curve: how strong an opposer of a round is,
    /// which rounds are champions, and how sharply difficulty climbs.
    ///
    /// Everything is a pure function over <see cref="EndlessConfig"/> so the curve is
    /// unit-testable without Unity. Nothing here hard-codes a per-round number.
    /// </summary>
    public static class EndlessDifficultyManager
    {
        public static bool IsChampion(EndlessConfig cfg, int round)
        {
            // ChampionEvery below 1 counts as 1, making every round from 1 a champion. Round 0 or
            // below is never one. With 5: rounds 5, 10, 15.
            int every = Math.Max(1, cfg.ChampionEvery);
            return round >= every && round % every == 0;
        }

        /// <summary>Bare duel power at the nominal round number.</summary>
        public static double CurvePower(EndlessConfig cfg, int round)
        {
            // Rounds below 1 count as 1, which yields exactly max(1, BasePower). Base 100, growth
            // 0.1, exponent 1.5, round 5: 100 * (1 + 0.1 * 4^1.5) = 180.
            double r = Math.Max(1, round);
            double growth = Math.Max(0.0001, cfg.PowerGrowth);
            double exp = Math.Max(0.1, cfg.PowerExponent);
            return Math.Max(1.0, cfg.BasePower) * (1.0 + growth * Math.Pow(r - 1.0, exp));
        }

        /// <summary>Effective round: the nominal round pushed up by the champions owed so far.</summary>
        public static double EffectiveRound(EndlessConfig cfg, int round)
        {
            int r = Math.Max(1, round);
            // Integer division counts the champion rounds reached so far. Every 5, lead 0.5, round
            // 12: 12 + 0.5 * 2 = 13.
            int championsSoFar = r / Math.Max(1, cfg.ChampionEvery);
            return r + (double)Math.Max(0f, cfg.ChampionLead) * championsSoFar;
        }

        /// <summary>Power estimate used for level scaling and threat: the round curve,
        /// with the champion lead applied.</summary>
        public static double CombatPower(EndlessConfig cfg, int round)
        {
            // Same formula as CurvePower, but on a possibly fractional effective round.
            double er = EffectiveRound(cfg, round);
            double growth = Math.Max(0.0001, cfg.PowerGrowth);
            double exp = Math.Max(0.1, cfg.PowerExponent);
            return Math.Max(1.0, cfg.BasePower) * (1.0 + growth * Math.Pow(er - 1.0, exp));
        }

        /// <summary>Level of a round's opponents, capped at 100000.</summary>
        public static int OpponentLevel(EndlessConfig cfg, int round)
        {
            // LevelsPerRound 0.5, round 4: 1 + 0.5 * 3 = 2.5, floored to 2.
            double raw = 1.0 + Math.Max(0f, cfg.LevelsPerRound) * (Math.Max(1, round) - 1.0);
            return (int)Math.Min(100000.0, Math.Floor(raw));
        }

        /// <summary>The round's item purse, in gold.</summary>
        public static double GearGold(EndlessConfig cfg, int round)
        {
            // Not clamped; negative config values give a negative purse.
            return cfg.GearGoldBase + cfg.GearGoldPerRound * (Math.Max(1, round) - 1.0);
        }

        /// <summary>
        /// Threat level for an opponent relative to the player's best single gladiator.
        /// 0=safe 1=fair 2=risky 3=deadly.
        /// </summary>
        public static int ThreatLevel(float opponentPower, float bestPlayerPower)
        {
            // No player power counts as deadly. Otherwise it goes by the ratio: 90 against 100 is
            // 0.9, which is fair.
            if (bestPlayerPower <= 0) return 3;
            float r = opponentPower / bestPlayerPower;
            if (r < 0.85f) return 0;
            if (r < 1.05f) return 1;
            if (r < 1.3f) return 2;
            return 3;
        }
    }
}
