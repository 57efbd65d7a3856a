using UnityEngine;
using GladiatorManager.Core;
using GladiatorManager.Domain;

namespace GladiatorManager.Injury
{
    // A resolved hit: weapon, body part, point and strength of the impact.
    internal class HitContext
    {
        public CollisionWeapon Weapon;
        public Rigidbody Body;
        public Collider Collider;
        public Vector3 Point;
        public Vector3 Direction;
        public float Impulse;
        /// <summary>
        /// A null Kind means no damage kind was set for this hit.
        /// </summary>
        public DamageKind? Kind;
        public bool Heavy;
    }
}
