/*
 * Holds the domain data and tuning defaults: the saved campaign state, the economy, camera and
 * stamina settings, the injury model settings, the item catalog, a table of gladiator names and
 * the weapon balance overrides. DefaultCatalog.Items builds a fresh list of item definitions on
 * each call. WeaponBalance.Apply then loads or recreates weapon_balance.json and overwrites Price,
 * Damage and AttackSpeed on matching items in place. The pre-balance values are kept in the static
 * Previous map so that Revert can put them back. Apply must therefore run on a list that Items has
 * already built, and Revert only helps after ApplyTo has touched those ids.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GladiatorManager.Domain
{
    /// <summary>
    /// Plain field bag for one save slot. Every collection is created by its initializer, so a
    /// freshly constructed state has empty, non-null lists and dictionaries rather than nulls. If
    /// Json.NET fills an instance, fields absent from the JSON keep these initial values, because
    /// the default constructor runs first.
    /// </summary>
    public class SaveState
    {
        public string ModVersion;
        public long SavedUtcTicks;
        /// <summary>
        /// Starts at 1 for new states, so a reader can tell a fresh state from one whose JSON
        /// carried another schema number.
        /// </summary>
        public int SchemaVersion = 1;
        public int Gold;
        public int MaxRoster;
        public int Seed;
        public int RngCounter;
        /// <summary>
        /// Day and both sequence counters start at 1, not 0. The first day is day 1, and the first
        /// issued item or gladiator number is 1 when the counter is read before it is incremented.
        /// </summary>
        public int Day = 1;
        public int BattlesFought;
        public int MarketRefreshes;
        public int NextItemSeq = 1;
        public int NextGladiatorSeq = 1;
        public BattleSession Active;
        public EndlessCareer Endless;
        public int FreeHealUsedDay;
        public int MarketDay;
        public int HealsDone;
        public int ItemsCrafted;
        public bool MigratedFromV2;
        public List<GladiatorData> Gladiators = new List<GladiatorData>();
        public List<ItemInstance> Inventory = new List<ItemInstance>();
        public List<MarketOffer> Market = new List<MarketOffer>();
        /// <summary>
        /// Keyed by a string id. ResolvedBattleIds is a separate list, so a battle id can be
        /// checked without a matching entry in Pending.
        /// </summary>
        public Dictionary<string, BattleSession> Pending = new Dictionary<string, BattleSession>();
        public List<string> ResolvedBattleIds = new List<string>();
        public List<FallenRecord> Fallen = new List<FallenRecord>();
        public List<GraveRecord> Graves = new List<GraveRecord>();
        public Dictionary<string, WeaponBloodState> WeaponBlood = new Dictionary<string, WeaponBloodState>();
        public List<DeathRecordMeta> DeathRecords = new List<DeathRecordMeta>();
        public Dictionary<string, ChapterProgress> Campaign = new Dictionary<string, ChapterProgress>();
        public List<string> Titles = new List<string>();
    }

    /// <summary>
    /// Tuning defaults for gold, roster size, market, rewards, XP, stats, duels, the cinematic
    /// camera, stamina, the arena and the crowd. Fields left out of a loaded config keep the values
    /// written here, and DrawGold and LossXp stay 0 unless set.
    /// </summary>
    public class EconomyConfig
    {
        public int StartGold = 500;
        public int MaxRoster = 6;
        public int DrawGold;
        public int MarketSize = 5;
        public int MarketRefreshCost = 25;
        public bool FreeMarketRefreshAfterBattle = true;
        public float VeteranChance = 0.20f;
        /// <summary>
        /// Each Min/Max pair is an inclusive-looking range pair. For common offers the defaults
        /// span 100 to 200 gold and for veterans 250 to 450, so the veteran band starts above the
        /// common band's top.
        /// </summary>
        public int CommonPriceMin = 100, CommonPriceMax = 200;
        public int VeteranPriceMin = 250, VeteranPriceMax = 450;
        public float SellBackFactor = 0.5f;

        /// <summary>
        /// Reward ranges per difficulty. The defaults do not overlap: easy 80-120, medium 150-250,
        /// hard 300-500.
        /// </summary>
        public int EasyRewardMin = 80, EasyRewardMax = 120, MediumRewardMin = 150, MediumRewardMax = 250, HardRewardMin = 300, HardRewardMax = 500;
        public int EasyXp = 30, MediumXp = 60, HardXp = 100;
        public int LossXp;
        /// <summary>
        /// Medium is the 1.0 baseline, with easy at 0.8 and hard at 1.25 of it.
        /// </summary>
        public float EasyPower = 0.8f, MediumPower = 1.0f, HardPower = 1.25f;

        public float XpCurveBase = 100f, XpCurveExponent = 1.5f;
        public float LevelHealth = 12f, LevelDamage = 0.03f, LevelAttackSpeed = 0.02f, LevelDefense = 1f;
        public float DefenseK = 100f;
        public float DuelDamageScale = 0.35f;
        public float BattleTimeoutSeconds = 180f;
        public float DeathChance = 0.25f;

        public bool CinematicCamera = true;
        // Intro length and the shot length range, in seconds.
        public float IntroSeconds = 4.5f;
        public float MinShotSeconds = 3.5f;
        public float MaxShotSeconds = 7f;
        // Hits bigger than this fraction of max health slow time down.
        public float StrongHitFraction = 0.16f;
        public float StrongHitTimeScale = 0.4f;
        public float StrongHitSlowSeconds = 0.55f;
        public float StrongHitCooldown = 4f;
        public float DangerHealthFraction = 0.25f;
        public float DangerTimeScale = 0.5f;
        public float DangerSlowSeconds = 0.6f;
        public float FinisherTimeScale = 0.2f;
        public float FinisherSlowSeconds = 1.8f;
        public float FinisherHoldSeconds = 2.6f;

        // Stamina: cost per attack and the speed of regeneration.
        public float LevelStamina = 3.0f;
        public float StaminaPerAttack = 9.0f;
        public float StaminaRegenPerSecond = 5.0f;
        // Below this fraction of max stamina you are exhausted. Recover only after regenerating to the
        // higher level (ExhaustedRecover), otherwise the fighter flips back and forth around one threshold.
        public float ExhaustedThreshold = 0.25f;
        public float ExhaustedRecover = 0.55f;
        public float ExhaustedRegenMultiplier = 1.6f;
        // Speed multiplier of a panicking fighter.
        public float PanicMoveSpeed = 1.6f;
        // While exhausted, the animation itself slows down and the character moves slower.
        public float ExhaustedAttackSpeed = 0.65f;
        public float ExhaustedMoveSpeed = 0.75f;
        public float ReferenceWeaponDps = 53f;

        public bool CustomArena = true;
        public float ArenaRadius = 16f;

        // Crowd quality: low/medium/high = 60/160/320 NPCs.
        public string CrowdQuality = "medium";
        /// <summary>
        /// Plain integers kept apart from the CrowdQuality string, so mapping the string to one of
        /// these counts has to happen wherever the string is read.
        /// </summary>
        public int CrowdLow = 60, CrowdMedium = 160, CrowdHigh = 320;

    }

    /// <summary>
    /// Built-in item definitions plus the appearance prop pools used for gladiator looks.
    /// </summary>
    public static class DefaultCatalog
    {
        /// <summary>
        /// Returns a new list with new ItemDefinition objects on every call, so mutating the
        /// result, as WeaponBalance.ApplyTo does, never changes what the next call returns.
        /// tribal_offaxe and tribal_throwspear are written out in full because they are weapons in
        /// the OffHand slot, which W cannot express. The throwing spear also sets Ammo and MaxStack
        /// 4.
        /// </summary>
        public static List<ItemDefinition> Items()
        {
            return new List<ItemDefinition>
            {
                W("gladius", "Гладиус", "Gladius", ItemCategory.ShortSword, 50, "WEAPON_ANCIENT_GLADIUS", 1.0f, 1.10f),
                W("shortsword", "Короткий меч", "Short sword", ItemCategory.ShortSword, 60, "WEAPON_MEDIEVAL_SHORTSWORD", 1.05f, 1.05f),
                W("knightsword", "Длинный меч", "Long sword", ItemCategory.LongSword, 120, "WEAPON_MEDIEVAL_KNIGHTSWORD", 1.20f, 0.95f),
                W("barbariansword", "Меч варвара", "Barbarian sword", ItemCategory.LongSword, 150, "WEAPON_MISC_BARBARIAN_SWORD", 1.30f, 0.90f),
                W("hoplitespear", "Копьё гоплита", "Hoplite spear", ItemCategory.Spear, 75, "WEAPON_ANCIENT_SPEARHOPLITE", 1.0f, 1.0f),
                W("infantryspear", "Пехотное копьё", "Infantry spear", ItemCategory.Spear, 95, "WEAPON_MISC_INFANTRYSPEAR", 1.10f, 1.0f),
                W("trident", "Трезубец", "Trident", ItemCategory.Trident, 110, "WEAPON_FARMER_PITCHFORK", 1.15f, 1.0f),
                W("stoneaxe", "Каменный топор", "Stone axe", ItemCategory.Axe, 70, "WEAPON_TRIBAL_STONEAGE_AXE", 1.15f, 0.90f),
                W("brawleraxe", "Боевой топор", "Battle axe", ItemCategory.Axe, 130, "WEAPON_VIKING_BRAWLERAXE", 1.30f, 0.85f),
                W("mace", "Булава", "Mace", ItemCategory.Mace, 65, "WEAPON_MISC_MACE", 1.10f, 0.95f),
                W("clericmace", "Шестопёр", "Flanged mace", ItemCategory.Mace, 100, "WEAPON_GOOD_CLERICMACE", 1.20f, 0.95f),
                A("smallshield", "Малый щит", "Small shield", ItemCategory.Shield, EquipmentSlot.OffHand, 60, "WEAPON_GOOD_SMALLSHIELD", 8, 1.0f),
                A("centurionshield", "Скутум", "Scutum", ItemCategory.Shield, EquipmentSlot.OffHand, 90, "WEAPON_LEGACY_CENTURIONSHIELD", 14, 0.97f),
                A("hopliteshield", "Аспис", "Aspis", ItemCategory.Shield, EquipmentSlot.OffHand, 110, "WEAPON_ANCIENT_HOPLITESHIELD", 18, 0.95f),
                A("gladiatorhelmet", "Шлем мурмиллона", "Murmillo helmet", ItemCategory.Helmet, EquipmentSlot.Head, 80, "PROP_GLADIATORHELMET001", 8, 1.0f),
                A("ancienthelmet1", "Бронзовый шлем", "Bronze helmet", ItemCategory.Helmet, EquipmentSlot.Head, 90, "PROP_ANCIENT_HELMET001", 9, 1.0f),
                A("ancienthelmet2", "Коринфский шлем", "Corinthian helmet", ItemCategory.Helmet, EquipmentSlot.Head, 120, "PROP_ANCIENT_HELMET002", 12, 0.99f),
                A("chest1", "Кожаный нагрудник", "Leather cuirass", ItemCategory.Chest, EquipmentSlot.Torso, 100, "PROP_ANCIENT_CHESTARMOR001", 10, 0.98f),
                A("chest2", "Бронзовый панцирь", "Bronze cuirass", ItemCategory.Chest, EquipmentSlot.Torso, 160, "PROP_ANCIENT_CHESTARMOR002", 16, 0.95f),
                A("chest3", "Мускульная кираса", "Muscle cuirass", ItemCategory.Chest, EquipmentSlot.Torso, 220, "PROP_ANCIENT_CHESTARMOR003", 22, 0.93f),
                A("manica", "Маника", "Manica", ItemCategory.ArmGuard, EquipmentSlot.Arms, 55, "PROP_GLADIATORSLEEVE001", 5, 1.0f),
                A("wristguard", "Наручи", "Bracers", ItemCategory.ArmGuard, EquipmentSlot.Arms, 70, "PROP_ANCIENT_WRISTGUARD002", 6, 1.0f),
                A("ocrea", "Поножи", "Greaves", ItemCategory.LegGuard, EquipmentSlot.Legs, 60, "PROP_ANCIENT_KNEEARMOR001", 6, 0.99f),
                A("gladiatorpants", "Набедренник", "Padded leggings", ItemCategory.LegGuard, EquipmentSlot.Legs, 50, "PROP_GLADIATORPANTS001", 4, 1.0f),
                // Starter tier (small cheap models).
                W("tribal_club", "Деревянная дубина", "Wooden club", ItemCategory.Mace, 40, "WEAPON_TRIBAL_CLUB", 1.0f, 1.0f),
                W("tribal_spikedclub", "Дубина с шипами", "Spiked club", ItemCategory.Mace, 85, "WEAPON_MISC_SPIKED_CLUB", 1.0f, 1.0f),
                W("tribal_spear", "Примитивное копьё", "Primitive spear", ItemCategory.Spear, 55, "WEAPON_TRIBAL_SPEARRAPTORRIDER", 1.0f, 1.0f),
                new ItemDefinition { Id = "tribal_offaxe", NameRu = "Второй каменный топор", NameEn = "Second stone axe", Category = ItemCategory.Axe, Slot = EquipmentSlot.OffHand, Price = 90, Content = "WEAPON_TRIBAL_STONEAGE_AXE", Damage = 0.8f, AttackSpeed = 0.85f },
                A("tribal_shield", "Деревянный щит", "Wooden shield", ItemCategory.Shield, EquipmentSlot.OffHand, 45, "WEAPON_TRIBAL_SHIELD_TRIBAL", 7, 1.0f),
                A("tribal_bonehelmet", "Костяной шлем", "Bone helmet", ItemCategory.Helmet, EquipmentSlot.Head, 55, "PROP_TRIBAL_HELMET001", 6, 1.0f),
                A("tribal_skullmask", "Маска-череп", "Skull mask", ItemCategory.Helmet, EquipmentSlot.Head, 75, "PROP_SKULLMASK002", 8, 1.0f),
                A("tribal_leather", "Примитивная кожа", "Rawhide tunic", ItemCategory.Chest, EquipmentSlot.Torso, 60, "PROP_TRIBAL_TUNICA001", 7, 0.99f),
                A("tribal_fur", "Меховая накидка", "Fur mantle", ItemCategory.Chest, EquipmentSlot.Torso, 85, "PROP_TRIBAL_CAPE001", 9, 0.98f),
                A("tribal_bracers", "Кожаные наручи", "Leather bracers", ItemCategory.ArmGuard, EquipmentSlot.Arms, 35, "PROP_TRIBAL_BRACLET001", 3, 1.0f),
                new ItemDefinition { Id = "tribal_throwspear", NameRu = "Метательное копьё", NameEn = "Throwing spear", Category = ItemCategory.Spear, Slot = EquipmentSlot.OffHand, Price = 25, Content = "WEAPON_TRIBAL_THROWN_SPEAR", Damage = 1.0f, AttackSpeed = 1.0f, Ammo = true, MaxStack = 4 },
                A("tribal_legwraps", "Кожаные обмотки", "Leg wraps", ItemCategory.LegGuard, EquipmentSlot.Legs, 30, "PROP_TRIBAL_WAIST002", 3, 1.0f)
            };
        }
        /// <summary>
        /// Main-hand weapon shorthand. It sets Damage and AttackSpeed as multipliers and leaves
        /// Defense and MoveSpeed at ItemDefinition's own defaults.
        /// </summary>
        static ItemDefinition W(string id, string ru, string en, ItemCategory cat, int price, string content, float dmg, float atk)
        { return new ItemDefinition { Id = id, NameRu = ru, NameEn = en, Category = cat, Slot = EquipmentSlot.MainHand, Price = price, Content = content, Damage = dmg, AttackSpeed = atk }; }
        /// <summary>
        /// Armour and shield shorthand taking any slot. It sets Defense and MoveSpeed and leaves
        /// Damage and AttackSpeed at ItemDefinition's own defaults.
        /// </summary>
        static ItemDefinition A(string id, string ru, string en, ItemCategory cat, EquipmentSlot slot, int price, string content, float def, float move)
        { return new ItemDefinition { Id = id, NameRu = ru, NameEn = en, Category = cat, Slot = slot, Price = price, Content = content, Defense = def, MoveSpeed = move }; }

        /// <summary>
        /// Hair, Tunics and Feet each contain a null entry and Beards and Waist do not, so code
        /// that picks from the first three must accept null.
        /// </summary>
        public static readonly string[] Hair = { null, "PROP_ANCIENT_HAIR001", "PROP_VIKING_HAIR001", "PROP_VIKING_HAIR002", "PROP_VIKING_HAIR003", "PROP_WESTERN_HAIR001", "PROP_WESTERN_HAIR002", "PROP_FARMER_HAIR001", "PROP_FARMER_HAIR002", "PROP_TRIBAL_HAIR001", "PROP_CONANHAIR001", "PROP_LEGACY_HAIR001", "PROP_MISC_HAIR001", "PROP_RENAISSANCE_HAIR001" };
        public static readonly string[] Beards = { "PROP_ANCIENT_BEARD001", "PROP_ANCIENT_BEARD002", "PROP_ANCIENT_BEARD003", "PROP_WESTERN_BEARD001", "PROP_WESTERN_BEARD003", "PROP_WESTERN_BEARD005", "PROP_FARMER_BEARD001", "PROP_FARMER_BEARD002", "PROP_TRIBAL_BEARD001", "PROP_CRUSADER_BEARD001" };
        public static readonly string[] Tunics = { null, "PROP_ANCIENT_SHIRT001", "PROP_ANCIENT_SHIRT002", "PROP_ANCIENT_SHIRT003", "PROP_ANCIENT_SHIRT004" };
        public static readonly string[] Waist = { "PROP_ANCIENT_SKIRT001", "PROP_ANCIENT_BELT001", "PROP_ANCIENT_BELT003", "PROP_ANCIENT_BELT004" };
        public static readonly string[] Feet = { "PROP_ANCIENT_SANDALS_LOW", "PROP_ANCIENT_SANDALS_HIGH", "PROP_ANCIENT_BOOTS001", null };
    }

    /// <summary>
    /// One row of weapon_balance.json. ApplyTo copies only Price, Damage and AttackSpeed onto items
    /// and reads no other field of the row.
    /// </summary>
    public class WeaponBalanceEntry
    {
        public string Id;
        public int Price;
        /// <summary>
        /// Damage and AttackSpeed default to 1, so a JSON row that omits them yields multipliers of
        /// 1 rather than 0.
        /// </summary>
        public float Damage = 1f;
        public float AttackSpeed = 1f;
        /// <summary>
        /// RawHit and RawCooldown are filled only by the E helper. Rows built with M leave them at
        /// 0.
        /// </summary>
        public float RawHit;
        public float RawCooldown;
        /// <summary>
        /// In rows built by M these hold the per-multiplier figure and its product with Damage, not
        /// a hit and a cooldown.
        /// </summary>
        public float TargetHit;
        public float TargetCooldown;
        public string Why;
    }

    /// <summary>
    /// Root object of weapon_balance.json. Its Version is compared with
    /// WeaponBalance.CurrentVersion on load.
    /// </summary>
    public class WeaponBalanceFile
    {
        public int Version;
        public List<WeaponBalanceEntry> Weapons = new List<WeaponBalanceEntry>();
    }

    // Weapon balance: per-weapon price, damage and attack speed, read from weapon_balance.json.
    // A missing or outdated file is replaced by the defaults below.
    public static class WeaponBalance
    {
        /// <summary>
        /// Apply replaces any file whose Version is below this and writes the defaults over it.
        /// Raising the number therefore discards every older file on disk, including hand edits.
        /// </summary>
        public const int CurrentVersion = 3;
        public static WeaponBalanceFile Active { get; private set; }
        /// <summary>
        /// Static and process-wide. It holds the first values seen for each item id before balance
        /// was applied, and Revert reads it.
        /// </summary>
        public static readonly Dictionary<string, WeaponBalanceEntry> Previous = new Dictionary<string, WeaponBalanceEntry>();

        /// <summary>
        /// Derives the multipliers from measured and target values. Damage = round(hit / rawHit, 3)
        /// and AttackSpeed = round(rawCd / cd, 3). For example hit 200 with rawHit 160 gives 1.25,
        /// and rawCd 1.2 with cd 1.5 gives 0.8. A rawHit or cd of 0 makes the float division yield
        /// infinity or NaN.
        /// </summary>
        static WeaponBalanceEntry E(string id, int price, float rawHit, float rawCd, float hit, float cd, string why)
        { return new WeaponBalanceEntry { Id = id, Price = price, RawHit = rawHit, RawCooldown = rawCd, TargetHit = hit, TargetCooldown = cd, Damage = (float)System.Math.Round(hit / rawHit, 3), AttackSpeed = (float)System.Math.Round(rawCd / cd, 3), Why = why }; }
        /// <summary>
        /// Takes the multipliers directly. It stores dpsPerMult in TargetHit and round(dpsPerMult *
        /// dmg, 1) in TargetCooldown. For stoneaxe this is 110 * 0.14 = 15.4, and for mace 3.8 *
        /// 5.66 = 21.508, which rounds to 21.5.
        /// </summary>
        static WeaponBalanceEntry M(string id, int price, float dmg, float spd, float dpsPerMult, string why)
        { return new WeaponBalanceEntry { Id = id, Price = price, Damage = dmg, AttackSpeed = spd, TargetHit = dpsPerMult, TargetCooldown = (float)System.Math.Round(dpsPerMult * dmg, 1), Why = why }; }

        /// <summary>
        /// Builds a new file each call, stamped with CurrentVersion. Prices and multipliers here
        /// replace the catalog values for the listed ids. For example stoneaxe goes from 70 gold,
        /// Damage 1.15 and AttackSpeed 0.90 to 45 gold, 0.14 and 0.9. Catalog weapons not listed,
        /// such as tribal_offaxe and tribal_throwspear, keep their catalog values.
        /// </summary>
        public static WeaponBalanceFile Defaults()
        {
            return new WeaponBalanceFile
            {
                Version = CurrentVersion,
                Weapons = new List<WeaponBalanceEntry>
                {
                    M("stoneaxe", 45, 0.14f, 0.9f, 110f, "15 hits per 30 s on the dummy and ~45 per 50 s in duels (the fastest model): was 129 dmg/s for 70 gold and won 4 of 4 duels against the long sword; now quick, light blows (~30 per hit)"),
                    M("tribal_club", 40, 1.54f, 1f, 12.2f, "clubs land few blows (2-5 per 30 s): heavier hits, still the cheapest"),
                    M("mace", 55, 5.66f, 1f, 3.8f, "the model hits for only 15: heavy blows now (~130 per hit)"),
                    M("tribal_spear", 55, 1.67f, 1f, 12.8f, "primitive spear, reach 2.0 m"),
                    M("gladius", 60, 1.47f, 1f, 15.1f, "short reach: few hits land (2-4 per 30 s), so each one counts (~200 per hit)"),
                    M("shortsword", 70, 1.26f, 1f, 18.9f, "a little better than the gladius"),
                    M("hoplitespear", 80, 1.55f, 1f, 18f, "reach 2.2 m; lost 0:2 to the stone axe in duels at x1.14, raised"),
                    M("tribal_spikedclub", 85, 1.9f, 1f, 14f, "improved club (hit per blow capped at ~200)"),
                    M("infantryspear", 100, 1.01f, 1f, 28.7f, "reach 2.5 m, the most hits after the axe"),
                    M("clericmace", 110, 1.17f, 1f, 26.3f, "heavy blunt blows"),
                    M("trident", 120, 2.42f, 1f, 13.4f, "reach 2.5 m but rarely lands: heavier hits (~210)"),
                    M("knightsword", 140, 1.35f, 1f, 26.6f, "the dear long sword: won 6 of 6 control duels against the stone axe"),
                    M("brawleraxe", 150, 1.41f, 1f, 26.6f, "big axe: heavy hits"),
                    M("barbariansword", 175, 1.23f, 1f, 33.9f, "the heaviest blade: slow, huge hits (~290)")
                }
            };
        }

        /// <summary>
        /// Loads the balance file from the plugin directory, makes it the Active file and applies
        /// it to items in place. Call it after the items list exists, because only items present in
        /// that list are changed.
        /// </summary>
        public static void Apply(string pluginDir, List<ItemDefinition> items)
        {
            var path = System.IO.Path.Combine(pluginDir, "weapon_balance.json");
            // Defaults is passed as the factory for ReadJson. The result is still checked for null
            // and for age on the next line before it is used.
            var file = Persistence.SaveManager.ReadJson<WeaponBalanceFile>(path, Defaults);
            // A null or older-version file is swapped for Defaults() and written back as indented
            // UTF-8 without a byte order mark. A failed write is only logged, so loading continues
            // with the in-memory defaults and the stale file stays on disk until the next
            // successful write.
            if (file == null || file.Version < CurrentVersion) { file = Defaults(); try { System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(file, Newtonsoft.Json.Formatting.Indented), new System.Text.UTF8Encoding(false)); } catch (System.Exception ex) { Core.Log.Warn("[Balance] could not write " + path + ": " + ex.Message); } }
            // Active is set before items change, so it always names the file that ApplyTo is about
            // to use, even when that file was regenerated.
            Active = file;
            ApplyTo(items, file);
        }

        /// <summary>
        /// Overwrites the three balance values on every item whose Id has a row in the file. Items
        /// without a row are left as they are.
        /// </summary>
        public static void ApplyTo(System.Collections.Generic.IEnumerable<ItemDefinition> items, WeaponBalanceFile file)
        {
            foreach (var it in items)
            {
                // Searches the whole row list once per item. When two rows share an Id, only the
                // first is used.
                var row = System.Linq.Enumerable.FirstOrDefault(file.Weapons, w => w.Id == it.Id);
                if (row == null) continue;
                // The original values are saved only the first time an id is seen. Repeated Apply
                // or ApplyTo calls therefore keep the true pre-balance numbers instead of
                // recording already-balanced ones. When two items share an Id, only the first
                // item's values are saved, and Revert gives both of them those values.
                if (!Previous.ContainsKey(it.Id)) Previous[it.Id] = new WeaponBalanceEntry { Id = it.Id, Price = it.Price, Damage = it.Damage, AttackSpeed = it.AttackSpeed };
                it.Price = row.Price; it.Damage = row.Damage; it.AttackSpeed = row.AttackSpeed;
            }
        }

        /// <summary>
        /// Restores Price, Damage and AttackSpeed from Previous for each item whose id it holds.
        /// Previous is not cleared here, so a later ApplyTo still finds the original saved values.
        /// </summary>
        public static void Revert(System.Collections.Generic.IEnumerable<ItemDefinition> items)
        {
            foreach (var it in items)
            {
                WeaponBalanceEntry row;
                if (!Previous.TryGetValue(it.Id, out row)) continue;
                it.Price = row.Price; it.Damage = row.Damage; it.AttackSpeed = row.AttackSpeed;
            }
        }
    }

    /// <summary>
    /// Table of gladiator names with a Latin form and a Russian form, chosen by index.
    /// </summary>
    public static class Names
    {
        /// <summary>
        /// Each entry is "latin|russian" split on the single bar. An entry without a bar would make
        /// p[1] throw.
        /// </summary>
        static readonly string[] Pairs = {
            "Marcus|Марк","Lucius|Луций","Gaius|Гай","Titus|Тит","Quintus|Квинт","Decimus|Децим","Sextus|Секст","Aulus|Авл","Gnaeus|Гней","Publius|Публий","Servius|Сервий","Tiberius|Тиберий","Appius|Аппий","Flavius|Флавий","Cassius|Кассий","Crixus|Крикс","Spartacus|Спартак","Oenomaus|Эномай","Gannicus|Ганник","Castus|Каст","Varro|Варрон","Priscus|Приск","Verus|Вер","Tetraites|Тетраит","Carpophorus|Карпофор","Flamma|Фламма","Commodus|Коммод","Hermes|Гермес","Triumphus|Триумф","Celadus|Келад","Crescens|Кресценс","Felix|Феликс","Maximus|Максим","Brutus|Брут","Cato|Катон","Drusus|Друз","Rufus|Руф","Severus|Север","Valens|Валент","Corvus|Корв","Atticus|Аттик","Lentulus|Лентул","Glaber|Глабр","Nero|Нерон","Otho|Отон","Galba|Гальба","Silvanus|Сильван","Aurelius|Аврелий","Florus|Флор","Leontius|Леонтий","Leonidas|Леонид","Achilles|Ахилл","Ajax|Аякс","Hector|Гектор","Nikias|Никий","Damon|Дамон","Kleon|Клеон","Lysander|Лисандр","Theron|Терон","Demetrios|Деметрий","Alexios|Алексий","Philon|Филон","Xanthos|Ксанф","Kastor|Кастор","Polydeukes|Полидевк","Thrax|Фракс","Durnis|Дурнис","Bithus|Бит","Rhescuporis|Рескупорид","Seuthes|Севт","Zalmoxis|Залмоксис","Dekebal|Децебал","Mucapor|Мукапор","Vercingetorix|Верцингеториг","Brennus|Бренн","Dumnorix|Думнориг","Ambiorix|Амбиориг","Orgetorix|Оргеториг","Cingetorix|Цингеториг","Viridomarus|Виридомар","Arminius|Арминий","Segestes|Сегест","Marbod|Маробод","Hrodulf|Хродульф","Gunther|Гунтер","Theudis|Тевдис","Ulfilas|Ульфила","Hamilcar|Гамилькар","Hanno|Ганнон","Juba|Юба","Massinissa|Масинисса","Jugurtha|Югурта","Tarkon|Таркон","Arsaces|Аршак","Mithras|Митра","Tigran|Тигран","Bato|Батон","Dasius|Дасий","Sabinus|Сабин","Turbo|Турбон","Calamus|Калам","Pugnax|Пугнакс","Ferox|Ферокс","Victor|Виктор","Columbus|Колумб","Aper|Апер"
        };
        public static int Count { get { return Pairs.Length; } }
        /// <summary>
        /// An out-of-range index, negative or at least Count, returns "?" instead of throwing.
        /// Otherwise index 0 gives the part before the bar when russian is false, and the part
        /// after it when true.
        /// </summary>
        public static string Get(int index, bool russian) { if (index < 0 || index >= Pairs.Length) { return "?"; } var p = Pairs[index].Split('|'); return russian ? p[1] : p[0]; }
    }

    // Detailed injury model: wounds by region and type, bleeding per wound, organ damage,
    // severed limbs and treatment days.
    public class InjuryConfig
    {
        /// <summary>
        /// Master switch for the detailed injury model. The remaining fields are only its tuning
        /// values.
        /// </summary>
        public bool Enabled = true;
        // Region bands (fractions of height).
        public float AbdomenBelow = 0.45f;
        public float NeckAbove = 0.93f;
        public float HeadNeckBelow = 0.30f;
        public float HandFrom = 0.78f;
        public float FootFrom = 0.82f;
        // Armor coverage and how much it stops per damage type.
        public float ArmorCoverage = 2f;
        public float GlobalArmorShare = 0.4f;
        public float ArmorVsCut = 1.4f;
        public float ArmorVsPierce = 0.9f;
        public float ArmorVsBlunt = 0.55f;
        public float ArmorStopPerPoint = 7f;
        public float BlockedBladeDamage = 0.35f;
        public float BluntTransmission = 0.75f;
        public float ArmorWearPerHit = 0.025f;
        // Severity formula weights.
        public float SeverityReferenceHealth = 250f;
        public float SeverityOwnHealthWeight = 0.35f;
        // Wound gates (fractions of max health of the wounded character).
        public float CutMin = 0.030f;
        public float DeepWoundSingle = 0.100f;
        public float DeepWoundTotal = 0.220f;
        public float BruiseMin = 0.030f;
        public float FractureSingle = 0.085f;
        public float FractureTotal = 0.200f;
        public float CrushSingle = 0.150f;
        public float NeckBreakSingle = 0.220f;
        public float SkullCrushSingle = 0.250f;
        // Severing thresholds.
        public float SeverHeavy = 0.16f;
        public float SeverOnDeepWound = 0.11f;
        public float SeverLight = 0.14f;
        // Per-region hit point scales.
        public float RegionHpScaleHead = 1.25f;
        public float RegionHpScaleNeck = 1.30f;
        public float RegionHpScaleTorso = 1.00f;
        public float RegionHpScaleLimb = 0.70f;
        public float RegionHpScaleExtremity = 0.50f;
        // Blood per wound per its magnitude.
        public float BleedCut = 0.0015f;
        public float BleedDeepWound = 0.0040f;
        public float BleedNeckWound = 0.0150f;
        public float BleedSeveredArm = 0.0150f;
        public float BleedSeveredLeg = 0.0220f;
        public float BleedCrushed = 0.0030f;
        public float BleedFracture = 0.0010f;
        public float BleedLung = 0.0060f;
        public float BleedLiver = 0.0120f;
        public float BleedKidney = 0.0060f;
        public float BleedHeart = 0.0600f;
        // Blood loss thresholds (fractions of the blood pool) and clotting and projection times.
        public float ClotSeconds = 40f;
        /// <summary>
        /// The three blood thresholds default in descending order: 0.70, then 0.30, then 0.15 of
        /// the pool.
        /// </summary>
        public float BloodWeakFrom = 0.70f;
        public float BloodUnconscious = 0.30f;
        public float BloodDeath = 0.15f;
        public float BleedProjectionSeconds = 20f;
        // Organ reach by damage type.
        public float OrganPierce = 6.0f;
        public float OrganCut = 4.0f;
        public float OrganBlunt = 2.5f;
        // Effects of brain and leg injuries.
        public float BrainKnockout = 0.5f;
        public float LegFractureSlow = 0.25f;
        public float LegsBrokenSlow = 0.6f;
        public float LegSeveredSlow = 0.92f;
        public float LimpFallChance = 0.12f; // a broken leg may make the fighter fall.
        // Arm fracture: chance to drop the weapon and the attack multiplier.
        public float ArmFractureDropChance = 0.6f;
        public float ArmFractureAttack = 0.6f;
        // Brief time slowdown after a severe wound.
        public bool XRay = true;
        public float XRayTimeScale = 0.07f;
        public float XRaySeconds = 1.5f;
        public float XRayCooldown = 15f;
        public float XRayMinSeverity = 0.08f;
        // Treatment days per wound type.
        public int DaysCut = 1, DaysDeepWound = 2, DaysFractured = 4, DaysCrushed = 6;
    }
}
