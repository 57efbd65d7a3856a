using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Domain;
using UnityEngine;

namespace GladiatorManager.Services
{
    /// <summary>The equipment unlock schedule: which content a fresh career sees and what
    /// becomes available once a faction's chapter is won.</summary>
    public static class EquipmentUnlockManager
    {
        /// <summary>Available from the start.</summary>
        public const string Start = "start";
        /// <summary>Never offered for sale.</summary>
        public const string Closed = "closed";

        /// <summary>Unlock key: the chapter that grants this content is won.</summary>
        public static string AfterChapter(string id) => "chapter:" + id;

        static Rule R(string faction, string unlock) => new Rule { Faction = faction, Unlock = unlock };

        /// <summary>
        /// For returns the stored instance, so changing its fields would change the schedule for
        /// everyone.
        /// </summary>
        public class Rule
        {
            public string Faction;
            public string Unlock;
        }

        /// <summary>Faction + unlock for a catalog part; crafted items are resolved by their base.
        /// An unrecognised part resolves to ("other", closed).</summary>
        public static Rule For(ItemDefinition d)
        {
            if (d == null) return R("other", Closed);
            // A crafted item shares its base's rule. Without a BaseId it is looked up by its own
            // id.
            var key = d.Crafted && !string.IsNullOrEmpty(d.BaseId) ? d.BaseId : d.Id;
            // Ids not listed in Rules stay closed, so a new part is never sold until it is
            // registered.
            return Rules.TryGetValue(key, out var r) ? r : R("other", Closed);
        }

        /// <summary>A finished item may surface only once its unlock is granted.</summary>
        public static bool IsUnlocked(GameSession game, ItemDefinition d)
        {
            // Champion-only items are never unlocked, whatever their rule says.
            if (d == null || d.ChampionOnly) return false;
            // The schedule belongs to the endless career: the free school has no campaign to win,
            // and its smith sells everything.
            if (game != null && !game.IsEndless) return true;
            var unlock = For(d).Unlock;
            if (unlock == Start) return true;
            // Substring(8) strips "chapter:", turning "chapter:ancient" into "ancient". A null
            // session means locked.
            return unlock.StartsWith("chapter:") && game != null && game.Chapter(unlock.Substring(8)).Done;
        }

        /// <summary>Catalog items that may be offered: not crafted and unlocked.</summary>
        public static IEnumerable<ItemDefinition> ForSale(GameSession game, IEnumerable<ItemDefinition> catalog)
        {
            // Crafted items are never offered, even when their base is unlocked.
            return catalog.Where(d => !d.Crafted && IsUnlocked(game, d));
        }

        // The schedule itself: each registered part's faction and the unlock that grants it.
        static readonly Dictionary<string, Rule> Rules = new Dictionary<string, Rule>
        {
            // ---- tribal: everything from the first day ----
            { "tribal_club", R("tribal", Start) },
            { "tribal_spikedclub", R("tribal", Start) },
            { "tribal_spear", R("tribal", Start) },
            { "stoneaxe", R("tribal", Start) },
            { "tribal_offaxe", R("tribal", Start) },
            { "tribal_shield", R("tribal", Start) },
            { "tribal_bonehelmet", R("tribal", Start) },
            { "tribal_skullmask", R("tribal", Start) },
            { "tribal_leather", R("tribal", Start) },
            { "tribal_fur", R("tribal", Start) },
            { "tribal_bracers", R("tribal", Start) },
            { "tribal_legwraps", R("tribal", Start) },
            { "tribal_throwspear", R("tribal", AfterChapter("tribal")) },

            // ---- other factions: after their chapter ----
            { "gladius", R("ancient", AfterChapter("ancient")) },
            { "shortsword", R("medieval", AfterChapter("medieval")) },
            { "knightsword", R("medieval", AfterChapter("medieval")) },
            { "barbariansword", R("legacy", Closed) },
            { "hoplitespear", R("ancient", AfterChapter("ancient")) },
            { "infantryspear", R("medieval", AfterChapter("medieval")) },
            { "trident", R("farmer", AfterChapter("farmer")) },
            { "brawleraxe", R("viking", AfterChapter("viking")) },
            { "mace", R("medieval", AfterChapter("medieval")) },
            { "clericmace", R("good", Closed) },
            { "smallshield", R("good", Closed) },
            { "centurionshield", R("ancient", AfterChapter("ancient")) },
            { "hopliteshield", R("ancient", AfterChapter("ancient")) },
            { "gladiatorhelmet", R("ancient", AfterChapter("ancient")) },
            { "ancienthelmet1", R("ancient", AfterChapter("ancient")) },
            { "ancienthelmet2", R("ancient", AfterChapter("ancient")) },
            { "chest1", R("ancient", AfterChapter("ancient")) },
            { "chest2", R("ancient", AfterChapter("ancient")) },
            { "chest3", R("ancient", AfterChapter("ancient")) },
            { "manica", R("ancient", AfterChapter("ancient")) },
            { "wristguard", R("ancient", AfterChapter("ancient")) },
            { "ocrea", R("ancient", AfterChapter("ancient")) },
            { "gladiatorpants", R("ancient", AfterChapter("ancient")) },
        };
    }
}
