/*
 * Gives a gladiator unit in a Landfall TABS battle a reactive defence. Each incoming attack may be
 * noticed and answered with a physics-driven parry or sidestep. Attach creates the component,
 * reads skill levels and registers OnAttacked with the unit. Each noticed attack starts one
 * coroutine, DoParry or DoDodge, and the _busy flag blocks further reactions until it ends.
 * BladeContact components on the unit's weapon and shield report collisions back through
 * OnBladeContact, and DoParry polls that contact. OnHitLanded and OnHitTaken are called from
 * outside to close the loop for counter and dodge statistics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.City;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Injury;
using GladiatorManager.Services;
using Landfall.TABS;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// Gladiator combat skill. Every enemy attack on the unit rolls our
    /// Reaction and, if noticed, steps out of the blow (Dodge) or swings our
    /// weapon into its path (Parry) with a learned chance of a counter.
    /// A broken weapon arm prevents parrying; a bad leg weakens the dodge and
    /// a lost leg prevents it.
    /// </summary>
    internal class CombatSkillAI : MonoBehaviour
    {
        /// <summary>
        /// Registry of live skill components keyed by their unit. Setup adds each one and OnDestroy
        /// removes it, so a unit has at most one entry.
        /// </summary>
        public static readonly Dictionary<Unit, CombatSkillAI> All = new Dictionary<Unit, CombatSkillAI>();
        /// <summary>
        /// A single Random instance shared by every gladiator.
        /// </summary>
        private static readonly System.Random Dice = new System.Random();
        private static float Rng01() { return (float)Dice.NextDouble(); }

        public Unit Unit;
        public GladiatorRuntime Runtime;
        public float Parry;
        public float Dodge;
        public float Reaction;
        public float Counter;
        public float Block;
        public float WeaponSkill;
        public GladiatorManager.Domain.Personality Personality;
        public readonly CombatStats Stats = new CombatStats();
        public string LastAction = "";
        /// <summary>
        /// Diagnostic tallies: Threats counts attacks that reached the checks, and each is then
        /// either Missed or Noticed. ParryTries and DodgeTries count the reactions that were
        /// started.
        /// </summary>
        public int Threats, Noticed, ParryTries, DodgeTries, CounterTries, Missed;

        /// <summary>
        /// Fields are assigned before Setup runs because Setup reads Unit and Runtime.
        /// </summary>
        public static CombatSkillAI Attach(Unit unit, GladiatorRuntime rt)
        {
            var a = unit.gameObject.AddComponent<CombatSkillAI>();
            a.Unit = unit;
            a.Runtime = rt;
            a.Setup();
            return a;
        }

        /// <summary>
        /// Returns null when there is no profile id or no session. Otherwise it takes the roster
        /// entry, or else the active battle's opponent if its Id matches.
        /// </summary>
        GladiatorData Data()
        {
            var id = Runtime != null && Runtime.Profile != null ? Runtime.Profile.GladiatorId : null;
            var gs = Mod.Session;
            if (id == null || gs == null) return null;
            // rival champions are not in the roster; they exist as battle opponents
            var rd = gs.Gladiator(id);
            if (rd != null) return rd;
            var ah = gs.State.Active;
            return ah != null && ah.Opponent != null && ah.Opponent.Id == id ? ah.Opponent : null;
        }

        /// <summary>
        /// Skill levels come from skill XP when any exists. Otherwise all five share one value
        /// derived from the gladiator's level. With no data they keep their default of zero.
        /// </summary>
        void Setup()
        {
            var rd = Data();
            Personality = Runtime != null && Runtime.Profile != null
                ? Runtime.Profile.Personality : Domain.Personality.Balanced;
            if (rd != null && rd.Progress != null && rd.Progress.SkillXp != null && rd.Progress.SkillXp.Count > 0)
            {
                Parry = Progression.SkillLevel(rd, Skill.Parry);
                Dodge = Progression.SkillLevel(rd, Skill.Dodge);
                Reaction = Progression.SkillLevel(rd, Skill.Reaction);
                Counter = Progression.SkillLevel(rd, Skill.Counter);
                Block = Progression.SkillLevel(rd, Skill.Block);
            }
            else if (rd != null)
            {
                // For example, Level 10 gives ln(10)*2.2 ≈ 5.07. Level 0 or 1 gives 0, and the cap
                // of 9 is reached from about level 60.
                float v = Mathf.Clamp(Mathf.Log(Mathf.Max(1, rd.Level)) * 2.2f, 0, 9);
                Parry = Dodge = Reaction = Counter = Block = v;
            }
            Unit.AddWasAttackedAction(OnAttacked);
            All[Unit] = this;
        }

        void OnDestroy()
        {
            // Removes the registry entry and unhooks the attack callback, so a destroyed component
            // is neither looked up nor called.
            if (Unit != null) { All.Remove(Unit); Unit.RemoveWasAttackedAction(OnAttacked); }
        }

        /// <summary>Overwrites the combat skill levels.</summary>
        public void SetSkills(float parry, float dodge, float reaction, float counter)
        {
            // Block is left unchanged.
            Parry = parry; Dodge = dodge; Reaction = reaction; Counter = counter;
        }

        /// <summary>
        /// Caches the data handler and anatomy on first use and re-binds whenever the right-hand
        /// weapon changes. It tags the weapon and shield rigidbodies with a BladeContact pointing
        /// back here. Called from OnAttacked and CanParry, so a weapon swap mid-fight is picked up
        /// on the next attack.
        /// </summary>
        void Bind()
        {
            if (_data == null) _data = Unit.data;
            if (_anatomy == null) _anatomy = GetComponent<GladiatorAnatomy>();
            var wh = Unit.data != null ? Unit.data.weaponHandler : null;
            bool hasMelee = wh != null && wh.rightWeapon != null && wh.rightWeapon.rigidbody != null
                && wh.rightWeapon is MeleeWeapon;
            if (hasMelee && _ownWeapon != wh.rightWeapon.rigidbody)
            {
                _ownWeapon = wh.rightWeapon.rigidbody;
                _ownWeaponComp = wh.rightWeapon;
                var bc = _ownWeapon.GetComponent<BladeContact>() ?? _ownWeapon.gameObject.AddComponent<BladeContact>();
                bc.Owner = this;
            }
            // no melee weapon in hand any more: drop the stale binding
            if (!hasMelee && _ownWeapon != null)
            {
                _ownWeapon = null;
                _ownWeaponComp = null;
            }
            // A shield is recognised by the profile's items, and only then is the left-hand weapon
            // treated as a shield.
            bool hasShield = Runtime != null && Runtime.Profile != null
                && Runtime.Profile.Items.Any(i => i != null && i.Category == ItemCategory.Shield);
            if (hasShield && wh != null && wh.leftWeapon != null && wh.leftWeapon.rigidbody != null
                && _shield != wh.leftWeapon.rigidbody)
            {
                _shield = wh.leftWeapon.rigidbody;
                var bc = _shield.GetComponent<BladeContact>() ?? _shield.gameObject.AddComponent<BladeContact>();
                bc.Owner = this;
                bc.IsShield = true;
            }
        }

        DataHandler _data;
        GladiatorAnatomy _anatomy;
        Rigidbody _ownWeapon;
        Rigidbody _shield;
        Weapon _ownWeaponComp;
        bool _busy;
        float _counterUntil;
        int _hitsTaken;
        Rigidbody _contactWith;
        float _contactTime;
        static Material _sparkMat;

        /// <summary>
        /// A region counts as bad when severed, destroyed, or its Bone value is 2 or more. Regions
        /// missing from the anatomy are skipped. With no anatomy the answer is false.
        /// </summary>
        bool RegionBad(params BodyRegion[] regions)
        {
            if (_anatomy == null) return false;
            foreach (var r in regions)
            {
                if (!_anatomy.Regions.TryGetValue(r, out var info)) continue;
                if (info.Severed || info.Destroyed || info.Bone >= 2) return true;
            }
            return false;
        }

        /// <summary>Weapon arm usable: blade in hand, arm functional, not disarmed.</summary>
        public bool CanParry
        {
            get
            {
                Bind();
                var wh = Unit.data != null ? Unit.data.weaponHandler : null;
                bool inHand = wh != null && wh.rightWeapon != null
                    && wh.rightWeapon.GetComponent<Holdable>() != null
                    && wh.rightWeapon.GetComponent<Holdable>().held;
                if (_ownWeapon == null || !inHand) return false;
                if (_anatomy != null && _anatomy.Disarmed) return false;
                // Any bad right upper arm, forearm or hand blocks parrying.
                return !RegionBad(BodyRegion.UpperArmR, BodyRegion.ForearmR, BodyRegion.HandR);
            }
        }

        /// <summary>Mobility: 1 standing whole, 0.4 limping, 0 lost a leg.</summary>
        public float LegFactor
        {
            get
            {
                if (_anatomy == null) return 1f;
                bool lost = false, badleg = false;
                foreach (var r in new[] { BodyRegion.ThighL, BodyRegion.ShinL, BodyRegion.FootL,
                                          BodyRegion.ThighR, BodyRegion.ShinR, BodyRegion.FootR })
                {
                    if (!_anatomy.Regions.TryGetValue(r, out var info)) continue;
                    lost |= info.Severed || info.Destroyed;
                    badleg |= info.Bone >= 2;
                }
                // A severed or destroyed leg part wins over a broken bone, so one lost foot gives
                // 0 even if everything else is whole.
                return lost ? 0f : (badleg ? 0.4f : 1f);
            }
        }

        void OnAttacked(Rigidbody enemyWeapon, Rigidbody enemyTorso)
        {
            // _busy keeps a second attack from starting a reaction while one is still running.
            if (_busy || enemyWeapon == null || Unit == null || Unit.data == null || Unit.data.Dead) return;
            if (_anatomy != null && (_anatomy.Frozen || _anatomy.Unconscious)) return;
            Threats++;
            Bind();
            // With Reaction 5 a Balanced fighter notices 0.12+0.375 = 49.5% of attacks. A
            // Disciplined one with Reaction 10 would reach 0.93, clamped to 0.88.
            float noticeChance = Mathf.Clamp(0.12f + 0.075f * Reaction
                + (Personality == Domain.Personality.Disciplined ? 0.06f : Personality == Domain.Personality.Berserk ? -0.06f : 0f), 0.05f, 0.88f);
            if (Rng01() > noticeChance) { Missed++; return; }
            Noticed++;
            // choice weighted by temperament
            float parryScore = CanParry ? Parry * PersonalityParry() : 0f;
            // The dodge weight scales with LegFactor, so a limping fighter prefers parrying and
            // one missing a leg never dodges.
            float dodgeScore = LegFactor > 0 ? Dodge * PersonalityDodge() * LegFactor : 0f;
            // part of the roll means no reaction at all; the reckless leave more of it
            float desperate = 2.5f + (Personality == Domain.Personality.Berserk
                || Personality == Domain.Personality.Aggressive ? 2f : 0f);
            // With Parry 5 and Dodge 5 a Balanced fighter has weights 4.5, 5 and 2.5 out of 12. A
            // roll under 4.5 parries, under 9.5 dodges, and the rest (about 21%) does nothing.
            float roll = Rng01() * (parryScore + dodgeScore + desperate);
            // Reaction 5 gives a base of 0.14 s, jittered to between 0.119 and 0.168 s. Mathf.Lerp
            // clamps, so skills above 10 give no extra speed.
            float delay = Mathf.Lerp(0.24f, 0.04f, Reaction / 10f) * (0.85f + Rng01() * 0.35f);
            if (roll < parryScore) { ParryTries++; StartCoroutine(DoParry(enemyWeapon, enemyTorso, delay)); }
            else if (roll < parryScore + dodgeScore) { DodgeTries++; StartCoroutine(DoDodge(enemyWeapon, enemyTorso, delay)); }
        }

        float PersonalityParry() => Personality == Domain.Personality.Disciplined ? 1.35f :
            Personality == Domain.Personality.Cautious ? 1.2f :
            Personality == Domain.Personality.Aggressive ? 0.8f :
            Personality == Domain.Personality.Berserk ? 0.45f : 0.9f;
        float PersonalityDodge() => Personality == Domain.Personality.Coward ? 1.6f :
            Personality == Domain.Personality.Cautious ? 1.3f :
            Personality == Domain.Personality.Berserk ? 0.4f :
            Personality == Domain.Personality.Aggressive ? 0.7f : 1f;

        /// <summary>
        /// Records the last object touched and when. DoParry compares against these to detect a
        /// blade meeting the enemy weapon.
        /// </summary>
        internal void OnBladeContact(Rigidbody other, bool shield)
        {
            _contactWith = other;
            _contactTime = Time.time;
            if (shield)
            {
                // a swinging enemy weapon meeting the shield counts as a block
                var w = other != null ? other.GetComponent<MeleeWeapon>() : null;
                // The shield counts a block only against a swinging weapon from another unit's
                // hierarchy. IsOwn compares transform roots.
                if (w != null && w.isSwinging && !IsOwn(other)) { Stats.Blocks++; LastAction = "block"; }
            }
        }

        bool IsOwn(Rigidbody rb) => rb != null && rb.transform.root == Unit.transform.root;

        /// <summary>
        /// Swings our weapon into the path of the enemy weapon. On contact the
        /// enemy swing is stopped and its weapon knocked away, with a chance
        /// to answer with a counter attack.
        /// </summary>
        IEnumerator DoParry(Rigidbody enemyWeapon, Rigidbody enemyTorso, float delay)
        {
            _busy = true;
            LastAction = "parry-try";
            yield return new WaitForSeconds(delay);
            var melee = enemyWeapon != null ? enemyWeapon.GetComponent<MeleeWeapon>() : null;
            // Parry 5 gives a force of 2150, capped per step at 150.5, and an aim error of up to
            // ±0.2 on each axis.
            float force = Mathf.Lerp(900f, 3400f, Parry / 10f);
            float err = Mathf.Lerp(0.35f, 0.05f, Parry / 10f);
            var aimError = new Vector3(Rng01() - .5f, Rng01() - .5f, Rng01() - .5f) * 2f * err;
            // Clears any earlier contact so only a touch during this parry counts.
            _contactWith = null;
            bool parried = false;
            // Runs for up to 0.5 s of physics steps and stops early if either weapon or the unit
            // is gone or dead.
            for (float t = 0f; t < 0.5f && enemyWeapon != null && _ownWeapon != null
                 && Unit != null && !Unit.data.Dead; t += Time.fixedDeltaTime)
            {
                // aim at the enemy's blade, slightly ahead along its motion
                var torso = Unit.data.mainRig.position + Vector3.up * 0.35f;
                var point = enemyWeapon.worldCenterOfMass + enemyWeapon.velocity * 0.08f;
                // For the first 0.1 s the aim sits 60% of the way from the torso toward the blade,
                // so the weapon rises from a guard position before meeting the strike.
                var aim = (t < 0.1f ? Vector3.Lerp(torso, point, 0.6f) : point) + aimError;
                // drive the blade near its far end toward the aim, damped by its own speed
                var fp = _ownWeapon.GetComponentInChildren<ForcePoint>();
                var tip = fp != null ? fp.transform.position : _ownWeapon.worldCenterOfMass;
                var b = Vector3.Lerp(_ownWeapon.worldCenterOfMass, tip, 0.6f);
                float gain = Mathf.Lerp(40f, 140f, Parry / 10f);
                // This works like a spring-damper: pull toward the aim with gain 40–140, minus the
                // blade point's own velocity times 4–12. It keeps the swing from overshooting and
                // oscillating.
                var turn = (aim - b) * gain - _ownWeapon.GetPointVelocity(b) * Mathf.Lerp(4f, 12f, Parry / 10f);
                _ownWeapon.AddForceAtPosition(Vector3.ClampMagnitude(turn, force * 0.07f), b, ForceMode.Acceleration);
                // A contact older than 0.2 s is ignored, so a stale touch cannot count as a parry.
                if (_contactWith == enemyWeapon && Time.time - _contactTime < 0.2f)
                {
                    if (melee != null && melee.isSwinging) melee.StopSwing();
                    var dir = (enemyWeapon.position - Unit.data.mainRig.position).normalized;
                    // Pushes the enemy blade directly away from our body. Parry 5 adds 5 units of
                    // velocity.
                    enemyWeapon.AddForce(dir * Mathf.Lerp(3f, 7f, Parry / 10f), ForceMode.VelocityChange);
                    parried = true;
                    break;
                }
                yield return new WaitForFixedUpdate();
            }
            if (parried)
            {
                Stats.Parries++;
                LastAction = "parry";
                Sparks((enemyWeapon.position + _ownWeapon.position) * 0.5f);
                // answering the parry is a learned choice
                float c = Mathf.Clamp(0.08f + 0.08f * Counter
                          + (Personality == Domain.Personality.Aggressive
                             || Personality == Domain.Personality.Berserk ? 0.12f : 0f), 0f, 0.9f);
                if (Rng01() < c && enemyTorso != null && _ownWeaponComp != null)
                {
                    yield return new WaitForSeconds(Mathf.Lerp(0.2f, 0.06f, Counter / 10f));
                    // Everything is checked again because the target or this unit may have changed
                    // during the wait.
                    if (_ownWeaponComp != null && enemyTorso != null && !Unit.data.Dead)
                    {
                        CounterTries++;
                        // Opens a 1.2 s window in which OnHitLanded credits a landed hit as a
                        // counter.
                        _counterUntil = Time.time + 1.2f;
                        _ownWeaponComp.Attack(enemyTorso.position, enemyTorso, Vector3.zero, false);
                        _ownWeaponComp.internalCounter = 0;
                        LastAction = "counter";
                    }
                }
            }
            else LastAction = "parry-miss";
            // A short recovery before another attack can trigger a reaction.
            yield return new WaitForSeconds(0.15f);
            _busy = false;
        }

        /// <summary>
        /// Sidestep: the whole body is pushed sideways, away from the swing and
        /// back from the attacker. It counts as a dodge only if no hit was taken
        /// and the enemy weapon actually came close.
        /// </summary>
        IEnumerator DoDodge(Rigidbody enemyWeapon, Rigidbody enemyTorso, float delay)
        {
            _busy = true;
            LastAction = "dodge-try";
            // The hits taken are remembered here, so a hit registered by OnHitTaken during the
            // dodge marks it as failed.
            int hitsBefore = _hitsTaken;
            yield return new WaitForSeconds(delay);
            var holder = Unit.data.GetComponent<RigidbodyHolder>();
            var rigs = holder != null ? holder.AllRigs : new Rigidbody[0];
            var melee = enemyWeapon != null ? enemyWeapon.GetComponent<MeleeWeapon>() : null;
            var anchor = Unit.data.mainRig.position;
            var threat = enemyTorso != null ? enemyTorso.position
                : enemyWeapon != null ? enemyWeapon.position
                : anchor - Unit.data.characterForwardObject.forward;
            var away = anchor - threat;
            away.y = 0;
            away.Normalize();
            // step against the swing's direction
            var side = Vector3.Cross(Vector3.up, away);
            // Cross(up, away) is horizontal and perpendicular to away. It is flipped whenever it
            // points along the swing, so the step moves against the blade's travel.
            if (melee != null && Vector3.Dot(melee.swingDirection, side) > 0) side = -side;
            // Both parts are unit length and perpendicular, so the push is mostly sideways with
            // some backward motion.
            var dir = (side * 0.8f + away * 0.6f).normalized;
            // Dodge 5 gives 590, and a limping fighter gets 40% of that, 236.
            float force = Mathf.Lerp(280f, 900f, Dodge / 10f) * LegFactor;
            float closest = float.MaxValue;
            // Only extends the no-fall time, never shortens one already set.
            Unit.data.cantFallForSeconds = Mathf.Max(Unit.data.cantFallForSeconds, 0.5f);
            float t = 0f;
            while (t < 0.32f && !Unit.data.Dead)
            {
                // A half-sine drive ramps the push from 0 to full and back over 0.32 s, for a
                // smooth step instead of a jolt.
                float drive = Mathf.Sin(t / 0.32f * Mathf.PI);
                foreach (var r in rigs)
                    if (r != null) r.AddForce(dir * force * drive * Time.fixedDeltaTime, ForceMode.Acceleration);
                if (enemyWeapon != null)
                    closest = Mathf.Min(closest, Vector3.Distance(enemyWeapon.worldCenterOfMass, Unit.data.mainRig.position));
                yield return new WaitForFixedUpdate();
                t += Time.fixedDeltaTime;
            }
            // keep watching while the blow is still under way
            t = 0f;
            // Keeps tracking the closest approach frame by frame for up to 0.5 s while the enemy
            // swing continues.
            while (t < 0.5f && melee != null && melee.isSwinging)
            {
                if (enemyWeapon != null)
                    closest = Mathf.Min(closest, Vector3.Distance(enemyWeapon.worldCenterOfMass, Unit.data.mainRig.position));
                yield return null;
                t += Time.deltaTime;
            }

            // A dodge counts only if no hit arrived and the blade came within 1.6 units. A blow
            // that stayed far away is logged as dodge-far, not as a dodge.
            if (_hitsTaken == hitsBefore && closest < 1.6f)
            {
                Stats.Dodges++;
                LastAction = "dodge";
            }
            else LastAction = _hitsTaken > hitsBefore ? "dodge-hit" : "dodge-far";
            yield return new WaitForSeconds(0.2f);
            _busy = false;
        }

        /// <summary>
        /// Counts every landed hit. One that falls inside the counter window is also a counter, and
        /// the window then closes so one counter attack is credited only once.
        /// </summary>
        public void OnHitLanded()
        {
            Stats.Hits++;
            if (Time.time < _counterUntil) { Stats.Counters++; _counterUntil = 0; }
        }

        public void OnHitTaken() { _hitsTaken++; }

        /// <summary>A short burst of sparks where the blades met.</summary>
        static void Sparks(Vector3 at)
        {
            var go = new GameObject("GM_ParrySparks");
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            // A new system plays at once; its duration can only be set once it is stopped and cleared.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.2f;
            main.loop = false;
            main.startLifetime = 0.35f;
            main.startSpeed = 3.5f;
            main.startSize = 0.05f;
            main.gravityModifier = 1.2f;
            main.startColor = new Color(1f, 0.8f, 0.35f);
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)24) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.03f;
            // The material is created once and shared by every spark effect.
            if (_sparkMat == null) _sparkMat = ChurchHealingManager.ParticleMat();
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = _sparkMat;
            ps.Play();
            UnityEngine.Object.Destroy(go, 1f);
        }
    }

    /// <summary>
    /// Reports collisions of a gladiator's weapon or shield to its combat skill.
    /// </summary>
    internal class BladeContact : MonoBehaviour
    {
        public CombatSkillAI Owner;
        public bool IsShield;

        /// <summary>
        /// Only collisions with a rigidbody are reported, and nothing is reported until an owner is
        /// set by Bind.
        /// </summary>
        void OnCollisionEnter(Collision c)
        {
            if (Owner == null || c.rigidbody == null) return;
            Owner.OnBladeContact(c.rigidbody, IsShield);
        }
    }
}
