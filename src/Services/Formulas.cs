/*
 * Computes gladiator numbers: XP needed per level, personality modifiers, effective stats, damage
 * reduction from defense, and a single power score. Effective clones the base stats, adds level
 * and progression bonuses, applies equipped items and finishes with personality. Power multiplies
 * effective health by offense, optionally scaled by a weapon factor that depends on the static
 * WeaponDpsProvider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Domain;

namespace GladiatorManager.Services
{
    public static class Formulas
    {
        public static Func<string, float> WeaponDpsProvider;

        public static int XpToNext(EconomyConfig cfg, int level)
        {
            return (int)Math.Round(cfg.XpCurveBase * Math.Pow(level, cfg.XpCurveExponent));
        }

        public static void ApplyPersonality(Personality p, StatBlock s)
        {
            switch (p)
            {
                case Personality.Aggressive:
                    s.AttackSpeed *= 1.15f;
                    s.MoveSpeed *= 1.08f;
                    s.Defense -= 4f;
                    s.Stamina *= 0.9f;
                    break;
                case Personality.Cautious:
                    s.Defense += 8f;
                    s.AttackSpeed *= 0.94f;
                    s.Stamina *= 1.1f;
                    break;
                case Personality.Berserk:
                    s.Defense -= 2f;
                    break;
                case Personality.Disciplined:
                    s.Damage *= 1.03f;
                    s.Defense += 3f;
                    s.Stamina *= 1.15f;
                    break;
                case Personality.Coward:
                    s.MoveSpeed *= 1.12f;
                    s.Damage *= 0.95f;
                    break;
            }
            // The clamp comes after the switch, so Aggressive's −4 or Berserk's −2 cannot leave
            // Defense negative; Balanced and unlisted values get only this clamp.
            if (s.Defense < 0f) s.Defense = 0f;
        }

        public static StatBlock Effective(EconomyConfig cfg, GladiatorData g, IEnumerable<ItemDefinition> equipped)
        {
            var s = g.BaseStats.Clone();
            if (s.Stamina <= 0f) s.Stamina = 100f;
            int lv = Math.Max(0, g.Level - 1);
            s.Health += cfg.LevelHealth * lv;
            s.Damage += cfg.LevelDamage * lv;
            s.AttackSpeed += cfg.LevelAttackSpeed * lv;
            s.Defense += cfg.LevelDefense * lv;
            s.Stamina += cfg.LevelStamina * lv;
            Progression.Apply(g, s);
            // Null entries are skipped. Item multipliers compound, so two 1.2 damage items give
            // 1.44, while defense and health add.
            foreach (var def in equipped.Where(i => i != null))
            {
                s.Damage *= def.Damage;
                s.AttackSpeed *= def.AttackSpeed;
                s.MoveSpeed *= def.MoveSpeed;
                s.Defense += def.Defense;
                s.Health += def.Health;
            }
            ApplyPersonality(g.Personality, s);
            return s;
        }

        public static float DamageTakenFactor(EconomyConfig cfg, float defense)
        {
            return cfg.DefenseK / (cfg.DefenseK + Math.Max(0f, defense));
        }

        public static float WeaponFactor(EconomyConfig cfg, ItemDefinition weapon)
        {
            // No weapon gives 0.5; a missing provider or a non-positive DPS gives 1; otherwise the
            // result is DPS over the reference, clamped to 0.5–3.
            if (weapon == null) return 0.5f;
            float wdps = WeaponDpsProvider != null ? WeaponDpsProvider(weapon.Content) : 0f;
            if (wdps <= 0f) return 1f;
            return Math.Max(0.5f, Math.Min(3f, wdps / cfg.ReferenceWeaponDps));
        }

        public static float Power(EconomyConfig cfg, StatBlock s, ItemDefinition weapon = null, bool knowWeapon = false)
        {
            // Health is divided by the damage-taken factor, so 200 health at factor 0.5 counts as
            // 400; with offense 1 the score is sqrt(400) × 10 = 200.
            float effectiveHp = s.Health / DamageTakenFactor(cfg, s.Defense);
            float offense = s.Damage * s.AttackSpeed * (knowWeapon ? WeaponFactor(cfg, weapon) : 1f);
            return (float)Math.Sqrt(effectiveHp * offense) * 10f;
        }
    }
}
