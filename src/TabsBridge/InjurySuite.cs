/*
 * Runs a scripted self-test of the injury simulation as a state machine driven by Tick. Each call
 * counts down a shared timer, and when it expires Tick either runs a pending one-shot continuation
 * or advances from Setup through rounds of Arm, InBattle and WaitMenu to a final Sandbox check.
 * While a battle runs, RunScript fires the timed Acts of that battle's script, and those Acts call
 * Hit, which places a blow on a body region, applies damage and keeps the resulting InjuryEvent in
 * E. OnOutcome stores the duel result, and AfterBattle checks it once the arena is idle again. All
 * state is static, and the WoundsOnly, ArmorOnly and XRayOnly flags hand the scripts over to
 * WoundSuite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.Services;
using GladiatorManager.Domain;
using GladiatorManager.Cinematic;
using GladiatorManager.Injury;
using GladiatorManager.Persistence;
using GladiatorManager.Services;
using GladiatorManager.UI;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// Battle-by-battle check of the anatomical injury simulation. Four fights
    /// against real units, with hits delivered at scripted moments: cuts on bare
    /// skin, blunt fractures, the helmet against a sword, X-ray scenes, severed
    /// limbs, organ kills, bleeding out, injuries saved on the gladiator that
    /// survive a save reload, a simultaneous exchange, plus a sandbox check that
    /// nothing leaks into the main-menu battle. Both units are kept passive so
    /// only the script decides the hits.
    /// </summary>
    internal static class InjurySuite
    {
        /// <summary>
        /// Current stage of the state machine in Tick. Step.Done has no case in the switch, so once
        /// it is reached Tick only keeps counting down the timer.
        /// </summary>
        private static Step _step = Step.Setup;
        /// <summary>
        /// Countdown in the same units as Tick's dt. Steps and continuations wait until it drops to
        /// zero or below, but the battle script is not held back by it.
        /// </summary>
        private static float _timer;
        /// <summary>
        /// Script time of the current battle. It is reset at each Arm and only advances while the
        /// arena is Fighting or Finishing, so Act times count from the start of the fight, not from
        /// the click on start.
        /// </summary>
        private static float _fightClock;
        /// <summary>
        /// Counts the sandbox wait in fixed 0.5 steps, one per timer expiry, not in dt. It reaches
        /// 6 after twelve expiries, and then the final checks run.
        /// </summary>
        private static float _sandboxClock;
        /// <summary>
        /// 1-based number of the running battle, 0 until the first Arm. Expect tags every message
        /// with it, and Script and AfterBattle choose their case by it.
        /// </summary>
        private static int _battle;
        private static string _gladiatorId;
        /// <summary>
        /// Acts of the current battle. A fresh list is built for each battle, so every Done flag
        /// starts false.
        /// </summary>
        private static List<Act> _script;
        /// <summary>
        /// One-shot continuation. When the timer runs out, Tick takes it, clears the field and runs
        /// it instead of the switch. A continuation can therefore chain the next one by setting
        /// _timer and _after again, as the battle 2 follow-up does.
        /// </summary>
        private static Action _after;
        /// <summary>
        /// Outcomes reported through OnOutcome since the last Arm. AfterBattle expects exactly one.
        /// </summary>
        private static int _outcomes;
        /// <summary>
        /// Last outcome as passed to OnOutcome, read by AfterBattle together with _reason and
        /// _summary. _summary is reset to null at each Arm.
        /// </summary>
        private static DuelResult _result;
        private static string _reason;
        private static RewardSummary _summary;
        /// <summary>
        /// Size of the Fallen list when the battle starts, so battle 4 can check that exactly one
        /// record was added.
        /// </summary>
        private static int _fallenBefore;
        /// <summary>
        /// Contact count when the sandbox phase starts. The sandbox check expects it unchanged six
        /// seconds later.
        /// </summary>
        private static int _capturedBefore;
        /// <summary>
        /// Set by AfterBattle when it schedules its own continuation. WaitMenu then leaves the step
        /// as it is, and that continuation moves on to Arm.
        /// </summary>
        private static bool _hold;
        /// <summary>
        /// Wound mode plays a single battle with WoundSuite scripts. Hit floors blood at 0.85 and
        /// resets organ values, Passive keeps the fighters 7 apart, and only the generic
        /// after-battle checks run.
        /// </summary>
        public static bool WoundsOnly;
        /// <summary>
        /// Chooses WoundSuite.ArmorScript and makes EnsureGladiator buy the kit without the shield.
        /// </summary>
        public static bool ArmorOnly;
        /// <summary>
        /// Chooses WoundSuite.XRayScript ahead of every other script. In wound mode it also becomes
        /// the X-ray setting at Setup.
        /// </summary>
        public static bool XRayOnly;
        /// <summary>
        /// InjuryEvents of the current battle keyed by hit tag, cleared at each Arm. A repeated tag
        /// keeps the latest event. Later Acts read earlier hits from here, as the 2.55 s check does
        /// with mace_chest.
        /// </summary>
        public static readonly Dictionary<string, InjuryEvent> E = new Dictionary<string, InjuryEvent>();

        /// <summary>
        /// Timed step. Run fires once, when the fight clock reaches At, and Done then keeps it from
        /// firing again.
        /// </summary>
        public class Act { public float At; public Action Run; public bool Done; }

        private enum Step { Setup, Arm, InBattle, WaitMenu, Sandbox, Done }

        private static GameSession Game { get { return Core.Mod.Session; } }
        /// <summary>
        /// Red is the school's own gladiator. The injuries battle 2 deals to Red are the ones
        /// AfterBattle then finds saved on the gladiator.
        /// </summary>
        public static Unit Red { get { return ArenaController.RedUnit; } }
        public static Unit Blue { get { return ArenaController.BlueUnit; } }

        public static GladiatorAnatomy A(Unit u)
        {
            // Null for a missing unit or for a unit without the anatomy component; Hit treats that
            // as no victim.
            return u != null ? u.GetComponent<GladiatorAnatomy>() : null;
        }

        public static void Expect(bool ok, string what)
        {
            // Before the first Arm the prefix reads [B0].
            SelfTest.Expect(ok, "[B" + _battle + "] " + what);
        }

        public static void Tick(float dt)
        {
            // The timer counts down on every call. The battle script runs before the timer gate,
            // so Acts keep their timing while a step or continuation is waiting.
            _timer -= dt;
            if (_step == Step.InBattle) RunScript(dt);
            if (_timer > 0f) return;

            // A pending continuation takes priority over the switch. It is cleared before it runs,
            // so it can replace itself with a follow-up.
            if (_after != null)
            {
                Action a = _after; _after = null; a();
                return;
            }

            switch (_step)
            {
                case Step.Setup:
                    // Re-checked on every call until the main menu and the mod's button both
                    // exist.
                    if (MainMenuButtons.Instance == null || !MainMenuIntegration.ButtonPresent) return;
                    Game.NewGame();
                    // Zero death chance, a certain weapon drop from a broken arm and a 3 s X-ray
                    // cooldown pin down the settings the scripted checks depend on. The forearm
                    // fracture at 5.0 s in battle 1 relies on the drop.
                    Game.Config.DeathChance = 0f;
                    Core.Mod.Injury.ArmFractureDropChance = 1f;
                    Core.Mod.Injury.XRayCooldown = 3f;
                    // In wound mode the X-ray feature is switched on only for the X-ray run.
                    if (WoundsOnly) Core.Mod.Injury.XRay = XRayOnly;
                    EnsureGladiator();
                    _step = Step.Arm;
                    _timer = 1.0f;
                    break;

                case Step.Arm:
                    // Wound mode plays one battle, otherwise four. The check comes before the
                    // increment, so the Arm that follows the last battle goes to Sandbox.
                    if (_battle >= (WoundsOnly ? 1 : 4))
                    {
                        _step = Step.Sandbox;
                        _sandboxClock = 0f;
                        _capturedBefore = InjuryHitResolver.Captured;
                        SelfTest.Write("== Sandbox check (main menu battle)");
                        break;
                    }
                    _battle++;
                    GladiatorData gladiator = Game.Gladiator(_gladiatorId);
                    // Battle 2 leaves the gladiator injured, so this holds for battle 3 only
                    // because of the rest loop in AfterBattle.
                    Expect(gladiator != null && Game.IsFit(gladiator), "gladiator fit for battle " + _battle);
                    _script = Script(_battle);
                    _fightClock = 0f;
                    _outcomes = 0;
                    _summary = null;
                    // Clears the per-battle counters and events so no check sees values from the
                    // previous battle.
                    E.Clear();
                    _fallenBefore = Game.State.Fallen.Count;
                    // Starts the fight through the hub as a player would: arena tab, gladiator,
                    // Easy difficulty, then the start button, whose result is checked.
                    HubScreen.Open(HubScreen.Tab.Arena);
                    HubScreen.SelectGladiator(_gladiatorId);
                    HubScreen.SelectDifficulty(Difficulty.Easy);
                    SelfTest.Write("== Injury battle " + _battle);
                    Expect(HubScreen.ClickStartBattle(), "battle started");
                    _step = Step.InBattle;
                    break;

                case Step.InBattle:
                    // Once results show, a screenshot is taken, and 0.6 later the continuation
                    // returns to school. WaitMenu then gets 0.5 before it starts polling.
                    if (ArenaController.Phase == ArenaPhase.Results && BattleResultScreen.IsShown)
                    {
                        SelfTest.ShotNow("b" + _battle + "_result");
                        _timer = 0.6f;
                        _after = () =>
                        {
                            BattleResultScreen.ClickBackToSchool();
                            _step = Step.WaitMenu;
                            _timer = 0.5f;
                        };
                    }
                    else if (ArenaController.Phase == ArenaPhase.Idle
                             || ArenaController.Phase == ArenaPhase.ReturningToSchool)
                    {
                        // An arena that goes idle or returns to school without a results screen
                        // counts as a failure. Moving on to WaitMenu still lets the remaining
                        // battles run.
                        Expect(false, "battle ended without a result (" + ArenaController.LastCancelReason + ")");
                        _step = Step.WaitMenu;
                    }
                    break;

                case Step.WaitMenu:
                    // Polls on every call until the arena is Idle and the main menu is back.
                    if (ArenaController.Phase != ArenaPhase.Idle || MainMenuButtons.Instance == null) break;
                    _hold = false;
                    AfterBattle(_battle);
                    // Without a hold, the next battle is armed 1.5 later.
                    if (!_hold)
                    {
                        _step = Step.Arm;
                        _timer = 1.5f;
                    }
                    break;

                case Step.Sandbox:
                    // Re-arms a 0.5 timer on each pass, so the checks below run on the twelfth
                    // expiry.
                    _sandboxClock += 0.5f;
                    _timer = 0.5f;
                    if (_sandboxClock < 6f) break;
                    // After the wait in the menu, the injury system must be inactive, have
                    // captured no contacts, have attached no anatomy and have left no severed
                    // pieces. The time service must also be released.
                    Expect(!GladiatorAnatomy.Active, "injury system inactive outside Gladiator battles");
                    Expect(InjuryHitResolver.Captured == _capturedBefore,
                        "no weapon contacts captured in the main menu battle ("
                        + (InjuryHitResolver.Captured - _capturedBefore) + ")");
                    Expect(UnityEngine.Object.FindObjectsOfType<GladiatorAnatomy>().Length == 0,
                        "no anatomy components on ordinary units");
                    Expect(GladiatorDismemberment.PieceCount == 0, "severed pieces cleaned up");
                    Expect(TimeReleased(), "time service released in the menu");
                    // Logs the run's cumulative injury counters together with the X-ray scene
                    // build and restore counts.
                    SelfTest.Write(string.Format(
                        "INJURY STATS hits={0} localized={1} cuts={2} deep={3} fractures={4} crushed={5} severed={6} organs={7} fatal={8} KO={9} drops={10} xray built/restored={11}/{12}",
                        InjuryStats.Hits, InjuryStats.Localized, InjuryStats.Cuts, InjuryStats.DeepWounds,
                        InjuryStats.Fractures, InjuryStats.Crushes, InjuryStats.Severs, InjuryStats.OrganHits,
                        InjuryStats.FatalInjuries, InjuryStats.KnockOuts, InjuryStats.WeaponsDropped,
                        XRayScene.Built, XRayScene.Restored));
                    // Every X-ray scene that was built must have been restored by the end of the
                    // run.
                    Expect(XRayScene.Built == XRayScene.Restored, "every X-ray scene restored the body");
                    _step = Step.Done;
                    SelfTest.Finish("injury suite completed");
                    break;
            }
        }

        private static void EnsureGladiator()
        {
            SaveState save = Game.State;
            // Adds 3000 gold and saves before buying. First throws if the market holds no offers.
            save.Gold += 3000;
            Game.Save();
            // The cheapest offer is bought, and its gladiator id is the one every battle uses.
            MarketOffer offer = save.Market.OrderBy(o => o.Price).First();
            Game.BuyGladiator(offer.Gladiator.Id);
            _gladiatorId = offer.Gladiator.Id;
            // Gear: helmet + cuirass + leggings + gladius + shield, the full kit.
            string[] load = ArmorOnly
                // cuirass, helmet, leggings, gladius: what the regions must show
                ? new[] { "gladius", "gladiatorhelmet", "chest1", "gladiatorpants" }
                : new[] { "gladius", "smallshield", "gladiatorhelmet", "chest1", "gladiatorpants" };
            // Each item is bought and the newest inventory entry is equipped. This relies on
            // BuyItem appending the bought item at the end of Inventory.
            foreach (string id in load)
            {
                Game.BuyItem(id);
                Game.Equip(_gladiatorId, save.Inventory.Last().InstanceId);
            }
            SelfTest.Write("Test gladiator " + _gladiatorId + " with helmet, cuirass, leggings, gladius and shield");
        }

        // ------------------------------------------------------------------
        //  Outcome
        // ------------------------------------------------------------------

        public static void OnOutcome(DuelResult result, string reason, RewardSummary summary)
        {
            // The count lets AfterBattle catch a missing or repeated report. Both anatomies are
            // logged as they stand when the result arrives.
            _outcomes++;
            _result = result;
            _reason = reason;
            _summary = summary;
            GladiatorAnatomy anatomy = A(Red);
            GladiatorAnatomy enemy = A(Blue);
            if (anatomy != null) SelfTest.Write("   red anatomy: " + anatomy.Summary());
            if (enemy != null) SelfTest.Write("   blue anatomy: " + enemy.Summary());
        }

        // ------------------------------------------------------------------
        //  Hits
        // ------------------------------------------------------------------

        public static bool PointFor(GladiatorAnatomy a, BodyRegion r, out Rigidbody rb, out Vector3 p)
        {
            // L, the torso length, is the unit for torso offsets, so points scale with the body.
            // For example, the chest point sits 0.62 L up and 0.25 L forward of the torso
            // rigidbody, and the abdomen 0.25 L up.
            float L = a.TorsoLength; Vector3 u = a.Up, f = a.Forward, rt = a.Right;
            // The defaults make any region not handled by the switch return false.
            rb = null; p = Vector3.zero;
            switch (r)
            {
                case BodyRegion.Head:
                    // 0.9 of the skull radius forward from the skull centre, just inside the front
                    // of the skull.
                    rb = a.Head; p = a.SkullCenter + f * a.SkullRadius * 0.9f; break;
                case BodyRegion.Neck:
                    // The neck point lies 10% of the way from the head rigidbody towards the skull
                    // centre, 0.05 L forward, and uses the head rigidbody.
                    rb = a.Head; p = Vector3.Lerp(a.Head.position, a.SkullCenter, 0.1f) + f * 0.05f * L; break;
                case BodyRegion.Chest:
                    rb = a.Torso; p = a.Torso.position + u * 0.62f * L + f * 0.25f * L; break;
                case BodyRegion.Abdomen:
                    rb = a.Torso; p = a.Torso.position + u * 0.25f * L + f * 0.25f * L; break;
                case BodyRegion.Pelvis:
                    rb = a.Hip; p = a.Hip.position + f * 0.2f * L; break;
                case BodyRegion.UpperArmL:
                    // Upper arm and thigh points are the midpoints between the limb rigidbody and
                    // the next joint.
                    rb = a.ArmL; p = Vector3.Lerp(a.ArmL.position, a.ElbowL.position, 0.5f); break;
                case BodyRegion.UpperArmR:
                    rb = a.ArmR; p = Vector3.Lerp(a.ArmR.position, a.ElbowR.position, 0.5f); break;
                case BodyRegion.ForearmL:
                    // Forearm and shin points lie 40% along the elbow-to-hand or knee-to-foot
                    // segment, and hands and feet at 97% of the same segment. Each pair shares the
                    // elbow or knee rigidbody, so the two regions differ only by position.
                    rb = a.ElbowL; p = Vector3.Lerp(a.ElbowL.position, a.MHandL.position, 0.4f); break;
                case BodyRegion.ForearmR:
                    rb = a.ElbowR; p = Vector3.Lerp(a.ElbowR.position, a.MHandR.position, 0.4f); break;
                case BodyRegion.HandL:
                    rb = a.ElbowL; p = Vector3.Lerp(a.ElbowL.position, a.MHandL.position, 0.97f); break;
                case BodyRegion.HandR:
                    rb = a.ElbowR; p = Vector3.Lerp(a.ElbowR.position, a.MHandR.position, 0.97f); break;
                case BodyRegion.ThighL:
                    rb = a.LegL; p = Vector3.Lerp(a.LegL.position, a.KneeL.position, 0.5f); break;
                case BodyRegion.ThighR:
                    rb = a.LegR; p = Vector3.Lerp(a.LegR.position, a.KneeR.position, 0.5f); break;
                case BodyRegion.ShinL:
                    rb = a.KneeL; p = Vector3.Lerp(a.KneeL.position, a.MFootL.position, 0.4f); break;
                case BodyRegion.ShinR:
                    rb = a.KneeR; p = Vector3.Lerp(a.KneeR.position, a.MFootR.position, 0.4f); break;
                case BodyRegion.FootL:
                    rb = a.KneeL; p = Vector3.Lerp(a.KneeL.position, a.MFootL.position, 0.97f); break;
                case BodyRegion.FootR:
                    rb = a.KneeR; p = Vector3.Lerp(a.KneeR.position, a.MFootR.position, 0.97f); break;
            }
            // False when the anatomy has no rigidbody for the region.
            return rb != null;
        }

        public static InjuryEvent Hit(string tag, Unit victim, Unit attacker, BodyRegion region,
            DamageKind kind, bool heavy, float raw, Organ? aim = null)
        {
            GladiatorAnatomy a = A(victim);
            // Logs and returns null for a unit without anatomy or data, so callers must handle a
            // null event.
            if (a == null || victim.data == null) { SelfTest.Write("   hit " + tag + ": no victim"); return null; }
            Rigidbody rb; Vector3 p;
            if (!PointFor(a, region, out rb, out p)) return null;
            float L = a.TorsoLength;
            // With no attacker, the blow comes from 2 m in front of the victim, so the direction
            // points backwards into the body.
            Vector3 at = attacker != null && attacker.data != null ? attacker.data.mainRig.position
                : p + a.Forward * 2f;
            Vector3 dir = (p - at).normalized;
            // Aimed hits replace the region point with the organ sphere's centre plus a forward
            // offset: 0.95 skull radius for the brain, otherwise 0.3 L. The direction points
            // straight back, so the blow passes from the front through the organ.
            if (aim.HasValue)
            {
                Vector3 c;
                float rad;
                a.OrganSphere(aim.Value, out c, out rad);
                p = c + a.Forward * (aim.Value == Organ.Brain ? a.SkullRadius * 0.95f : 0.3f * L);
                dir = -a.Forward;
            }
            // The context is injected before the damage call. The event count taken next then
            // picks out the event that this hit adds.
            InjuryHitResolver.Inject(new HitContext { Body = rb, Point = p, Direction = dir,
                Kind = kind, Heavy = heavy });
            int before = a.Events.Count;
            // Health is raised to at least its maximum before every blow, so each hit's HP figures
            // start from full health. The helmet check at 6.6 s compares two such figures.
            victim.data.health = Mathf.Max(victim.data.health, victim.data.maxHealth);
            if (WoundsOnly) a.Blood = Mathf.Max(a.Blood, 0.85f);

            float hp = victim.data.health;
            victim.data.healthHandler.TakeDamage(raw, dir, attacker, default(DamageType));

            // Only the newest event is taken. If the hit added several, the earlier ones are not
            // returned.
            InjuryEvent ev = a.Events.Count > before ? a.Events[a.Events.Count - 1] : null;
            // The wound suite talks about armour, bleeding and fractures, not
            // about being defeated; a kill here would only add noise.
            if (WoundsOnly && tag != "end" && a.FatalCause == null)
            {
                // Keys are copied with ToList, because assigning values while enumerating the
                // dictionary's own key collection would throw. The hit tagged end and an already
                // fatal body keep their organ values.
                foreach (Organ o in a.Organs.Keys.ToList()) a.Organs[o] = 0f;
            }
            // One log line per hit: region, kind, raw damage, state change, severity, HP loss,
            // cover and penetration, plus organ and FATAL when present.
            SelfTest.Write(string.Format("   hit {0}: {1} {2}{3} raw {4:F0} → {5}", tag, region, kind,
                heavy ? " heavy" : "", raw,
                ev != null ? (ev.Before + "→" + ev.After) + " s=" + ev.Severity.ToString("F3")
                    + " hp " + ev.HpDamage.ToString("F1") + " (HP " + hp.ToString("F0") + "→"
                    + victim.data.health.ToString("F0") + ") cover=" + ev.Covered + " pen=" + ev.Penetrated
                    + (ev.OrganHit.HasValue ? " organ " + ev.OrganHit + "=" + ev.OrganDamage.ToString("F2") : "")
                    + (ev.Fatal ? " FATAL" : "") : "no injury event"));
            // Only hits that produced an event are stored.
            if (ev != null) E[tag] = ev;
            return ev;
        }

        public static void Passive()
        {
            foreach (Unit u in new[] { Red, Blue })
            {
                // 9999 keeps both units from attacking for the rest of any scripted fight, so only
                // Hit delivers blows.
                if (u != null && u.WeaponHandler != null) u.WeaponHandler.StopAttacksFor(9999f);
            }
            // For the wound checks both fighters keep their distance.
            if (WoundsOnly)
            {
                foreach (Unit u in new[] { Red, Blue })
                {
                    if (u != null) u.m_PreferedDistance = 7f;
                }
            }
        }

        // ------------------------------------------------------------------
        //  Checks
        // ------------------------------------------------------------------

        private static bool TimeReleased()
        {
            // Any other ITimeService implementation, or none, counts as not released. A
            // CinematicDirector instance that still exists also fails the check.
            TimeService t = ServiceLocator.GetService<ITimeService>() as TimeService;
            return t != null && !t.IsLocked() && !t.IsPaused()
                   && CinematicDirector.Instance == null;
        }

        private static float BoneScale(GladiatorAnatomy a, string bone)
        {
            Transform t;
            // Returns -1 for a missing anatomy, an unknown bone name or a destroyed transform;
            // otherwise the x component of the world scale.
            if (a == null || !a.MeshBones.TryGetValue(bone, out t) || t == null) return -1f;
            return t.lossyScale.x;
        }

        // ------------------------------------------------------------------
        //  Script
        // ------------------------------------------------------------------

        private static void RunScript(float dt)
        {
            // Outside Fighting and Finishing the fight clock stands still and no Act runs.
            if (ArenaController.Phase != ArenaPhase.Fighting
                && ArenaController.Phase != ArenaPhase.Finishing) return;
            if (_script == null) return;
            _fightClock += dt;
            // WoundSuite gets unscaled frame time, which X-ray slow motion does not shrink.
            if (WoundsOnly) WoundSuite.SampleFrame(Time.unscaledDeltaTime);
            foreach (Act act in _script)
            {
                // Every Act whose time has passed runs on this frame, in list order. Done is set
                // before Run, so an Act that throws is not retried.
                if (act.Done || _fightClock < act.At) continue;
                act.Done = true;
                try { act.Run(); }
                catch (Exception ex) { SelfTest.Expect(false, "[B" + _battle + "] scenario step threw: " + ex); }
            }
        }

        public static Act At(float t, Action a) { return new Act { At = t, Run = a }; }

        private static List<Act> Script(int battle)
        {
            // Mode flags win over the battle number in this order: X-ray, armour, wounds. Battle 4
            // and above fall to the simultaneous exchange.
            if (XRayOnly) return WoundSuite.XRayScript();
            if (ArmorOnly) return WoundSuite.ArmorScript();
            if (WoundsOnly) return WoundSuite.Script();
            switch (battle)
            {
                case 1: return BattleArmorFracturesSevering();
                case 2: return BattlePersistence();
                case 3: return BattleBleedOut();
                default: return BattleSimultaneous();
            }
        }

        // ------------------------------------------------------------------
        //  Battle 1: cut through bare skin, armour against blunt trauma,
        //  fractures, X-ray, limbs physically severed, heart kill
        // ------------------------------------------------------------------

        private static List<Act> BattleArmorFracturesSevering()
        {
            return new List<Act>
            {
                At(0.6f, Passive),
                At(1.0f, () =>
                {
                    // For both units, the point PointFor builds for each BodyRegion must localise
                    // back to that region. Mismatches are listed as expected→got.
                    foreach (Unit u in new[] { Red, Blue })
                    {
                        GladiatorAnatomy a = A(u);
                        Expect(a != null && a.RigOk, "rig bones found on " + (a != null ? a.Name : "?"));
                        if (a == null || !a.RigOk) continue;
                        var misses = new List<string>();
                        foreach (BodyRegion region in Enum.GetValues(typeof(BodyRegion)))
                        {
                            Rigidbody rb; Vector3 p;
                            // The return value is ignored, so a region without a rigidbody reaches
                            // Localize with null.
                            PointFor(a, region, out rb, out p);
                            BodyRegion? got = a.Localize(rb, null, p);
                            if (got != region) misses.Add(region + "→" + got);
                        }
                        Expect(misses.Count == 0, "all 17 regions localise correctly on " + a.Name
                            + (misses.Count > 0 ? ": " + string.Join(", ", misses.ToArray()) : ""));
                    }
                }),
                At(1.5f, () =>
                {
                    // Unarmoured skin: the blade cuts, the arm bleeds.
                    InjuryEvent e = Hit("sword_arm", Blue, Red, BodyRegion.ForearmR, DamageKind.Cut, false, 60f);
                    // After is compared by its ordinal, which must be 2 or higher, and the forearm
                    // must be uncovered.
                    Expect(e != null && e.Region == BodyRegion.ForearmR && (int)e.After >= 2 && !e.Covered,
                        "sword on a bare forearm cuts it (" + (e != null ? e.After.ToString() : "-") + ")");
                }),
                At(1.8f, () =>
                {
                    // 0.3 s after the cut, the bleed rate must be positive. It is logged as a
                    // percentage per second.
                    Expect(A(Blue).BleedRate > 0f, "the cut bleeds (" + A(Blue).BleedRate.ToString("P2") + "/s)");
                }),
                At(2.2f, () =>
                {
                    // Bare chest against a blunt impact: no cut, but ribs and
                    // chest take a real beating and the X-ray shows why.
                    InjuryEvent e = Hit("mace_chest", Blue, Red, BodyRegion.Chest, DamageKind.Blunt, true, 110f);
                    // The blunt blow must raise the chest to Bruised, Fractured or Crushed while
                    // its Wound stays zero. The same blow must also have started an X-ray on the
                    // chest.
                    Expect(e != null && (e.After == InjuryState.Bruised
                        || e.After == InjuryState.Fractured || e.After == InjuryState.Crushed)
                        && A(Blue).Regions[BodyRegion.Chest].Wound == 0,
                        "mace on the chest: blunt trauma without a cut ("
                        + (e != null ? e.After.ToString() : "-") + ")");
                    CinematicDirector cd = CinematicDirector.Instance;
                    Expect(cd != null && cd.XRayActive && cd.LastXRayRegion == BodyRegion.Chest,
                        "X-ray scene starts on the broken ribs ("
                        + (cd != null ? cd.LastXRayCaption : "-") + ")");
                }),
                At(2.55f, () =>
                {
                    // Mid-X-ray: time slowed, camera close to the hit, HUD shown.
                    CinematicDirector cd = CinematicDirector.Instance;
                    Camera cam = Camera.main;
                    // 0.35 s into the X-ray, time must be slowed below 0.15, the main camera must
                    // be within 4.5 m of the hit point stored in E, and the HUD must show.
                    Expect(Time.timeScale < 0.15f, "X-ray slows time (×" + Time.timeScale.ToString("F2") + ")");
                    Expect(cam != null && E.ContainsKey("mace_chest")
                           && Vector3.Distance(cam.transform.position, E["mace_chest"].Point) < 4.5f,
                        "X-ray camera close to the hit (" +
                        (cam != null && E.ContainsKey("mace_chest")
                            ? Vector3.Distance(cam.transform.position, E["mace_chest"].Point).ToString("F1") : "-") + " m)");
                    Expect(CinematicHud.XRayVisible, "X-ray HUD visible");
                    SelfTest.ShotNow("b1_xray_chest");
                }),
                At(4.6f, () =>
                {
                    CinematicDirector cd = CinematicDirector.Instance;
                    Expect(cd != null && !cd.XRayActive && Time.timeScale > 0.95f,
                        "X-ray ended, time back to ×1 (" + Time.timeScale.ToString("F2") + ")");
                    // 2.4 s after the chest hit the scene must be over, with time back near 1.
                    // stale is true when no renderer of Blue, inactive ones included, still
                    // carries a material whose name starts with GM_XRay.
                    bool stale = new List<Renderer>(Blue.GetComponentsInChildren<Renderer>(true)).Count(
                        r => r.sharedMaterials.Any(m => m != null && m.name.StartsWith("GM_XRay"))) == 0;
                    Expect(stale && XRayScene.Built == XRayScene.Restored,
                        "victim's materials restored after X-ray");
                }),
                At(5.0f, () =>
                {
                    // A heavy blunt blow breaks the forearm and the weapon arm
                    // drops its weapon.
                    InjuryEvent e = Hit("mace_forearm", Blue, Red, BodyRegion.ForearmR, DamageKind.Blunt, true, 150f);
                    // ArmFractureDropChance was set to 1 in Setup, so a fracture here must leave
                    // Blue's right hand empty.
                    HoldingHandler h = Blue.GetComponentInChildren<HoldingHandler>();
                    Expect(e != null && e.After >= InjuryState.Fractured,
                        "mace breaks the forearm (" + (e != null ? e.After.ToString() : "-") + ")");
                    Expect(h != null && h.rightObject == null, "broken weapon arm drops the weapon");
                }),
                At(6.6f, () =>
                {
                    // Helmeted head against a bare one: the sword stops at the
                    // steel and does far less damage.
                    InjuryEvent helm = Hit("sword_helmet", Red, Blue, BodyRegion.Head, DamageKind.Cut, false, 60f);
                    // Red wears the helmet from EnsureGladiator and Blue's head is bare. Both take
                    // 60 raw from full health, so the helmeted HpDamage must be under 60% of the
                    // bare one; for example, 10 is under 0.6 × 20.
                    InjuryEvent bare = Hit("sword_head", Blue, Red, BodyRegion.Head, DamageKind.Cut, false, 60f);
                    Expect(helm != null && helm.Covered && !helm.Penetrated && (int)helm.After <= 1,
                        "helmet stops the sword: no cut (" + (helm != null ? helm.After.ToString() : "-") + ")");
                    Expect(helm != null && bare != null && helm.HpDamage < bare.HpDamage * 0.6f,
                        string.Format("armour cuts the damage ({0:F1} vs bare {1:F1})",
                            helm != null ? helm.HpDamage : -1f, bare != null ? bare.HpDamage : -1f));
                }),
                At(9.0f, () =>
                {
                    // The left shin breaks first. At 9.6 s the slowdown is checked before the
                    // right shin breaks.
                    Hit("mace_shinL", Blue, Red, BodyRegion.ShinL, DamageKind.Blunt, true, 150f);
                }),
                At(9.6f, () =>
                {
                    GladiatorRuntime rt = Blue.GetComponent<GladiatorRuntime>();
                    // LegLevel is called with true after the left shin, and with false after the
                    // right thigh at 15.5 s, where severing must give 3.
                    Expect(A(Blue).LegLevel(true) >= 1 && rt.InjuryMove <= 0.8f,
                        "fractured shin slows the fighter (move ×" + rt.InjuryMove.ToString("F2") + ")");
                    Hit("mace_shinR", Blue, Red, BodyRegion.ShinR, DamageKind.Blunt, true, 150f);
                }),
                At(10.2f, () =>
                {
                    GladiatorRuntime rt = Blue.GetComponent<GladiatorRuntime>();
                    Expect(rt.InjuryMove <= 0.45f,
                        "both legs broken: barely moving (move ×" + rt.InjuryMove.ToString("F2")
                        + ", stumbles " + InjuryStats.Stumbles + ")");
                }),
                At(13.0f, () =>
                {
                    // The piece count taken before the blow must grow by exactly one: upper arm,
                    // forearm and hand fall as a single piece.
                    int before = GladiatorDismemberment.PieceCount;
                    Hit("axe_arm", Blue, Red, BodyRegion.UpperArmL, DamageKind.Cut, true, 230f);
                    GladiatorAnatomy b = A(Blue);
                    Expect(b.Regions[BodyRegion.UpperArmL].Severed && b.Regions[BodyRegion.HandL].Severed,
                        "axe severs the arm (with forearm and hand)");
                    Expect(GladiatorDismemberment.PieceCount == before + 1,
                        "the arm falls as a physics piece");
                    Expect(GladiatorDismemberment.LastPieceTriangles > 0
                           && GladiatorDismemberment.LastCapTriangles > 0,
                        "arm cut out of the body mesh, stump closed ("
                        + GladiatorDismemberment.LastPieceTriangles + " / "
                        + GladiatorDismemberment.LastCapTriangles + " triangles)");
                    // Every collider under the severed upper arm must be disabled.
                    Expect(new List<Collider>(b.ArmL.GetComponentsInChildren<Collider>()).All(c => !c.enabled),
                        "severed segment no longer collides");
                }),
                At(13.5f, () => SelfTest.ShotNow("b1_severed_arm")),
                At(15.5f, () =>
                {
                    Hit("axe_thigh", Blue, Red, BodyRegion.ThighR, DamageKind.Cut, true, 240f);
                    Expect(A(Blue).Regions[BodyRegion.ThighR].Severed && A(Blue).LegLevel(false) == 3,
                        "axe severs the leg");
                }),
                At(16.1f, () =>
                {
                    GladiatorRuntime rt = Blue.GetComponent<GladiatorRuntime>();
                    Expect(rt.InjuryMove <= 0.1f,
                        "one-legged fighter almost immobile (move ×" + rt.InjuryMove.ToString("F2") + ")");
                    SelfTest.ShotNow("b1_severed_leg");
                }),
                At(18.0f, () =>
                {
                    // The aimed thrust must hit the heart, be fatal and set cause.heart, and the
                    // X-ray must run again. AfterBattle then expects the win reason to name Blue's
                    // fall.
                    InjuryEvent e = Hit("spear_heart", Blue, Red, BodyRegion.Chest, DamageKind.Pierce, false, 200f, Organ.Heart);
                    Expect(e != null && e.OrganHit == Organ.Heart && e.Fatal
                           && A(Blue).FatalCause == "cause.heart",
                        "spear through the heart is fatal");
                    CinematicDirector cd = CinematicDirector.Instance;
                    Expect(cd != null && cd.XRayActive, "killing blow shown in X-ray before the finisher");
                }),
                At(18.4f, () => SelfTest.ShotNow("b1_xray_heart")),
            };
        }

        // ------------------------------------------------------------------
        //  Battle 2: injuries saved on the gladiator, shown in the barracks,
        //  surviving a reload from disk, recovery by rest
        // ------------------------------------------------------------------

        private static List<Act> BattlePersistence()
        {
            return new List<Act>
            {
                At(0.6f, Passive),
                At(1.5f, () =>
                {
                    // Red takes the cut and the fracture that AfterBattle expects to find saved:
                    // ForearmR with days left, and ShinL fractured or worse.
                    Hit("red_cut", Red, Blue, BodyRegion.ForearmR, DamageKind.Cut, false, 45f);
                }),
                At(2.5f, () =>
                {
                    Hit("red_shin", Red, Blue, BodyRegion.ShinL, DamageKind.Blunt, true, 170f);
                }),
                At(6.0f, () =>
                {
                    // The brain kill ends the battle as a win for Red while those injuries remain.
                    InjuryEvent e = Hit("spear_brain", Blue, Red, BodyRegion.Head, DamageKind.Pierce, false, 260f, Organ.Brain);
                    Expect(e != null && e.OrganHit == Organ.Brain && e.Fatal, "spear into the skull destroys the brain");
                }),
            };
        }

        // ------------------------------------------------------------------
        //  Battle 3: severe bleeding with a matching loss of consciousness
        // ------------------------------------------------------------------

        private static List<Act> BattleBleedOut()
        {
            return new List<Act>
            {
                At(0.6f, Passive),
                At(1.5f, () =>
                {
                    // This shin blow starts an X-ray, which the next Act aborts.
                    Hit("mace_shin", Blue, Red, BodyRegion.ShinR, DamageKind.Blunt, true, 160f);
                }),
                At(1.75f, () =>
                {
                    // The running X-ray of the shin is aborted: time, body and
                    // screen must be restored at once.
                    CinematicDirector cd = CinematicDirector.Instance;
                    // Whether the scene was running is captured before the abort, so the check
                    // proves there was something to abort.
                    bool wasXRay = cd != null && cd.XRayActive;
                    if (cd != null) cd.AbortXRay();
                    bool stale = new List<Renderer>(Blue.GetComponentsInChildren<Renderer>(true)).Count(
                        r => r.sharedMaterials.Any(m => m != null && m.name.StartsWith("GM_XRay"))) == 0;
                    Expect(wasXRay && cd != null && !cd.XRayActive && Time.timeScale > 0.95f && stale,
                        "aborted X-ray restores time, body and screen at once (was active: "
                        + wasXRay + ", ×" + Time.timeScale.ToString("F2") + ")");
                }),
                At(2.2f, () =>
                {
                    // Three bleeding wounds follow. The heavy axe on the left forearm is expected
                    // to sever it.
                    Hit("neck_wound", Blue, Red, BodyRegion.Neck, DamageKind.Cut, false, 90f);
                }),
                At(2.6f, () =>
                {
                    Hit("axe_forearm", Blue, Red, BodyRegion.ForearmL, DamageKind.Cut, true, 260f);
                }),
                At(3.0f, () =>
                {
                    Hit("thigh_wound", Blue, Red, BodyRegion.ThighL, DamageKind.Cut, false, 80f);
                }),
                At(3.5f, () =>
                {
                    // Logs the bleed rate and remaining blood. The win by unconsciousness is
                    // checked in AfterBattle.
                    SelfTest.Write("   blue bleeding " + A(Blue).BleedRate.ToString("P1")
                        + "/s, blood " + A(Blue).Blood.ToString("P0"));
                    Expect(A(Blue).Regions[BodyRegion.ForearmL].Severed,
                        "heavy axe blow severs the forearm of a 300+ HP fighter");
                }),
                At(6.0f, () => SelfTest.ShotNow("b3_bleeding")),
            };
        }

        // ------------------------------------------------------------------
        //  Battle 4: two real attacks resolve in the same frame
        // ------------------------------------------------------------------

        private static List<Act> BattleSimultaneous()
        {
            return new List<Act>
            {
                At(0.6f, Passive),
                At(1.5f, () =>
                {
                    // Red takes three bleeding wounds first, so that after the exchange the winner
                    // can die of injuries.
                    Hit("red_thigh", Red, Blue, BodyRegion.ThighL, DamageKind.Cut, true, 210f);
                }),
                At(2.0f, () =>
                {
                    Hit("red_neck", Red, Blue, BodyRegion.Neck, DamageKind.Cut, false, 90f);
                }),
                At(2.4f, () =>
                {
                    Hit("red_arm", Red, Blue, BodyRegion.ForearmR, DamageKind.Cut, true, 260f);
                }),
                At(4.5f, () =>
                {
                    SelfTest.Write("   red before the exchange: " + A(Red).Summary());
                    // Both heart thrusts run in one Act, so they land in the same frame, with Blue
                    // hit first. AfterBattle expects a win for Red and also Red's death.
                    Hit("blue_heart", Blue, Red, BodyRegion.Chest, DamageKind.Pierce, false, 220f, Organ.Heart);
                    Hit("red_heart", Red, Blue, BodyRegion.Chest, DamageKind.Pierce, false, 220f, Organ.Heart);
                }),
            };
        }

        private static void AfterBattle(int battle)
        {
            // Wound mode stops after the generic checks: one outcome, no pieces left, time
            // released.
            if (WoundsOnly)
            {
                Expect(_outcomes == 1, "exactly one outcome (" + _outcomes + ")");
                Expect(GladiatorDismemberment.PieceCount == 0, "pieces removed after the battle");
                Expect(TimeReleased(), "time service released after the battle");
                return;
            }
            Expect(_outcomes == 1, "exactly one outcome (" + _outcomes + ")");
            Expect(GladiatorDismemberment.PieceCount == 0, "pieces removed after the battle");
            Expect(TimeReleased(), "time service released after the battle (no slow motion left; menu runs its own time curve)");

            // After battle 4 this is null because the gladiator has died.
            GladiatorData gladiator = Game.Gladiator(_gladiatorId);
            switch (battle)
            {
                case 1:
                    // Battle 1 must be won through Blue's fall. The helmeted head blow Red took at
                    // 6.6 s must not make the gladiator unfit.
                    Expect(_result == DuelResult.Win && _reason.Contains("blue fell"),
                        "battle 1 won by the heart kill (" + _result + ", " + _reason + ")");
                    Expect(gladiator != null && Game.IsFit(gladiator),
                        "a bruise under the helmet does not keep the gladiator out");
                    break;
                case 2:
                    {
                        Expect(_result == DuelResult.Win, "battle 2 won (" + _reason + ")");
                        // Both injuries dealt to Red in battle 2 must now be stored on the
                        // gladiator.
                        bool saved = gladiator != null
                            && gladiator.Injuries.Any(i => i.Region == BodyRegion.ForearmR && i.DaysLeft > 0)
                            && gladiator.Injuries.Any(i => i.Region == BodyRegion.ShinL && i.State >= InjuryState.Fractured);
                        Expect(saved, "injuries saved on the gladiator ("
                            + (gladiator != null ? string.Join(", ", gladiator.Injuries.Select(
                                i => i.Region + " " + i.State + " " + i.DaysLeft + "d").ToArray()) : "-") + ")");
                        // A separate SaveManager and GameSession read the slot file under
                        // persistentDataPath, so the comparison uses what was written to disk. The
                        // counts must match, and each reloaded injury must match an original by
                        // region, state and days.
                        var save = new SaveManager(System.IO.Path.Combine(System.IO.Path.Combine(
                            Application.persistentDataPath, "GladiatorManager"), "selftest_slot.json"));
                        var reloaded = new GameSession(save, Game.Config, Game.Catalog.Values);
                        reloaded.LoadOrCreate();
                        GladiatorData again = reloaded.Gladiator(_gladiatorId);
                        Expect(again != null && again.Injuries.Count == gladiator.Injuries.Count
                               && again.Injuries.All(i =>
                                   gladiator.Injuries.Any(j => j.Region == i.Region && j.State == i.State
                                                               && j.DaysLeft == i.DaysLeft)),
                            "injuries survive a reload of the save");
                        Expect(!Game.IsFit(gladiator), "injured gladiator cannot fight");
                        // Beginning a battle with the injured gladiator must fail with
                        // err.injured.
                        BattleSession session = Game.GetOrPrepare(_gladiatorId, Difficulty.Easy);
                        OpResult refused = Game.BeginBattle(session);
                        Expect(!refused.Ok && refused.Error == "err.injured",
                            "arena refuses the injured gladiator (" + refused.Error + ")");
                        HubScreen.Open(HubScreen.Tab.Barracks);
                        HubScreen.SelectGladiator(_gladiatorId);
                        // The hold leaves the step to the continuations: a barracks screenshot
                        // after 3.5, then the rest loop 0.5 later.
                        _hold = true;
                        _timer = 3.5f;
                        _after = () =>
                        {
                            SelfTest.ShotNow("b2_barracks_injuries");
                            _timer = 0.5f;
                            _after = () =>
                            {
                                // DaysToRecover is read before resting. The loop rests until the
                                // gladiator is fit, capped at 20 days so it always ends, and the
                                // count must match. For example, a prediction of 5 means five
                                // RestDay calls.
                                int days = Game.DaysToRecover(gladiator);
                                int rest = 0;
                                while (!Game.IsFit(gladiator) && rest < 20)
                                {
                                    Game.RestDay();
                                    rest++;
                                }
                                Expect(Game.IsFit(gladiator) && rest == days,
                                    "recovers after " + rest + " days of rest (expected " + days + ")");
                                // Resting done, the next battle is armed 1.0 later.
                                _step = Step.Arm;
                                _timer = 1.0f;
                            };
                        };
                    }
                    break;
                case 3:
                    // Battle 3 must be won with a reason that mentions unconsciousness.
                    Expect(_result == DuelResult.Win && _reason.Contains("unconscious"),
                        "bleeding opponent collapses: win by loss of consciousness (" + _reason + ")");
                    break;
                case 4:
                    {
                        Expect(_result == DuelResult.Win,
                            "the first death decides the duel (" + _reason + ")");
                        // The cause must be set and must not be cause.defeat. With DeathChance at
                        // zero since Setup, the expected death comes from Red's injuries.
                        Expect(_summary != null && _summary.Died && _summary.CauseKey != null
                               && _summary.CauseKey != "cause.defeat",
                            "mortally wounded winner dies of his injuries ("
                            + (_summary != null ? _summary.CauseKey : "-") + ")");
                        // Exactly one record must be added, and exactly one may carry this
                        // gladiator's id.
                        Expect(Game.State.Fallen.Count == _fallenBefore + 1
                               && Game.State.Fallen.Count(f => f.Gladiator.Id == _gladiatorId) == 1,
                            "exactly one death record");
                        // The newest Fallen entry must carry the same cause as the reward summary.
                        Expect(Game.State.Fallen.Last().CauseKey == _summary.CauseKey,
                            "hall of memory keeps the cause");
                        Expect(Game.Gladiator(_gladiatorId) == null, "dead gladiator left the barracks");
                        HubScreen.Open(HubScreen.Tab.School);
                        // After a School tab screenshot, Arm runs again. With four battles played,
                        // that Arm goes to Sandbox.
                        _hold = true;
                        _timer = 1.0f;
                        _after = () =>
                        {
                            SelfTest.ShotNow("b4_hall_of_memory");
                            _step = Step.Arm;
                            _timer = 1.0f;
                        };
                    }
                    break;
            }
        }
    }
}
