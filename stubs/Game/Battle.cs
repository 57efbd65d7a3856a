// Stand-in for the host game's unit motion and battle AI (no physics solver): a unit follows its
// hip body, drifts with its velocity under gravity onto the ground, lies down while fallen or dead
// (a frozen, kinematic body keeps its pose), and in the battle state walks toward the nearest living
// enemy and attacks it on its weapons' intervals. A blow reaches the game's
// CollisionWeapon.OnCollisionEnter on a body part of the target.
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.GameMode;
using Unity.Entities;
using UnityEngine;

internal class UnitMotor : MonoBehaviour
{
    private const float Speed = 3.5f, Gravity = 9.81f, FistReach = 1.3f, FistCooldown = 1f;
    private Unit _unit;
    private Rigidbody[] _bodies;
    private Vector3[] _rest;
    private Transform[] _restParent;
    private float _yaw, _fistCounter, _fallVelocity;

    private void Start()
    {
        _unit = GetComponent<Unit>();
        _bodies = _unit.data.GetComponent<RigidbodyHolder>().AllRigs;
        _rest = _bodies.Select(b => b.transform.localPosition).ToArray();
        _restParent = _bodies.Select(b => b.transform.parent).ToArray();
        _yaw = transform.eulerAngles.y;
    }

    private void Update()
    {
        DataHandler d = _unit.data;
        if (d == null || d.mainRig == null) return;
        Follow(d.mainRig);
        float dt = Time.deltaTime;
        bool frozen = d.mainRig.isKinematic;
        // Unity's physics would move a non-kinematic body by its velocity and gravity. Here
        // nothing else moves it, and Drift moves the unit from the hip body's velocity by hand.
        if (!frozen) Drift(d, dt);
        if (d.fallTime > 0f) d.fallTime = Mathf.Max(0f, d.fallTime - dt);
        if (d.cantFallForSeconds > 0f) d.cantFallForSeconds = Mathf.Max(0f, d.cantFallForSeconds - dt);
        bool lying = d.Dead || d.fallTime > 0f;
        // A frozen (kinematic) body keeps its pose: it neither falls nor gets up.
        if (!frozen) transform.rotation = Quaternion.Euler(lying ? -90f : 0f, _yaw, 0f);
        var mode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
        if (!frozen && !lying && mode != null && mode.GameStateManager.GameState == Landfall.TABS.GameState.GameState.BattleState) Fight(d, dt);
    }

    /// <summary>Body parts moved together (teleports, pushes) carry the unit with them.</summary>
    private void Follow(Rigidbody hip)
    {
        int i = System.Array.IndexOf(_bodies, hip);
        if (i < 0 || hip.transform.parent != _restParent[i]) return;
        Vector3 delta = hip.transform.position - _restParent[i].TransformPoint(_rest[i]);
        if (delta.sqrMagnitude < 1E-8f) return;
        transform.position += delta;
        for (int k = 0; k < _bodies.Length; k++)
            if (_bodies[k] != null && _bodies[k].transform.parent == _restParent[k]) _bodies[k].transform.localPosition = _rest[k];
    }

    private void Drift(DataHandler d, float dt)
    {
        Vector3 v = d.mainRig.velocity;
        Vector3 p = transform.position + new Vector3(v.x, 0f, v.z) * dt;
        float ground = Ground(p);
        _fallVelocity = p.y > ground + 0.01f ? _fallVelocity + Gravity * dt : 0f;
        p.y = Mathf.Max(ground, p.y + v.y * dt - _fallVelocity * dt);
        d.isGrounded = p.y <= ground + 0.05f;
        transform.position = p;
        float keep = d.isGrounded ? Mathf.Max(0f, 1f - 6f * dt) : 1f;
        d.mainRig.velocity = new Vector3(v.x * keep, d.isGrounded ? 0f : v.y, v.z * keep);
    }

    /// <summary>The highest ground below that is not part of a unit.</summary>
    private float Ground(Vector3 p)
    {
        float best = float.NegativeInfinity;
        foreach (var hit in Physics.RaycastAll(p + Vector3.up * 2f, Vector3.down, 60f))
            if (hit.point.y > best && hit.collider.GetComponentInParent<Unit>() == null) best = hit.point.y;
        return float.IsNegativeInfinity(best) ? p.y : best;
    }

    /// <summary>A unit worth fighting: not dead and with health left.</summary>
    private static bool Alive(Unit u) => u != null && u.data != null && !u.data.Dead && u.data.health > 0f && u.data.mainRig != null;

    private void Fight(DataHandler d, float dt)
    {
        Vector3 me = d.mainRig.position;
        Unit target = World.Active.GetOrCreateManager<Landfall.TABS.AI.Systems.TeamSystem>().GetAllUnits()
            .Where(u => Alive(u) && u.Team != _unit.Team)
            .OrderBy(u => (u.data.mainRig.position - me).sqrMagnitude).FirstOrDefault();
        if (target == null) return;
        Vector3 dir = target.data.mainRig.position - me;
        dir.y = 0f;
        float dist = dir.magnitude;
        d.distanceToTarget = dist;
        if (dist > 1E-4f) _yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;

        var entity = GetComponent<GameObjectEntity>();
        EntityManager em = entity != null ? entity.EntityManager : null;
        bool flee = em != null && em.HasComponent<FleeDistance>(entity.Entity);
        bool keeps = em != null && em.HasComponent<KeepPreferredDistance>(entity.Entity);
        WeaponHandler wh = d.weaponHandler;
        var weapons = wh != null ? wh.InHand.ToList() : new List<Weapon>();
        Weapon melee = weapons.FirstOrDefault(w => !(w is RangeWeapon));
        // A ranged weapon in hand is used first, from its own distance, then the melee one.
        Weapon ranged = weapons.FirstOrDefault(w => w is RangeWeapon);
        float reach = melee != null ? melee.maxRange : FistReach;
        bool holdsOff = keeps && _unit.m_PreferedDistance > reach;
        float desired = ranged != null ? ranged.maxRange * 0.6f : holdsOff ? _unit.m_PreferedDistance : reach * 0.75f;

        float speed = Speed * (_unit.unitBlueprint != null ? _unit.unitBlueprint.movementSpeedMuiltiplier : 1f);
        var move = GetComponentInChildren<MovementHandler>();
        if (move != null) speed *= move.multiplier;
        Vector3 step = Vector3.zero;
        if (flee) { if (dist < em.GetComponentData<FleeDistance>(entity.Entity).Value) step = -dir.normalized; }
        else if (dist > desired + 0.2f) step = dir.normalized;
        else if ((holdsOff || ranged != null) && dist < desired - 0.5f) step = -dir.normalized;
        bool closing = Vector3.Dot(step, dir) > 0f;
        transform.position += step * (closing ? Mathf.Min(speed * dt, Mathf.Max(0f, dist - 0.7f)) : speed * dt);

        if (flee || wh == null || Time.time < wh.AttacksStoppedUntil) return;
        float rate = wh.attackSpeedMultiplier * (_unit.unitBlueprint != null ? _unit.unitBlueprint.attackSpeedMultiplier : 1f);
        foreach (Weapon w in weapons)
        {
            w.internalCounter += dt * rate;
            bool inRange = dist <= w.maxRange;
            if (w.internalCounter >= w.internalCooldown && inRange && w.PendingTarget == null)
            {
                Rigidbody part = Part(target);
                Announce(target, part, w.rigidbody);
                w.Attack(part.position, part, Vector3.zero, false);
            }
        }
        if (weapons.Count > 0) return;
        _fistCounter += dt * rate;
        if (_fistCounter < FistCooldown || dist > FistReach) return;
        _fistCounter = 0f;
        Rigidbody body = Part(target);
        Announce(target, body, d.mainRig);
        var fist = GetComponentsInChildren<CollisionWeapon>().FirstOrDefault(c => c.name == "Fist");
        if (fist != null) Strike(fist, me + Vector3.up * 0.4f, body);
    }

    /// <summary>The attacker's attack actions, then the target's was-attacked actions.</summary>
    private void Announce(Unit target, Rigidbody part, Rigidbody weapon)
    {
        Vector3 dir = (part.position - _unit.data.mainRig.position).normalized;
        foreach (var a in _unit.Attacks.ToList()) a(part.position, part, dir);
        Rigidbody torso = _bodies.FirstOrDefault(b => b != null && b.name == "Torso") ?? _unit.data.mainRig;
        foreach (var a in target.WasAttacked.ToList()) a(weapon, torso);
    }

    private static readonly Dictionary<string, float> Weights = new Dictionary<string, float>
    {
        { "Head", 1f }, { "Torso", 3f }, { "Hip", 2f }, { "Arm_Left", 1.2f }, { "Arm_Right", 1.2f }, { "Elbow_Left", 1f }, { "Elbow_Right", 1f },
        { "Leg_Left", 1.2f }, { "Leg_Right", 1.2f }, { "Knee_Left", 1f }, { "Knee_Right", 1f }
    };

    /// <summary>A body part of the target, the torso most often.</summary>
    private static Rigidbody Part(Unit target)
    {
        var holder = target.data.GetComponent<RigidbodyHolder>();
        var parts = holder != null ? holder.AllRigs.Where(r => r != null && r.transform.IsChildOf(target.transform)).ToList() : new List<Rigidbody>();
        if (parts.Count == 0) return target.data.mainRig;
        float total = parts.Sum(p => Weights.TryGetValue(p.name, out var w) ? w : 1f), roll = Random.value * total;
        foreach (var p in parts)
        {
            roll -= Weights.TryGetValue(p.name, out var w) ? w : 1f;
            if (roll <= 0f) return p;
        }
        return parts[parts.Count - 1];
    }

    /// <summary>The blade meets the body part: a collision on it, delivered to the weapon.</summary>
    internal static void Strike(CollisionWeapon blade, Vector3 from, Rigidbody part)
    {
        var col = part.GetComponent<Collider>();
        Vector3 point = col != null ? col.ClosestPoint(from) : part.position;
        Vector3 dir = (part.position - from).normalized;
        Vector3 normal = (point - part.position).sqrMagnitude > 1E-8f ? (point - part.position).normalized : -dir;
        // Unity sends OnCollisionEnter from its physics step when colliders touch. Here the blow
        // is a direct call with a hand-built Collision whose velocity is six units along the swing
        // and whose impulse is that times the part's mass.
        blade.OnCollisionEnter(new Collision(col, part, point, normal, dir * 6f, dir * 6f * part.mass, blade.GetComponentInChildren<Collider>()));
    }
}
