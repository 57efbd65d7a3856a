/*
 * Builds case-insensitive name-to-prefab indexes of the TABS weapons and character props on first
 * use and answers name lookups from them, logging a warning and returning null on a miss. Weapon
 * damage-per-second figures are derived from those prefabs and memoized. Blueprint and map lookups
 * scan the content database on every call instead of using a cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS;
using UnityEngine;

namespace GladiatorManager.TabsBridge;

/// <summary>Cached name→prefab lookups into the TABS content database. All TABS DM.ContentDatabase access funnels through here.</summary>
internal static class ContentLookup
{
    private static Dictionary<string, GameObject> _weapons;
    private static Dictionary<string, GameObject> _props;

    private static void EnsureLoaded()
    {
        // A non-null _weapons is the only loaded flag, so the database is indexed once and then
        // reused.
        if (_weapons is not null) return;
        var db = ContentDatabase.Instance();
        _weapons = Index(db.GetAllWeapons(), go => go.GetComponent<CharacterItem>());
        _props   = Index(db.GetAllCharacterProps(), go => go.GetComponent<CharacterItem>());
        Core.Log.Info($"ContentLookup: {_weapons.Count} weapons, {_props.Count} props indexed");
    }

    private static Dictionary<string, GameObject> Index(IEnumerable<GameObject> source, Func<GameObject, CharacterItem> item)
    {
        var map = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var go in source)
        {
            if (go == null) continue;
            string entityName = null;
            // A prefab whose item or entity lookup throws or yields no name is skipped.
            try { entityName = item(go)?.Entity?.Name; } catch { }
            // The first prefab under a name wins, and the dictionary comparer makes later entries
            // differing only in letter case count as duplicates too.
            if (!string.IsNullOrEmpty(entityName) && !map.ContainsKey(entityName)) map[entityName] = go;
        }
        return map;
    }

    public static IEnumerable<string> WeaponNames { get { EnsureLoaded(); return _weapons.Keys; } }
    public static IEnumerable<string> PropNames   { get { EnsureLoaded(); return _props.Keys; } }

    public static GameObject Weapon(string name)
    {
        EnsureLoaded();
        // The null check is needed because Dictionary.TryGetValue throws on a null key.
        if (name is not null && _weapons.TryGetValue(name, out var go)) return go;
        Core.Log.Warn("Weapon not found: " + name);
        return null;
    }

    public static GameObject Prop(string name)
    {
        EnsureLoaded();
        if (name is not null && _props.TryGetValue(name, out var go)) return go;
        Core.Log.Warn("Prop not found: " + name);
        return null;
    }

    // ── Weapon stat reading (for gladiator balancing) ──
    // Each weapon prefab carries CollisionWeapon children (damage) + a Weapon comp (internalCooldown);
    // DPS here is the highest hit damage divided by the cooldown.
    private static readonly Dictionary<string, float> DpsCache = new();

    public static float WeaponDps(string content)
    {
        if (string.IsNullOrEmpty(content)) return 0f;
        // The cache uses the default case-sensitive comparer, so "Sword" and "sword" get separate
        // entries even though both resolve to the same prefab.
        if (DpsCache.TryGetValue(content, out var cached)) return cached;
        float dps = 0f;
        try
        {
            var go = Weapon(content);
            if (go != null)
            {
                // Inactive children are included; a prefab with no CollisionWeapon scores 0
                // damage.
                float dmg = go.GetComponentsInChildren<CollisionWeapon>(true).Select(c => c.damage).DefaultIfEmpty(0f).Max();
                var weapon = go.GetComponent<global::Weapon>();
                // The cooldown is floored at 0.3, with 1.5 used when there is no Weapon component:
                // damage 120 with cooldown 0.2 gives 120/0.3 = 400, and without the component
                // 120/1.5 = 80.
                float cooldown = weapon != null ? Mathf.Max(0.3f, weapon.internalCooldown) : 1.5f;
                dps = dmg / cooldown;
            }
        }
        catch (Exception e) { Core.Log.Warn("WeaponDps(" + content + ") failed: " + e.Message); }
        // Misses and failures are cached as 0 as well, so a bad name is not looked up or logged
        // again.
        DpsCache[content] = dps;
        return dps;
    }

    /// <summary>
    /// Linear search on every call; SafeName turns a throwing Name getter into a non-match.
    /// </summary>
    public static UnitBlueprint Blueprint(string name)
        => ContentDatabase.Instance().GetAllUnitBlueprints().FirstOrDefault(b => b != null && string.Equals(SafeName(b), name, StringComparison.OrdinalIgnoreCase));

    public static MapAsset Map(string assetName)
        => ContentDatabase.Instance().GetAllMapAssetsOrdered().FirstOrDefault(m => m != null && string.Equals(m.name, assetName, StringComparison.OrdinalIgnoreCase));

    private static string SafeName(UnitBlueprint b) { try { return b.Name; } catch { return null; } }
}
