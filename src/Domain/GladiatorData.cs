/*
 * Holds a gladiator's saved state: base stats, level and record, appearance, equipment by slot,
 * injuries, and nested progress and biography objects. It also defines a per-battle injury report
 * that carries its own progress and biography. StatBlock is the only type with behavior, a Clone
 * that yields an independent copy.
 */
using System.Collections.Generic;

namespace GladiatorManager.Domain
{
    public class StatBlock
    {
        public float Health;
        public float Damage = 1f;
        public float AttackSpeed = 1f;
        public float MoveSpeed = 1f;
        public float Defense;
        public float Stamina = 100f;

        /// <summary>
        /// Copies all six fields into a new object; Formulas.Effective starts from this copy before
        /// adding level, progression and gear bonuses, so the stored BaseStats stay unchanged.
        /// </summary>
        public StatBlock Clone()
        {
            return new StatBlock
            {
                Health = Health,
                Damage = Damage,
                AttackSpeed = AttackSpeed,
                MoveSpeed = MoveSpeed,
                Defense = Defense,
                Stamina = Stamina
            };
        }
    }

    public class Appearance
    {
        public string Hair;
        public string Beard;
        public List<string> Clothing = new List<string>();
        public float Size = 1f;
        public float VoicePitch = 1f;
    }

    public class GladiatorData
    {
        public string Id;
        public int NameIndex;
        public Personality Personality;
        public Tier Tier;
        public StatBlock BaseStats = new StatBlock();
        public int Level = 1;
        public int Xp;
        public int Wins;
        public int Losses;
        public int Draws;
        public Appearance Appearance = new Appearance();
        /// <summary>
        /// Keyed by slot, so each slot holds at most one item id, and assigning through the indexer
        /// replaces the previous one.
        /// </summary>
        public Dictionary<EquipmentSlot, string> Equipment = new Dictionary<EquipmentSlot, string>();
        public List<InjuryRecord> Injuries = new List<InjuryRecord>();
        public int HireCost;
        public long CreatedUtcTicks;

        public string EpithetRu;
        public string EpithetEn;

        public GladiatorProgress Progress = new GladiatorProgress();
        public Biography Bio = new Biography();
        public int Training;
    }

    public class InjuryRecord
    {
        public BodyRegion Region;
        public InjuryState State;
        public int DaysLeft;
        public bool Permanent;
    }

    public class BattleInjuryReport
    {
        public bool Fatal;
        public string CauseKey;
        public List<InjuryRecord> Injuries = new List<InjuryRecord>();
        public GladiatorProgress Progress = new GladiatorProgress();
        public Biography Bio = new Biography();
    }
}
