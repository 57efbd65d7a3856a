/*
 * Defines a catalog item with stat multipliers and flat bonuses, an owned instance holding a
 * DefId, a stack Count and EquippedBy, and a priced gladiator offer.
 */
namespace GladiatorManager.Domain
{
    public class ItemDefinition
    {
        public string Id;
        public string NameRu;
        public string NameEn;
        public ItemCategory Category;
        public EquipmentSlot Slot;
        public int Price;
        public string Content;

        /// <summary>
        /// These three default to 1 because Formulas.Effective multiplies stats by them; Defense
        /// and Health are added there, so 0 is their neutral value.
        /// </summary>
        public float Damage = 1f;
        public float AttackSpeed = 1f;
        public float MoveSpeed = 1f;
        public float Defense;
        public float Health;

        public bool ChampionOnly;
        public bool Ammo;
        public int MaxStack = 1;

        public bool Crafted;
        public string BaseId;
    }

    public class ItemInstance
    {
        public string InstanceId;
        public string DefId;
        public int Count = 1;
        public string EquippedBy;
    }

    public class MarketOffer
    {
        public GladiatorData Gladiator;
        public int Price;
    }
}
