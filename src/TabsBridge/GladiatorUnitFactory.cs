/*
 * Turns a gladiator's appearance, effective stats and equipped items into a FighterSpec, then
 * clones a template TABS blueprint and overwrites it from that spec. Weapon and prop names are
 * resolved to prefabs through ContentLookup. Each built blueprint's CombatProfile is kept in a
 * static map so ProfileFor can return it for that blueprint, until ClearProfiles empties the map.
 */
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Domain;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using UnityEngine;

namespace GladiatorManager.TabsBridge;

/// <summary>What we hand the TABS bridge to build one fighter: a name, explicit appearance (no randomization),
/// equipped weapons/props, and combat stats.</summary>
internal class FighterSpec
{
    public string Name;
    public string RightWeapon;                         // workshop name, or null
    public string LeftWeapon;
    public List<string> Props = new();                 // prop names
    public float Health = 250f;
    public float Size = 1f;
    public float VoicePitch = 1f;
    public float DamageMultiplier = 1f;
    public float AttackSpeedMultiplier = 1f;
    public float MoveSpeedMultiplier = 1f;
    public CombatProfile Profile;

    /// <summary>Builds a spec from a Gladiator and its resolved equipped items.</summary>
    public static FighterSpec From(GladiatorData g, IEnumerable<ItemDefinition> items, StatBlock eff, string displayName, Team team)
    {
        // Null items are dropped, and this same list becomes the profile's Items.
        var list = items.Where(i => i is not null).ToList();
        var spec = new FighterSpec
        {
            Name = displayName, Health = eff.Health, Size = g.Appearance.Size,
            VoicePitch = g.Appearance.VoicePitch, DamageMultiplier = eff.Damage,
            AttackSpeedMultiplier = eff.AttackSpeed, MoveSpeedMultiplier = eff.MoveSpeed,
            RightWeapon = list.FirstOrDefault(i => i.Slot == EquipmentSlot.MainHand)?.Content,
            LeftWeapon  = list.FirstOrDefault(i => i.Slot == EquipmentSlot.OffHand)?.Content,
            Profile = new CombatProfile { GladiatorId = g.Id, Name = displayName, Personality = g.Personality,
                                          Defense = eff.Defense, Stamina = eff.Stamina, Team = team, Items = list }
        };
        // Props are ordered hair, beard, clothing, then every non-hand item.
        if (g.Appearance.Hair is not null) spec.Props.Add(g.Appearance.Hair);
        if (g.Appearance.Beard is not null) spec.Props.Add(g.Appearance.Beard);
        spec.Props.AddRange(g.Appearance.Clothing);
        spec.Props.AddRange(list.Where(i => i.Slot != EquipmentSlot.MainHand && i.Slot != EquipmentSlot.OffHand).Select(i => i.Content)); // armor
        return spec;
    }
}

/// <summary>
/// Turns a FighterSpec into a TABS UnitBlueprint (fully builder-populated: name, stats, appearance, weapons, props)
/// so the game assigns nothing random.
/// </summary>
internal static class GladiatorUnitFactory
{
    public const string TemplateUnit = "UNIT_MEDIEVAL_SQUIRE";
    /// <summary>
    /// Entries persist until ClearProfiles, so blueprints from earlier builds stay referenced here.
    /// </summary>
    private static readonly Dictionary<UnitBlueprint, CombatProfile> Profiles = new();

    public static CombatProfile ProfileFor(UnitBlueprint bp) => bp != null && Profiles.TryGetValue(bp, out var p) ? p : null;
    public static void ClearProfiles() => Profiles.Clear();

    public static UnitBlueprint Build(FighterSpec spec)
    {
        var template = ContentLookup.Blueprint(TemplateUnit);
        if (template == null) { Core.Log.Error("Template blueprint not found: " + TemplateUnit); return null; }

        // Cloning keeps the template asset itself unchanged by the assignments below.
        var bp = Object.Instantiate(template);

        // Give it its own identity so the game registers it distinctly.
        var originalEntity = Traverse.Create(template).Field("m_entity").GetValue<DatabaseEntity>();
        var entity = originalEntity is not null ? originalEntity.ShallowCopy() : new DatabaseEntity(Landfall.TABS.Workshop.WorkshopContentType.Unit);
        entity.GenerateNewID();
        entity.Name = spec.Name;
        Traverse.Create(bp).Field("m_entity").SetValue(entity);

        bp.forceNoRandomSize = true;                 // critical: else the game re-randomizes size/voice
        bp.sizeMultiplier = spec.Size;
        bp.health = spec.Health;
        bp.damageMultiplier = spec.DamageMultiplier;
        bp.attackSpeedMultiplier = spec.AttackSpeedMultiplier;
        // Movement and voice scale the template's values (template voice 1.2 times spec 0.9 gives
        // 1.08), while size, health, damage and attack speed replace them outright.
        bp.movementSpeedMuiltiplier = template.movementSpeedMuiltiplier * spec.MoveSpeedMultiplier;
        bp.VoicePitch = template.VoicePitch * spec.VoicePitch;

        bp.RightWeapon = spec.RightWeapon is not null ? ContentLookup.Weapon(spec.RightWeapon) : null;
        // Right-hand data is created even with no right weapon; left-hand data exists only when a
        // left weapon resolved.
        bp.RightWeaponData = new PropItemData();
        bp.LeftWeapon = spec.LeftWeapon is not null ? ContentLookup.Weapon(spec.LeftWeapon) : null;
        bp.LeftWeaponData = bp.LeftWeapon != null ? new PropItemData() : null;
        // Two-handed grip is set whenever no left prefab resolved, including when a left weapon
        // name was given but not found.
        bp.holdinigWithTwoHands = bp.LeftWeapon == null;

        // Unresolved prop names are dropped, and m_propData is built from the resolved array so
        // both arrays stay the same length.
        var props = spec.Props.Where(p => p is not null).Select(ContentLookup.Prop).Where(p => p != null).ToArray();
        bp.m_props = props;
        bp.m_propData = props.Select(_ => new PropItemData()).ToArray();

        // Aggressive fighters drop the stock KeepPreferredDistance movement component.
        if (spec.Profile is not null && spec.Profile.Personality == Personality.Aggressive && bp.MovementComponents is not null)
            bp.MovementComponents = bp.MovementComponents
                .Where(m => m is not KeepPreferredDistance).ToList();

        // Without a profile nothing is registered, and ProfileFor returns null for this blueprint.
        if (spec.Profile is not null) Profiles[bp] = spec.Profile;
        return bp;
    }
}
