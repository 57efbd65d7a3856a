/*
 * Tracks injuries to one gladiator's ragdoll during a duel. Start builds a table entry for every
 * region and organ, then maps the named rigidbodies and "M_" mesh bones. ProcessHit turns each hit
 * into a region, a damage kind, armour-mitigated HP, and raised wound, bone and organ states,
 * notifying statistics, visuals and the cinematic director once per blow. Fatal wounds are queued
 * in a static Pending list and numbered from a shared counter, so Update kills gladiators in the
 * order they were fatally wounded. Otherwise Update drains Blood by a summed bleed rate, knocks
 * the gladiator out at low blood and refreshes the GladiatorRuntime multipliers. Freeze ends the
 * duel, projects the bleeding forward and reports the wounds carried out of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Cinematic;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Services;
using GladiatorManager.TabsBridge;
using Landfall.TABS;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GladiatorManager.Injury
{
    /// <summary>
    /// Per-gladiator injury anatomy. Holds the rigidbody/bone map and the region and
    /// organ state, and answers "given this body rigidbody and contact point, what was
    /// hit, and what is the consequence". Bleeding and function updates run only while
    /// <see cref="Active"/> (base switch on + the duel phase).
    /// </summary>
    internal class GladiatorAnatomy : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Resolved from the same GameObject in Start when left unset; every rig lookup, health
        /// read and death call goes through it.
        /// </summary>
        public Unit Unit;
        /// <summary>
        /// Supplies the combat profile (name, items, Defense) and receives the movement, attack,
        /// damage and regen multipliers written by ApplyFunction; several methods return early or
        /// fall back when it is null.
        /// </summary>
        public GladiatorRuntime Runtime;

        // ------------------------------------------------------------------
        // Rig
        // ------------------------------------------------------------------

        public Rigidbody Head, Torso, Hip, ArmL, ElbowL, ArmR, ElbowR, LegL, KneeL, LegR, KneeR;
        /// <summary>
        /// Animated mesh bones that end the forearm and shin segments in Localize; the hands and
        /// feet count toward RigOk, MNeck does not.
        /// </summary>
        public Transform MHandL, MHandR, MFootL, MFootR, MNeck;
        /// <summary>
        /// First sphere collider under Head; without it SkullCenter sits 0.25 along Up above the
        /// head body and SkullRadius is 0.15.
        /// </summary>
        public SphereCollider Skull;
        /// <summary>
        /// True only when every limb rigidbody and all four hand and foot bones were found; when
        /// false, ProcessHit skips localisation and applies plain damage.
        /// </summary>
        public bool RigOk { get; private set; }

        // ------------------------------------------------------------------
        // State
        // ------------------------------------------------------------------

        public float Blood = 1f;
        /// <summary>
        /// Blood fraction lost per second (Blood starts at 1). Update rebuilds it from zero every
        /// frame, and Freeze uses it to project bleeding past the end of the duel.
        /// </summary>
        public float BleedRate;
        /// <summary>
        /// Set only by KnockOut and cleared nowhere in this class; while set, Update pins fallTime
        /// at 5 s and Limp stops rolling.
        /// </summary>
        public bool Unconscious;
        /// <summary>
        /// Set by Freeze; it stops Update, sends ProcessHit down its plain-damage path and blocks
        /// further knock-outs.
        /// </summary>
        public bool Frozen;
        /// <summary>
        /// Key of the first fatal cause; Kill keeps only the first. Once non-null, every hit's HP
        /// is raised past the remaining health and Update enters the ordered death check.
        /// </summary>
        public string FatalCause;
        /// <summary>
        /// Position in the global order of fatal wounds, taken from the static _fatalCounter shared
        /// by all instances; 0 means not yet numbered.
        /// </summary>
        private int _fatalSeq;
        private static int _fatalCounter;

        /// <summary>
        /// Set once both hands are empty after a drop.
        /// </summary>
        public bool Disarmed;

        /// <summary>
        /// One entry per BodyRegion value, filled in Start, so indexing by region does not miss
        /// after Start.
        /// </summary>
        public readonly Dictionary<BodyRegion, RegionInfo> Regions = new Dictionary<BodyRegion, RegionInfo>();
        /// <summary>
        /// Damage per organ from 0 to 1; a heart or brain reaching 1 is fatal, and each value
        /// scales its organ's bleed rate.
        /// </summary>
        public readonly Dictionary<Organ, float> Organs = new Dictionary<Organ, float>();
        /// <summary>
        /// Armour condition per equipment slot; a missing key means intact (1), and wear never
        /// takes it below 0.25.
        /// </summary>
        private readonly Dictionary<EquipmentSlot, float> _integrity = new Dictionary<EquipmentSlot, float>();

        /// <summary>
        /// InjuryEvent of every counted blow, in order; duplicate contacts of the same blow are not
        /// added.
        /// </summary>
        public readonly List<InjuryEvent> Events = new List<InjuryEvent>();
        /// <summary>
        /// Keyed by bone name; when names repeat, the first transform found is kept.
        /// </summary>
        public readonly Dictionary<string, Transform> MeshBones = new Dictionary<string, Transform>();

        /// <summary>
        /// Fatally wounded gladiators of all instances, consulted by Update so that a later-wounded
        /// gladiator waits while an earlier one still stands; entries leave only through OnDestroy.
        /// </summary>
        private static readonly List<GladiatorAnatomy> Pending = new List<GladiatorAnatomy>();

        /// <summary>Regions that go with a severed region.</summary>
        private static readonly Dictionary<BodyRegion, BodyRegion[]> Distal = new Dictionary<BodyRegion, BodyRegion[]>
        {
            { BodyRegion.UpperArmL, new[] { BodyRegion.ForearmL, BodyRegion.HandL } },
            { BodyRegion.ForearmL, new[] { BodyRegion.HandL } },
            { BodyRegion.UpperArmR, new[] { BodyRegion.ForearmR, BodyRegion.HandR } },
            { BodyRegion.ForearmR, new[] { BodyRegion.HandR } },
            { BodyRegion.ThighL, new[] { BodyRegion.ShinL, BodyRegion.FootL } },
            { BodyRegion.ShinL, new[] { BodyRegion.FootL } },
            { BodyRegion.ThighR, new[] { BodyRegion.ShinR, BodyRegion.FootR } },
            { BodyRegion.ShinR, new[] { BodyRegion.FootR } },
            { BodyRegion.Neck, new[] { BodyRegion.Head } },
        };

        /// <summary>
        /// Most recent non-null attacker, credited by Die even when death comes later from bleeding
        /// or the fatal queue.
        /// </summary>
        private Unit _lastAttacker;
        /// <summary>
        /// Time of the last contact per weapon, used to merge contacts less than 0.15 s apart into
        /// one blow.
        /// </summary>
        private readonly Dictionary<CollisionWeapon, float> _lastHit = new Dictionary<CollisionWeapon, float>();
        /// <summary>
        /// Countdown to the next stumble roll in Limp, reset to 1.5 s after each roll.
        /// </summary>
        private float _limpTimer;
        /// <summary>
        /// Countdown between the periodic ApplyFunction refreshes in Update, reset to 0.25 s.
        /// </summary>
        private float _funcTimer;
        private MovementHandler _movement;
        /// <summary>
        /// Facing in torso space, found once from the eyes by Forward; _hasLocalFwd says whether it
        /// is valid.
        /// </summary>
        private Vector3 _torsoLocalFwd;
        private bool _hasLocalFwd;
        /// <summary>
        /// True while ProcessHit dispatches a blow's consequences; KnockOut then parks its cause in
        /// _knockOutPending instead of acting.
        /// </summary>
        private bool _inHit;
        private string _knockOutPending;
        /// <summary>
        /// Each arm gets one weapon-drop roll per duel, after the first hit that finds it
        /// fractured.
        /// </summary>
        private bool _rightDropRolled, _leftDropRolled;

        /// <summary>
        /// Keeps the static Pending list from holding destroyed components.
        /// </summary>
        private void OnDestroy() => Pending.Remove(this);

        // ------------------------------------------------------------------
        // Access
        // ------------------------------------------------------------------

        private static InjuryConfig Cfg => Mod.Injury;

        /// <summary>
        /// Gates per-frame bleeding and function: the injury config switch must be on and the arena
        /// must be in its fighting phase.
        /// </summary>
        public static bool Active => Cfg.Enabled && ArenaController.Phase == ArenaPhase.Fighting;

        /// <summary>
        /// The tables are filled first so ProcessHit and Update find a key for every region and
        /// organ; CacheRig then needs Unit, which falls back to the component on this GameObject.
        /// </summary>
        private void Start()
        {
            foreach (BodyRegion r in System.Enum.GetValues(typeof(BodyRegion))) Regions[r] = new RegionInfo();
            foreach (Organ o in System.Enum.GetValues(typeof(Organ))) Organs[o] = 0f;
            if (Unit == null) Unit = GetComponent<Unit>();
            CacheRig();
            _movement = Unit != null ? Unit.GetComponentInChildren<MovementHandler>() : null;
        }

        // ------------------------------------------------------------------
        // Rig
        // ------------------------------------------------------------------

        private void CacheRig()
        {
            if (Unit == null) return;
            // Includes inactive children, so parts disabled at spawn are still mapped.
            var all = Unit.GetComponentsInChildren<Rigidbody>(true);
            var holder = Unit.GetComponentInChildren<RigidbodyHolder>();
            // When a RigidbodyHolder exists, only rigidbodies under it are considered, so a
            // matching name outside that subtree is ignored.
            Transform root = holder != null ? holder.transform : Unit.transform;
            foreach (Rigidbody rb in all)
            {
                if (!rb.transform.IsChildOf(root)) continue;
                // Matching is by exact name; unknown names are ignored, and a name that appears
                // twice keeps the last rigidbody found.
                switch (rb.name)
                {
                    case "Head": Head = rb; break;
                    case "Torso": Torso = rb; break;
                    case "Hip": Hip = rb; break;
                    case "Arm_Left": ArmL = rb; break;
                    case "Elbow_Left": ElbowL = rb; break;
                    case "Arm_Right": ArmR = rb; break;
                    case "Elbow_Right": ElbowR = rb; break;
                    case "Leg_Left": LegL = rb; break;
                    case "Knee_Left": KneeL = rb; break;
                    case "Leg_Right": LegR = rb; break;
                    case "Knee_Right": KneeR = rb; break;
                }
            }
            // Mesh bones by name.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("M_") && !MeshBones.ContainsKey(t.name)) MeshBones.Add(t.name, t);
            // TryGetValue leaves a field null when its bone is absent, which the RigOk check then
            // catches for the hands and feet.
            MeshBones.TryGetValue("M_Hand_Left", out MHandL);
            MeshBones.TryGetValue("M_Hand_Right", out MHandR);
            MeshBones.TryGetValue("M_Foot_Left", out MFootL);
            MeshBones.TryGetValue("M_Foot_Right", out MFootR);
            MeshBones.TryGetValue("M_Neck", out MNeck);
            // Skull = the first sphere collider in the head segment.
            if (Head != null) Skull = Head.GetComponentsInChildren<SphereCollider>(true).FirstOrDefault();
            // Unity's object-to-bool conversion makes destroyed components count as missing too;
            // MNeck and Skull are not required.
            RigOk = Head && Torso && Hip && ArmL && ElbowL && ArmR && ElbowR && LegL && KneeL && LegR && KneeR && MHandL && MHandR && MFootL && MFootR;
            if (!RigOk)
                Log.Warn("[Injury] incomplete rig on " + Unit.name + ": localisation falls back to whole body parts");
        }

        // ------------------------------------------------------------------
        // Position-derived axes
        // ------------------------------------------------------------------

        public Vector3 SkullCenter => Skull != null ? Skull.transform.TransformPoint(Skull.center) : Head.position + Up * 0.25f;
        /// <summary>
        /// The collider radius is scaled by the x component of the lossy scale only.
        /// </summary>
        public float SkullRadius => Skull != null ? Skull.radius * Mathf.Abs(Skull.transform.lossyScale.x) : 0.15f;

        /// <summary>
        /// Body axis from the torso body to the head body, so it tilts with the ragdoll; it is
        /// world up when the two positions coincide.
        /// </summary>
        public Vector3 Up
        {
            get { Vector3 v = Head.position - Torso.position; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.up; }
        }

        /// <summary>
        /// Torso-to-head distance, at least 0.1; organ placement in OrganSphere and wound reach in
        /// OrganHit are expressed in this unit.
        /// </summary>
        public float TorsoLength => Mathf.Max(0.1f, (Head.position - Torso.position).magnitude);

        /// <summary>
        /// Facing: the flattened centroid of the eye meshes relative to the skull,
        /// cached in torso space once found. Without eyes (or head), the character
        /// forward is the fallback.
        /// </summary>
        public Vector3 Forward
        {
            get
            {
                // The search repeats on each read until it succeeds; once cached, the direction
                // follows torso rotation without looking for the eyes again.
                if (!_hasLocalFwd && Torso != null && Head != null)
                {
                    Transform spawnEyes = Head.transform.Find("SpawnEyes");
                    // Only active eye renderers count, because includeInactive is false.
                    var eyes = spawnEyes != null ? spawnEyes.GetComponentsInChildren<Renderer>(false) : new Renderer[0];
                    if (eyes.Length > 0)
                    {
                        Vector3 sum = Vector3.zero;
                        foreach (var e in eyes) sum += e.bounds.center;
                        // The eye centroid minus the skull centre is flattened onto the plane
                        // perpendicular to Up, so nodding the head does not pitch the facing.
                        Vector3 fwd = Vector3.ProjectOnPlane(sum / eyes.Length - SkullCenter, Up);
                        if (fwd.sqrMagnitude > 1e-6f)
                        {
                            _torsoLocalFwd = Torso.transform.InverseTransformDirection(fwd.normalized);
                            _hasLocalFwd = true;
                        }
                    }
                }
                // Fallback order: cached eye direction, then the unit's characterForwardObject,
                // then the unit transform's forward.
                Vector3 f = _hasLocalFwd
                    ? Torso.transform.TransformDirection(_torsoLocalFwd)
                    : (Unit.data != null && Unit.data.characterForwardObject != null ? Unit.data.characterForwardObject.forward : Unit.transform.forward);
                f = Vector3.ProjectOnPlane(f, Up);
                // If the facing lies along Up and flattens to nothing, a vector perpendicular to
                // Up built from world right is returned, so callers always get a unit vector.
                return f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.Cross(Up, Vector3.right).normalized;
            }
        }

        /// <summary>
        /// In Unity, Cross(up, forward) gives right, so this points to the character's right for
        /// the current Up and Forward.
        /// </summary>
        public Vector3 Right => Vector3.Cross(Up, Forward).normalized;

        // ------------------------------------------------------------------
        // Localisation
        // ------------------------------------------------------------------

        private static float Along(Vector3 a, Vector3 b, Vector3 p)
        {
            // Fraction of the way from a to b of p's projection, clamped to 0..1. For example, a
            // at 0, b at 2 and p at 1.5 on one axis give 0.75; a segment shorter than 0.001 gives
            // 0.
            Vector3 ab = b - a;
            float d2 = ab.sqrMagnitude;
            return d2 < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / d2);
        }

        /// <summary>
        /// Body region realised by this hit. The body rigidbody that actually
        /// receives the damage is the primary discriminator; for the limb
        /// capsules the contact's position along the segment picks the region,
        /// the hand/foot animated bones ending the capsule when present.
        /// </summary>
        public BodyRegion? Localize(Rigidbody rb, Collider col, Vector3 p)
        {
            // The struck rigidbody decides the region; the collider and point only split the
            // torso, head, forearm and shin bodies further.
            if (rb == null) return null;
            InjuryConfig c = Cfg;
            if (rb == Hip) return BodyRegion.Pelvis;
            if (rb == Torso)
            {
                // Fraction of the way from the torso body toward the head body, with 0.6 used when
                // there is no head.
                float h = Head != null ? Along(Torso.position, Head.position, p) : 0.6f;
                // At or above NeckAbove the contact is neck, below AbdomenBelow it is abdomen, and
                // in between it is chest.
                return h >= c.NeckAbove ? BodyRegion.Neck : h < c.AbdomenBelow ? BodyRegion.Abdomen : BodyRegion.Chest;
            }
            // Contacts near the head body's origin, less than HeadNeckBelow of the way to the
            // skull centre, count as neck.
            if (rb == Head) return Along(Head.position, SkullCenter, p) < c.HeadNeckBelow ? BodyRegion.Neck : BodyRegion.Head;
            if (rb == ArmL) return BodyRegion.UpperArmL;
            if (rb == ArmR) return BodyRegion.UpperArmR;
            // Without a hand bone, every hit on the elbow body counts as forearm.
            if (rb == ElbowL) return MHandL != null && Along(ElbowL.position, MHandL.position, p) >= c.HandFrom ? BodyRegion.HandL : BodyRegion.ForearmL;
            if (rb == ElbowR) return MHandR != null && Along(ElbowR.position, MHandR.position, p) >= c.HandFrom ? BodyRegion.HandR : BodyRegion.ForearmR;
            if (rb == LegL) return BodyRegion.ThighL;
            if (rb == LegR) return BodyRegion.ThighR;
            // && binds tighter than ||, so any contact on a collider named FootCollider is foot;
            // otherwise the knee-to-foot fraction must reach FootFrom.
            if (rb == KneeL) return col != null && col.name == "FootCollider" || MFootL != null && Along(KneeL.position, MFootL.position, p) >= c.FootFrom ? BodyRegion.FootL : BodyRegion.ShinL;
            if (rb == KneeR) return col != null && col.name == "FootCollider" || MFootR != null && Along(KneeR.position, MFootR.position, p) >= c.FootFrom ? BodyRegion.FootR : BodyRegion.ShinR;
            // Rigidbodies outside the mapped rig give null, and ProcessHit then applies plain
            // damage without an injury.
            return null;
        }

        /// <summary>Position and size of each organ, as fractions of the live torso length (the torso scales; organ size is relational).</summary>
        public void OrganSphere(Organ o, out Vector3 center, out float radius)
        {
            // Centres use the live Up, Forward and Right, so the organs follow the torso's pose;
            // left organs subtract Right. With len 0.5 the heart sits 0.35 up, 0.05 left and 0.06
            // forward of the torso body, radius 0.08.
            float len = TorsoLength;
            Vector3 pt = Torso.position, u = Up, f = Forward, r = Right;
            switch (o)
            {
                // The brain is placed on the skull, slightly above its centre, rather than on the
                // torso.
                case Organ.Brain: center = SkullCenter + u * (SkullRadius * 0.1f); radius = SkullRadius * 0.75f; break;
                case Organ.Heart: center = pt + u * (0.70f * len) - r * (0.10f * len) + f * (0.12f * len); radius = 0.16f * len; break;
                case Organ.LungL: center = pt + u * (0.74f * len) - r * (0.27f * len); radius = 0.21f * len; break;
                case Organ.LungR: center = pt + u * (0.74f * len) + r * (0.27f * len); radius = 0.21f * len; break;
                case Organ.Liver: center = pt + u * (0.40f * len) + r * (0.22f * len) + f * (0.08f * len); radius = 0.19f * len; break;
                case Organ.KidneyL: center = pt + u * (0.30f * len) - r * (0.18f * len) - f * (0.22f * len); radius = 0.12f * len; break;
                // KidneyR takes this branch, mirroring KidneyL across Right.
                default: center = pt + u * (0.30f * len) + r * (0.18f * len) - f * (0.22f * len); radius = 0.12f * len; break;
            }
        }

        // ------------------------------------------------------------------
        // Damage processing
        // ------------------------------------------------------------------

        /// <summary>Equipment slot covering a body region, 0..1 coverage.</summary>
        private static EquipmentSlot? ArmorSlot(BodyRegion r, out float coverage)
        {
            // Coverage is 1 unless the region is only partly under its slot's piece: 0.5 for neck
            // and hands, 0.6 for pelvis.
            coverage = 1f;
            switch (r)
            {
                case BodyRegion.Head: return EquipmentSlot.Head;
                case BodyRegion.Neck: coverage = 0.5f; return EquipmentSlot.Head;
                case BodyRegion.Chest: case BodyRegion.Abdomen: return EquipmentSlot.Torso;
                case BodyRegion.Pelvis: coverage = 0.6f; return EquipmentSlot.Legs;
                case BodyRegion.UpperArmL: case BodyRegion.ForearmL: case BodyRegion.UpperArmR: case BodyRegion.ForearmR: return EquipmentSlot.Arms;
                case BodyRegion.HandL: case BodyRegion.HandR: coverage = 0.5f; return EquipmentSlot.Arms;
                case BodyRegion.ThighL: case BodyRegion.ShinL: case BodyRegion.ThighR: case BodyRegion.ShinR: return EquipmentSlot.Legs;
                // Regions not listed above, the feet among them, get half coverage from the leg
                // slot.
                default: coverage = 0.5f; return EquipmentSlot.Legs;
            }
        }

        /// <summary>
        /// Returns the Defense of the first profile item in the covering slot times coverage times
        /// integrity. For example, Defense 20 on the neck (0.5) at integrity 0.8 gives 8. With no
        /// item or no Defense, slot is nulled, so the hit neither wears armour nor records armour
        /// content.
        /// </summary>
        private float CoverDefense(BodyRegion r, out EquipmentSlot? slot)
        {
            float cov;
            var covering = ArmorSlot(r, out cov);
            slot = covering;
            ItemDefinition it = Runtime != null && Runtime.Profile != null && Runtime.Profile.Items != null && covering.HasValue
                ? Runtime.Profile.Items.FirstOrDefault(i => i.Slot == covering.Value)
                : null;
            if (it == null || it.Defense <= 0f) { slot = null; return 0f; }
            float integrity;
            // A slot with no recorded wear counts as intact.
            if (!_integrity.TryGetValue(slot.Value, out integrity)) integrity = 1f;
            return it.Defense * cov * integrity;
        }

        /// <summary>
        /// Whole-body defense: the part of the gladiator's Defense stat not coming
        /// from worn pieces (CoverDefense credits those per region), plus
        /// GlobalArmorShare of the itemised part as a residual.
        /// </summary>
        private float BaseDefense()
        {
            // Without a profile there is no base defense.
            CombatProfile p = Runtime != null ? Runtime.Profile : null;
            if (p == null) return 0f;
            float itemised = p.Items != null ? p.Items.Sum(i => i.Defense) : 0f;
            // For example, Defense 30 with items summing 20 and GlobalArmorShare 0.25 gives 10 + 5
            // = 15; the Max keeps items above the stat from making the first part negative.
            return Mathf.Max(0f, p.Defense - itemised) + itemised * Cfg.GlobalArmorShare;
        }

        /// <summary>Integrity of the armour in a slot, 1.0 = intact.</summary>
        public float ArmorIntegrity(EquipmentSlot slot)
        {
            float v;
            // Same default as CoverDefense: a slot never hit reads as 1.
            return _integrity.TryGetValue(slot, out v) ? v : 1f;
        }

        /// <summary>
        /// Kind of an incoming contact, taken from the attacker's offhand item when
        /// the contact is his left weapon and from his main weapon otherwise. A
        /// contact that is neither held weapon nor a holdable counts as blunt.
        /// </summary>
        public static DamageKind KindOf(CollisionWeapon weapon, Unit attacker, out bool heavy)
        {
            heavy = false;
            GladiatorRuntime rt = attacker != null ? attacker.GetComponent<GladiatorRuntime>() : null;
            List<ItemDefinition> items = rt != null && rt.Profile != null ? rt.Profile.Items : null;
            var wh = attacker != null ? attacker.WeaponHandler : null;
            // The contacting weapon is matched by GameObject identity against the attacker's left
            // and right weapons.
            bool offHand = weapon != null && wh != null && wh.leftWeapon != null && wh.leftWeapon.gameObject == weapon.gameObject;
            bool mainHand = weapon != null && wh != null && wh.rightWeapon != null && wh.rightWeapon.gameObject == weapon.gameObject;
            // When the contact is not the left weapon, the main-hand item is used even if the
            // contact is neither held weapon.
            ItemDefinition it = items == null ? null : items.FirstOrDefault(i => i.Slot == (offHand ? EquipmentSlot.OffHand : EquipmentSlot.MainHand));
            // Blunt when the attacker has no item in that slot, or when the contact matches
            // neither hand and has no Holdable component.
            if (it == null || (!offHand && !mainHand && weapon != null && weapon.GetComponent<Holdable>() == null)) return DamageKind.Blunt;
            // Only long sword, axe and mace set heavy; categories not listed are blunt and light.
            switch (it.Category)
            {
                case ItemCategory.LongSword:
                case ItemCategory.Axe: heavy = true; return DamageKind.Cut;
                case ItemCategory.ShortSword: return DamageKind.Cut;
                case ItemCategory.Spear:
                case ItemCategory.Trident: return DamageKind.Pierce;
                case ItemCategory.Mace: heavy = true; return DamageKind.Blunt;
                default: return DamageKind.Blunt;
            }
        }

        /// <summary>Per-region multiplier on the pipeline's base damage, by region class.</summary>
        private static float RegionHpScale(BodyRegion r)
        {
            // Scales the base damage by region class; limbs not matched above, such as upper arms,
            // thighs, forearms and shins, use the limb scale.
            InjuryConfig c = Cfg;
            switch (r)
            {
                case BodyRegion.Head: return c.RegionHpScaleHead;
                case BodyRegion.Neck: return c.RegionHpScaleNeck;
                case BodyRegion.Chest: case BodyRegion.Abdomen: case BodyRegion.Pelvis: return c.RegionHpScaleTorso;
                case BodyRegion.HandL: case BodyRegion.HandR: case BodyRegion.FootL: case BodyRegion.FootR: return c.RegionHpScaleExtremity;
                default: return c.RegionHpScaleLimb;
            }
        }

        /// <summary>
        /// Localises an incoming hit, records its anatomical consequence and returns
        /// the HP to apply. Armour coverage, damage kind and region scale the hit.
        /// Severity is hit damage over a blend of reference and own max health.
        /// </summary>
        public float ProcessHit(float raw, HitContext ctx, Unit attacker)
        {
            EconomyConfig ec = Mod.Session.Config;
            // Own max health, at least 1, or 250 when the unit has no data.
            float health = Mathf.Max(1f, Unit.data != null ? Unit.data.maxHealth : 250f);
            // Severity divides hit HP by a blend of the reference health and own max health. For
            // example, reference 200, own 300 and weight 0.5 give 250, so a 50 HP hit has severity
            // 0.2.
            float severity = Mathf.Lerp(Cfg.SeverityReferenceHealth, health, Cfg.SeverityOwnHealthWeight);

            // Localisation needs a complete rig and a hit context; otherwise reg stays null.
            BodyRegion? reg = RigOk && ctx != null ? Localize(ctx.Body, ctx.Collider, ctx.Point) : null;
            // Unlocalised hits and hits on frozen, data-less or dead units take the plain path:
            // duel scale and the profile's defense factor, with no injury recorded and no state
            // changed.
            if (reg == null || Frozen || Unit.data == null || Unit.data.Dead)
                return raw * ec.DuelDamageScale * Formulas.DamageTakenFactor(ec, Runtime != null ? Runtime.Profile.Defense : 0f);

            // A null attacker keeps the previous one for death credit.
            if (attacker != null) _lastAttacker = attacker;

            InjuryConfig c = Cfg;
            BodyRegion r = reg.Value;
            RegionInfo info = Regions[r];
            // Before is read now, ahead of escalation, so the event shows the state change this
            // blow caused.
            var ev = new InjuryEvent { Victim = this, Attacker = attacker, Region = r, Point = ctx.Point, Direction = ctx.Direction, Before = info.State };
            // A second contact of the same weapon within 0.15 s is the same blow:
            // its damage still applies, but the injury is not counted twice.
            bool twin = ctx.Weapon != null && _lastHit.TryGetValue(ctx.Weapon, out float lastT)
                        && Time.time - lastT < 0.15f;
            // The stamp is refreshed on every contact, so contacts arriving less than 0.15 s apart
            // keep extending one blow.
            if (ctx.Weapon != null) _lastHit[ctx.Weapon] = Time.time;
            bool heavy;
            DamageKind kind = KindOf(ctx.Weapon, attacker, out heavy);
            // A kind given by the context overrides the weapon lookup, and its heavy flag replaces
            // the looked-up one.
            if (ctx.Kind != null)
            {
                kind = ctx.Kind.Value;
                heavy = ctx.Heavy;
            }
            // Returns 0 and a null slot when the region has no defending armour.
            float cover = CoverDefense(r, out EquipmentSlot? slot);
            float def = BaseDefense();
            float k = ec.DefenseK;
            float scale = ec.DuelDamageScale * RegionHpScale(r);

            ev.Covered = cover > 0f;
            if (slot != null && Runtime != null && Runtime.Profile != null && Runtime.Profile.Items != null)
                ev.ArmorContent = Runtime.Profile.Items.FirstOrDefault(i => i.Slot == slot.Value)?.Content;
            // Per-kind multiplier on how much covering armour counts in the HP formula.
            float armorK = kind == DamageKind.Pierce ? c.ArmorVsPierce : kind == DamageKind.Cut ? c.ArmorVsCut : c.ArmorVsBlunt;

            // Blades against coverage: either penetrate or glance into a blunt
            // transmission. Blunt damage has no such branch, it is mitigated
            // through cover and can never penetrate.
            float strength = raw * (kind == DamageKind.Pierce ? 1.2f : kind == DamageKind.Cut ? 0.8f : 0f);
            // Blade strength is 1.2 times raw for pierce and 0.8 times raw for cut. For example, a
            // raw 40 cut has strength 32; against cover 8 with ArmorStopPerPoint 3 it needs 24 and
            // penetrates. An uncovered blade always penetrates.
            bool penetrates = kind != DamageKind.Blunt && (cover <= 0f || strength >= cover * c.ArmorStopPerPoint);
            ev.Penetrated = penetrates;

            DamageKind transmitted = kind;
            float hp;
            // A stopped blade deals only BlockedBladeDamage of the scaled raw damage, reduced by
            // base defense alone through k / (k + def); with k 100 and def 25 that factor is 0.8.
            if (kind != DamageKind.Blunt && !penetrates)
            {
                // Blocked blade: reduced damage, carried on as a blunt blow.
                hp = raw * scale * c.BlockedBladeDamage * k / (k + def);
                // Its severity is further scaled by BluntTransmission and then handled as a blunt
                // blow.
                float blocked = hp / severity * c.BluntTransmission;
                ev.Severity = blocked;
                transmitted = DamageKind.Blunt;
            }
            else
            {
                // Penetrating blades and all blunt blows add covering armour, weighted by
                // ArmorCoverage and the per-kind factor, to the defense in the denominator.
                hp = raw * scale * k / (k + cover * c.ArmorCoverage * armorK + def);
                ev.Severity = hp / severity;
                // For covered blunt blows, severity never falls below the transmitted share of the
                // unarmoured value, so armour can cut the HP more than the injury.
                if (kind == DamageKind.Blunt && cover > 0f)
                    ev.Severity = Mathf.Max(ev.Severity, raw * scale * k / (k + def) / severity * c.BluntTransmission);
            }
            // Blocked blades are recorded as blunt, while WasBlade keeps the original kind.
            ev.Kind = transmitted;
            ev.WasBlade = kind != DamageKind.Blunt;
            ev.HpDamage = hp;

            // Coverage takes punishment from every hit that meets it.
            if (slot != null)
            {
                // Wear is ArmorWearPerHit times severity times 10, floored at 0.25; wear 0.02 at
                // severity 0.5 removes 0.1. It runs before the duplicate check, so repeat contacts
                // wear armour too.
                float integ = ArmorIntegrity(slot.Value);
                _integrity[slot.Value] = Mathf.Max(0.25f, integ - c.ArmorWearPerHit * ev.Severity * 10f);
            }

            // Only the first contact of a blow counts a hit, escalates, damages organs, logs and
            // notifies; repeat contacts still return their HP.
            if (!twin)
            {
                // Holds knock-outs until visuals and the director have received the event with its
                // final state.
                _inHit = true;
                _knockOutPending = null;
                info.Hits++;
                Escalate(r, info, transmitted, ev.Severity, heavy, attacker, ev);
                // Organs are reached only by penetrating blades or blunt force, blocked blades
                // included.
                if (penetrates || transmitted == DamageKind.Blunt) OrganHit(r, transmitted, ev.Severity, ctx, ev);
                ev.After = info.State;
                Events.Add(ev);
                InjuryStats.Record(ev);
                Log.Info($"[Injury] {Name}: {r} {ev.Before}→{ev.After} ({transmitted} s={ev.Severity:F3} hp={hp:F1} cover={cover:F0} pen={penetrates}){(ev.OrganHit != null ? $" organ {ev.OrganHit} {ev.OrganDamage:F2}" : "")}{(ev.Fatal ? " FATAL " + FatalCause : "")}");
                InjuryVisuals.OnInjury(ev);
                CinematicDirector cd = CinematicDirector.Instance;
                if (cd != null) cd.OnInjury(ev);
                _inHit = false;
                // A knock-out deferred during dispatch runs now, after the event was delivered.
                if (_knockOutPending != null)
                {
                    string p = _knockOutPending;
                    _knockOutPending = null;
                    KnockOut(p);
                }
            }

            // A fatal wound kills: the pipeline damage is raised past the remaining health.
            if (FatalCause != null && Unit.data != null)
                hp = Mathf.Max(hp, Unit.data.health + 10f);

            // Refreshes the runtime multipliers at once and allows the one-time drop roll for a
            // newly fractured arm.
            ApplyFunction(afterHit: true);
            return hp;
        }

        /// <summary>
        /// Every region except the abdomen has bone that can bruise, fracture or crush.
        /// </summary>
        private static bool IsBoneRegion(BodyRegion r) => r != BodyRegion.Abdomen;

        /// <summary>
        /// Limbs, hands, feet and the neck can be severed; the head and trunk cannot.
        /// </summary>
        private static bool Severable(BodyRegion r)
            => r != BodyRegion.Head && r != BodyRegion.Chest && r != BodyRegion.Abdomen && r != BodyRegion.Pelvis;

        /// <summary>
        /// Light cutting blades can sever only these four regions.
        /// </summary>
        private static bool Extremity(BodyRegion r)
            => r == BodyRegion.HandL || r == BodyRegion.HandR || r == BodyRegion.FootL || r == BodyRegion.FootR;

        /// <summary>Apply the hit's damage kind and strength to a region.</summary>
        private void Escalate(BodyRegion reg, RegionInfo info, DamageKind kind, float s, bool heavy, Unit attacker, InjuryEvent ev)
        {
            InjuryConfig c = Cfg;
            // A severed region takes no further injury; otherwise severity accumulates into Total
            // for the threshold checks below.
            if (info.Severed) return;
            info.Total += s;

            // Blunt: bruise, fracture, crush.
            if (kind == DamageKind.Blunt)
            {
                // Bone level 1 is a bruise and applies even to the abdomen.
                if (s >= c.BruiseMin && info.Bone < 1) info.Bone = 1;
                if (IsBoneRegion(reg))
                {
                    int wasBone = info.Bone;
                    // Fracture comes from one strong blow or from accumulated severity.
                    if (info.Bone < 2 && (s >= c.FractureSingle || info.Total >= c.FractureTotal)) info.Bone = 2;
                    bool massive = reg == BodyRegion.Head || reg == BodyRegion.Neck;
                    float crushSingle = reg == BodyRegion.Head ? c.SkullCrushSingle : reg == BodyRegion.Neck ? c.NeckBreakSingle : c.CrushSingle;
                    // Crush needs a single blow above a region-specific threshold; outside head
                    // and neck, a fracture-strength blow on a bone already fractured before it
                    // also crushes. Hits was already incremented, so Hits > 1 means an earlier
                    // blow landed.
                    if (info.Bone < 3 && (s >= crushSingle || (!massive && wasBone >= 2 && s >= c.FractureSingle && info.Hits > 1))) info.Bone = 3;
                }
            }
            // Blades: cut and deep wound; a cut may sever, a strong pierce fractures the bone.
            else
            {
                int wasWound = info.Wound;
                if (s >= c.CutMin && info.Wound < 1) info.Wound = 1;
                if (info.Wound < 2 && (s >= c.DeepWoundSingle || info.Total >= c.DeepWoundTotal)) info.Wound = 2;
                // CutBleed is set only when the wound level rises, so repeated light cuts do not
                // restart the clotting decay; deep wounds get 0 because Update bleeds them at a
                // fixed rate.
                if (info.Wound > wasWound) info.CutBleed = info.Wound == 1 ? c.BleedCut : 0f;
                // Heavy blades sever on a strong blow or into a deep wound, light ones only at the extremities.
                if (kind == DamageKind.Cut && Severable(reg))
                {
                    // && binds tighter than ||: a heavy blade severs on a blow of at least
                    // SeverHeavy (15% higher at the neck) or on a region already deeply wounded
                    // before this blow at SeverOnDeepWound; a light blade only on an extremity at
                    // SeverLight.
                    bool hardCut = heavy
                        ? s >= c.SeverHeavy * (reg == BodyRegion.Neck ? 1.15f : 1f) || wasWound >= 2 && s >= c.SeverOnDeepWound
                        : Extremity(reg) && s >= c.SeverLight;
                    if (hardCut) Sever(reg, ev);
                }
                // A pierce as strong as the crush threshold fractures the bone but does not crush
                // it.
                if (kind == DamageKind.Pierce && IsBoneRegion(reg) && s >= c.CrushSingle && info.Bone < 2) info.Bone = 2;
            }

            // A crushed skull destroys the head and maxes the brain before killing.
            if (reg == BodyRegion.Head && info.Bone >= 3)
            {
                info.Destroyed = true;
                Organs[Organ.Brain] = 1f;
                Kill("cause.skull", ev);
            }
            if (reg == BodyRegion.Neck && info.Bone >= 3) Kill("cause.neck", ev);
            // A crushed chest damages both lungs to at least half.
            if (reg == BodyRegion.Chest && info.Bone >= 3)
            {
                Organs[Organ.LungL] = Mathf.Max(Organs[Organ.LungL], 0.5f);
                Organs[Organ.LungR] = Mathf.Max(Organs[Organ.LungR], 0.5f);
            }
        }

        /// <summary>
        /// Organ damage: the wound channel runs from the contact point along the
        /// blow (or towards the struck body part) for a reach set by the kind -
        /// pierce goes deepest, cut less, a strong blunt blow a fixed depth. Every
        /// organ whose sphere the channel crosses takes damage, more the closer
        /// the channel runs to its centre.
        /// </summary>
        private void OrganHit(BodyRegion reg, DamageKind kind, float s, HitContext ctx, InjuryEvent ev)
        {
            // Only head, chest and abdomen hits reach organs.
            if (reg != BodyRegion.Head && reg != BodyRegion.Chest && reg != BodyRegion.Abdomen) return;
            InjuryConfig c = Cfg;
            float len = TorsoLength;
            // Channel length in torso lengths: pierce 0.30 + 4s, capped at 1; cut 0.12 + 2s,
            // capped at 0.5; blunt a fixed 0.25 from severity 0.1 up. At s 0.1, pierce reaches
            // 0.7, cut 0.32.
            float reach = kind == DamageKind.Pierce ? Mathf.Min(1f, 0.30f + s * 4f) * len : kind == DamageKind.Cut ? Mathf.Min(0.5f, 0.12f + s * 2f) * len : s >= 0.1f ? 0.25f * len : 0f;
            if (reach <= 0f) return;
            // Aim point: the skull centre for head hits, otherwise 55% of a torso length above the
            // torso body.
            Vector3 target = reg == BodyRegion.Head ? SkullCenter : Torso.position + Up * (0.55f * len);
            Vector3 dir = ctx.Direction;
            // The blow direction is kept unless it is zero or points away from the aim point; then
            // the channel heads straight at the aim point.
            if (dir.sqrMagnitude < 1e-6f || Vector3.Dot(dir, target - ctx.Point) < 0f) dir = target - ctx.Point;
            dir.Normalize();
            Vector3 a = ctx.Point, b = ctx.Point + dir * reach;
            float kind_k = kind == DamageKind.Pierce ? c.OrganPierce : kind == DamageKind.Cut ? c.OrganCut : c.OrganBlunt;
            Organ? struckOrgan = null;
            float strongest = 0f;
            foreach (Organ o in System.Enum.GetValues(typeof(Organ)))
            {
                // The brain can be hit only by head blows, and the other organs only by trunk
                // blows.
                if ((o == Organ.Brain) != (reg == BodyRegion.Head)) continue;
                // Blunt blows spare liver and kidneys.
                if (kind == DamageKind.Blunt && (o == Organ.Liver || o == Organ.KidneyL || o == Organ.KidneyR)) continue;
                OrganSphere(o, out Vector3 oc, out float oradius);
                float dist = DistanceToSegment(oc, a, b);
                if (dist >= oradius) continue;
                // Damage falls linearly from full at the centre to half at the sphere's edge; s
                // 0.2, factor 2 and the channel at half the radius give 0.3.
                float added = s * kind_k * (1f - 0.5f * dist / oradius);
                Organs[o] = Mathf.Min(1f, Organs[o] + added);
                // Every crossed organ is damaged, but the event names the one with the largest
                // single addition.
                if (added > strongest) { strongest = added; struckOrgan = o; }
            }
            if (struckOrgan == null) return;
            ev.OrganHit = struckOrgan;
            ev.OrganDamage = Organs[struckOrgan.Value];
            // The checks use accumulated totals, so earlier blows count toward heart and brain
            // death; a brain past BrainKnockout but below 1 knocks the gladiator out.
            if (Organs[Organ.Heart] >= 1f) Kill("cause.heart", ev);
            if (Organs[Organ.Brain] >= 1f) { Regions[BodyRegion.Head].Destroyed = true; Kill("cause.brain", ev); }
            else if (Organs[Organ.Brain] >= c.BrainKnockout) KnockOut("cause.brain");
        }

        /// <summary>Distance from a point to a segment.</summary>
        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // Projection of p on the segment, clamped to its ends; a segment shorter than 0.001
            // measures the distance to a.
            float t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>Sever a limb: distal regions flagged, the body part cut off, weapon dropped.</summary>
        public void Sever(BodyRegion reg, InjuryEvent ev)
        {
            RegionInfo info = Regions[reg];
            // Repeat calls on a severed region do nothing, so dismemberment and the weapon drop
            // run once.
            if (info.Severed) return;
            info.Severed = true;
            // A severed region is also recorded as deeply wounded.
            info.Wound = 2;
            BodyRegion[] distal;
            // Distal regions are only flagged; they get no dismemberment or drop of their own.
            if (Distal.TryGetValue(reg, out distal))
                foreach (BodyRegion d in distal) Regions[d].Severed = true;
            // A failure in the dismemberment step is logged and does not stop the drop or the kill
            // below.
            try { GladiatorDismemberment.Sever(this, reg, ev != null ? ev.Direction : Vector3.zero); }
            catch (System.Exception e) { Log.Error("[Injury] severing " + reg + " failed", e); }
            // An arm cut at any level releases that side's weapon.
            if (IsArm(reg)) DropWeapon(IsLeft(reg));
            // Decapitation is fatal through the normal Kill queue.
            if (reg == BodyRegion.Neck) Kill("cause.decapitation", ev);
        }

        /// <summary>
        /// Arm regions of either side.
        /// </summary>
        public static bool IsArm(BodyRegion r) => r == BodyRegion.UpperArmL || r == BodyRegion.ForearmL || r == BodyRegion.HandL || r == BodyRegion.UpperArmR || r == BodyRegion.ForearmR || r == BodyRegion.HandR;
        /// <summary>
        /// Leg regions of either side.
        /// </summary>
        public static bool IsLeg(BodyRegion r) => r == BodyRegion.ThighL || r == BodyRegion.ShinL || r == BodyRegion.FootL || r == BodyRegion.ThighR || r == BodyRegion.ShinR || r == BodyRegion.FootR;
        /// <summary>
        /// Left-side limb regions; everything else, trunk and head included, reads as not left.
        /// </summary>
        public static bool IsLeft(BodyRegion r) => r == BodyRegion.UpperArmL || r == BodyRegion.ForearmL || r == BodyRegion.HandL || r == BodyRegion.ThighL || r == BodyRegion.ShinL || r == BodyRegion.FootL;

        /// <summary>Let go of the weapon held in one hand.</summary>
        public void DropWeapon(bool left)
        {
            var holding = Unit.GetComponentInChildren<HoldingHandler>();
            var wh = Unit.WeaponHandler;
            // Nothing happens without a holding component or an object in that hand.
            if (holding == null) return;
            Holdable h = left ? holding.leftObject : holding.rightObject;
            if (h == null) return;
            GameObject go = h.gameObject;
            // The weapon handler's references are cleared next, so KindOf no longer matches the
            // dropped object as a held weapon.
            holding.LetGoOfWeapon(go);
            if (wh != null)
            {
                if (wh.rightWeapon != null && wh.rightWeapon.gameObject == go) wh.rightWeapon = null;
                if (wh.leftWeapon != null && wh.leftWeapon.gameObject == go) wh.leftWeapon = null;
            }
            InjuryStats.WeaponsDropped++;
            Log.Info("[Injury] " + Name + " drops " + go.name + (left ? " (left hand)" : " (right hand)"));
            // Disarmed only once both hands are empty.
            if (holding.leftObject == null && holding.rightObject == null) Disarmed = true;
        }

        /// <summary>
        /// Records the fatal wound; the actual death happens later in Update, in fatal-wound order.
        /// </summary>
        private void Kill(string cause, InjuryEvent ev)
        {
            // The first cause wins; later fatal wounds change nothing.
            if (FatalCause != null) return;
            FatalCause = cause;
            // The red unit's fatal wound is reported to the arena at once.
            if (Unit != null && Unit == ArenaController.RedUnit) ArenaController.OnRedFatal(cause);
            // Takes the next number from the shared counter, ordering this death among all
            // gladiators.
            _fatalSeq = _fatalCounter = _fatalCounter + 1;
            // The list check keeps an instance from being added twice.
            if (!Pending.Contains(this)) Pending.Add(this);
            if (ev != null) ev.Fatal = true;
            InjuryStats.FatalInjuries++;
            Log.Info("[Injury] " + Name + ": fatal injury (" + cause + ")");
        }

        /// <summary>
        /// Marks the gladiator unconscious and reports it as incapacitated to the arena.
        /// </summary>
        private void KnockOut(string cause)
        {
            // Runs once per gladiator, and not after Freeze.
            if (Unconscious || Frozen) return;
            // During hit dispatch only the latest cause is kept, and ProcessHit applies it after
            // notifying.
            if (_inHit) { _knockOutPending = cause; return; }
            Unconscious = true;
            InjuryStats.KnockOuts++;
            Log.Info("[Injury] " + Name + " loses consciousness (" + cause + ")");
            // A knocked-out gladiator is beaten.
            if (Runtime != null) ArenaController.OnGladiatorIncapacitated(Runtime, cause);
        }

        // ------------------------------------------------------------------
        // Per-frame: bleeding over time, bone and organ function
        // ------------------------------------------------------------------

        private void Update()
        {
            // Nothing runs outside the fighting phase, after Freeze, or once dead.
            if (Unit == null || Unit.data == null || !Active || Frozen) return;
            if (Unit.data.Dead) return;
            // Cleared so knock-outs raised this frame take effect at once.
            _inHit = false;
            float dt = Time.deltaTime;
            InjuryConfig c = Cfg;

            // A fatally wounded gladiator skips bleeding and function and only waits for its turn
            // to die.
            if (FatalCause != null)
            {
                // A fatally wounded gladiator dies once no one wounded fatally
                // before him is still standing.
                if (_fatalSeq == 0) _fatalSeq = _fatalCounter = _fatalCounter + 1;
                // A gladiator numbered 2 waits while the one numbered 1 is alive and not frozen;
                // dead, frozen or destroyed earlier entries do not hold it back.
                bool someoneStanding = Pending.Any(a => a != this && a != null && a._fatalSeq > 0 && a._fatalSeq < _fatalSeq
                                                       && a.Unit != null && a.Unit.data != null && !a.Unit.data.Dead && !a.Frozen);
                if (someoneStanding) return;
                Die();
                return;
            }

            // Bleeding from wounds, severed parts, broken bones and organs.
            BleedRate = 0f;
            // Each frame's rate is a fresh sum over all regions.
            foreach (var kv in Regions)
            {
                RegionInfo ri = kv.Value;
                if (ri.Severed)
                {
                    // Only the cut nearest the body bleeds; a severed neck uses the neck wound
                    // rate.
                    if (IsProximalSever(kv.Key))
                        BleedRate += IsLeg(kv.Key) ? c.BleedSeveredLeg : IsArm(kv.Key) ? c.BleedSeveredArm : c.BleedNeckWound;
                    continue;
                }
                // Deep wounds bleed at a constant rate, higher at the neck.
                if (ri.Wound == 2) BleedRate += kv.Key == BodyRegion.Neck ? c.BleedNeckWound : c.BleedDeepWound;
                else if (ri.Wound == 1)
                {
                    // Light cuts decay exponentially with time constant ClotSeconds, at least 1 s;
                    // with 20 s, about 37% of the bleed remains after 20 s.
                    ri.CutBleed *= Mathf.Exp(-dt / Mathf.Max(1f, c.ClotSeconds));
                    BleedRate += ri.CutBleed;
                }
                // Crushed and fractured bones bleed on top of any wound.
                if (ri.Bone == 3) BleedRate += c.BleedCrushed;
                else if (ri.Bone == 2) BleedRate += c.BleedFracture;
            }
            // Each organ bleeds in proportion to its damage, lungs and kidneys summed per pair.
            BleedRate += Organs[Organ.Heart] * c.BleedHeart + (Organs[Organ.LungL] + Organs[Organ.LungR]) * c.BleedLung
                         + Organs[Organ.Liver] * c.BleedLiver + (Organs[Organ.KidneyL] + Organs[Organ.KidneyR]) * c.BleedKidney;
            // Blood is kept at 0 or above.
            Blood = Mathf.Max(0f, Blood - BleedRate * dt);
            // Bleeding out kills at once, without waiting in the fatal queue.
            if (Blood <= c.BloodDeath)
            {
                // If no fatal cause exists yet, bleeding becomes the cause.
                if (FatalCause == null) { FatalCause = "cause.bleed"; InjuryStats.FatalInjuries++; }
                Die();
                return;
            }
            // Low blood knocks the gladiator out before it kills.
            if (Blood <= c.BloodUnconscious && !Unconscious) KnockOut("cause.bleed");

            // Function of bones and organs, every 0.25 s.
            _funcTimer -= dt;
            // Function is refreshed every 0.25 s; afterHit false means no weapon-drop rolls here.
            if (_funcTimer <= 0f) { _funcTimer = 0.25f; ApplyFunction(afterHit: false); }
            Limp(dt);

            // An unconscious gladiator stays down.
            if (Unconscious) Unit.data.fallTime = 5f;
            // Bleeding visuals run each frame after the state update.
            InjuryVisuals.Bleed(this, dt);
        }

        /// <summary>A severed region still bleeds only if no still-attached ancestor is also severed (an arm under a severed shoulder bleeds once).</summary>
        private bool IsProximalSever(BodyRegion r)
        {
            // Walks the parent table. With the upper arm cut, forearm and hand find a severed
            // ancestor and return false, while the upper arm itself is in no list and returns
            // true.
            foreach (var kv in Distal)
                if (kv.Value.Contains(r) && Regions[kv.Key].Severed) return false;
            return true;
        }

        private void Die()
        {
            // Skips units already dead or without a health handler.
            if (Unit.data.Dead || Unit.data.healthHandler == null) return;
            Log.Info("[Injury] " + Name + " dies (" + FatalCause + ")");
            // The kill is credited to the last attacker recorded by ProcessHit.
            Unit.data.healthHandler.Die(_lastAttacker);
        }

        private void ApplyFunction(bool afterHit)
        {
            if (Runtime == null) return;
            InjuryConfig c = Cfg;
            // 1 above BloodWeakFrom, easing to 0.45 at BloodUnconscious; with 0.3 and 0.6 as the
            // two limits, blood 0.45 gives 0.725. InverseLerp clamps, so lower blood stays at
            // 0.45.
            float bloodFactor = Blood >= c.BloodWeakFrom ? 1f : Mathf.Lerp(0.45f, 1f, Mathf.InverseLerp(c.BloodUnconscious, c.BloodWeakFrom, Blood));

            int legL = LegLevel(true), legR = LegLevel(false);
            float leg = 0f;
            // A severed leg gives the severed slowdown; a crushed leg or fractures in both legs
            // give the broken slowdown; a single fracture gives the mildest one.
            if (legL == 3 || legR == 3) leg = c.LegSeveredSlow;
            else if (legL == 2 || legR == 2 || (legL >= 1 && legR >= 1)) leg = c.LegsBrokenSlow;
            else if (legL == 1 || legR == 1) leg = c.LegFractureSlow;

            // Any arm level from 1 up, fracture through severing, counts as impaired.
            bool rightArm = ArmLevel(false) >= 1;
            bool leftArm = ArmLevel(true) >= 1;
            // Lung damage is summed and clamped; both lungs at full damage halve regeneration.
            float lungs = Mathf.Clamp01(Organs[Organ.LungL] + Organs[Organ.LungR]);

            Runtime.InjuryMove = (1f - leg) * bloodFactor;
            // Only the right arm's state lowers attack.
            Runtime.InjuryAttack = (rightArm ? c.ArmFractureAttack : 1f) * bloodFactor;
            Runtime.InjuryDamage = bloodFactor;
            Runtime.InjuryRegen = bloodFactor * (1f - 0.5f * lungs);

            // A fractured arm may give way once, rolled after the breaking hit.
            if (afterHit)
            {
                // The roll happens only after a hit, never per frame, and once per arm.
                if (rightArm && !_rightDropRolled)
                {
                    _rightDropRolled = true;
                    if (Random.value < c.ArmFractureDropChance) DropWeapon(false);
                }
                if (leftArm && !_leftDropRolled)
                {
                    _leftDropRolled = true;
                    if (Random.value < c.ArmFractureDropChance) DropWeapon(true);
                }
            }
        }

        /// <summary>Worst leg state: 0 intact, 1 fractured, 2 bone destroyed, 3 severed.</summary>
        public int LegLevel(bool left)
        {
            // Bruises do not count: bone level 2 maps to 1, bone level 3 to 2, and severing to 3.
            int level = 0;
            var regs = left ? new[] { BodyRegion.ThighL, BodyRegion.ShinL, BodyRegion.FootL } : new[] { BodyRegion.ThighR, BodyRegion.ShinR, BodyRegion.FootR };
            foreach (BodyRegion r in regs)
            {
                RegionInfo ri = Regions[r];
                if (ri.Severed) level = Math.Max(level, 3);
                else if (ri.Bone == 3) level = Math.Max(level, 2);
                else if (ri.Bone == 2) level = Math.Max(level, 1);
            }
            return level;
        }

        /// <summary>Worst arm state: 0 intact, 1 fractured, 2 bone destroyed, 3 severed.</summary>
        public int ArmLevel(bool left)
        {
            // Same mapping as LegLevel, written as Bone - 1.
            int level = 0;
            var regs = left ? new[] { BodyRegion.UpperArmL, BodyRegion.ForearmL, BodyRegion.HandL } : new[] { BodyRegion.UpperArmR, BodyRegion.ForearmR, BodyRegion.HandR };
            foreach (BodyRegion r in regs)
            {
                RegionInfo ri = Regions[r];
                if (ri.Severed) level = Math.Max(level, 3);
                else if (ri.Bone >= 2) level = Math.Max(level, ri.Bone - 1);
            }
            return level;
        }

        private void Limp(float dt)
        {
            int legL = LegLevel(true), legR = LegLevel(false);
            int state = Math.Max(legL, legR);
            // Intact legs or unconsciousness mean no stumbling.
            if (state == 0 || Unconscious) return;
            _limpTimer -= dt;
            if (_limpTimer > 0f) return;
            // One roll every 1.5 s while impaired.
            _limpTimer = 1.5f;
            // A severed leg gives 0.85; otherwise LimpFallChance is tripled when both legs are
            // impaired and doubled when the worst is crushed. At 0.1 with both legs fractured, the
            // chance is 0.3.
            float chance = state >= 3 ? 0.85f : Cfg.LimpFallChance * (legL >= 1 && legR >= 1 ? 3f : state >= 2 ? 2f : 1f);
            // Airborne units do not stumble, but the timer resets anyway.
            if (Random.value < chance && Unit.data.isGrounded)
            {
                // A severed leg keeps the unit down for 2.5 s, other states for 0.7 s.
                Unit.data.fallTime = state >= 3 ? 2.5f : 0.7f;
                InjuryStats.Stumbles++;
            }
        }

        // ------------------------------------------------------------------
        // Introspection
        // ------------------------------------------------------------------

        public string Name
        {
            get
            {
                // Prefers the profile name, then the unit name, then "?".
                if (Runtime != null && Runtime.Profile != null) return Runtime.Profile.Name;
                return Unit != null ? Unit.name : "?";
            }
        }

        /// <summary>Carried wounds derived from the duel states, with their recovery days.</summary>
        public List<InjuryRecord> Snapshot()
        {
            InjuryConfig c = Cfg;
            var list = new List<InjuryRecord>();
            foreach (var kv in Regions)
            {
                // Parts below a severed ancestor are left out, so a lost arm is listed once.
                if (kv.Value.Severed && !IsProximalSever(kv.Key)) continue;
                InjuryState st = kv.Value.State;
                // Recovery days by state; severed and destroyed states carry 0 days but are kept
                // as permanent.
                int days = st == InjuryState.Crushed ? c.DaysCrushed : st == InjuryState.Fractured ? c.DaysFractured : st == InjuryState.DeepWound ? c.DaysDeepWound : st == InjuryState.Cut ? c.DaysCut : 0;
                bool permanent = st == InjuryState.Severed || st == InjuryState.Destroyed;
                // States with no recovery days that are not permanent, Healthy among them, are
                // left out.
                if (days <= 0 && !permanent) continue;
                list.Add(new InjuryRecord { Region = kv.Key, State = st, DaysLeft = days, Permanent = permanent });
            }
            return list;
        }

        /// <summary>
        /// Ends the duel for this gladiator: a bleed that would reach the death line
        /// within BleedProjectionSeconds counts as fatal. Returns the fatal cause and
        /// the carried wounds.
        /// </summary>
        public BattleInjuryReport Freeze()
        {
            InjuryConfig c = Cfg;
            // Projects the current bleed rate forward: blood 0.5 losing 0.02/s over 20 s ends at
            // 0.1, which is fatal if BloodDeath is at least 0.1. It applies only once, before
            // freezing, and only without an existing cause.
            if (!Frozen && FatalCause == null && Unit != null && Unit.data != null && !Unit.data.Dead
                && BleedRate > 0f && Blood - BleedRate * c.BleedProjectionSeconds <= c.BloodDeath)
            {
                FatalCause = "cause.bleed";
                InjuryStats.FatalInjuries++;
                Log.Info($"[Injury] {Name}: bleeds out after the duel (blood {Blood:P0}, losing {BleedRate:P1}/s)");
            }
            // Set after the projection, so Update and hit localisation stop from here on.
            Frozen = true;
            // Fatal is true for any cause set during or after the duel.
            var report = new BattleInjuryReport { Fatal = FatalCause != null, CauseKey = FatalCause };
            foreach (var kv in Regions)
            {
                // Same filtering and day rules as Snapshot.
                if (kv.Value.Severed && !IsProximalSever(kv.Key)) continue;
                InjuryState st = kv.Value.State;
                int days = st == InjuryState.Crushed ? c.DaysCrushed : st == InjuryState.Fractured ? c.DaysFractured : st == InjuryState.DeepWound ? c.DaysDeepWound : st == InjuryState.Cut ? c.DaysCut : 0;
                bool permanent = st == InjuryState.Severed || st == InjuryState.Destroyed;
                if (days <= 0 && !permanent) continue;
                report.Injuries.Add(new InjuryRecord { Region = kv.Key, State = st, DaysLeft = days, Permanent = permanent });
            }
            return report;
        }

        public string Summary()
        {
            // Lists only regions whose state is not Healthy.
            var regions = Regions.Where(kv => kv.Value.State != InjuryState.Healthy).Select(kv => kv.Key + "=" + kv.Value.State);
            // Organs below 0.01 damage are omitted.
            var organs = Organs.Where(kv => kv.Value > 0.01f).Select(kv => string.Format("{0}={1:F2}", kv.Key, kv.Value));
            return string.Format("blood {0:P0} bleed {1:P1}/s [{2}] organs [{3}]{4}{5}",
                Blood, BleedRate, string.Join(", ", regions.ToArray()), string.Join(", ", organs.ToArray()),
                Unconscious ? " UNCONSCIOUS" : "", FatalCause != null ? " FATAL " + FatalCause : "");
        }
    }
}
