using System;
using GladiatorManager.Domain;

namespace GladiatorManager.Services
{
    /// <summary>Pure progression maths (skill XP -> level, diminishing attribute gain,
    /// the CK2-style derived health bonus). Config defaults live here so the model is
    /// testable without a loaded defs file; the session overrides <see cref="Config"/>.</summary>
    public static class Progression
    {
        /// <summary>
        /// Mutable and shared by every caller, so replacing it changes all later calculations.
        /// </summary>
        public static ProgressionConfig Config = new ProgressionConfig();

        public static float SkillXp(GladiatorData g, Skill s)
            => g == null || g.Progress == null || g.Progress.SkillXp == null
               || !g.Progress.SkillXp.TryGetValue(s, out var v) ? 0f : v;

        /// <summary>Display level: SkillScale·ln(1 + xp/unit), capped. Logarithmic so gains
        /// come quickly at first and slow down.</summary>
        public static float SkillLevel(GladiatorData g, Skill s)
        {
            var c = Config;
            // With scale 10, unit 100 and xp 100: 10·ln 2 ≈ 6.93. The floor of 1 on the unit
            // avoids division by zero.
            return Math.Min(c.SkillMax, c.SkillScale * (float)Math.Log(1.0 + SkillXp(g, s) / Math.Max(1f, c.SkillXpUnit)));
        }

        public static void AddSkill(GladiatorData g, Skill s, float xp)
        {
            // Non-positive amounts are ignored, so skill XP never decreases.
            if (g == null || xp <= 0) return;
            if (g.Progress == null) g.Progress = new GladiatorProgress();
            if (g.Progress.SkillXp == null) g.Progress.SkillXp = new System.Collections.Generic.Dictionary<Skill, float>();
            g.Progress.SkillXp[s] = SkillXp(g, s) + xp;
        }

        /// <summary>Strength/Speed/Endurance gain shrinks as the cap is approached.</summary>
        public static float AddAttribute(float current, float amount)
        {
            float cap = Math.Max(1f, Config.AttributeCap);
            // Gain shrinks with headroom but never below 5%. Current 50, cap 100, amount 10 gives
            // +5. The result is clamped at the cap.
            var headroom = Math.Max(0.05f, 1f - current / cap);
            return Math.Min(cap, current + amount * headroom);
        }

        /// <summary>The weapon skill that trains with a category, or null for none.</summary>
        public static Skill? WeaponSkill(ItemCategory? c)
        {
            switch (c)
            {
                case ItemCategory.ShortSword:
                case ItemCategory.LongSword: return Skill.Sword;
                case ItemCategory.Axe: return Skill.Axe;
                case ItemCategory.Spear:
                case ItemCategory.Trident: return Skill.Spear;
                case ItemCategory.Mace: return Skill.Mace;
                default: return null;
            }
        }

        /// <summary>CK2-like derived bonus from the two attributes. Diminishing toward HealthCap.</summary>
        public static float HealthBonus(GladiatorProgress p)
        {
            if (p == null) return 0f;
            var c = Config;
            float raw = p.Strength * c.HealthPerStrength + p.Endurance * c.HealthPerEndurance;
            // Approaches HealthCap without passing it. When raw equals the cap, the bonus is about
            // 63% of the cap.
            return c.HealthCap * (1f - (float)Math.Exp(-raw / Math.Max(1f, c.HealthCap)));
        }

        public static void Apply(GladiatorData g, StatBlock s)
        {
            // Without progress data the stats are left unchanged.
            var p = g.Progress; if (p == null) return;
            var c = Config;
            s.Health += HealthBonus(p);
            s.Damage *= 1f + c.DamagePerStrength * p.Strength;
            s.MoveSpeed *= 1f + c.SpeedPerPoint * p.Speed;
            s.Stamina += c.StaminaPerEndurance * p.Endurance;
        }

        /// <summary>0..1 derived mastery: the average of the four combat skills.</summary>
        public static float Experience(GladiatorData g)
        {
            float m = Math.Max(1f, Config.SkillMax);
            // Each level is capped at SkillMax, so dividing by four times that keeps the result
            // within 0..1.
            return (SkillLevel(g, Skill.Parry) + SkillLevel(g, Skill.Dodge) + SkillLevel(g, Skill.Reaction) + SkillLevel(g, Skill.Counter)) / (4f * m);
        }
    }
}
