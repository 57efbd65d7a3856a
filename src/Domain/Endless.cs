/*
 * Declares plain data for endless mode: a block of tuning defaults, one record per fought battle,
 * running career counters, and the career that owns those counters and its battle history. There
 * is no logic here; every field is public and mutable, and defaults come from field initializers,
 * so a newly constructed EndlessCareer starts at round 1 with zeroed stats and an empty history.
 */
using System.Collections.Generic;

namespace GladiatorManager.Domain
{
    /// <summary>
    /// Each value here is only an initializer default; the class checks no ranges, so a zero
    /// ChampionEvery or a negative growth would be stored as given.
    /// </summary>
    public class EndlessConfig
    {
        public int StartGold = 500;

        // Раунд 1 — 128
        public float BasePower = 128f;

        // Прирост силы соперников на раунд — 9 %
        public float PowerGrowth = 0.09f;

        public float PowerExponent = 0.9f;

        public float ChampionLead = 1.5f;
        public int ChampionEvery = 5;

        public float LevelsPerRound = 0.3f;

        // Деньги на оружие и доспехи соперника — растут с раундом
        public float GearGoldBase = 40f;
        public float GearGoldPerRound = 32f;

        // Потолок по зрелищности: скорость атаки и передвижения
        public float MaxAttackSpeed = 1.9f;
        public float MaxMoveSpeed = 1.35f;

        public float StatCeiling = 1000000f;

        /// <summary>
        /// RewardRounds and RewardGold each hold five entries in matching order (round 1 with 80,
        /// round 5 with 150, up to round 30 with 750), so adding a round to one array needs a
        /// matching value in the other.
        /// </summary>
        public int[] RewardRounds = new[] { 1, 5, 10, 20, 30 };
        public int[] RewardGold = new[] { 80, 150, 250, 450, 750 };
        public float RewardPerRoundAfter = 32f;
        public float RewardSpread = 0.1f;
        public float ChampionRewardMultiplier = 1.8f;

        public float LossPurseFraction = 0.2f;
        public int LossPurseMax = 25;
        public int LossPurseStreakLimit = 3;

        public int XpBase = 50;
        public float XpPerRound = 10f;
        public float ChampionXpMultiplier = 1.5f;
        public float LossXpFraction = 0.35f;
        public int LossXpMax = 50;

        public int TrainingBaseCost = 80;
        public float TrainingCostGrowth = 1.16f;
        public float TrainingHealth = 12f;
        public float TrainingDamage = 0.025f;
        public float TrainingDefense = 0.5f;
        public int TrainingMaxSessions = 400;

        public int HistoryLimit = 300;
    }

    public class EndlessHistoryEntry
    {
        public int Round;
        public string BattleId;
        public string OpponentNameRu;
        public string OpponentNameEn;
        public bool Champion;
        public float OpponentPower;
        public string GladiatorId;
        public string GladiatorNameRu;
        public string GladiatorNameEn;
        public DuelResult Result;
        public int Gold;
        public bool Died;
    }

    public class EndlessCareerStats
    {
        public int BattlesFought;
        public int Wins;
        public int Losses;
        public int Draws;
        public int HighestRound;
        /// <summary>
        /// The gold totals are long while the other counters are int, which leaves headroom for
        /// sums that grow with every battle.
        /// </summary>
        public long GoldEarned;
        public long GoldSpent;
        public int GladiatorsHired;
        public int GladiatorsDied;
        public int TechnicalFailures;
        public int CurrentStreak;
        public int LossStreak;
        public int BestStreak;
        public int ChampionsDefeated;
    }

    public class EndlessCareer
    {
        public string CareerId;
        public int Round = 1;
        public bool Bankrupt;
        public string BankruptReason;
        public long StartedUtcTicks;
        public long EndedUtcTicks;
        public string BestGladiatorNameRu;
        public string BestGladiatorNameEn;
        public int BestGladiatorWins;
        public EndlessCareerStats Stats = new EndlessCareerStats();
        public List<EndlessHistoryEntry> History = new List<EndlessHistoryEntry>();
    }
}
