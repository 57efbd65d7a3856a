/*
 * Creates a random hireable gladiator: a personality below Balanced, a name index that avoids used
 * ones when it can, tier-dependent base stats and level, appearance and clothing, and then a hire
 * price. The price maps the power of its gearless effective stats into the tier's price range from
 * the economy config. Every roll draws from the one Random passed in, so reordering steps changes
 * all later rolls for a given seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Domain;

namespace GladiatorManager.Services
{
    public class GladiatorGenerator
    {
        private readonly EconomyConfig _cfg;

        public GladiatorGenerator(EconomyConfig cfg)
        {
            _cfg = cfg;
        }

        public GladiatorData Create(Random rng, string id, Tier tier, ICollection<int> usedNames)
        {
            var g = new GladiatorData
            {
                Id = id,
                Tier = tier,
                Personality = (Personality)rng.Next((int)Personality.Balanced),   // the five before Balanced
                CreatedUtcTicks = DateTime.UtcNow.Ticks,
                NameIndex = PickName(rng, usedNames)
            };
            // Дисциплинированный характер — более ровные показатели
            float evenness = g.Personality == Personality.Disciplined ? 0.5f : 1f;
            bool veteran = tier == Tier.Veteran;
            g.BaseStats = new StatBlock
            {
                Health = Roll(rng, veteran ? 260f : 200f, 40f * evenness),
                Damage = Roll(rng, veteran ? 1.10f : 1.00f, 0.10f * evenness),
                AttackSpeed = Roll(rng, veteran ? 1.05f : 1.00f, 0.10f * evenness),
                MoveSpeed = Roll(rng, 1.00f, 0.08f * evenness),
                Defense = Roll(rng, veteran ? 6f : 2f, 3f * evenness),
                Stamina = Roll(rng, veteran ? 112f : 100f, 15f * evenness)
            };
            // Common defense rolls 2 ± up to 3, so it can fall below zero and is clamped here.
            if (g.BaseStats.Defense < 0f) g.BaseStats.Defense = 0f;
            // rng.Next(2) is 0 or 1, so veterans start at level 2 or 3.
            g.Level = veteran ? 2 + rng.Next(2) : 1;

            g.Appearance = new Appearance
            {
                Hair = Pick(rng, DefaultCatalog.Hair),
                Beard = rng.NextDouble() < 0.55 ? Pick(rng, DefaultCatalog.Beards) : null,
                Size = (float)Math.Round(Roll(rng, veteran ? 1.05f : 1.00f, 0.06f), 2),
                VoicePitch = (float)Math.Round(Roll(rng, 1.00f, 0.12f), 2)
            };
            foreach (var pool in new[] { DefaultCatalog.Tunics, DefaultCatalog.Waist, DefaultCatalog.Feet })
            {
                // Pick indexes the pool with rng.Next(pool.Length), so an empty pool throws, and
                // null comes back only if the pool holds a null entry.
                var item = Pick(rng, pool);
                if (item != null) g.Appearance.Clothing.Add(item);
            }

            g.HireCost = Price(rng, g);
            return g;
        }

        private int Price(Random rng, GladiatorData g)
        {
            var s = Formulas.Effective(_cfg, g, Enumerable.Empty<ItemDefinition>());
            float power = Formulas.Power(_cfg, s);
            bool veteran = g.Tier == Tier.Veteran;
            float low = veteran ? 180f : 125f;
            float high = veteran ? 245f : 175f;
            // Example for the common tier: power 150 gives t = (150 − 125) / 50 = 0.5, so the
            // price is the range midpoint plus a −5..5 jitter, cut to a multiple of 5 by integer
            // division and clamped to the range.
            float t = Clamp01((power - low) / (high - low));
            int lo = veteran ? _cfg.VeteranPriceMin : _cfg.CommonPriceMin;
            int hi = veteran ? _cfg.VeteranPriceMax : _cfg.CommonPriceMax;
            int p = (int)Math.Round(lo + (hi - lo) * t + rng.Next(-5, 6));
            return Math.Max(lo, Math.Min(hi, (p / 5) * 5));
        }

        private static int PickName(Random rng, ICollection<int> used)
        {
            // Makes up to 50 tries for an index not in used and then takes any index, so repeats
            // appear once most names are taken; a null used accepts the first roll.
            for (int i = 0; i < 50; i++)
            {
                int n = rng.Next(Names.Count);
                if (used == null || !used.Contains(n)) return n;
            }
            return rng.Next(Names.Count);
        }

        private static float Roll(Random rng, float mean, float spread)
        {
            // Two uniform draws in [0, 1), summed and minus one, give a triangular value in [−1,
            // 1) that peaks at 0, so results stay within mean ± spread and cluster at the mean.
            double n = (rng.NextDouble() + rng.NextDouble()) - 1.0;
            return (float)(mean + n * spread);
        }

        private static string Pick(Random rng, string[] pool)
        {
            return pool[rng.Next(pool.Length)];
        }

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }
    }
}
