/*
 * Defines the campaign: ten chapters, the tribal chapter's ten levels with their opponent stats,
 * gear, clothing and rewards, a boss health formula that grows with team size, and two
 * campaign-only item definitions. Only the tribal chapter is marked available and has levels.
 * Chapters is built once in a static initializer that calls TribalLevels, and Chapter looks a
 * chapter up by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Domain;

namespace GladiatorManager.Services
{
    /// <summary>
    /// Array fields start as empty arrays, not null, so a level that omits Items, Clothing or
    /// AmbusherItems can be looped over without a null check. Damage and Move default to 1, and
    /// Tier defaults to the enum's default value.
    /// </summary>
    public class CampaignLevelDef
    {
        public int N;
        public string Key;
        public int OppLevel = 1;
        public float Health;
        public float Damage = 1f;
        public float Move = 1f;
        public string[] Items = new string[0];
        public string[] Clothing = new string[0];
        public int Gold;
        public int Xp;
        public Tier Tier;
        public bool Ambush;
        public bool Boss;
        public string[] AmbusherItems = new string[0];
        public int Spears;
        public int AmbusherSpears;
    }

    public class CampaignChapterDef
    {
        public string Id;
        public string Key;
        public bool Available;
        public List<CampaignLevelDef> Levels = new List<CampaignLevelDef>();
    }

    public static class CampaignData
    {
        public const string Tribal = "tribal";
        public const string BossTitle = "title.chieftainSlayer";
        public const string TrophyId = "trophy_chieftainclub";

        private static readonly string[] Loin =
            { "PROP_TRIBAL_WAIST001", "PROP_TRIBAL_WAIST002", "PROP_TRIBAL_WAIST003", "PROP_TRIBAL_WAIST004" };

        /// <summary>
        /// Built once by the static initializer, which calls TribalLevels. Every chapter except
        /// tribal keeps Available false and an empty Levels list from the class defaults.
        /// </summary>
        public static readonly List<CampaignChapterDef> Chapters = new List<CampaignChapterDef>
        {
            new CampaignChapterDef { Id = Tribal, Key = "camp.ch.tribal", Available = true, Levels = TribalLevels() },
            new CampaignChapterDef { Id = "farmer", Key = "camp.ch.farmer" },
            new CampaignChapterDef { Id = "medieval", Key = "camp.ch.medieval" },
            new CampaignChapterDef { Id = "ancient", Key = "camp.ch.ancient" },
            new CampaignChapterDef { Id = "viking", Key = "camp.ch.viking" },
            new CampaignChapterDef { Id = "dynasty", Key = "camp.ch.dynasty" },
            new CampaignChapterDef { Id = "renaissance", Key = "camp.ch.renaissance" },
            new CampaignChapterDef { Id = "pirate", Key = "camp.ch.pirate" },
            new CampaignChapterDef { Id = "spooky", Key = "camp.ch.spooky" },
            new CampaignChapterDef { Id = "westerns", Key = "camp.ch.westerns" }
        };

        /// <summary>
        /// Linear, case-sensitive match on Id through FirstOrDefault; an unknown or null id returns
        /// null rather than throwing.
        /// </summary>
        public static CampaignChapterDef Chapter(string id)
        {
            return Chapters.FirstOrDefault(c => c.Id == id);
        }

        /// <summary>
        /// Levels run from N = 1 to 10, and rewards rise at each step (gold 60 to 600, XP 40 to
        /// 250). Only level 6 gives the main opponent thrown spears (3). Level 9 is the ambush: its
        /// opponent has lower health (270 against 330 at level 8) but is joined by a second fighter
        /// with separate gear and two spears. Level 10 is the boss.
        /// </summary>
        private static List<CampaignLevelDef> TribalLevels()
        {
            var l = new List<CampaignLevelDef>();
            l.Add(new CampaignLevelDef { N = 1, Key = "camp.t1", OppLevel = 1, Health = 190, Damage = 0.8f, Items = new[] { "tribal_club" }, Clothing = new[] { "PROP_TRIBAL_WAIST001", "PROP_TRIBAL_HEADBAND001" }, Gold = 60, Xp = 40 });
            l.Add(new CampaignLevelDef { N = 2, Key = "camp.t2", OppLevel = 1, Health = 215, Damage = 0.85f, Items = new[] { "stoneaxe" }, Clothing = new[] { "PROP_TRIBAL_WAIST002", "PROP_TRIBAL_NECKLACE001" }, Gold = 75, Xp = 45 });
            l.Add(new CampaignLevelDef { N = 3, Key = "camp.t3", OppLevel = 2, Health = 235, Damage = 0.9f, Items = new[] { "tribal_spear" }, Clothing = new[] { "PROP_TRIBAL_WAIST003", "PROP_TRIBAL_ARMBAND" }, Gold = 90, Xp = 50 });
            l.Add(new CampaignLevelDef { N = 4, Key = "camp.t4", OppLevel = 2, Health = 250, Damage = 0.9f, Items = new[] { "tribal_club", "tribal_shield" }, Clothing = new[] { "PROP_TRIBAL_WAIST004", "PROP_TRIBAL_NECKLACE002" }, Gold = 105, Xp = 55 });
            l.Add(new CampaignLevelDef { N = 5, Key = "camp.t5", OppLevel = 3, Health = 260, Damage = 0.9f, Items = new[] { "stoneaxe", "tribal_offaxe" }, Clothing = new[] { "PROP_TRIBAL_WAIST001", "PROP_TRIBAL_NECKLACE003" }, Gold = 120, Xp = 60 });
            l.Add(new CampaignLevelDef { N = 6, Key = "camp.t6", OppLevel = 3, Health = 280, Damage = 1f, Move = 1.12f, Items = new[] { "tribal_spear", "tribal_throwspear", "tribal_bonehelmet", "tribal_legwraps" }, Spears = 3, Clothing = new[] { "PROP_TRIBAL_WAIST002", "PROP_TRIBAL_LEAFNECKLACE001" }, Gold = 140, Xp = 70 });
            l.Add(new CampaignLevelDef { N = 7, Key = "camp.t7", OppLevel = 4, Health = 300, Damage = 1f, Items = new[] { "tribal_spikedclub", "tribal_shield", "tribal_bonehelmet", "tribal_leather", "tribal_bracers" }, Clothing = new[] { "PROP_TRIBAL_WAIST003" }, Gold = 160, Xp = 80 });
            l.Add(new CampaignLevelDef { N = 8, Key = "camp.t8", OppLevel = 5, Health = 330, Damage = 1.1f, Tier = Tier.Veteran, Items = new[] { "stoneaxe", "tribal_offaxe", "tribal_skullmask", "tribal_fur", "tribal_bracers", "tribal_legwraps" }, Clothing = new[] { "PROP_TRIBAL_NECKLACE004" }, Gold = 190, Xp = 95 });
            l.Add(new CampaignLevelDef { N = 9, Key = "camp.t9", OppLevel = 5, Health = 270, Damage = 1f, Ambush = true, Items = new[] { "tribal_spear", "tribal_shield", "tribal_leather" }, AmbusherItems = new[] { "stoneaxe", "tribal_throwspear", "tribal_bonehelmet", "tribal_bracers" }, AmbusherSpears = 2, Clothing = new[] { "PROP_TRIBAL_WAIST004", "PROP_TRIBAL_HEADBAND001" }, Gold = 260, Xp = 120 });
            // The boss Health of 900 equals BossHealth(1), and boss_chieftainclub is one of the
            // two items that CampaignItems defines.
            l.Add(new CampaignLevelDef { N = 10, Key = "camp.t10", OppLevel = 8, Health = 900, Damage = 1.7f, Boss = true, Tier = Tier.Veteran, Items = new[] { "boss_chieftainclub" }, Clothing = new[] { "PROP_SKULLMASK002", "PROP_TRIBAL_SHOULDERPAD001", "PROP_CONANNECKLACE001", "PROP_TRIBAL_WAIST005", "PROP_TRIBAL_BRACLET002", "PROP_TRIBAL_BRACLET001" }, Gold = 600, Xp = 250 });
            return l;
        }

        /// <summary>
        /// Adds 420 for each unit of team above 1, and Math.Max holds 1 or less at the base:
        /// BossHealth(1) = 900, BossHealth(3) = 900 + 420 × 2 = 1740, BossHealth(0) = 900.
        /// </summary>
        public static float BossHealth(int team)
        {
            return 900f + 420f * Math.Max(0, team - 1);
        }

        /// <summary>
        /// An iterator, so each enumeration builds new ItemDefinition objects. The trophy shares
        /// the boss club's Content but is weaker (Damage 1.20 against 1.50, AttackSpeed 1.05
        /// against 1.30) and is priced at 400 instead of 0.
        /// </summary>
        public static IEnumerable<ItemDefinition> CampaignItems()
        {
            yield return new ItemDefinition { Id = "boss_chieftainclub", NameRu = "Дубина вождя", NameEn = "Chieftain's club", Category = ItemCategory.Mace, Slot = EquipmentSlot.MainHand, Price = 0, Content = "WEAPON_MISC_AZTEC_CLUB", Damage = 1.50f, AttackSpeed = 1.30f, ChampionOnly = true };
            yield return new ItemDefinition { Id = TrophyId, NameRu = "Трофей: дубина Великого вождя", NameEn = "Trophy: the Great Chieftain's club", Category = ItemCategory.Mace, Slot = EquipmentSlot.MainHand, Price = 400, Content = "WEAPON_MISC_AZTEC_CLUB", Damage = 1.20f, AttackSpeed = 1.05f, ChampionOnly = true };
        }
    }
}
