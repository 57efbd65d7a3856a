/*
 * Declares the personality, skill and training enumerations, each numbered from zero in the order
 * listed.
 */
namespace GladiatorManager.Domain
{
    /// <summary>
    /// An unset Personality reads as Aggressive, the first member, not Balanced.
    /// </summary>
    public enum Personality
    {
        Aggressive,
        Cautious,
        Berserk,
        Disciplined,
        Coward,
        Balanced        // no leaning: a fighter without a profile; never generated
    }

    public enum Skill
    {
        Sword,
        Axe,
        Spear,
        Mace,
        Parry,
        Block,
        Dodge,
        Reaction,
        Counter
    }

    public enum TrainingKind
    {
        None,
        Dummy,
        Sparring,
        Running,
        Weights,
        Defense,
        Dodging,
        Endurance
    }

}
