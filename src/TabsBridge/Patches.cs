/*
 * Hooks game methods with Harmony. Prefixes that return false skip the original call: they gate
 * the placement brush, hotkeys, game start, team clearing, unit placement and possession on
 * ArenaLock flags. They also hide the victory curtains when ArenaController owns the battle, skip
 * garbage-collector registration while PreviewStage spawns, and turn off cursor and escape-menu
 * updates while CityController is active. Postfixes pass deaths and winner decisions to
 * ArenaController, and equip each new unit whose blueprint has a combat profile with runtime,
 * anatomy, AI, blood, death tracking and spear components. The TakeDamage prefix rewrites the
 * damage argument by reference before the game applies it.
 */
using GladiatorManager.Arena;
using GladiatorManager.Cinematic;
using GladiatorManager.City;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Injury;
using GladiatorManager.Services;
using GladiatorManager.UI;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.RuntimeCleanup;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    internal static class Patches
    {
        /// <summary>
        /// When ArenaController.OwnsCurrentBattle is set, the prefix logs and returns false, so
        /// Harmony skips the two-string PeekCurtains overload. Otherwise the game's curtains run as
        /// usual.
        /// </summary>
        [HarmonyPatch(typeof(VerticalCurtainController), "PeekCurtains", new System.Type[] { typeof(string), typeof(string) })]
        static class SuppressVictoryCurtains
        {
            static bool Prefix()
            {
                if (!ArenaController.OwnsCurrentBattle) return true;
                Log.Info("[Arena] Default victory curtains suppressed");
                return false;
            }
        }

        /// <summary>
        /// While ArenaLock.BlocksPlayer holds, returning false skips the whole brush Update call,
        /// and nothing is logged.
        /// </summary>
        [HarmonyPatch(typeof(UnitPlacementBrush), "Update")]
        static class LockBrush
        {
            static bool Prefix() { return !ArenaLock.BlocksPlayer; }
        }
        /// <summary>
        /// The placement and battle state updates are skipped under the same flag, also without a
        /// NoteBlocked record.
        /// </summary>
        [HarmonyPatch(typeof(BaseGameMode), "PlacementStateUpdate")]
        static class LockPlacementHotkeys
        {
            static bool Prefix() { return !ArenaLock.BlocksPlayer; }
        }
        [HarmonyPatch(typeof(BaseGameMode), "BattleStateUpdate")]
        static class LockBattleHotkeys
        {
            static bool Prefix() { return !ArenaLock.BlocksPlayer; }
        }
        /// <summary>
        /// Game start, team clearing and unit placement are skipped under BlocksPlayer too. Each
        /// skip is reported to ArenaLock.NoteBlocked with a label naming the blocked call.
        /// </summary>
        [HarmonyPatch(typeof(BaseGameMode), "StartGame")]
        static class LockStartGame
        {
            static bool Prefix()
            {
                if (!ArenaLock.BlocksPlayer) return true;
                ArenaLock.NoteBlocked("StartGame");
                return false;
            }
        }
        [HarmonyPatch(typeof(SandboxGameMode), "OnClearedTeam")]
        static class LockClearTeam
        {
            static bool Prefix()
            {
                if (!ArenaLock.BlocksPlayer) return true;
                ArenaLock.NoteBlocked("OnClearedTeam");
                return false;
            }
        }
        [HarmonyPatch(typeof(UnitPlacementBrush), "PlaceUnitInternal")]
        static class LockPlaceUnit
        {
            static bool Prefix()
            {
                if (!ArenaLock.BlocksPlayer) return true;
                ArenaLock.NoteBlocked("PlaceUnitInternal");
                return false;
            }
        }
        /// <summary>
        /// Possession is gated on ArenaLock.Engaged rather than BlocksPlayer, so it follows a
        /// different flag from the other locks.
        /// </summary>
        [HarmonyPatch(typeof(CameraAbilityPossess), "EnterUnit")]
        static class LockPossession
        {
            static bool Prefix()
            {
                if (!ArenaLock.Engaged) return true;
                ArenaLock.NoteBlocked("possession");
                return false;
            }
        }

        /// <summary>
        /// Postfix on the Die overload that takes a Unit. __result is Die's return value, so only
        /// calls that returned true reach ArenaController, and only for units that carry a
        /// GladiatorRuntime.
        /// </summary>
        [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.Die), new System.Type[] { typeof(Unit) })]
        static class GladiatorDied
        {
            static void Postfix(HealthHandler __instance, bool __result)
            {
                // Exceptions are logged here, so a failure in the hook does not escape into the
                // game's own Die call.
                try
                {
                    if (!__result) return;
                    Unit unit = __instance.GetComponentInParent<Unit>();
                    GladiatorRuntime runtime = unit != null ? unit.GetComponent<GladiatorRuntime>() : null;
                    if (runtime != null) ArenaController.OnGladiatorDied(runtime);
                }
                catch (System.Exception ex) { Log.Error("Die hook failed", ex); }
            }
        }

        /// <summary>
        /// While PreviewStage.IsSpawning is true, AddGameObjects is skipped, so objects created
        /// during that spawn are not handed to the runtime garbage collector.
        /// </summary>
        [HarmonyPatch(typeof(RuntimeGarbageCollector), "AddGameObjects")]
        static class KeepPreviewPuppets
        {
            static bool Prefix()
            {
                return !PreviewStage.IsSpawning;
            }
        }

        [HarmonyPatch(typeof(BaseGameMode), "OnWinnerDecided")]
        static class WinnerDecided
        {
            /// <summary>
            /// Harmony binds winningTeam to the original's argument by parameter name.
            /// ArenaController receives it after the game's own OnWinnerDecided has run.
            /// </summary>
            static void Postfix(Team winningTeam)
            {
                try { ArenaController.OnWinnerDecided(winningTeam); }
                catch (System.Exception ex) { Log.Error("OnWinnerDecided hook failed", ex); }
            }
        }

        [HarmonyPatch(typeof(BaseGameMode), "OnUnitSpawned")]
        static class UnitSpawned
        {
            static void Postfix(Unit unit)
            {
                try
                {
                    // ProfileFor gives null for blueprints without a combat profile, which ends
                    // the hook. An existing GladiatorRuntime also ends it, so a repeated spawn
                    // call for the same unit adds no second set of components.
                    CombatProfile profile = unit != null ? GladiatorUnitFactory.ProfileFor(unit.unitBlueprint) : null;
                    if (profile == null || unit.GetComponent<GladiatorRuntime>() != null) return;
                    // The runtime is filled in before the anatomy is created, because the anatomy
                    // and CombatSkillAI.Attach both take that runtime.
                    GladiatorRuntime runtime = unit.gameObject.AddComponent<GladiatorRuntime>();
                    runtime.Profile = profile;
                    runtime.Unit = unit;
                    GladiatorAnatomy anatomy = unit.gameObject.AddComponent<GladiatorAnatomy>();
                    anatomy.Unit = unit;
                    anatomy.Runtime = runtime;
                    CombatSkillAI.Attach(unit, runtime);
                    BloodSystem.Attach(unit);
                    DeathMomentRecorder.Track(unit);
                    SpearAmmo.Arm(unit, profile);
                }
                catch (System.Exception ex) { Log.Error("OnUnitSpawned hook failed", ex); }
            }
        }

        /// <summary>
        /// The prefix gets damage by ref, so whatever value it leaves is what the game's TakeDamage
        /// applies.
        /// </summary>
        [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.TakeDamage))]
        static class TakeDamage
        {
            // Own team damage never enters the duel.
            static void Prefix(HealthHandler __instance, ref float damage, Unit damager)
            {
                // If anything throws, the error is logged and damage keeps whatever value it held
                // at that moment, and the original then applies it.
                try
                {
                    // team holds the unit being hit. The branch needs both units to be gladiators
                    // on the same Team, distinct from each other, in a battle the arena owns.
                    Unit team = __instance.GetComponentInParent<Unit>();
                    if (damager != null && team != null && damager != team &&
                        damager.Team == team.Team && ArenaController.OwnsCurrentBattle &&
                        damager.GetComponent<GladiatorRuntime>() != null && team.GetComponent<GladiatorRuntime>() != null)
                    {
                        // The resolver's return value is discarded. The friendly hit is counted,
                        // zeroed, and returns before any of the totals or callbacks below.
                        InjuryHitResolver.Take(team);
                        WeaponTrial.FriendlyBlocked++;
                        damage = 0;
                        return;
                    }
                    // OutgoingDamage and InjuryDamage are both applied once, here.
                    if (damager != null)
                    {
                        GladiatorRuntime attacker = damager.GetComponent<GladiatorRuntime>();
                        // Attacker multipliers apply to every victim, gladiator or not, because
                        // they run before the victim checks. For example, 50 damage with
                        // OutgoingDamage 1.2 and InjuryDamage 0.5 becomes 30.
                        if (attacker != null) damage *= attacker.OutgoingDamage * attacker.InjuryDamage;
                    }
                    Unit victim = __instance.GetComponentInParent<Unit>();
                    GladiatorRuntime runtime = victim != null ? victim.GetComponent<GladiatorRuntime>() : null;
                    // With no victim runtime or no session, the hook stops here, and damage
                    // carries only the attacker scaling.
                    if (runtime == null || GladiatorManager.Core.Mod.Session == null) return;
                    // DamageTakenRaw records damage after attacker scaling but before anatomy or
                    // defense.
                    runtime.DamageTakenRaw += damage;
                    WeaponTrial.OnDamage(victim, damager, damage);
                    // The direction runs from the attacker's main rig to the victim's. If either
                    // unit lacks data, Vector3.down is passed instead.
                    if (damager != null && damager != victim) ArenaController.OnBossHit(victim, damager,
                        victim.data != null && damager.data != null
                            ? victim.data.mainRig.position - damager.data.mainRig.position : UnityEngine.Vector3.down);
                    if (damager != null && damager != victim && CombatSkillAI.All.TryGetValue(damager, out var skill)) skill.OnHitLanded();
                    // OnHitLanded needs an attacker other than the victim, but OnHitTaken fires
                    // for any hit on a registered victim, self-inflicted ones included.
                    if (CombatSkillAI.All.TryGetValue(victim, out var defenderSkill)) defenderSkill.OnHitTaken();
                    var economy = Mod.Session.Config;
                    GladiatorAnatomy anatomy = GladiatorAnatomy.Active ? victim.GetComponent<GladiatorAnatomy>() : null;
                    // A resolver hit is taken only when anatomy is active and present, so
                    // anatomyHit is null whenever anatomy is.
                    var anatomyHit = anatomy != null ? InjuryHitResolver.Take(victim) : null;
                    InjuryStats.Hits++;
                    if (anatomy != null) damage = anatomy.ProcessHit(damage, anatomyHit, damager);
                    // Spray intensity is damage divided by 120, clamped to one: 60 gives 0.5 and
                    // 240 gives 1. Hits whose Kind has a value get no spray. The following else
                    // only scales when anatomy is null, which also leaves anatomyHit null and this
                    // test false.
                    if (anatomyHit != null && damager != null && !anatomyHit.Kind.HasValue)
                        BloodSystem.OnWeaponHit(damager, anatomyHit.Point, anatomyHit.Direction,
                            UnityEngine.Mathf.Clamp01(damage / 120f));
                    // ProcessHit has already scaled the damage when the anatomy took the hit.
                    else if (anatomy == null) damage *= economy.DuelDamageScale *
                        Formulas.DamageTakenFactor(economy, runtime.Profile.Defense);
                    // This total and the cinematic OnHit get the final value. For example, 30 with
                    // DuelDamageScale 0.5 and a defense factor of 0.8 becomes 12.
                    runtime.DamageTakenAfterDefense += damage;
                    runtime.Hits++;
                    runtime.OnHit();
                    // The director is told only when an instance exists.
                    if (GladiatorManager.Cinematic.CinematicDirector.Instance != null)
                        GladiatorManager.Cinematic.CinematicDirector.Instance.OnHit(victim, damage);
                }
                catch (System.Exception ex) { Log.Error("TakeDamage hook failed", ex); }
            }
        }

        /// <summary>
        /// While CityController.IsActive, CursorManager.Update is skipped, and each skipped call is
        /// counted in the public Skipped field.
        /// </summary>
        [HarmonyPatch(typeof(Landfall.TABS.CursorManager), "Update")]
        public static class TownCursorPatch
        {
            public static int Skipped;
            static bool Prefix()
            {
                if (!CityController.IsActive) return true;
                Skipped++;
                return false;
            }
        }
        /// <summary>
        /// The escape menu uses the same gate: GoToEscapeMenu is skipped while the city is active,
        /// and Blocked counts each skipped call.
        /// </summary>
        [HarmonyPatch(typeof(Landfall.TABS.EscapeMenuHandler), "GoToEscapeMenu")]
        public static class TownEscapeMenuPatch
        {
            public static int Blocked;
            static bool Prefix()
            {
                if (!CityController.IsActive) return true;
                Blocked++;
                return false;
            }
        }
    }
}
