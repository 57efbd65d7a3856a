/*
 * Declares four enumerations. Each default is its first member, so an unset DuelResult reads as
 * Win and an unset Tier as Common.
 */
namespace GladiatorManager.Domain
{
    public enum ItemCategory
    {
        ShortSword, LongSword, Spear, Trident, Axe, Mace, Shield,
        Helmet, Chest, ArmGuard, LegGuard
    }

    public enum Tier { Common, Veteran }

    public enum Difficulty { Easy, Medium, Hard }

    public enum DuelResult { Win, Loss, Draw }
}
