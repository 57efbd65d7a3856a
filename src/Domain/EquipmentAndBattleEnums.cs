/*
 * Declares three small enumerations. An unset BattleState is Prepared, its first member.
 */
namespace GladiatorManager.Domain
{
    public enum EquipmentSlot { MainHand, OffHand, Head, Torso, Arms, Legs }

    public enum DamageKind { Cut, Pierce, Blunt }

    public enum BattleState { Prepared, Running, Rewarded, Cancelled }
}
