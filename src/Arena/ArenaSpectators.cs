using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.TabsBridge;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace GladiatorManager.Arena
{
    /// <summary>
    /// A cosmetic crowd for the visual arena.
    ///
    /// Spectators are built from the game's own unit prefabs. Only the humanoid skeleton,
    /// the body mesh, the unit's props and its eyes are copied, with no scripts, and the
    /// bones are posed procedurally every frame.
    /// </summary>
    internal class ArenaSpectators : MonoBehaviour
    {
        /// <summary>
        /// Any name here whose blueprint is missing, has no UnitRig, or has no Armature with an
        /// M_Hip bone is skipped, so the list can hold units that are not loaded.
        /// </summary>
        public static readonly string[] CrowdUnits =
        {
            "UNIT_FARMER_PITCHFORK",
            "UNIT_FARMER_POTIONSELLER",
            "UNIT_LEGACY_PEASANT",
            "UNIT_MEDIEVAL_SQUIRE",
            "UNIT_MEDIEVAL_KNIGHT",
            "UNIT_MEDIEVAL_PRIEST",
            "UNIT_MEDIEVAL_BANJO",
            "UNIT_ANCIENT_SHIELD_ROMAN",
            "UNIT_VIKING_BRAWLER",
            "UNIT_VIKING_JARL",
            "UNIT_RENAISSANCE_PAINTER",
            "UNIT_ASIA_MONK",
            "UNIT_PIRATE_FLINTLOCK",
        };

        /// <summary>Mood changes applied this run — a cheap "the crowd reacts" check.</summary>
        public static int MoodChanges { get; private set; }

        /// <summary>Which moods ever reached the stands, for the same check.</summary>
        public static readonly HashSet<CrowdMood> MoodsSeen = new HashSet<CrowdMood>();
        /// <summary>
        /// Only one crowd exists at a time; Spawn clears the previous one before making a new
        /// instance.
        /// </summary>
        private static ArenaSpectators _instance;

        private readonly List<Spectator> _crowd = new List<Spectator>();
        private readonly List<Template> _templates = new List<Template>();
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();

        private CrowdMood _mood = CrowdMood.Calm;
        private float _moodLeft;
        private float _clock;
        private int _frame;
        private Vector3 _focus;
        private readonly List<Material> _bodyMats = new List<Material>();

        public static int Count => _instance != null ? _instance._crowd.Count : 0;
        public static CrowdMood Mood => _instance != null ? _instance._mood : CrowdMood.Calm;

        /// <summary>How many distinct unit species were actually usable.</summary>
        public static int TemplatesBuilt { get; private set; }

        /// <summary>The root object of the crowd, or null before it is spawned.</summary>
        public static GameObject RootObject => _instance != null ? _instance.gameObject : null;

        /// <summary>Where the stands should look. Heads turn toward this every frame.</summary>
        public static Vector3 Focus { set { if (_instance != null) _instance._focus = value; } }

        /// <summary>
        /// The spectators' root transforms, for anything that wants to treat the crowd as
        /// scenery rather than as combatants.
        /// </summary>
        public static IEnumerable<Transform> Roots
        {
            get
            {
                if (_instance == null) yield break;
                foreach (var m in _instance._crowd)
                    if (m.Root != null) yield return m.Root;
            }
        }

        /// <summary>
        /// Whether any spectator's upper body sits between two points.
        /// </summary>
        public static bool Occludes(Vector3 from, Vector3 to)
        {
            // With no crowd there is nothing to block the line.
            if (_instance == null) return false;
            Vector3 seg = to - from;
            float len2 = seg.sqrMagnitude;
            // A segment shorter than 0.01 m counts as unblocked, which also keeps the division
            // below away from zero.
            if (len2 < 0.0001f) return false;
            foreach (var m in _instance._crowd)
            {
                if (m.Root == null) continue;
                // A spectator is a tube of height: chest to head, ~0.45m across.
                Vector3 p = m.Root.position + Vector3.up * (0.9f * m.Root.localScale.y);
                // t is the closest point on the segment to the chest point, clamped to the two
                // ends, so spectators beyond either end are measured from that end.
                float t = Mathf.Clamp01(Vector3.Dot(p - from, seg) / len2);
                // A hit is any closest point within 0.45 of the chest point.
                if ((from + seg * t - p).sqrMagnitude < 0.45f * 0.45f) return true;
            }
            return false;
        }

        /// <summary>How many spectators a quality tier calls for.</summary>
        public static int CountFor(string quality, EconomyConfig cfg)
        {
            // A null quality means medium, matching is case-insensitive, and any unknown tier
            // falls back to medium.
            switch ((quality ?? "medium").ToLowerInvariant())
            {
                case "off":    return 0;
                case "low":    return cfg.CrowdLow;
                case "high":   return cfg.CrowdHigh;
                default:       return cfg.CrowdMedium;
            }
        }

        /// <summary>
        /// Build the whole crowd. Returns how many spectators were placed.
        /// </summary>
        public static int Spawn(string quality, EconomyConfig cfg)
        {
            // Clearing comes before the count check so that switching to "off" also removes an
            // existing crowd.
            Clear();
            int wanted = CountFor(quality, cfg);
            if (wanted <= 0 || !GladiatorArena.Built) return 0;

            var go = new GameObject("GM_ArenaSpectators");
            _instance = go.AddComponent<ArenaSpectators>();
            _instance._focus = GladiatorArena.Center + Vector3.up * 1.2f;
            // MoodsSeen restarts with each spawn, while MoodChanges keeps counting across spawns.
            MoodsSeen.Clear();
            try
            {
                // A failure partway through keeps whatever spectators were already placed; the log
                // and return value report that partial count.
                _instance.Populate(wanted, quality);
            }
            catch (Exception ex)
            {
                Log.Error("[Crowd] spawning failed", ex);
            }
            Log.Info($"[Crowd] {_instance._crowd.Count} spectators ({quality}) from {_instance._templates.Count} unit types");
            return _instance._crowd.Count;
        }

        public static void Clear()
        {
            if (_instance == null) return;
            foreach (var o in _instance._owned)
            {
                if (o != null) UnityEngine.Object.Destroy(o);
            }
            // Destroy only takes effect at the end of the frame, so _instance is nulled here at
            // once, letting a Spawn in the same frame create a fresh instance.
            UnityEngine.Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        private void OnDestroy()
        {
            // The skin materials are per-crowd copies made in Populate, so they go with the crowd.
            foreach (var m in _bodyMats)
                if (m != null) UnityEngine.Object.Destroy(m);
            // The check stops a late OnDestroy of an old crowd from nulling a newer instance.
            if (_instance == this) _instance = null;
        }

        /// <summary>Something happened in the ring; the nearby stands should look at it.</summary>
        public static void React(CrowdMood mood, float seconds)
        {
            if (_instance == null) return;
            // A stronger reaction is never cut short by a weaker one.
            if (mood <= _instance._mood && _instance._moodLeft > 0.3f && _instance._mood != CrowdMood.Calm) return;
            _instance._mood = mood;
            _instance._moodLeft = seconds;
            MoodChanges++;
            MoodsSeen.Add(mood);
            foreach (var m in _instance._crowd)
                m.Energy = Mathf.Max(m.Energy, UnityEngine.Random.Range(0.6f, 1f));
        }

        // ------------------------------------------------------------------ build

        private void Populate(int wanted, string quality)
        {
            foreach (string name in CrowdUnits)
            {
                var t = BuildTemplate(name);
                if (t != null) _templates.Add(t);
            }
            TemplatesBuilt = _templates.Count;
            // Without templates no skin materials are made and the crowd stays empty.
            if (_templates.Count == 0)
            {
                Log.Warn("[Crowd] no usable humanoid templates");
                return;
            }

            // A few skin tones to vary the bodies.
            Color[] skins =
            {
                new Color(0.96f, 0.80f, 0.66f), new Color(0.90f, 0.72f, 0.56f),
                new Color(0.80f, 0.60f, 0.45f), new Color(0.68f, 0.50f, 0.36f),
                new Color(0.56f, 0.40f, 0.29f), new Color(0.94f, 0.76f, 0.62f),
                new Color(0.74f, 0.56f, 0.42f), new Color(0.45f, 0.32f, 0.24f),
            };
            // Each tone is a tinted copy of the first template's body material.
            var mat = _templates[0].BodyLods.FirstOrDefault(s => s != null)?.sharedMaterial;
            foreach (var skin in skins)
            {
                // If the first template has no body material, a Standard-shader material is tinted
                // instead.
                Material m = mat != null ? new Material(mat) : new Material(Shader.Find("Standard"));
                m.name = "GM_CrowdBody";
                if (m.HasProperty("_Color")) m.SetColor("_Color", skin);
                _bodyMats.Add(m);
            }
            // Metres between seat centres along each ring.
            float spacing = 0.85f;

            // Seats around each tier, placed partway into its depth.
            var seats = new List<KeyValuePair<int, Vector3>>();
            for (int band = 0; band < GladiatorArena.Stands.Count; band++)
            {
                var tier = GladiatorArena.Stands[band];
                // Seats sit 55% of the way from the tier's inner edge to its outer edge.
                float radius = tier.Radius + tier.Depth * 0.55f;
                float circ = 2f * Mathf.PI * radius;
                // For example, a radius of 10 m gives a circumference of 62.8 m and 73 seats.
                int n = Mathf.FloorToInt(circ / spacing);
                for (int i = 0; i < n; i++)
                {
                    // Odd bands are shifted by half a seat so the rows are staggered.
                    float a = (i + (band % 2) * 0.5f) * Mathf.PI * 2f / n;
                    // No seats on the axes facing the gates, so nobody sits in a walkway.
                    float deg = Mathf.Repeat(a * Mathf.Rad2Deg, 360f);
                    // Seats within 9° of 0° or 180° are dropped.
                    if (Mathf.Abs(Mathf.DeltaAngle(deg, 0f)) < 9f ||
                        Mathf.Abs(Mathf.DeltaAngle(deg, 180f)) < 9f) continue;
                    seats.Add(new KeyValuePair<int, Vector3>(band, GladiatorArena.Center +
                        new Vector3(Mathf.Cos(a) * radius, tier.Height, Mathf.Sin(a) * radius)));
                }
            }

            // The fixed seed gives the same layout, species and colours on every spawn, as long as
            // the same templates are built.
            var rng = new System.Random(7331);

            // Spread the wanted count over the bands, weighting the lower ones more, and
            // thin each band evenly along its length with a little jitter per seat.
            var rows = seats
                .GroupBy(s => s.Key).OrderBy(g => g.Key)
                .Select(g => g.ToList()).ToList();
            // Band weights fall from 1.5 by 0.12 per band. For example, bands 0 and 1 with 100
            // seats each give a workload of 150 + 138 = 288. Wanting 150 then takes round(78.1) =
            // 78 and round(71.9) = 72 seats.
            float workload = rows.Sum(r => (1.5f - 0.12f * r[0].Key) * r.Count);
            var populated = new List<KeyValuePair<int, Vector3>>();
            foreach (var row in rows)
            {
                // Rounding and the cap at the band's seat count mean the total placed can differ
                // slightly from wanted.
                int take = Mathf.Min(row.Count,
                    Mathf.RoundToInt(wanted * (1.5f - 0.12f * row[0].Key) * row.Count / workload));
                for (int k = 0; k < take; k++)
                {
                    // Pick k sits in the middle of the k-th of take equal slots, moved by up to
                    // ±0.35 of a slot, and is clamped into the band.
                    int idx = Mathf.Clamp(Mathf.FloorToInt(
                        (k + 0.5f + ((float)rng.NextDouble() - 0.5f) * 0.7f) * row.Count / take),
                        0, row.Count - 1);
                    populated.Add(row[idx]);
                }
            }

            // The first two bands get the finer body LOD, except on the low tier.
            bool nearFull = quality == "low";
            // Seats are filled in band order, so lower bands get the smaller spectator indices.
            int index = 0;
            foreach (var seat in populated)
            {
                // Each seat draws a template and then a skin from the shared rng. Changing the
                // number or order of draws reshuffles the whole crowd.
                var tpl = _templates[rng.Next(_templates.Count)];
                // The LOD is an index into BodyLods as sorted by name, and Create clamps it.
                int lod = seat.Key <= 1 && !nearFull ? 1 : 2;
                var spec = Create(tpl, seat.Value, seat.Key, lod, _bodyMats[rng.Next(_bodyMats.Count)], rng, index++);
                if (spec != null) _crowd.Add(spec);
            }
        }

        private static Transform Find(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private Template BuildTemplate(string unitName)
        {
            try
            {
                var bp = ContentLookup.Blueprint(unitName);
                var @base = bp != null ? bp.UnitBase : null;
                // Only units with a UnitRig and an Armature containing M_Hip can be cloned and
                // posed.
                if (@base == null || @base.GetComponent<UnitRig>() == null) return null;
                var arm = Find(@base.transform, "Armature");
                if (arm == null || Find(arm, "M_Hip") == null) return null;

                var t = new Template
                {
                    Name = unitName,
                    Prefab = @base,
                    Armature = arm,
                    BodyLods = @base.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                        .Where(s => s.name.StartsWith("TabsUnit")).OrderBy(s => s.name).ToArray(),
                    Size = bp.sizeMultiplier > 0.1f ? bp.sizeMultiplier : 1f,
                };
                if (t.BodyLods.Length == 0) return null;

                // Which bone each gear slot attaches to, read from the rig's own fields.
                UnitRig rig = @base.GetComponent<UnitRig>();
                var rigT = Traverse.Create(rig);
                // A gear slot whose rig field holds no transform gets a null bone name, and Bone
                // turns that into "no bone", so the slot is skipped.
                Func<string, string> nameOf = f =>
                {
                    var tr = rigT.Field(f).GetValue<Transform>();
                    return tr != null ? tr.name : null;
                };
                t.GearBones[UnitRig.GearType.Head] = new[] { nameOf("m_head") };
                t.GearBones[UnitRig.GearType.Neck] = new[] { nameOf("m_neck") };
                t.GearBones[UnitRig.GearType.Shoulders] = new[] { nameOf("m_shoulderLeft"), nameOf("m_shoulderRight") };
                t.GearBones[UnitRig.GearType.Arms] = new[] { nameOf("m_armLeft"), nameOf("m_armRight") };
                t.GearBones[UnitRig.GearType.Torso] = new[] { nameOf("m_torso") };
                t.GearBones[UnitRig.GearType.Wrists] = new[] { nameOf("m_wristLeft"), nameOf("m_wristRight") };
                t.GearBones[UnitRig.GearType.Waist] = new[] { nameOf("m_waist") };
                t.GearBones[UnitRig.GearType.Legs] = new[] { nameOf("m_legLeft"), nameOf("m_legRight") };
                t.GearBones[UnitRig.GearType.Feet] = new[] { nameOf("m_footLeft"), nameOf("m_footRight") };

                // The blueprint's props, paired with their placement data where it has any.
                // Null props are skipped and the data array may be shorter.
                var props = bp.m_props ?? new GameObject[0];
                var propData = bp.m_propData ?? new PropItemData[0];
                for (int i = 0; i < props.Length; i++)
                    if (props[i] != null)
                        t.Props.Add(new KeyValuePair<GameObject, PropItemData>(
                            props[i], i < propData.Length ? propData[i] : null));

                // Eyes: reuse the unit's own eye meshes.
                var spawner = @base.GetComponentInChildren<EyeSpawner>(true);
                var head = Find(arm, "M_Head");
                if (spawner != null && spawner.eyeObject != null && spawner.eyeSets != null && head != null)
                {
                    // The eye object's first child holds two children: white first, pupil
                    // second. Prefer an eye set whose object has exactly two sockets.
                    EyeSet set = spawner.eyeSets.FirstOrDefault(e => e != null && e.obj != null && e.obj.transform.childCount == 2)
                                 ?? spawner.eyeSets.FirstOrDefault(e => e != null && e.obj != null);
                    Transform eyeRoot = spawner.eyeObject.transform.childCount > 0
                        ? spawner.eyeObject.transform.GetChild(0)
                        : null;
                    Transform white = eyeRoot != null && eyeRoot.childCount > 0
                        ? eyeRoot.GetChild(0)
                        : null;
                    Transform pupil = eyeRoot != null && eyeRoot.childCount > 1
                        ? eyeRoot.GetChild(1)
                        : null;
                    // Without both meshes and a socket set the unit gets no eyes, and the template
                    // is still used.
                    if (set != null && white != null && pupil != null &&
                        white.GetComponent<MeshFilter>() != null &&
                        pupil.GetComponent<MeshFilter>() != null)
                    {
                        t.EyeWhite = white.GetComponent<MeshFilter>().sharedMesh;
                        t.EyeWhiteMats = white.GetComponent<MeshRenderer>().sharedMaterials;
                        t.EyeWhiteScale = white.localScale;
                        // Rotations are taken relative to the eye object so they can be reapplied
                        // as local rotations under each cloned Eye.
                        t.EyeWhiteRot = Quaternion.Inverse(spawner.eyeObject.transform.rotation) * white.rotation;
                        t.EyePupilRot = Quaternion.Inverse(spawner.eyeObject.transform.rotation) * pupil.rotation;
                        t.EyePupil = pupil.GetComponent<MeshFilter>().sharedMesh;
                        t.EyePupilMats = pupil.GetComponent<MeshRenderer>().sharedMaterials;
                        t.EyePupilScale = pupil.localScale;
                        // The pupil's offset from the white, in the eye object's local space.
                        t.EyePupilOffset = spawner.eyeObject.transform.InverseTransformPoint(pupil.position) -
                            spawner.eyeObject.transform.InverseTransformPoint(white.position);

                        // Eye sockets are stored relative to M_Head.
                        foreach (Transform sock in set.obj.transform)
                            t.Eyes.Add(new Pose(head.InverseTransformPoint(sock.position),
                                                Quaternion.Inverse(head.rotation) * sock.rotation));
                    }
                }
                return t;
            }
            catch (Exception ex)
            {
                // A unit that throws while being read is skipped, so one bad species does not stop
                // the crowd.
                Log.Warn($"[Crowd] template {unitName} skipped: {ex.Message}");
                return null;
            }
        }

        private Spectator Create(Template t, Vector3 seat, int row, int lod, Material bodyMat, System.Random rng, int index)
        {
            var go = new GameObject("GM_Spectator_" + index);
            go.transform.SetParent(transform, false);

            // Each spectator is 0.92–1.08 times the template's size.
            float size = t.Size * (0.92f + (float)rng.NextDouble() * 0.16f);
            var toCentre = GladiatorArena.Center - seat;
            // Flattening keeps spectators upright while they turn toward the lower arena centre.
            toCentre.y = 0f;
            // Facing the centre, with ±15° of random yaw.
            go.transform.SetPositionAndRotation(seat,
                Quaternion.LookRotation(toCentre.normalized, Vector3.up) *
                Quaternion.Euler(0f, (float)(rng.NextDouble() - 0.5) * 30f, 0f));
            go.transform.localScale = Vector3.one * size;

            // Clone the skeleton as plain transforms, so no unit script has anything to bind to.
            var bones = new Dictionary<string, Transform>();
            var arm = new GameObject("Armature").transform;
            arm.SetParent(go.transform, false);
            Action<Transform, Transform> copy = null;
            copy = (src, dst) =>
            {
                foreach (Transform c in src)
                {
                    // Only M_ bones are copied. Any other child, and everything beneath it, is
                    // left out.
                    if (!c.name.StartsWith("M_")) continue;
                    var b = new GameObject(c.name).transform;
                    b.SetParent(dst, false);
                    b.localPosition = c.localPosition;
                    b.localRotation = c.localRotation;
                    b.localScale = c.localScale;
                    bones[c.name] = b;
                    copy(c, b);
                }
            };
            copy(t.Armature, arm);
            // Re-parent the main bones along the humanoid chain, keeping their world placement.
            foreach (var keep in Parent)
            {
                Transform child;
                Transform parent;
                // Re-parenting happens only when both bones exist, and it keeps world placement,
                // so the pose at creation does not move.
                if (bones.TryGetValue(keep.Key, out child) &&
                    bones.TryGetValue(keep.Value, out parent))
                    child.SetParent(parent, true);
            }

            // Body at the chosen LOD, then the unit's props.
            var body = t.BodyLods[Mathf.Clamp(lod, 0, t.BodyLods.Length - 1)];
            AddSkinned(go.transform, body, bones, new[] { bodyMat });

            // One clothing colour per spectator, shared by all its props.
            int cloth = rng.Next(ClothColours.Length);
            foreach (var p in t.Props)
            {
                AttachProp(go.transform, p.Key, p.Value, t, bones, lod, cloth);
            }

            // Eyes need the cloned M_Head, because sockets were stored relative to the source
            // M_Head.
            if (t.EyeWhite != null && bones.TryGetValue("M_Head", out var headBone))
            {
                // One eye per socket, each with a white and a pupil.
                foreach (var sock in t.Eyes)
                {
                    var eyeObj = new GameObject("Eye").transform;
                    eyeObj.SetParent(headBone, false);
                    eyeObj.localPosition = sock.position;
                    eyeObj.localRotation = sock.rotation;
                    var w = new GameObject("White");
                    w.transform.SetParent(eyeObj, false);
                    w.transform.localRotation = t.EyeWhiteRot;
                    w.transform.localScale = t.EyeWhiteScale;
                    w.AddComponent<MeshFilter>().sharedMesh = t.EyeWhite;
                    w.AddComponent<MeshRenderer>().sharedMaterials = t.EyeWhiteMats;
                    var p = new GameObject("Pupil");
                    p.transform.SetParent(eyeObj, false);
                    p.transform.localPosition = t.EyePupilOffset;
                    p.transform.localRotation = t.EyePupilRot;
                    p.transform.localScale = t.EyePupilScale;
                    p.AddComponent<MeshFilter>().sharedMesh = t.EyePupil;
                    p.AddComponent<MeshRenderer>().sharedMaterials = t.EyePupilMats;
                }
            }

            var spec = new Spectator
            {
                Root = go.transform,
                Row = row,
                Near = row <= 1,
                Hip = Get(bones, "M_Hip"), Torso = Get(bones, "M_Torso"),
                Neck = Get(bones, "M_Neck"), ArmL = Get(bones, "M_Arm_Left"),
                ArmR = Get(bones, "M_Arm_Right"), ElbowL = Get(bones, "M_Elbow_Left"),
                ElbowR = Get(bones, "M_Elbow_Right"),
                BasePos = go.transform.position, BaseRot = go.transform.rotation,
                Phase = (float)rng.NextDouble() * 10f, Energy = 0f,
            };
            // Posing once here means spectators are not in the bind pose before their first
            // Update.
            ApplyPose(spec, 0f, 0f);
            return spec;
        }

        /// <summary>a / b on each axis. Unity's Vector3 has no such operator.</summary>
        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            // A component of b that is zero or below is replaced by 0.0001.
            return new Vector3(
                a.x / Mathf.Max(0.0001f, b.x),
                a.y / Mathf.Max(0.0001f, b.y),
                a.z / Mathf.Max(0.0001f, b.z));
        }

        private static Transform Get(Dictionary<string, Transform> d, string n)
        {
            return d.TryGetValue(n, out var t) ? t : null;
        }

        /// <summary>Find the clone of a bone by name.</summary>
        private static Transform Bone(Dictionary<string, Transform> bones, string name)
        {
            if (name == null) return null;
            if (bones.TryGetValue(name, out var t)) return t;
            // Bone names are accepted with or without the M_ prefix.
            if (bones.TryGetValue("M_" + name, out t)) return t;
            return null;
        }

        /// <summary>Copy a body mesh onto the clone's skeleton with its parts intact.</summary>
        private static void AddSkinned(Transform root, SkinnedMeshRenderer src,
            Dictionary<string, Transform> bones, Material[] mats)
        {
            var go = new GameObject(src.name);
            go.transform.SetParent(root, false);
            var r = go.AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = src.sharedMesh;
            r.sharedMaterials = mats ?? src.sharedMaterials;
            // Source bones with no clone become null entries, keeping the bone array aligned with
            // the mesh's bone weights.
            r.bones = src.bones.Select(b => b != null ? Bone(bones, b.name) : null).ToArray();
            // Falls back to the cloned hip when the source has no root bone.
            r.rootBone = src.rootBone != null ? Bone(bones, src.rootBone.name) : Bone(bones, "M_Hip");
            r.localBounds = src.localBounds;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        /// <summary>
        /// The unit's own materials, with team-coloured regions swapped for one of the
        /// clothing colours, so the stands do not read as a single team.
        /// </summary>
        private static Material[] Neutral(Renderer src, int cloth)
        {
            var mats = src.sharedMaterials;
            var tc = src.GetComponents<TeamColor>();
            if (tc.Length == 0) return mats;
            // Replacements go into a copy of the array; the source renderer is never written to.
            mats = (Material[])mats.Clone();
            foreach (var c in tc)
            {
                if (c.materialID < 0 || c.materialID >= mats.Length) continue;
                // The team's red material is preferred as the base to tint.
                var basis = c.redMaterial != null ? c.redMaterial : mats[c.materialID];
                if (basis == null) continue;
                // Because cloth is always below 8, each material and colour pair gets its own key.
                // For example, ID 1234 with colour 3 gives 19747. The cache is static, so tinted
                // materials are shared across spectators and spawns.
                long key = basis.GetInstanceID() * 16L + cloth;
                // The null check also catches a cached material that Unity has since destroyed.
                if (!ClothCache.TryGetValue(key, out var m) || m == null)
                {
                    m = new Material(basis) { name = "GM_CrowdCloth" };
                    if (m.HasProperty("_Color")) m.SetColor("_Color", ClothColours[cloth]);
                    ClothCache[key] = m;
                }
                mats[c.materialID] = m;
            }
            return mats;
        }

        private static void AttachProp(Transform root, GameObject prop, PropItemData data,
            Template t, Dictionary<string, Transform> bones, int lod, int cloth)
        {
            // Skinned props pick the renderer named after the wanted LOD, falling back to
            // LOD1/LOD0 and then to the first one.
            var skinned = prop.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var charItem = prop.GetComponent<CharacterItem>();
            string wantLod = "LOD" + lod;

            if (skinned.Length > 0)
            {
                // Every renderer with the wanted LOD name is added, not just the first.
                var picked = skinned.Where(s => s.name == wantLod).ToArray();
                if (picked.Length == 0)
                    picked = skinned.Where(s => s.name == "LOD1" || s.name == "LOD0").Take(1).ToArray();
                if (picked.Length == 0) picked = skinned.Take(1).ToArray();
                foreach (var r in picked)
                    AddSkinned(root, r, bones, Neutral(r, cloth));
                return;
            }

            // Rigid props (hair cuts, hats, some weapons) are MeshFilter + MeshRenderer
            // pairs. Dropping them is what made the crowd bald - and bald is easy to notice.
            if (charItem == null || !t.GearBones.TryGetValue(charItem.GearT, out string[] bonesFor)) return;

            var renderers = prop.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r.GetComponent<MeshFilter>() != null).ToArray();
            var pick = renderers.Where(r => r.name == wantLod).ToArray();
            if (pick.Length == 0)
                pick = renderers.Where(r => r.name == "LOD1" || r.name == "LOD0").Take(1).ToArray();
            if (pick.Length == 0) pick = renderers.Take(1).ToArray();

            // With no data, EquipType.None puts a copy on both bones of a paired slot.
            var gear = data != null ? data.m_equip : UnitRig.EquipType.None;
            // A missing or near-zero scale is treated as no scaling.
            var sc = data != null && data.m_scale.sqrMagnitude > 0.000001f ? data.m_scale : Vector3.one;
            var offset = data != null ? data.m_positionOffset : Vector3.zero;

            for (int b = 0; b < bonesFor.Length; b++)
            {
                // A paired slot only gets one copy when the prop is a single item.
                // PropItemData.m_equip tells us which kinds are single items.
                if (bonesFor.Length == 2 && gear == UnitRig.EquipType.Once && b == 1) continue;
                if (bonesFor.Length == 2 && gear == UnitRig.EquipType.Twice && b == 0) continue;
                var bone = Bone(bones, bonesFor[b]);
                // A bone that was not cloned simply gets no copy.
                if (bone == null) continue;

                // One wearer per bone, holding copies of the prop's parts. Attaching a copy
                // of the prop itself would carry its scripts and effects along with it.
                var wearer = new GameObject(prop.name).transform;
                wearer.SetParent(bone, false);
                wearer.localPosition = offset;
                wearer.localRotation = Quaternion.identity;
                wearer.localScale = sc;
                foreach (var r in pick)
                {
                    var part = new GameObject(r.name);
                    part.transform.SetParent(wearer, false);
                    // Relative to the prop's own root, so the bone offset + scale apply once.
                    part.transform.localPosition = prop.transform.InverseTransformPoint(r.transform.position);
                    part.transform.localRotation = Quaternion.Inverse(prop.transform.rotation) * r.transform.rotation;
                    part.transform.localScale = r.transform.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = r.GetComponent<MeshFilter>().sharedMesh;
                    var mr = part.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = Neutral(r, cloth);
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
        }

        // ------------------------------------------------------------------ mood

        private void Update()
        {
            // Unscaled time keeps the crowd moving when the game's time scale is slowed or paused.
            float dt = Time.unscaledDeltaTime;
            _clock += dt;
            _frame++;

            if (_moodLeft > 0f)
            {
                _moodLeft -= dt;
                // Mood falls back to Calm once its time runs out.
                if (_moodLeft <= 0f) _mood = CrowdMood.Calm;
            }

            for (int i = 0; i < _crowd.Count; i++)
            {
                var m = _crowd[i];
                // Far rows drop to every 3rd frame. They are several metres away and the
                // motion is a slow breath.
                if (!m.Near && (i + _frame) % 3 != 0) continue;
                // Skipped spectators step three frames' worth of time, so they move at the same
                // speed as near ones.
                float step = m.Near ? dt : dt * 3f;
                float target = _mood == CrowdMood.Calm ? 0.05f : 1f;
                // Energy rises at 2.5 per second, so 0 to 1 takes 0.4 s, and falls at 0.4 per
                // second, so 1 to 0.05 takes about 2.4 s.
                m.Energy = Mathf.MoveTowards(m.Energy, target, step * (_mood == CrowdMood.Calm ? 0.4f : 2.5f));
                ApplyPose(m, _clock, step);
            }
        }

        /// <summary>
        /// Animate by rotating bones directly rather than through an Animator. At this
        /// distance a cheap procedural rotation per bone is enough.
        /// </summary>
        private void ApplyPose(Spectator s, float time, float dt)
        {
            if (s.Root == null) return;
            float t = time + s.Phase;
            float e = s.Energy;

            // Idle: the same slow breath everywhere.
            float breathe = Mathf.Sin(t * 1.3f) * 4f;
            Quaternion armL, armR, torso, neck;
            Quaternion elbowL = Quaternion.identity, elbowR = Quaternion.identity;
            float bob = 0f;

            // The mood applies to the whole crowd; only each spectator's energy and phase differ.
            switch (_mood)
            {
                case CrowdMood.Cheering:
                    // Arms up and swaying, with a little hop.
                    float sway = Mathf.Sin(t * 9f) * 20f;
                    // At zero energy the arms stay at the 78° rest angle, and at full energy they
                    // are raised.
                    armL = Quaternion.Euler(0f, 0f, Mathf.Lerp(78f, -70f + sway, e));
                    armR = Quaternion.Euler(0f, 0f, Mathf.Lerp(-78f, 70f - sway, e));
                    bob = Mathf.Max(0f, Mathf.Sin(t * 7f)) * 0.18f * e;
                    torso = Quaternion.Euler(-6f * e, breathe, 0f);
                    break;

                case CrowdMood.Excited:
                    // One arm at rest, the other punching.
                    float jab = Mathf.Max(0f, Mathf.Sin(t * 6f));
                    armL = Quaternion.Euler(0f, 0f, 78f);
                    armR = Quaternion.Euler(0f, 0f, Mathf.Lerp(-78f, 40f + jab * 30f, e));
                    elbowR = Quaternion.Euler(0f, 0f, 60f * e);
                    bob = jab * 0.05f * e;
                    torso = Quaternion.Euler(8f * e, breathe, 0f);
                    break;

                case CrowdMood.Shock:
                    // Hands to the head, leaning back.
                    armL = Quaternion.Euler(0f, 40f * e, Mathf.Lerp(78f, -30f, e));
                    armR = Quaternion.Euler(0f, -40f * e, Mathf.Lerp(-78f, 30f, e));
                    elbowL = Quaternion.Euler(0f, 0f, -110f * e);
                    elbowR = Quaternion.Euler(0f, 0f, 110f * e);
                    torso = Quaternion.Euler(-12f * e, 0f, 0f);
                    break;

                default: // calm: arms at rest, still breathing
                    float rest = Mathf.Sin(t * 0.9f) * 5f;
                    armL = Quaternion.Euler(rest, 0f, 78f);
                    armR = Quaternion.Euler(-rest, 0f, -78f);
                    torso = Quaternion.Euler(Mathf.Sin(t * 0.7f) * 2f, breathe, 0f);
                    break;
            }

            // Head tracks the focus point, within limits.
            Vector3 toFocus = _focus - s.Root.position;
            // Bearing is measured from the spectator's own forward, which includes its seat
            // jitter.
            float bearing = Vector3.SignedAngle(s.Root.forward, Vector3.ProjectOnPlane(toFocus, Vector3.up), Vector3.up);
            // Pitch is 0.6 of the angle between the focus and the horizontal, negated and clamped
            // to −25°–0°, so it never goes positive. Yaw is limited to ±45°.
            neck = Quaternion.Euler(Mathf.Clamp(-Vector3.Angle(Vector3.ProjectOnPlane(toFocus, Vector3.up), toFocus) * 0.6f, -25f, 0f),
                                    Mathf.Clamp(bearing, -45f, 45f), 0f);

            if (s.ArmL != null) s.ArmL.localRotation = armL;
            if (s.ArmR != null) s.ArmR.localRotation = armR;
            if (s.ElbowL != null) s.ElbowL.localRotation = elbowL;
            if (s.ElbowR != null) s.ElbowR.localRotation = elbowR;
            if (s.Torso != null) s.Torso.localRotation = torso;
            if (s.Neck != null) s.Neck.localRotation = neck;

            // The hop is always measured from BasePos, so the bob never accumulates.
            s.Root.position = s.BasePos + Vector3.up * bob;
        }

        private class Spectator
        {
            public Transform Root;
            public Transform Hip, Torso, Neck, ArmL, ArmR, ElbowL, ElbowR;
            public Vector3 BasePos;
            public Quaternion BaseRot;
            public float Phase;
            public float Energy;
            public int Row;
            public bool Near;
        }

        private class Template
        {
            public string Name;
            public GameObject Prefab;
            public Transform Armature;
            public SkinnedMeshRenderer[] BodyLods;
            public List<KeyValuePair<GameObject, PropItemData>> Props = new List<KeyValuePair<GameObject, PropItemData>>();
            public Dictionary<UnitRig.GearType, string[]> GearBones = new Dictionary<UnitRig.GearType, string[]>();
            public Mesh EyeWhite, EyePupil;
            public Material[] EyeWhiteMats, EyePupilMats;
            public Vector3 EyeWhiteScale = Vector3.one, EyePupilScale = Vector3.one, EyePupilOffset;
            public Quaternion EyeWhiteRot = Quaternion.identity, EyePupilRot = Quaternion.identity;
            public List<Pose> Eyes = new List<Pose>();
            public float Size = 1f;
        }

        /// <summary>The parent each main bone is attached to in the cloned rig.</summary>
        private static readonly Dictionary<string, string> Parent = new Dictionary<string, string>
        {
            { "M_Torso", "M_Hip" }, { "M_Neck", "M_Torso" },
            { "M_Arm_Left", "M_Torso" }, { "M_Arm_Right", "M_Torso" },
            { "M_Elbow_Left", "M_Arm_Left" }, { "M_Elbow_Right", "M_Arm_Right" },
            { "M_Leg_Left", "M_Hip" }, { "M_Leg_Right", "M_Hip" },
            { "M_Knee_Left", "M_Leg_Left" }, { "M_Knee_Right", "M_Leg_Right" },
        };

        private static readonly Color[] ClothColours =
        {
            new Color(0.88f, 0.84f, 0.74f), new Color(0.55f, 0.40f, 0.28f),
            new Color(0.78f, 0.62f, 0.32f), new Color(0.47f, 0.52f, 0.32f),
            new Color(0.40f, 0.48f, 0.60f), new Color(0.58f, 0.58f, 0.56f),
            new Color(0.66f, 0.42f, 0.32f), new Color(0.33f, 0.45f, 0.44f),
        };
        private static readonly Dictionary<long, Material> ClothCache = new Dictionary<long, Material>();
    }
}
