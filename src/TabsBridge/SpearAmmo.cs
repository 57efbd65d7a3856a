using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    // A gladiator may bring spears to the fight. They are thrown with the
    // unit's own `RangeWeapon`; every throw (its `shootEvent`) spends one.
    //
    // The rule is a count, not a flag: each spear the gladiator carries adds
    // one throw, up to four. Once they are spent the weapon is hidden and taken
    // out of the gladiator's hands, so it fights on in melee, and any further
    // attack with it is refused.
    internal static class SpearAmmo
    {
        /// <summary>
        /// Spear state for one weapon. Start is 0–4; Left counts down from Start; Thrown counts up.
        /// </summary>
        internal class Stock
        {
            public Unit Unit;
            public string GladiatorId;
            public int Start;
            public int Left;
            public int Thrown;
            public RangeWeapon Weapon;
            public bool Empty;
        }

        static readonly Dictionary<RangeWeapon, Stock> ByWeapon = new Dictionary<RangeWeapon, Stock>();
        public static int ThrowsSeen;
        // Attacks refused because the gladiator had no spears left.
        public static int RefusedAttacks;

        public static void Reset()
        {
            ByWeapon.Clear();
            ThrowsSeen = 0;
            RefusedAttacks = 0;
        }

        public static Stock Of(Unit u)
        {
            // Linear scan; it returns the first stock found for the unit, or null.
            return ByWeapon.Values.FirstOrDefault(s => s.Unit == u);
        }

        public static System.Collections.Generic.IEnumerable<Stock> All { get { return ByWeapon.Values; } }

        // The spear is the unit's own RangeWeapon (one in hand first, else any
        // child); we take over its ammunition.
        public static void Arm(Unit unit, CombatProfile profile)
        {
            if (unit == null || profile == null || unit.WeaponHandler == null) return;
            // A ranged weapon in hand comes first, left before right. Otherwise it is the first
            // ranged child, inactive ones included.
            var weapon = new Weapon[] { unit.WeaponHandler.leftWeapon, unit.WeaponHandler.rightWeapon }.OfType<RangeWeapon>().FirstOrDefault() ??
                         unit.GetComponentsInChildren<RangeWeapon>(true).FirstOrDefault();
            if (weapon == null) return;

            var st = new Stock
            {
                Unit = unit,
                GladiatorId = profile.GladiatorId,
                Start = Mathf.Clamp(profile.Spears, 0, 4),
                Weapon = weapon
            };
            st.Left = st.Start;
            // Arming the same weapon again replaces its stock entry.
            ByWeapon[weapon] = st;

            // Created when missing so the throw listener has somewhere to attach.
            if (weapon.shootEvent == null) weapon.shootEvent = new UnityEngine.Events.UnityEvent();
            weapon.shootEvent.AddListener(() => OnThrow(st));

            Log.Info("[Spear] " + profile.Name + " carries " + st.Left + " throwing spear(s)");
            // A gladiator with no spears is disarmed before the fight starts.
            if (st.Left <= 0) Disarm(st);
        }

        static void OnThrow(Stock st)
        {
            // Once empty, further shoot events are not counted.
            if (st.Empty) return;
            st.Left--;
            st.Thrown++;
            ThrowsSeen++;
            Log.Info("[Spear] " + (st.Unit != null ? st.Unit.name : "?") + " threw a spear: " + st.Left + " left");
            if (st.Left <= 0) Disarm(st);
        }

        // Out of spears = out of the weapon kit.
        static void Disarm(Stock st)
        {
            // Set before the weapon null check, so the stock reads as empty even when there is no
            // weapon to hide.
            st.Empty = true;

            var rw = st.Weapon;
            if (rw == null) return;

            // The weapon stays on the body, unseen.
            foreach (var r in rw.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

            var h = st.Unit != null ? st.Unit.WeaponHandler : null;
            if (h != null)
            {
                if (h.leftWeapon == rw) h.leftWeapon = null;
                if (h.rightWeapon == rw) h.rightWeapon = null;

                // activeWeapon and otherWeapon are private fields, reached by name.
                var ht = Traverse.Create(h);
                if (ht.Field("activeWeapon").GetValue<Weapon>() == rw)
                    ht.Field("activeWeapon").SetValue(h.rightWeapon ?? h.leftWeapon);
                if (ht.Field("otherWeapon").GetValue<Weapon>() == rw)
                    ht.Field("otherWeapon").SetValue(null);

                // Bare hands, only when both hands are now empty.
                if (h.rightWeapon == null && h.leftWeapon == null)
                    h.UseHands();
            }
            Log.Info("[Spear] " + (st.Unit != null ? st.Unit.name : "?") + " is out of throwing spears: melee only");
        }

        [HarmonyPatch(typeof(RangeWeapon), "Attack")]
        static class AttackPatch
        {
            static bool Prefix(RangeWeapon __instance)
            {
                Stock st;
                // Weapons that Arm never took over attack as usual.
                if (!ByWeapon.TryGetValue(__instance, out st)) return true;
                if (st.Empty || st.Left <= 0)
                {
                    RefusedAttacks++;
                    return false;
                }
                return true;
            }
        }
    }
}
