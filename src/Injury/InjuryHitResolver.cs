using GladiatorManager.Core;
using HarmonyLib;
using UnityEngine;

namespace GladiatorManager.Injury
{
    // Captures {weapon, contact} in a Prefix of CollisionWeapon.OnCollisionEnter so damage
    // handling can pick it up for the matching victim. Each collision overwrites the
    // previous context, and the context is cleared once the collision call finishes.
    internal static class InjuryHitResolver
    {
        private static HitContext _current;

        public static int Captured, Consumed;

        // Sets the pending hit context directly.
        public static HitContext Inject(HitContext ctx) => _current = ctx;

        // Consumes `_current` only if the current victim is the one being damaged.
        public static HitContext Take(Landfall.TABS.Unit victim)
        {
            var c = _current;
            // Casting to UnityEngine.Object uses Unity's equality, which also treats destroyed
            // objects as null.
            if (c == null || (Object)victim == (Object)null || (Object)c.Body == (Object)null)
                return null;
            var unit = c.Body.GetComponentInParent<DataHandler>();
            // A hit on another unit stays pending for its own victim and is not consumed.
            if ((Object)unit == (Object)null || (Object)unit.unit != (Object)victim)
                return null;
            _current = null;                                  // consume exactly once
            Consumed++;
            return c;
        }

        // Runs before the weapon resolves damage.
        [HarmonyPatch(typeof(CollisionWeapon), "OnCollisionEnter")]
        private static class Capture
        {
            private static void Prefix(CollisionWeapon __instance, Collision collision)
            {
                // Cleared first so every early return below leaves no context from an earlier
                // collision.
                _current = null;                               // stale never survives a collision
                try
                {
                    if (!GladiatorAnatomy.Active || collision == null || (Object)collision.rigidbody == (Object)null) return;
                    if ((Object)collision.transform.root == (Object)__instance.transform.root) return;   // own gear / parts
                    // Falls back to the body's position when the collision reports no contact
                    // points.
                    Vector3 point = collision.contactCount > 0 ? collision.GetContact(0).point : collision.rigidbody.position;
                    Vector3 dir = -collision.relativeVelocity;
                    // Below a relative speed of 0.1 the direction is too small to normalise
                    // usefully, so the weapon's forward is used.
                    if (dir.sqrMagnitude < 0.01f) dir = __instance.transform.forward;
                    _current = new HitContext
                    {
                        Weapon = __instance, Body = collision.rigidbody, Collider = collision.collider,
                        Point = point, Direction = dir.normalized, Impulse = collision.impulse.magnitude,
                    };
                    Captured++;
                }
                catch (System.Exception e) { Log.Error("[Injury] contact capture failed", e); }
            }

            // The context never outlives the collision call.
            private static System.Exception Finalizer(System.Exception __exception)
            {
                // Harmony runs this even when the original method throws, and returning the
                // exception rethrows it unchanged.
                _current = null;
                return __exception;
            }
        }
    }
}
