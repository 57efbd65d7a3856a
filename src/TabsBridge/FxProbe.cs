/*
 * Runs a staged diagnostic probe, driven by repeated calls to Tick, that writes prefab and scene
 * details through SelfTest.Write. First it waits for the main menu and its integration button,
 * then switches to endless mode and enters the city. Once the city is active it dumps the priest
 * staff and its projectile, the eye sockets of two unit bases and input availability, and spawns a
 * live squire. Two seconds later it compares that unit's eyes with those on a built figure, in
 * M_Head space, then destroys the unit and finishes the test. The step counter, countdown timer
 * and spawned unit are static state shared across calls.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using GladiatorManager.City;
using GladiatorManager.Core;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace GladiatorManager.TabsBridge {
    internal static class FxProbe {
        /// <summary>
        /// 0 waits for the menu, 1 waits for the city and dumps, 2 compares and finishes; 9 matches
        /// no case, so later ticks only run down the timer.
        /// </summary>
        private static int _step;
        /// <summary>
        /// Seconds left before the current step may run; it starts at zero, so the first Tick can
        /// run step 0 at once.
        /// </summary>
        private static float _timer;
        /// <summary>
        /// Set by SpawnUnit in step 1 and read, then destroyed, in step 2.
        /// </summary>
        private static Unit _unit;

        /// <summary>
        /// The timer drops by dt each call and the step runs once it is zero or below; after a 2f
        /// delay with dt 0.5, the fourth call runs the next step.
        /// </summary>
        public static void Tick(float dt) {
            _timer -= dt;
            if (_timer > 0f) return;
            switch (_step) {
                case 0: {
                    // Returns without touching the timer, so this check repeats on every call
                    // until both conditions hold.
                    if (MainMenuButtons.Instance == null || !MainMenuIntegration.ButtonPresent) return;
                    Mod.UseEndless(true);
                    CityController.Enter(null);
                    _step++;
                    _timer = 2f;
                    break;
                }
                case 1: {
                    // Polls again every half second until the city reports active.
                    if (!CityController.IsActive) { _timer = 0.5f; break; }
                    Staff();
                    Sockets("UNIT_MEDIEVAL_SQUIRE");
                    Sockets("UNIT_MEDIEVAL_PRIEST");
                    SelfTest.Write($"   GooglyEyes manager in scene: {GooglyEyes.instance != null}");
                    SelfTest.Write($"   input: PlayerActions {Landfall.TABS_Input.PlayerActions.Instance != null}, legacy Mouse X axis " + LegacyAxis());
                    SpawnUnit();
                    _step++;
                    _timer = 2f;
                    break;
                }
                case 2: {
                    LiveEyes();
                    if (_unit != null) {
                        // Destroyed inside ArenaLock.Internal, as the unit was placed inside it in
                        // SpawnUnit.
                        ArenaLock.Internal(() => _unit.DestroyUnit());
                    }
                    SelfTest.Finish("fx probe completed");
                    // A value with no case, so the probe does nothing more.
                    _step = 9;
                    break;
                }
            }
        }

        // checks whether this build has the legacy InputManager axis "Mouse X"
        private static string LegacyAxis() {
            try {
                // The axis value is discarded; only whether the call throws matters.
                Input.GetAxisRaw("Mouse X");
                return "ok";
            }
            catch (Exception e) {
                return "throws " + e.GetType().Name + ": " + e.Message;
            }
        }

        // ---- trees ----
        private static string Path(Transform t, Transform root) {
            StringBuilder s = new StringBuilder(t.name);
            // Prepends ancestor names up to but not including root, so "Eye" under "Head" under
            // root gives "Head/Eye"; if root is not an ancestor, it walks to the top of the
            // hierarchy.
            for (Transform p = t.parent; p != null && p != root; p = p.parent) s.Insert(0, p.name + "/");
            return s.ToString();
        }
        private static void DumpTree(Transform root, int depth, int max) {
            // Take(max) counts the root itself, which GetComponentsInChildren lists first, and
            // inactive children are included.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true).Take(max)) {
                // Renderers list their non-null shared materials with shader names, particle
                // systems their start color and constant lifetime, and other components just their
                // type; null entries are dropped.
                string[] comps = t.GetComponents<Component>()
                    .Where(c => c != null && !(c is Transform))
                    .Select(c => c is Renderer r
                        ? c.GetType().Name + "[" + string.Join("|", r.sharedMaterials.Where(m => m != null).Select(m => m.name + ":" + m.shader.name).ToArray()) + "]"
                        : c is ParticleSystem ps ? $"ParticleSystem({ps.main.startColor.color}, life {ps.main.startLifetime.constant})" : c.GetType().Name)
                    .ToArray();
                // Paths are relative to the root's parent so that the root's own name appears
                // first.
                SelfTest.Write("     " + Path(t, root.parent)
                    + " pos " + t.localPosition.ToString("F2") + " rot " + t.localEulerAngles.ToString("F0")
                    + " scale " + t.localScale.ToString("F2") + " : " + string.Join(", ", comps));
            }
        }

        private static void Staff() {
            GameObject staff = ContentLookup.Weapon("WEAPON_MEDIEVAL_PRIESTSTAFF");
            SelfTest.Write("== priest staff prefab " + (staff != null ? staff.name : "null"));
            if (staff == null) return;
            DumpTree(staff.transform, 0, 40);
            RangeWeapon rw = staff.GetComponentInChildren<RangeWeapon>(true);
            // The projectile prefab is read through Harmony's Traverse by field name instead of a
            // direct member access.
            GameObject proj = rw != null ? Traverse.Create(rw).Field("objectToSpawn").GetValue<GameObject>() : null;
            SelfTest.Write("== staff projectile (objectToSpawn) " + (proj != null ? proj.name : "null")
                + (rw != null ? $" spawnPosition {rw.spawnPosition}, force {rw.force}, spread {rw.spread}" : ""));
            if (proj == null) return;
            DumpTree(proj.transform, 0, 60);
            foreach (MonoBehaviour mb in proj.GetComponentsInChildren<MonoBehaviour>(true)) {
                // Only the first 14 fields of each behaviour are shown.
                string[] fields = Traverse.Create(mb).Fields()
                    .Take(14)
                    .Select(f => {
                        object v = Traverse.Create(mb).Field(f).GetValue();
                        // Unity objects print by name, or "null" when Unity reports them as null;
                        // other values print as they are.
                        return f + "=" + (v as UnityEngine.Object is UnityEngine.Object o ? (o != null ? o.name : "null") : v);
                    })
                    .ToArray();
                SelfTest.Write("     fields " + mb.GetType().Name + ": " + string.Join("; ", fields));
            }
        }

        private static void Sockets(string unit) {
            UnitBlueprint bp = ContentLookup.Blueprint(unit);
            GameObject baseObj = bp != null ? bp.UnitBase : null;
            EyeSpawner eyes = baseObj != null ? baseObj.GetComponentInChildren<EyeSpawner>(true) : null;
            if (eyes == null) { SelfTest.Write("== " + unit + ": no EyeSpawner"); return; }
            // the unit's head bone, read from the base
            Transform head = baseObj.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "M_Head");
            SelfTest.Write("== " + unit + " EyeSpawner at " + Path(eyes.transform, baseObj.transform)
                + ", eyeObject " + eyes.eyeObject.name + ", sets " + eyes.eyeSets.Length);
            // Sets that are null or have no object are skipped, but keep their index in the
            // output.
            for (int i = 0; i < eyes.eyeSets.Length; i++) {
                EyeSet set = eyes.eyeSets[i];
                if (set == null || set.obj == null) continue;
                SelfTest.Write("   set " + i + ": " + Path(set.obj.transform, baseObj.transform) + " active " + set.obj.activeSelf + ", children " + set.obj.transform.childCount);
                foreach (Transform sock in set.obj.transform) {
                    // Each socket's pose is given in world space and in head space, using
                    // InverseTransformPoint for position and Inverse(head.rotation) times the
                    // socket rotation for orientation.
                    SelfTest.Write("     socket " + sock.name + ": world " + sock.position.ToString("F3") + " rot " + sock.rotation.eulerAngles.ToString("F0")
                        + "; in M_Head local " + (head != null ? head.InverseTransformPoint(sock.position).ToString("F3") : "-")
                        + " rot " + (head != null ? (Quaternion.Inverse(head.rotation) * sock.rotation).eulerAngles.ToString("F0") : "-"));
                }
            }
            if (head != null) SelfTest.Write("   M_Head world " + head.position.ToString("F3") + " rot " + head.rotation.eulerAngles.ToString("F0") + " parent " + head.parent.name);
            SelfTest.Write("   eye prefab:");
            DumpTree(eyes.eyeObject.transform, 0, 20);
        }

        // a live squire beside the street anchor, to read the eyes on a spawned unit too
        private static void SpawnUnit() {
            BaseGameMode mode = ArenaController.CurrentMode();
            UnitBlueprint bp = ContentLookup.Blueprint("UNIT_MEDIEVAL_SQUIRE");
            float t;
            // The spawn point is 3 units along x and 0.5 up from the street anchor; the out value
            // t is not used.
            Vector3 anchor = CityWorld.Anchor("street", out t) + new Vector3(3f, 0.5f, 0f);
            ArenaLock.Internal(() => {
                mode.Brush.PlaceUnitInternal(bp, Team.Red, anchor, Quaternion.identity,
                    true, null, false, false, false, 0);
            });
            // The first Unit returned by FindObjectsOfType is kept as the spawned unit.
            _unit = UnityEngine.Object.FindObjectsOfType<Unit>().FirstOrDefault();
            SelfTest.Write("   live unit spawned: " + (_unit != null ? _unit.name : "none"));
        }

        // the eyes on the spawned unit, then those on a built figure for comparison
        private static void LiveEyes() {
            if (_unit == null) return;
            // The head is found by name among all descendants, including inactive ones.
            Transform head = _unit.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "M_Head");
            foreach (GooglyEye eye in _unit.GetComponentsInChildren<GooglyEye>(true)) {
                SelfTest.Write($"   live eye {eye.name}: parent {Path(eye.transform.parent, _unit.transform)}; in M_Head local {head.InverseTransformPoint(eye.transform.position).ToString("F3")} rot {(Quaternion.Inverse(head.rotation) * eye.transform.rotation).eulerAngles.ToString("F0")}, lossy scale {eye.transform.lossyScale.ToString("F3")}; eye local scale {eye.transform.localScale.ToString("F2")}");
            }
            SelfTest.Write("   live M_Head parent " + Path(head.parent, _unit.transform) + ", lossy " + head.lossyScale.ToString("F2") + ", unit scale " + _unit.transform.localScale.ToString("F2"));

            // The figure uses the same squire id, 2 units to the right of the live unit and
            // parented to the city root, so both eye setups can be compared in M_Head space.
            FigureAnimator fig = TabsFigure.Build(new TabsFigure.Look { Name = "probe", Unit = "UNIT_MEDIEVAL_SQUIRE" },
                _unit.transform.position + Vector3.right * 2f, Quaternion.identity, CityController.Root.transform);
            Transform fhead = fig.Bone("M_Head");
            // Matches transforms named "Eye" as well as any that carry a GooglyEye component.
            foreach (Transform e in fig.GetComponentsInChildren<Transform>(true).Where(x => x.name == "Eye" || x.GetComponent<GooglyEye>() != null)) {
                SelfTest.Write($"   figure eye {e.name}: in M_Head local {fhead.InverseTransformPoint(e.position).ToString("F3")} rot {(Quaternion.Inverse(fhead.rotation) * e.rotation).eulerAngles.ToString("F0")}, lossy {e.lossyScale.ToString("F3")}");
            }
        }
    }
}
