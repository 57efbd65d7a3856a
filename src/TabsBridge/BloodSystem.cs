using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// Blood on the arena floor and on the weapons.
    ///   * DROPS — a particle system of blood drops, emitted by script; a drop that
    ///     lands on world geometry becomes a mark, and the faster it fell the wider
    ///     and more stretched it lands.
    ///   * MARKS — drops landing in one spot grow an existing mark rather than
    ///     stacking new ones on it.
    ///   * DEAD WEIGHT — when a unit dies, a pool spreads on the floor under its body.
    ///   * THE WEAPON — a connecting blow smears the weapon that struck, and a hard
    ///     one throws drops; the spots are kept with the weapon and put back in the
    ///     next fight.
    ///
    /// Marks are capped by quality; past the cap the oldest one is reused.
    /// </summary>
    internal class BloodSystem : MonoBehaviour
    {
        /// <summary>0 off, 1 light, 2 heavy, more for the most marks.</summary>
        public static int Quality = 2;

        public static int MaxMarks { get { return Quality <= 0 ? 0 : Quality == 1 ? 150 : Quality == 2 ? 350 : 700; } }
        /// <summary>
        /// Destroyed marks stay in the list until the next Place prunes them.
        /// </summary>
        public static int LiveMarks { get { return Marks.Count(m => m.Go != null); } }

        private class Mark { public GameObject Go; public float Size, Grow, GrowTo; public BloodMark Kind; }
        private static readonly List<Mark> Marks = new List<Mark>();
        private static readonly HashSet<Landfall.TABS.Unit> Dead = new HashSet<Landfall.TABS.Unit>();
        private static readonly HashSet<int> UnitLayers = new HashSet<int>();

        // materials are per kind, five variants of each
        private static readonly Dictionary<BloodMark, Material[]> Mats = new Dictionary<BloodMark, Material[]>();

        public static int DropsEmitted, DropsLanded, MarksPlaced, MarksMerged, PoolsStarted;

        public static GameObject Root
        {
            get
            {
                if (_root == null)
                {
                    _root = new GameObject("GM_Blood");
                    _root.AddComponent<BloodSystem>();
                    // The old marks went with the destroyed holder, so the lists start over.
                    Marks.Clear(); Dead.Clear(); SmearsOn.Clear();
                }
                return _root;
            }
        }

        /// <summary>Called as each gladiator is realised — its layers are left out of what drops land on.</summary>
        public static void Attach(Landfall.TABS.Unit unit)
        {
            foreach (var c in unit.GetComponentsInChildren<Collider>(true)) UnitLayers.Add(c.gameObject.layer);
            // Layers arrive one unit at a time, so an existing drop system has its mask rebuilt.
            if (_drops != null) SetCollisionMask(_drops);

            unit.GetComponent<CombatSkillAI>();
            var restorer = unit.gameObject.AddComponent<WeaponBloodRestorer>();
            restorer.Unit = unit;
        }

        public static void Clear()
        {
            if (_root != null) Destroy(_root);
            // The drop system lived under the holder and is gone with it.
            _root = null; _drops = null;
            Marks.Clear(); Dead.Clear(); SmearsOn.Clear(); UnitLayers.Clear();
            Prewarm();
        }

        /// <summary>Builds the blood materials and textures ahead of time, so the
        /// first drop of a fight doesn't cause a hitch.</summary>
        public static void Prewarm()
        {
            foreach (BloodMark kind in System.Enum.GetValues(typeof(BloodMark))) Pick(kind);
            GladiatorManager.Injury.WoundTextures.Get(GladiatorManager.Injury.WoundLook.BloodSmear);
            GladiatorManager.Injury.WoundTextures.Drop();
        }

        public static Transform BiggestMark()
        {
            var m = Marks.Where(x => x.Go != null).OrderByDescending(x => x.Size).FirstOrDefault();
            return m == null ? null : m.Go.transform;
        }

        // ---- things -------------------------------------------------------

        private static int Mask()
        {
            // Layers 2 and 5 and every fighter's layers are left out, so drops and floor raycasts
            // pass through bodies.
            var m = ~((1 << 2) | (1 << 5));   // not Ignore Raycast, not UI
            foreach (var l in UnitLayers) m &= ~(1 << l);
            return m;
        }

        private static void SetCollisionMask(ParticleSystem ps)
        {
            var col = ps.collision;
            col.collidesWith = Mask();
        }

        /// <summary>The drops — a particle system on its own, a collision module that
        /// reports hits on world geometry, and a catcher that turns a landed drop
        /// into a mark.</summary>
        private static ParticleSystem Drops()
        {
            if (_drops != null) return _drops;
            var go = new GameObject("GM_BloodDrops");
            go.transform.SetParent(Root.transform, false);

            var ps = go.AddComponent<ParticleSystem>();
            go.AddComponent<BloodDropCatcher>();

            var main = ps.main;
            main.loop = true; main.playOnAwake = false; main.maxParticles = 600;
            main.startLifetime = 3.0f; main.startSpeed = 0f; main.startSize = 0.03f;
            main.gravityModifier = 1f;
            // World space keeps drops in flight from following the holder.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = new Color(0.45f, 0.02f, 0.03f);

            // emitted by script, so the count - and the death - is ours
            var emission = ps.emission;
            // With no rate, no start speed and no shape, drops come only from Emit, each with its
            // own velocity.
            emission.rateOverTime = 0f;
            var shape = ps.shape; shape.enabled = false;

            var col = ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            // A lifetimeLoss of 1 ends a drop at its first hit, so each drop lands once and makes
            // at most one mark, and with no bounce it stays where it struck.
            col.lifetimeLoss = 1f; col.bounce = 0f;
            // Without collision messages OnParticleCollision never reaches BloodDropCatcher, and
            // no drop turns into a mark.
            col.sendCollisionMessages = true;
            col.quality = ParticleSystemCollisionQuality.Medium;
            SetCollisionMask(ps);

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.03f; rend.lengthScale = 1.2f;
            rend.sharedMaterial = GladiatorManager.Injury.WoundTextures.Drop();
            ps.Play();
            _drops = ps;
            return ps;
        }

        public static void EmitDrops(Vector3 at, Vector3 velocity, int count, float spread)
        {
            if (Quality <= 0 || count <= 0) return;
            var ps = Drops();
            var emit = new ParticleSystem.EmitParams();
            for (int i = 0; i < count; i++)
            {
                // Each drop starts within 4 cm of the point.
                emit.position = at + Random.insideUnitSphere * 0.04f;
                emit.velocity = velocity + Random.insideUnitSphere * spread;
                emit.startSize = Random.Range(0.018f, 0.04f);
                emit.startLifetime = 3.0f;
                ps.Emit(emit, 1);
            }
            DropsEmitted += count;
        }

        /// <summary>One landed drop becomes one mark, and the faster it fell the
        /// wider and more elongated it lands.</summary>
        internal static void Landed(GameObject other)
        {
            if (_drops == null) return;
            // Events is reused between calls; n counts only the hits on this one collider.
            int n = _drops.GetCollisionEvents(other, Events);
            for (int i = 0; i < n; i++)
            {
                DropsLanded++;
                // Example: a speed of 5 gives a size from 0.12 to 0.17 and, being above 3.5, a
                // Smear.
                float speed = Events[i].velocity.magnitude;
                Place(Events[i].intersection, Events[i].normal,
                    Random.Range(0.06f, 0.11f) + speed * 0.012f,
                    speed > 3.5f ? BloodMark.Smear : BloodMark.Splat, Events[i].velocity);
            }
        }

        /// <summary>A mark on whatever surface is there.</summary>
        public static GameObject Place(Vector3 point, Vector3 normal, float size, BloodMark kind, Vector3 along = default)
        {
            if (Quality <= 0) return null;
            // Reading Root recreates the holder and its BloodSystem after a Clear, so a new mark
            // has a parent and pools have an Update to grow them.
            Root.GetComponent<BloodSystem>();
            // same spot again grows rather than stacking - drops raining in one puddle
            // shouldn't bury the floor in polygons
            Marks.RemoveAll(m => m.Go == null);
            foreach (var m in Marks)
            {
                if (m.Kind == BloodMark.Pool || kind == BloodMark.Pool) continue;
                // Example: an existing 0.2 mark takes a new 0.1 drop within 0.12 and grows to
                // 0.235. A mark already at 0.9 never merges, so drops there start new marks. Pools
                // neither merge nor are merge targets.
                if (Vector3.Distance(m.Go.transform.position, point) < m.Size * 0.45f + size * 0.3f && m.Size < 0.9f)
                {
                    m.Size = Mathf.Min(0.9f, m.Size + size * 0.35f);
                    // A smear is 1.8 times longer than it is wide.
                    m.Go.transform.localScale = new Vector3(m.Size, 1f, m.Size * (m.Kind == BloodMark.Smear ? 1.8f : 1f));
                    m.Go.transform.position += m.Go.transform.up * size * 0.02f;
                    if (m.Kind == BloodMark.Splat && m.Size > 0.2f)
                    {
                        m.Kind = BloodMark.Splat;
                        m.Go.GetComponent<MeshRenderer>().sharedMaterial = Pick(BloodMark.Splat);
                    }
                    MarksMerged++;
                    return m.Go;
                }
            }

            GameObject go;
            Mark mark;
            if (Marks.Count >= MaxMarks)
            {
                // past the cap, the oldest mark that isn't a pool is reused
                mark = Marks.FirstOrDefault(m => m.Kind != BloodMark.Pool) ?? Marks[0];
                Marks.Remove(mark);
                go = mark.Go;
            }
            else
            {
                go = new GameObject("GM_BloodMark");
                go.transform.SetParent(Root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = Quad();
                var r = go.AddComponent<MeshRenderer>();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = true;
                mark = new Mark { Go = go };
            }
            mark.Kind = kind; mark.Size = size; mark.Grow = 0f; mark.GrowTo = 0f;
            go.GetComponent<MeshRenderer>().sharedMaterial = Pick(kind);

            // flat on the surface, stretched along the direction the drop was moving
            Vector3 tangent = Vector3.ProjectOnPlane(along, normal);
            // The lift grows with size, so larger marks sit higher, and Marks.Count % 7 staggers
            // overlapping quads by up to 0.0036 so they don't flicker against each other. For size
            // 0.1 the lift runs from 0.013 to 0.0166.
            go.transform.position = point + normal * (0.008f + size * 0.05f + (Marks.Count % 7) * 0.0006f);
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal)
                * Quaternion.Euler(0f, tangent.sqrMagnitude > 0.01f ? Quaternion.LookRotation(tangent).eulerAngles.y : Random.Range(0f, 360f), 0f);
            go.transform.localScale = new Vector3(size, 1f, size * (kind == BloodMark.Smear ? 1.8f : 1f));
            go.SetActive(true);

            Marks.Add(mark);
            MarksPlaced++;
            return go;
        }

        /// <summary>A mark straight down from a world point, snapped to whatever floor is there.</summary>
        public static GameObject Below(Vector3 above, float size, BloodMark kind)
        {
            if (!Physics.Raycast(above + Vector3.up * 1.5f, Vector3.down, out var hit, 8f, Mask(), QueryTriggerInteraction.Ignore)) return null;
            // A unit collider on a layer that was never collected can still be hit; no pool goes
            // on it.
            if (hit.collider.GetComponentInParent<Landfall.TABS.Unit>() != null) return null;   // a body under a body
            return Place(hit.point, hit.normal, size, kind);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            foreach (var m in Marks)
            {
                if (m.Go == null || m.Kind != BloodMark.Pool || m.Size >= m.GrowTo) continue;
                float before = m.Size;
                m.Size = Mathf.MoveTowards(m.Size, m.GrowTo, dt * m.Grow);
                m.Go.transform.localScale = new Vector3(m.Size, 1f, m.Size * 0.85f);
                // Raising by 0.05 of each growth step keeps a pool at the same size * 0.05 height
                // that Place gives a fresh mark.
                m.Go.transform.position += m.Go.transform.up * (m.Size - before) * 0.05f;
            }
            // who has just died - their unit is usually destroyed a moment after, so
            // the pool has to go down at the moment of death, with the body in reach
            foreach (var pair in CombatSkillAI.All.ToList())
            {
                var u = pair.Key;
                if (u == null || u.data == null) continue;
                if (!u.data.Dead || Dead.Contains(u)) continue;
                Dead.Add(u);
                if (Physics.Raycast((u.data.hip != null ? u.data.hip.position : u.data.mainRig.position) + Vector3.up, Vector3.down, out var hit, 4f, Mask(), QueryTriggerInteraction.Ignore))
                {
                    var go = Place(hit.point, hit.normal, 0.2f, BloodMark.Pool);
                    // Place returns null at Quality 0. At 0.22 per second, growing from 0.2 to 0.9
                    // takes about 3.2 s, and to 1.4 about 5.5 s.
                    var mark = Marks.LastOrDefault(x => x.Go == go);
                    if (mark != null) { mark.GrowTo = Random.Range(0.9f, 1.4f); mark.Grow = 0.22f; PoolsStarted++; }
                }
            }
        }

        // ---- events -------------------------------------------------------
        /// <summary>A blow is landing - the contact point, where the edge meets flesh.</summary>
        public static void OnWeaponHit(Landfall.TABS.Unit attacker, Vector3 point, Vector3 direction, float severity)
        {
            if (attacker == null || attacker.data == null || attacker.data.weaponHandler == null || Quality <= 0) return;
            var wh = attacker.data.weaponHandler;
            // the weapon actually near the contact point - colliders, not whole bounds,
            // so a weapon in the other hand that is not touched is not smeared
            Weapon w = null;
            float best = float.MaxValue;
            Vector3 surf = point;
            foreach (var cand in new[] { wh.rightWeapon, wh.leftWeapon })
            {
                if (cand == null) continue;
                foreach (var c in cand.GetComponentsInChildren<Collider>())
                {
                    var cp = c.ClosestPoint(point);
                    float d = Vector3.Distance(cp, point);
                    if (d < best) { best = d; w = cand; surf = cp; }
                }
            }
            // Colliders, not bounds, give the distance; a hit more than 0.6 from every weapon
            // collider smears nothing.
            if (w == null || best > 0.6f) return;

            SmearsOn.TryGetValue(w, out int smeared);
            // SmearsOn is emptied by Clear, so this cap of 10 applies per fight.
            if (smeared >= 10) return;     // a weapon can only be so bloody
            // A severity of 0 gives 0.05, 0.25 gives 0.085, and 0.5 or more gives 0.12.
            if (Smear(w, surf, direction, Mathf.Lerp(0.05f, 0.12f, Mathf.Clamp01(severity * 2f))))
            {
                SmearsOn[w] = smeared + 1;
                // keep the spot, so it can be put back in the next fight
                var restorer = attacker.GetComponent<WeaponBloodRestorer>();
                // The spot is kept as a fraction along the weapon, not as a world point.
                if (restorer != null) restorer.Spots.Add(AlongWeapon(w, surf));
            }

            // Above 0.25 severity, six drops are thrown along the blow and upward.
            if (severity > 0.25f) EmitDrops(surf, direction * 2f + Vector3.up * 1.2f, 6, 1.2f);
        }

        // The weapon's own mesh nearest the point, hands left out; once one is
        // found, only visible meshes can replace it.
        private static MeshRenderer WeaponMesh(Weapon w, Vector3 point)
        {
            MeshRenderer best = null; float bd = float.MaxValue;
            foreach (var r in w.GetComponentsInChildren<MeshRenderer>())
            {
                if (!r.enabled) continue;
                if (!r.isVisible && best != null) continue;
                if (r.GetComponent<HandRight>() != null || r.GetComponent<HandLeft>() != null) continue;
                float d = Vector3.Distance(r.bounds.ClosestPoint(point), point);
                if (d < bd) { bd = d; best = r; }
            }
            return best;
        }

        private static bool Smear(Weapon w, Vector3 surf, Vector3 direction, float size)
        {
            var mesh = WeaponMesh(w, surf);
            // Both the skip and the success are tallied in the static counters.
            if (mesh == null) { WeaponSmearsSkipped++; return false; }
            var got = GladiatorManager.Injury.WoundDecals.AddRigid(w, mesh, surf,
                direction.sqrMagnitude > 0.01f ? direction : w.transform.up,
                size * 1.6f, size, GladiatorManager.Injury.WoundLook.BloodSmear, 1f);
            if (got == null) { WeaponSmearsSkipped++; return false; }
            got.name = "GM_WeaponBlood";
            WeaponSmears++;
            return true;
        }

        public static int WeaponSmears, WeaponSmearsSkipped;

        private static readonly Dictionary<Weapon, int> SmearsOn = new Dictionary<Weapon, int>();

        // A restored spot is remembered as where along the weapon it was, not as a
        // world point, because the same blade is posed somewhere different every
        // bout - it has to be put back at the same *place on the blade* it was left
        // at, in whatever direction it is now held.
        private static float AlongWeapon(Weapon w, Vector3 p)
        {
            var b = WeaponBounds(w);
            float y = w.transform.InverseTransformPoint(p).y;
            // InverseLerp clamps to the range 0 to 1. Example: lo -0.2, hi 0.8 and y 0.3 give 0.5.
            return Mathf.InverseLerp(b.x, b.y, y);
        }

        private static Vector2 WeaponBounds(Weapon w)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var c in w.GetComponentsInChildren<Collider>())
            {
                var b = c.bounds;
                foreach (var corner in new[] { b.min, b.max })
                {
                    float y = w.transform.InverseTransformPoint(corner).y;
                    lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y);
                }
            }
            // A weapon with no colliders falls back to a span of -0.5 to 0.5.
            return hi > lo ? new Vector2(lo, hi) : new Vector2(-0.5f, 0.5f);
        }

        /// <summary>Blood left from an earlier fight is put back. Each spot is a
        /// fraction along the weapon it was left at, so it lands at the same point
        /// on the blade wherever the weapon is posed.</summary>
        internal static int Restore(Weapon w, Domain.WeaponBloodState state)
        {
            if (w == null || state == null) return 0;
            var bounds = WeaponBounds(w);
            int put = 0;
            foreach (var frac in state.Spots.Take(10))
            {
                var point = w.transform.TransformPoint(new Vector3(0f, Mathf.Lerp(bounds.x, bounds.y, frac), 0f));
                // the surface nearest that point, approached from the side, so it
                // lies on the face of the blade
                var cols = w.GetComponentsInChildren<Collider>().OrderBy(c => Vector3.Distance(c.ClosestPoint(point), point));
                var nearest = cols.FirstOrDefault();
                // Approaching from 0.2 along the weapon's right puts the point on a side face
                // rather than on an edge.
                var surf = nearest != null ? nearest.ClosestPoint(point + w.transform.right * 0.2f) : point;
                if (Smear(w, surf, w.transform.up, 0.08f)) put++;
            }
            return put;
        }

        /// <summary>What is left of the last bout is remembered with the weapon, so
        /// the next fight starts with a bloody weapon rather than a clean one.
        /// One spot per hit, keeping the last ten.</summary>
        public static void SaveWeaponBlood(Landfall.TABS.Unit unit, string gladiatorId)
        {
            var session = GladiatorManager.Core.Mod.Session;
            var g = session != null && gladiatorId != null ? session.Gladiator(gladiatorId) : null;
            var restorer = unit != null ? unit.GetComponent<WeaponBloodRestorer>() : null;
            if (g == null || restorer == null || !g.Equipment.TryGetValue(GladiatorManager.Domain.EquipmentSlot.MainHand, out var weaponId) || weaponId == null) return;
            // A bout that left no spots leaves the saved state untouched.
            if (restorer.Spots.Count == 0) return;

            if (!session.State.WeaponBlood.TryGetValue(weaponId, out var state))
                session.State.WeaponBlood[weaponId] = state = new GladiatorManager.Domain.WeaponBloodState();
            // The first Restored spots are already in the state, so only this bout's new ones are
            // counted and added.
            state.Hits += restorer.Spots.Count - restorer.Restored;
            foreach (var frac in restorer.Spots.Skip(restorer.Restored)) state.Spots.Add(frac);
            // Only the newest ten are kept; older spots drop off the front.
            if (state.Spots.Count > 10) state.Spots = state.Spots.Skip(state.Spots.Count - 10).ToList();
        }

        // ---- meshes and materials ----------------------------------------
        private static Mesh Quad()
        {
            if (_quad != null) return _quad;
            _quad = new Mesh { name = "GM_BloodQuad" };
            // A unit quad in the XZ plane, wound to face +Y, so localScale x and z are a mark's
            // width and length in world units and y has no effect.
            _quad.vertices = new[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(-0.5f, 0, 0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(0.5f, 0, -0.5f) };
            _quad.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            _quad.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            return _quad;
        }

        private static Material Pick(BloodMark kind)
        {
            if (!Mats.TryGetValue(kind, out var list))
            {
                list = new Material[5];
                for (int i = 0; i < list.Length; i++)
                {
                    // The seed is fixed per kind and variant, so each variant's texture is the
                    // same every time it is built.
                    var tex = BloodArt.Make(kind, 1000 + (int)kind * 31 + i * 7);
                    var sh = Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("Sprites/Default");
                    // The render queue rises with the kind's value, so later kinds draw over
                    // earlier ones where they overlap.
                    list[i] = new Material(sh) { name = "GM_Blood_" + kind + "_" + i, mainTexture = tex, renderQueue = 2460 + (int)kind };
                    list[i].color = Color.white;
                }
                Mats[kind] = list;
            }
            // Mats survives Clear, so a Prewarm after Clear builds nothing new.
            return list[Random.Range(0, list.Length)];
        }

        private static GameObject _root;
        private static ParticleSystem _drops;
        private static Mesh _quad;
        private static readonly List<ParticleCollisionEvent> Events = new List<ParticleCollisionEvent>();
    }

    internal class BloodDropCatcher : MonoBehaviour
    {
        private void OnParticleCollision(GameObject other) { BloodSystem.Landed(other); }
    }

    /// <summary>Per unit. The marks a bout leaves on the weapon, and - a little late
    /// in the day - whatever the previous bout left there.</summary>
    internal class WeaponBloodRestorer : MonoBehaviour
    {
        public Landfall.TABS.Unit Unit;
        public readonly List<float> Spots = new List<float>();
        /// <summary>How many spots were put back at the start, so what came off this bout is the rest.</summary>
        public int Restored;
        private float _wait = 0.6f;       // a beat in, so the unit is set up

        public static int RestoredTotal;

        private void Update()
        {
            // This runs once, 0.6 s in. A return from any guard below is not retried.
            if (_wait <= 0f) return;
            _wait -= Time.deltaTime;
            if (_wait > 0f) return;
            var runtime = GetComponent<GladiatorRuntime>();
            var session = GladiatorManager.Core.Mod.Session;
            var g = runtime != null && runtime.Profile != null && session != null ? session.Gladiator(runtime.Profile.GladiatorId) : null;
            if (g == null || !g.Equipment.TryGetValue(GladiatorManager.Domain.EquipmentSlot.MainHand, out var weaponId) || weaponId == null) return;
            if (!session.State.WeaponBlood.TryGetValue(weaponId, out var state) || state.Spots.Count == 0) return;
            // Only the right-hand weapon is restored; Restore returns 0 for a null weapon.
            int put = BloodSystem.Restore(Unit != null && Unit.data != null && Unit.data.weaponHandler != null ? Unit.data.weaponHandler.rightWeapon : null, state);
            // The spots put back are marked as restored, so SaveWeaponBlood does not add them a
            // second time.
            Spots.AddRange(state.Spots.Take(put));
            Restored = Spots.Count;
            RestoredTotal += put;
        }
    }
}
