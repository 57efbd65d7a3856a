using GladiatorManager.Domain;

namespace GladiatorManager.Services
{
    /// <summary>Counters from a finished fight, with the weapon that was used.</summary>
    public class CombatStats
    {
        public int Hits, Parries, Dodges, Counters, Blocks;
        /// <summary>
        /// Null when no weapon category was recorded; WeaponSkill then returns no skill.
        /// </summary>
        public ItemCategory? WeaponCategory;   // the weapon the fighter used
        public string WeaponDefId;
    }
}
