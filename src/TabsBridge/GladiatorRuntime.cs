/*
 * Keeps per-frame combat state for one gladiator unit and feeds it back into the game. Start
 * records the unit's base attack-speed and movement multipliers and hooks an attack callback that
 * spends stamina. Update then regenerates stamina, switches the exhausted flag, runs the
 * personality behaviour and multiplies all factors into the weapon and movement handlers. OnHit is
 * called from outside to start a cautious backstep. Flee and distance-keeping are toggled by
 * adding or removing ECS components on the unit's entity, which is reached through a private
 * field. Unit must be set before Start runs, or no base values or attack hook are captured.
 */
using System;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Unity.Entities;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    // Live status affecting one fighter: stamina drain, exhaustion, and the
    // personality behaviours. A component on the gladiator's game unit.
    //
    // Speed multipliers go through the game's weapon and movement handlers;
    // fleeing and distance-keeping through the unit's own ECS entity.
    internal class GladiatorRuntime : MonoBehaviour
    {
        public CombatProfile Profile;
        public Unit Unit;

        /// <summary>
        /// OutgoingDamage is written only by the personality code here (1.5 in rage, 0.6 in panic,
        /// 0.85 after rallying). The injury factors stay neutral at 1 until something sets them,
        /// and are multiplied into attack speed, movement and stamina regen every frame.
        /// </summary>
        public float OutgoingDamage = 1f;
        public float DamageTakenRaw;
        public float DamageTakenAfterDefense;
        public float InjuryMove = 1f;
        public float InjuryAttack = 1f;
        public float InjuryDamage = 1f;
        public float InjuryRegen = 1f;
        public int Hits;
        public int Attacks;
        /// <summary>
        /// Starts at float.MaxValue so the first Mathf.Min in Update records the real stamina.
        /// </summary>
        public float MinStamina = float.MaxValue;
        public int Backsteps;
        public string State = "normal";
        public float PanicTime;
        public float Stamina;
        public bool Exhausted;
        public int ExhaustedCount;
        /// <summary>
        /// The largest distance to the target seen while panicking, used as evidence that the game
        /// really carried the fighter away.
        /// </summary>
        public float MaxFleeDistance;

        const float PanicDuration = 5f;
        const float PanicFleeDistance = 9f;
        const float BackstepDuration = 0.8f;
        const float BackstepCooldown = 2.5f;

        /// <summary>
        /// Cached in Start. If it is still zero, Update reads it again, so healthRatio never
        /// divides by zero.
        /// </summary>
        float _maxHealth;
        float _baseAttackSpeed = 1f;
        float _baseMove = 1f;
        MovementHandler _movement;
        bool _raged;
        bool _panicked;
        float _panicLeft;
        float _rageAttack = 1f;
        float _panicMove = 1f;
        float _backstepLeft;
        float _backstepCooldown;
        /// <summary>
        /// -1 means not yet read. The cautious branch captures the unit's original preferred
        /// distance the first time it runs.
        /// </summary>
        float _basePreferred = -1f;
        bool _fleeing;
        bool _hadKeepDistance;
        /// <summary>
        /// -1 forces the first Update to push both multipliers to the game, because any
        /// non-negative multiplier differs from -1 by more than the 0.001 tolerance.
        /// </summary>
        float _appliedAttack = -1f, _appliedMove = -1f;

        // True while the flee distance is set on the unit's entity.
        public bool Fleeing { get { return _fleeing; } }
        public float MaxBackstepDistance;
        Action<Vector3, Rigidbody, Vector3> _onAttack;

        /// <summary>
        /// Falls back to a default EconomyConfig when there is no session, and builds a new one on
        /// each access in that case.
        /// </summary>
        EconomyConfig Cfg { get { return Core.Mod.Session != null ? Core.Mod.Session.Config : new EconomyConfig(); } }

        void Start()
        {
            if (Unit == null) return;
            // Taking the larger of maxHealth and health keeps healthRatio at or below 1, even if
            // current health starts above the maximum.
            if (Unit.data != null) _maxHealth = Mathf.Max(Unit.data.maxHealth, Unit.data.health);
            if (Unit.WeaponHandler != null)
                _baseAttackSpeed = Unit.WeaponHandler.attackSpeedMultiplier;
            _movement = Unit.GetComponentInChildren<MovementHandler>();
            if (_movement != null) _baseMove = _movement.multiplier;
            Stamina = Profile != null ? Profile.Stamina : 100f;

            // The delegate is kept in a field so that OnDestroy can remove this same instance. A
            // fresh lambda would not match it.
            _onAttack = (pos, rig, dir) => OnAttack();
            Unit.AddAttackAction(_onAttack);
        }

        void OnDestroy()
        {
            if (Unit != null && _onAttack != null) Unit.RemoveAttackAction(_onAttack);
        }

        void OnAttack()
        {
            Attacks++;
            // Each attack costs StaminaPerAttack, and stamina is floored at 0.
            Stamina = Mathf.Max(0f, Stamina - Cfg.StaminaPerAttack);
        }

        public void OnHit()
        {
            // A cautious fighter answers a landed hit by stepping back for a
            // moment, then waits out a cooldown before doing so again.
            if (Profile == null || Profile.Personality != Personality.Cautious) return;
            // With a cooldown of 2.5 s and a backstep of 0.8 s, hits in the 2.5 s after a backstep
            // starts are ignored. The cooldown only counts down in Update's cautious branch.
            if (_backstepCooldown > 0 || Unit == null || Unit.dead) return;
            _backstepLeft = BackstepDuration;
            _backstepCooldown = BackstepCooldown;
            Backsteps++;
        }

        void Update()
        {
            if (Unit == null || Unit.data == null || Profile == null) return;
            // A dead fighter drops any flee component so that its entity is not left fleeing. The
            // multipliers are no longer updated after that.
            if (Unit.dead || Unit.data.Dead)
            {
                SetFlee(false, 0);
                return;
            }
            float dt = Time.deltaTime;

            if (_maxHealth <= 0) _maxHealth = Mathf.Max(Unit.data.maxHealth, Unit.data.health);
            // For example, 40 health of a maximum of 100 gives 0.4. That is below the berserk
            // threshold of 0.5 but above the coward threshold of 0.3.
            float healthRatio = _maxHealth > 0 ? Unit.data.health / _maxHealth : 1f;

            // --- stamina: regenerates up to the profile's stamina, slower
            //     while exhausted and scaled by injuries.
            var cfg = Cfg;
            float cap = Profile.Stamina;
            // Example: while exhausted, regen is StaminaRegenPerSecond times
            // ExhaustedRegenMultiplier times InjuryRegen per second. The next line clamps the
            // result to the profile's cap.
            float regen = cfg.StaminaRegenPerSecond * (Exhausted ? cfg.ExhaustedRegenMultiplier : 1f) * InjuryRegen;
            Stamina = Mathf.Min(cap, Stamina + regen * dt);
            MinStamina = Mathf.Min(MinStamina, Stamina);

            // Exhaustion switches on below cap times ExhaustedThreshold and off only above cap
            // times ExhaustedRecover. With a higher recover fraction, the flag does not flicker
            // around a single value.
            if (!Exhausted && Stamina < cap * cfg.ExhaustedThreshold)
            {
                Exhausted = true;
                ExhaustedCount++;
                Log.Info("[Combat] " + Profile.Name + " is exhausted");
            }
            else if (Exhausted && Stamina > cap * cfg.ExhaustedRecover)
            {
                Exhausted = false;
                Log.Info("[Combat] " + Profile.Name + " got a second wind");
            }

            // --- personality behaviour ---
            switch (Profile.Personality)
            {
                case Personality.Berserk:
                    // Rage fires at most once per fighter, because _raged is never reset.
                    if (!_raged && healthRatio < 0.5f)
                    {
                        _raged = true;
                        State = "rage";
                        OutgoingDamage = 1.5f;
                        _rageAttack = 1.3f;
                        // Stop keeping its distance and close in.
                        RemoveComponent<KeepPreferredDistance>();
                        Log.Info("[Combat] " + Profile.Name + " goes berserk");
                    }
                    break;
                case Personality.Coward:
                    // Panic also triggers only once. After the timer runs out, the fighter stays
                    // in the rallied state.
                    if (!_panicked && healthRatio < 0.3f)
                    {
                        _panicked = true;
                        _panicLeft = PanicDuration;
                        State = "panic";
                        OutgoingDamage = 0.6f;
                        _panicMove = cfg.PanicMoveSpeed;
                        // The game's own flee, set on this gladiator's entity
                        // only (see SetFlee); distance-keeping is restored when
                        // it rallies.
                        _hadKeepDistance = RemoveComponent<KeepPreferredDistance>();
                        // Attacks are suspended for the same 5 s that the panic lasts.
                        if (Unit.WeaponHandler != null) Unit.WeaponHandler.StopAttacksFor(PanicDuration);
                        Log.Info("[Combat] " + Profile.Name + " panics and runs");
                    }
                    if (_panicLeft > 0)
                    {
                        _panicLeft -= dt;
                        PanicTime += dt;
                        // SetFlee returns early when the flee state is unchanged, so calling it on
                        // every panic frame writes to the entity only once.
                        SetFlee(true, PanicFleeDistance);
                        // The distance the fighter ran from the rival: the proof
                        // that the game really carried it away.
                        MaxFleeDistance = Mathf.Max(MaxFleeDistance, Unit.data.distanceToTarget);
                        // Checked right after the decrement, so the rally runs in the same frame
                        // the timer expires. Afterwards _panicLeft stays at or below 0, and this
                        // block is skipped.
                        if (_panicLeft <= 0f)
                        {
                            State = "rallied";
                            OutgoingDamage = 0.85f;
                            _panicMove = 1f;
                            SetFlee(false, 0f);
                            if (_hadKeepDistance)
                                AddComponent(new KeepPreferredDistance());
                            Log.Info("[Combat] " + Profile.Name + " rallies and returns to the fight");
                        }
                    }
                    break;
                case Personality.Cautious:
                    // Captured on the first cautious frame, before any backstep can have changed
                    // it.
                    if (_basePreferred < 0) _basePreferred = Unit.m_PreferedDistance;
                    if (_backstepCooldown > 0) _backstepCooldown -= dt;
                    if (_backstepLeft > 0)
                    {
                        _backstepLeft -= dt;
                        // Hold a longer preferred distance while the backstep
                        // lasts, then return to the original one.
                        Unit.m_PreferedDistance = Unit.m_AttackDistance + 2.2f;
                        MaxBackstepDistance = Mathf.Max(MaxBackstepDistance, Unit.data.distanceToTarget);
                        // Restores the distance captured on the first frame, on the frame the
                        // backstep timer runs out.
                        if (_backstepLeft <= 0) Unit.m_PreferedDistance = _basePreferred;
                    }
                    break;
            }

            // --- apply multipliers through the game's public handles ---
            float attackSpeed = _baseAttackSpeed * _rageAttack * (Exhausted ? cfg.ExhaustedAttackSpeed : 1f) * InjuryAttack;
            // A fleeing fighter is not slowed by exhaustion.
            bool fleeing = _panicLeft > 0f;
            // Example: when not panicking, exhausted and with InjuryMove 0.8, move is base times
            // ExhaustedMoveSpeed times 0.8. While panicking, the exhaustion factor is dropped and
            // PanicMoveSpeed applies instead.
            float move = _baseMove * _panicMove * (Exhausted && !fleeing ? cfg.ExhaustedMoveSpeed : 1f) * InjuryMove;

            // Writes only when the value has changed by more than 0.001, so the game is not called
            // every frame.
            if (Unit.WeaponHandler != null && Mathf.Abs(attackSpeed - _appliedAttack) > 0.001f)
            {
                Unit.WeaponHandler.SetAttackSpeedMultiplier(attackSpeed);
                _appliedAttack = attackSpeed;
            }
            if (_movement != null && Mathf.Abs(move - _appliedMove) > 0.001f)
            {
                // The value is built from the base captured in Start, so this overwrites whatever
                // value the handler holds at this moment.
                _movement.multiplier = move;
                _appliedMove = move;
            }
        }

        // The unit's own ECS entity, reached through its API's GameObjectEntity.
        bool TryEntity(out EntityManager manager, out Entity entity)
        {
            manager = null;
            entity = Entity.Null;
            var api = Unit != null ? Unit.api : null;
            // The entity holder is a private field read by reflection. If this yields null, every
            // ECS toggle in this class does nothing.
            var holder = api != null ? Traverse.Create(api).Field("m_goEntity").GetValue<GameObjectEntity>() : null;
            if (holder == null || holder.EntityManager == null) return false;
            manager = holder.EntityManager;
            entity = holder.Entity;
            // Also fails for an entity that no longer exists, so callers skip the work instead of
            // throwing.
            return entity != Entity.Null && manager.Exists(entity);
        }

        void SetFlee(bool flee, float distance)
        {
            if (flee == _fleeing) return;
            try
            {
                EntityManager m; Entity e;
                // If the entity cannot be reached, _fleeing is left unchanged, so the next call
                // tries again.
                if (!TryEntity(out m, out e)) return;
                if (flee)
                {
                    // Updates the distance in place if the component already exists, and adds it
                    // otherwise.
                    if (m.HasComponent<FleeDistance>(e))
                        m.SetComponentData(e, new FleeDistance { Value = distance });
                    else
                        m.AddComponentData(e, new FleeDistance { Value = distance });
                }
                else if (m.HasComponent<FleeDistance>(e))
                {
                    m.RemoveComponent<FleeDistance>(e);
                }
                _fleeing = flee;
            }
            catch (Exception ex)
            {
                Log.Error("[Combat] flee toggle failed", ex);
                // The new state is recorded even when the toggle fails. Otherwise the same failing
                // toggle would be retried and logged every frame.
                _fleeing = flee;
            }
        }

        /// <summary>
        /// Returns true only when the component was present and removed. It returns false for an
        /// unreachable entity, an absent component or an error.
        /// </summary>
        bool RemoveComponent<T>() where T : struct, IComponentData
        {
            try
            {
                EntityManager m; Entity e;
                if (!TryEntity(out m, out e)) return false;
                if (m.HasComponent<T>(e))
                {
                    m.RemoveComponent<T>(e);
                    return true;
                }
            }
            catch (Exception ex) { Log.Error("[Combat] remove " + typeof(T).Name + " failed", ex); }
            return false;
        }

        void AddComponent<T>(T value) where T : struct, IComponentData
        {
            try
            {
                EntityManager m; Entity e;
                if (!TryEntity(out m, out e)) return;
                // Adds the component only when it is absent, so an existing value is kept rather
                // than replaced.
                if (!m.HasComponent<T>(e)) m.AddComponentData(e, value);
            }
            catch (Exception ex) { Log.Error("[Combat] add " + typeof(T).Name + " failed", ex); }
        }
    }
}
