/*
 * Collects per-attacker damage statistics while Active is set: OnDamage receives each damage event
 * and updates shared static tallies, and Of reads one unit's tally back. Reset empties the tallies
 * and friendly counters, so calling it before a trial starts it from zero.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    // Weapon trial: measures who is actually hurting whom while it is active.
    internal static class WeaponTrial
    {
        public static bool Active;
        public static readonly Dictionary<Unit, Tally> ByAttacker = new Dictionary<Unit, Tally>();
        public static int FriendlyHits, FriendlyBlocked;

        public class Tally
        {
            public int Hits;            // distinct swings that connected
            public float Damage;        // summed dealt
            public float Biggest;       // hardest blow seen
            /// <summary>
            /// Starting at -9 means an attacker's first hit always counts as a new swing, since
            /// Time.time is never negative.
            /// </summary>
            public float LastAt = -9f;  // swing dedupe window
        }

        public static void Reset()
        {
            ByAttacker.Clear();
            FriendlyHits = 0;
            FriendlyBlocked = 0;
        }

        public static void OnDamage(Unit victim, Unit damager, float damage)
        {
            if (!Active || damager == null || damager == victim || damage <= 0f)
            {
                return;
            }
            // Friendly hits are counted here and still added to the attacker's tally below.
            if (damager.Team == victim.Team)
            {
                FriendlyHits++;
            }
            Tally t;
            if (!ByAttacker.TryGetValue(damager, out t))
            {
                ByAttacker[damager] = t = new Tally();
            }
            // LastAt moves on every hit, so the window slides: hits at 1.0, 1.2, 1.4 and 1.6 count
            // as one swing, while hits at 1.0 and 1.4 count as two.
            if (Time.time - t.LastAt > 0.3f)
            {
                t.Hits++;
            }
            t.LastAt = Time.time;
            t.Damage += damage;
            t.Biggest = Mathf.Max(t.Biggest, damage);
        }

        public static Tally Of(Unit u)
        {
            Tally t;
            // An unknown or null unit gets a new zero tally that is not stored, so changes made to
            // it are lost.
            return u != null && ByAttacker.TryGetValue(u, out t) ? t : new Tally();
        }
    }
}
