/*
 * Plain data describing one gladiator's fighting inputs: identity, personality, items, defense,
 * team, a spear count and a starting stamina that defaults to 100.
 */
using System.Collections.Generic;
using GladiatorManager.Domain;

namespace GladiatorManager.TabsBridge
{
    // What a gladiator brings to the fight.
    internal class CombatProfile
    {
        public string GladiatorId;
        public string Name;
        public Personality Personality;
        public List<ItemDefinition> Items = new List<ItemDefinition>();
        public float Defense;
        public Landfall.TABS.Team Team;
        public int Spears;
        public float Stamina = 100f;
    }
}
