/*
 * Holds a gladiator's growth and record: attribute gains, skill experience, battle counters, the
 * current training assignment, a biography with notable battles and weapon use, grave and
 * death-recording metadata, per-weapon blood marks, and a block of progression tuning values. All
 * of it is mutable data, and collections are created up front so callers can add to them without
 * null checks.
 */
using System.Collections.Generic;

namespace GladiatorManager.Domain
{
    public class GladiatorProgress
    {
        public float Strength;
        public float Speed;
        public float Endurance;
        public float HealthBonus;
        /// <summary>
        /// Starts empty, so a skill that never gained experience has no key; the Dictionary indexer
        /// throws KeyNotFoundException on a missing key, so reads need TryGetValue or a default.
        /// </summary>
        public Dictionary<Skill, float> SkillXp = new Dictionary<Skill, float>();
        public int HitsLanded;
        public int Parries;
        public int Dodges;
        public int Counters;
        public int Blocks;
        public int FightsCompleted;
        public float StrongestBeatenPower;
        public string StrongestBeatenNameEn;
        public string StrongestBeatenNameRu;
        public int ChampionsBeaten;
        public int BestStreak;
        public int CurrentStreak;
        /// <summary>
        /// Has no initializer, so it is null until an assignment is set; code reading Kind or Day
        /// must check it first.
        /// </summary>
        public TrainingAssignment Training;
        public int TrainingPaidDay;
    }

    public class TrainingAssignment
    {
        public TrainingKind Kind;
        public int Day;
        public string PartnerId;
        public bool Cancelled;
    }

    public class Biography
    {
        public int HiredDay;
        public int DiedDay;
        public string CauseKey;
        public string KilledByEn;
        public string KilledByRu;
        public string LastRightWeapon;
        public string LastLeftWeapon;
        public List<string> Titles = new List<string>();
        public List<string> LastLook = new List<string>();
        public List<BattleNote> KeyBattles = new List<BattleNote>();
        public Dictionary<string, int> WeaponUse = new Dictionary<string, int>();
    }

    public class BattleNote
    {
        public int Day;
        public int Round;
        public string OpponentEn;
        public string OpponentRu;
        public float OpponentPower;
        public DuelResult Result;
        public bool Champion;
        public int Hits;
        public int Parries;
        public int Dodges;
    }

    public class GraveRecord
    {
        public string GladiatorId;
        public int Plot;
        public int BuriedDay;
        public string Name;
        public int Level;
        public int Wins;
        public int Losses;
        public int DiedDay;
    }

    public class WeaponBloodState
    {
        public int Hits;
        public List<float> Spots = new List<float>();
    }

    public class DeathRecordMeta
    {
        public string GladiatorId;
        public string File;
        public int Frames;
        public float Seconds;
        public int Bytes;
        public int Day;
        public bool Legend;
    }

    public class ProgressionConfig
    {
        public int XpParticipation = 10;
        public int XpWin = 30;
        public int XpPerHit = 2;
        public int XpPerParry = 5;
        public int XpPerDodge = 5;
        public int XpPerCounter = 4;
        public int XpStrongerBonus = 20;
        /// <summary>
        /// For scale: at XpPerHit 2, fifteen hits come to 2 × 15 = 30, which equals XpWin.
        /// </summary>
        public int MaxHitsCounted = 15;
        public int MaxDefensesCounted = 12;
        public float WeakOpponentRatio = 0.7f;
        public float WeakOpponentXpFloor = 0.25f;
        public float StrongerRatio = 1.15f;

        public float SkillPerHit = 6f;
        public float SkillPerParry = 14f;
        public float SkillPerDodge = 14f;
        public float SkillPerCounter = 12f;
        public float SkillPerBlock = 10f;
        public float SkillXpUnit = 120f;
        public float SkillScale = 3.2f;
        public float SkillMax = 10f;

        public float TrainSkillXp = 90f;
        public float TrainAttribute = 1f;
        public float TrainingXp = 15f;

        /// <summary>
        /// For scale: twenty points of strength at HealthPerStrength give 20 × 14 = 280, above the
        /// HealthCap of 180, so wherever this cap applies it binds well before AttributeCap does.
        /// </summary>
        public float HealthPerStrength = 14f;
        public float HealthPerEndurance = 6f;
        public float HealthCap = 180f;
        public float DamagePerStrength = 0.02f;
        public float SpeedPerPoint = 0.015f;
        public float StaminaPerEndurance = 12f;
        public float AttributeCap = 20f;
    }
}
