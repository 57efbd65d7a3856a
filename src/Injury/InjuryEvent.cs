/*
 * Carries the outcome of one resolved hit: who was struck and by whom, the region and damage kind,
 * severity and HP loss, armour coverage and penetration, the region's injury state before and
 * after, any organ hit and whether it was fatal.
 */
using UnityEngine;
using GladiatorManager.Core;
using GladiatorManager.Domain;

namespace GladiatorManager.Injury
{
    // One resolved hit.
    internal class InjuryEvent
    {
        public GladiatorAnatomy Victim;
        public Landfall.TABS.Unit Attacker;
        public BodyRegion Region;
        public DamageKind Kind;
        public float Severity;
        public float HpDamage;
        public bool Covered, Penetrated, WasBlade;
        public string ArmorContent;
        public InjuryState Before, After;
        public Organ? OrganHit;
        public float OrganDamage;
        public bool Fatal;
        public Vector3 Point;
        public Vector3 Direction;
    }
}
