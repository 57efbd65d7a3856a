/*
 * Checks the anatomy's rules in-process on a freshly spawned unit. Anatomy installs a new session,
 * spawns a squire, attaches and links a GladiatorAnatomy, then steps one frame before any hit
 * arrives. The blunt-blow test first measures how much severity one unit of raw damage yields,
 * then strikes with chosen severities. The pool test lays a floor, attaches the bridge's blood and
 * combat-skill components, kills the unit and runs simulated seconds.
 */
using System.Linq;
using GladiatorManager.Domain;
using GladiatorManager.Injury;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace GladiatorManager.Tests
{
    /// <summary>The anatomy's rules on a unit of the game stand-in, in-process.</summary>
    public class InjuryTests : TestBed
    {
        private GladiatorAnatomy Anatomy()
        {
            Core.Mod.ReplaceSession(Session());
            var bp = DM.ContentDatabase.Instance().GetAllUnitBlueprints().First(b => b.Name == "UNIT_MEDIEVAL_SQUIRE");
            bp.Spawn(new Vector3(50f, 0f, 50f), Quaternion.identity, Team.Red, out Unit unit);
            var a = unit.gameObject.AddComponent<GladiatorAnatomy>();
            a.Unit = unit;
            // One 60 Hz frame lets the new component react before the first hit.
            Frame.Step(1f / 60f);
            return a;
        }

        /// <summary>Strikes a body part with a blunt blow of the given severity.</summary>
        private static void Blow(GladiatorAnatomy a, Rigidbody part, float severity, float perRaw)
        {
            // Dividing by perRaw turns the wanted severity into the raw amount that ProcessHit
            // takes.
            a.ProcessHit(severity / perRaw, new HitContext { Body = part, Collider = part.GetComponent<Collider>(), Point = part.position, Direction = Vector3.forward, Kind = DamageKind.Blunt }, null);
            // A fifth of a second passes after each blow before the state is read.
            Frame.Step(0.2f);
        }

        [Fact]
        public void BluntBlows_BruiseThenFracture_AndOnlyAFracturedBoneIsCrushed()
        {
            var a = Anatomy();
            Assert.True(a.RigOk);
            a.ProcessHit(10f, new HitContext { Body = a.ArmR, Collider = a.ArmR.GetComponent<Collider>(), Point = a.ArmR.position, Kind = DamageKind.Blunt }, null);
            var probe = a.Events.Last();
            // Severity produced per raw point, taken from a 10-point probe on the right arm, so
            // the later blows on the left arm start from a clean region.
            float perRaw = probe.Severity / 10f;
            Assert.Equal(BodyRegion.UpperArmR, probe.Region);

            Blow(a, a.ArmL, 0.04f, perRaw);
            Assert.Equal(InjuryState.Bruised, a.Regions[BodyRegion.UpperArmL].State);
            // The same region is struck again, so each state builds on the one before.
            Blow(a, a.ArmL, 0.10f, perRaw);
            Assert.Equal(InjuryState.Fractured, a.Regions[BodyRegion.UpperArmL].State);
            // A second 0.10 blow of the same size crushes, because the bone was already fractured.
            Blow(a, a.ArmL, 0.10f, perRaw);
            Assert.Equal(InjuryState.Crushed, a.Regions[BodyRegion.UpperArmL].State);
        }

        /// <summary>C7: a man who dies where a drop mark lies gets his own pool, which spreads under him.</summary>
        [Fact]
        public void DeathPool_SpreadsUnderTheBody_AlsoWhereADropMarkLies()
        {
            var a = Anatomy();
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.transform.position = new Vector3(50f, -0.5f, 50f);
            floor.transform.localScale = new Vector3(10f, 1f, 10f);
            // The floor goes on the Map layer at the unit's spawn point, under the body.
            floor.layer = LayerMask.NameToLayer("Map");
            TabsBridge.BloodSystem.Attach(a.Unit);
            TabsBridge.CombatSkillAI.Attach(a.Unit, null);
            // A splat mark already lies under the hip before the death, which is the case this
            // test covers.
            Assert.NotNull(TabsBridge.BloodSystem.Below(a.Unit.data.hip.position, 0.1f, TabsBridge.BloodMark.Splat));

            a.Unit.data.healthHandler.Die(null);
            // 240 steps at 1/60 s make four simulated seconds for the pool to spread.
            for (int i = 0; i < 240; i++) Frame.Step(1f / 60f);
            // The largest mark has to reach at least 0.9 in width, which is larger than a mark
            // left by a single drop.
            Assert.True(TabsBridge.BloodSystem.BiggestMark().localScale.x >= 0.9f);
        }
    }
}
