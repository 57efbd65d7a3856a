// Stand-in for the host game's unit rig and weapons (Landfall.TABS.Unit and the global-namespace
// handlers, weapons and blueprints): the fields and methods the mod reads and calls, with plain
// working bodies. The stand-in's battle (Battle.cs) drives them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;
using UnityEngine.Events;

namespace Landfall.TABS
{
    /// <summary>
    /// Gives the game's unit pieces small working bodies. A Unit reaches its DataHandler, whose
    /// HealthHandler subtracts damage and marks the unit dead just once. WeaponHandler keeps the
    /// weapons in hand, and bare hands leave InHand empty. Weapon.Attack records a target and a hit
    /// time. Later, Update strikes only if the wielder lives and the target lies within maxRange
    /// plus 0.6 on the ground plane, and a random share of those blows miss. A landing blow goes to
    /// UnitMotor.Strike through the weapon's CollisionWeapon, whose damage is scaled by the
    /// attacker's blueprint damageMultiplier. Most other types only hold data.
    /// </summary>
    public enum Team { Red, Blue }

    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public Team Team;
        public UnitBlueprint unitBlueprint;
        public UnitAPI api;
        public float m_PreferedDistance = 1f;
        public float m_AttackDistance = 2f;
        [NonSerialized] internal readonly List<Action<Rigidbody, Rigidbody>> WasAttacked = new List<Action<Rigidbody, Rigidbody>>();
        [NonSerialized] internal readonly List<Action<Vector3, Rigidbody, Vector3>> Attacks = new List<Action<Vector3, Rigidbody, Vector3>>();

        public bool dead => data == null || data.Dead;
        public WeaponHandler WeaponHandler => data != null ? data.weaponHandler : null;

        public void AddWasAttackedAction(Action<Rigidbody, Rigidbody> action) { WasAttacked.Add(action); }
        public void RemoveWasAttackedAction(Action<Rigidbody, Rigidbody> action) { WasAttacked.Remove(action); }
        public void AddAttackAction(Action<Vector3, Rigidbody, Vector3> action) { Attacks.Add(action); }
        public void RemoveAttackAction(Action<Vector3, Rigidbody, Vector3> action) { Attacks.Remove(action); }

        public void DestroyUnit() { Destroy(transform.root.gameObject); }
    }
}

namespace Landfall.TABS.AI
{
    /// <summary>The unit's AI handle; holds its entity.</summary>
    public class UnitAPI : MonoBehaviour
    {
        private Unity.Entities.GameObjectEntity m_goEntity;
        private void Awake() { m_goEntity = GetComponent<Unity.Entities.GameObjectEntity>(); }
    }
}

public class DataHandler : MonoBehaviour
{
    public Unit unit;
    public float health = 100f;
    public float maxHealth = 100f;
    public bool Dead;
    public Rigidbody mainRig;
    public Transform hip, head, footLeft, footRight, leftHand, rightHand, characterForwardObject;
    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;
    public float cantFallForSeconds;
    public float distanceToTarget;
    /// <summary>Seconds the unit lies fallen; setting it knocks the unit down.</summary>
    public float fallTime;
    public bool isGrounded = true;
}

public struct DamageType { }

public class HealthHandler : MonoBehaviour
{
    private DataHandler Data => GetComponentInParent<DataHandler>() ?? transform.root.GetComponentInChildren<DataHandler>(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = default(DamageType))
    {
        DataHandler d = Data;
        if (d == null || d.Dead) return;
        d.health -= damage;
        if (d.health <= 0f) Die(damager);
    }

    /// <summary>True only for the call that kills the unit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Die(Unit damager)
    {
        DataHandler d = Data;
        if (d == null || d.Dead) return false;
        d.Dead = true;
        d.health = Mathf.Min(d.health, 0f);
        return true;
    }
}

public class WeaponHandler : MonoBehaviour
{
    public Weapon rightWeapon, leftWeapon;
    private Weapon activeWeapon, otherWeapon;
    public float attackSpeedMultiplier = 1f;
    /// <summary>Time.time until which the unit does not attack.</summary>
    [NonSerialized] internal float AttacksStoppedUntil;

    /// <summary>The weapons the unit fights with now; none means bare hands.</summary>
    internal IEnumerable<Weapon> InHand => new[] { activeWeapon, otherWeapon }.Where(w => w != null && (w == rightWeapon || w == leftWeapon));

    public void SetAttackSpeedMultiplier(float multiplier) { attackSpeedMultiplier = multiplier; }
    public void StopAttacksFor(float seconds) { AttacksStoppedUntil = Mathf.Max(AttacksStoppedUntil, Time.time + seconds); }
    /// <summary>Fights with bare hands from now on.</summary>
    public void UseHands() { activeWeapon = null; otherWeapon = null; }
    internal void Arm(Weapon right, Weapon left) { rightWeapon = right; leftWeapon = left; activeWeapon = right ?? left; otherWeapon = right != null ? left : null; }
}

public class HolderData { public Unit unit; }

public class Holdable : MonoBehaviour
{
    public bool held;
    public HolderData holderData;
}

public class HoldingHandler : MonoBehaviour
{
    public Holdable leftObject, rightObject;

    /// <summary>Drops the held object: it leaves the hand and is no longer held.</summary>
    public void LetGoOfWeapon(GameObject go)
    {
        foreach (var h in new[] { leftObject, rightObject })
        {
            if (h == null || h.gameObject != go) continue;
            h.held = false;
            h.holderData = null;
            h.transform.SetParent(null, true);
            var rig = h.GetComponent<Rigidbody>();
            if (rig != null) rig.isKinematic = false;
        }
        if (leftObject != null && leftObject.gameObject == go) leftObject = null;
        if (rightObject != null && rightObject.gameObject == go) rightObject = null;
    }
}

public class Weapon : MonoBehaviour
{
    public Rigidbody rigidbody;
    public float internalCooldown = 1f;
    public float internalCounter;
    public float maxRange = 2f;
    /// <summary>The body part the current swing or shot will strike, and when.</summary>
    [NonSerialized] internal Rigidbody PendingTarget;
    [NonSerialized] internal float HitAt;

    /// <summary>Swings or fires at the target: the blow lands a moment later if the target is still in reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Attack(Vector3 target, Rigidbody targetRig, Vector3 forcedDirection, bool isAlly)
    {
        internalCounter = 0f;
        PendingTarget = targetRig;
        HitAt = Time.time + Delay(target);
    }

    internal virtual float Delay(Vector3 target) => 0.25f;
    internal virtual float MissChance => 0.5f;

    private void Update()
    {
        if (PendingTarget == null || Time.time < HitAt) return;
        Rigidbody rig = PendingTarget;
        PendingTarget = null;
        OnStruck();
        Unit wielder = GetComponentInParent<Unit>();
        if (rig == null || wielder == null || wielder.data == null || wielder.data.Dead) return;
        Vector3 from = wielder.data.mainRig.position;
        if (Vector3.Distance(new Vector3(from.x, 0f, from.z), new Vector3(rig.position.x, 0f, rig.position.z)) > maxRange + 0.6f) return;
        // Not every swing or throw finds its mark.
        if (UnityEngine.Random.value < MissChance) return;
        var blade = GetComponentInChildren<CollisionWeapon>();
        if (blade != null) UnitMotor.Strike(blade, from + Vector3.up * 0.4f, rig);
    }

    internal virtual void OnStruck() { }
}

public class MeleeWeapon : Weapon
{
    public bool isSwinging;
    public Vector3 swingDirection;
    /// <summary>A parried swing never lands.</summary>
    public void StopSwing() { isSwinging = false; PendingTarget = null; }
    internal override void OnStruck() { isSwinging = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Attack(Vector3 target, Rigidbody targetRig, Vector3 forcedDirection, bool isAlly)
    {
        base.Attack(target, targetRig, forcedDirection, isAlly);
        isSwinging = true;
        swingDirection = (target - transform.position).normalized;
    }
}

public class RangeWeapon : Weapon
{
    public UnityEvent shootEvent;
    [SerializeField] private GameObject objectToSpawn;
    public Transform spawnPosition;
    public float force = 25f;
    public float spread;

    /// <summary>Throws: the shot flies at the weapon's force and lands when it arrives.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Attack(Vector3 target, Rigidbody targetRig, Vector3 forcedDirection, bool isAlly)
    {
        base.Attack(target, targetRig, forcedDirection, isAlly);
        shootEvent?.Invoke();
    }

    internal override float Delay(Vector3 target) => Vector3.Distance(transform.position, target) / Mathf.Max(1f, force);
    internal override float MissChance => 0.4f;
}

public class CollisionWeapon : MonoBehaviour
{
    public float damage = 50f;

    /// <summary>A hit on a body part: the struck unit takes the damage from the wielder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision collision)
    {
        if (collision == null || collision.rigidbody == null) return;
        var victim = collision.rigidbody.GetComponentInParent<DataHandler>();
        Unit attacker = GetComponentInParent<Unit>();
        if (victim == null || victim.healthHandler == null || (attacker != null && victim.unit == attacker)) return;
        float multiplier = attacker != null && attacker.unitBlueprint != null ? attacker.unitBlueprint.damageMultiplier : 1f;
        victim.healthHandler.TakeDamage(damage * multiplier, collision.relativeVelocity.normalized, attacker, default(DamageType));
    }
}

public class ForcePoint : MonoBehaviour { }
public class HandRight : MonoBehaviour { }
public class HandLeft : MonoBehaviour { }
public class ShootPosition : MonoBehaviour { }
public class ProjectileHit : MonoBehaviour { }
public class LineEffect : MonoBehaviour { public AnimationCurve widthCurve; }

public class RigidbodyHolder : MonoBehaviour { public Rigidbody[] AllRigs = new Rigidbody[0]; }

public class MovementHandler : MonoBehaviour { public float multiplier = 1f; }

public class UnitRig : MonoBehaviour
{
    /// <summary>Where a prop sits; the second names are the same slots.</summary>
    public enum GearType
    {
        Head, Neck, Shoulders, Arms, Torso, Wrists, Waist, Legs, Feet,
        Shoulder = Shoulders, Arm = Arms, Chest = Torso, Wrist = Wrists, Leg = Legs, Foot = Feet
    }
    /// <summary>Which side of a paired slot a prop takes: both, the left one, or the right one.</summary>
    public enum EquipType { None, Once, Twice, Both = None, EquipLeft = Once, EquipRight = Twice }
    private Transform m_head, m_neck, m_shoulderLeft, m_shoulderRight, m_armLeft, m_armRight, m_torso,
        m_wristLeft, m_wristRight, m_waist, m_legLeft, m_legRight, m_footLeft, m_footRight;
}

public class TeamColor : MonoBehaviour
{
    public int materialID;
    public Material redMaterial, blueMaterial;
}

[Serializable]
public class EyeSet
{
    public GameObject obj;
    public bool useCurves;
    public AnimationCurve allEyesScaleCurve, parentObjectScaleCurve, separateEyeScaleCurve, allPupilSize, pupilSize;
}

public class EyeSpawner : MonoBehaviour
{
    public GameObject eyeObject;
    public EyeSet[] eyeSets = new EyeSet[0];
}

public class GooglyEye : MonoBehaviour
{
    public List<GooglyEye> blinkBuddies = new List<GooglyEye>();
    public Transform open, blink, dead, pupil;
    private void OnEnable() { if (GooglyEyes.instance != null && !GooglyEyes.instance.eyes.Contains(this)) GooglyEyes.instance.eyes.Add(this); }
    private void OnDisable() { if (GooglyEyes.instance != null) GooglyEyes.instance.eyes.Remove(this); }
}

public class GooglyEyes : MonoBehaviour
{
    public static GooglyEyes instance;
    public List<GooglyEye> eyes = new List<GooglyEye>();
    private void Awake() { instance = this; }
}

[Serializable]
public class PropItemData
{
    public UnitRig.EquipType m_equip;
    public Vector3 m_scale = Vector3.one;
    public Vector3 m_positionOffset;
}

[Serializable]
public class DatabaseEntity
{
    private static int _nextId;
    public string Name;
    public int ID;
    public Landfall.TABS.Workshop.WorkshopContentType ContentType;
    public DatabaseEntity(Landfall.TABS.Workshop.WorkshopContentType type) { ContentType = type; }
    public DatabaseEntity ShallowCopy() => (DatabaseEntity)MemberwiseClone();
    public void GenerateNewID() { ID = ++_nextId; }
}

public class CharacterItem : MonoBehaviour
{
    [SerializeField] private DatabaseEntity m_entity;
    public UnitRig.GearType GearT;
    public DatabaseEntity Entity { get { return m_entity; } set { m_entity = value; } }
}

public class MapAsset : ScriptableObject
{
    public string MapName;
}

namespace Landfall.TABS.Workshop
{
    public enum WorkshopContentType { Unit, Weapon, Prop, Map }
}

namespace Landfall.TABS.AI.Components.Modifiers
{
    public struct KeepPreferredDistance : Unity.Entities.IComponentData { public float Value; }
    public struct FleeDistance : Unity.Entities.IComponentData { public float Value; }
}

public class UnitBlueprint : ScriptableObject
{
    [SerializeField] private DatabaseEntity m_entity;
    public GameObject UnitBase;
    public bool forceNoRandomSize;
    public float sizeMultiplier = 1f;
    public float health = 100f;
    public float damageMultiplier = 1f;
    public float attackSpeedMultiplier = 1f;
    public float movementSpeedMuiltiplier = 1f;
    public float VoicePitch = 1f;
    public GameObject RightWeapon, LeftWeapon;
    public PropItemData RightWeaponData, LeftWeaponData;
    public bool holdinigWithTwoHands;
    public GameObject[] m_props = new GameObject[0];
    public PropItemData[] m_propData = new PropItemData[0];
    public List<Unity.Entities.IComponentData> MovementComponents = new List<Unity.Entities.IComponentData>();

    public DatabaseEntity Entity => m_entity;
    public string Name => m_entity != null ? m_entity.Name : name;

    /// <summary>Builds the unit from this blueprint (Spawner.cs).</summary>
    public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unit)
        => UnitSpawner.Spawn(this, position, rotation, team, out unit);
}
