/*
 * Builds a circular stadium as generated geometry around the point where a downward ray from high
 * above the world origin meets the ground, and takes it down again. Build records Center and
 * Radius and places one root object at that point. The Build* methods fill four MeshBuilders in
 * local coordinates through the polar helper P, and Add turns each builder into a child mesh that
 * it also tracks in Owned. The public Stands and Gates lists and the derived OuterRadius and
 * TopHeight come from the same constants that shape the geometry. Clear reverses all of this, and
 * Build calls it first, so building again replaces the old arena.
 */
using System.Collections.Generic;
using GladiatorManager.Core;
using UnityEngine;

namespace GladiatorManager.Arena
{
    /// <summary>
    /// The arena, built the moment a match starts and torn down with it.
    ///
    /// It stands at the centre of the map, on the ground found straight below
    /// the origin.  A sand floor, a ring wall, terraced stands, two gates and a
    /// colonnade at the crest of the stands are all generated here.  The map's
    /// own circular boundary quad is switched off while the arena is up.
    ///
    /// Everything uses one vertex-colour material taken from the game's own
    /// shaders, so there are no textures.
    /// </summary>
    internal static class GladiatorArena
    {
        /// <summary>Terraced tiers of seating behind the wall, like a real stadium.</summary>
        public const int Tiers = 8;

        /// <summary>
        /// Radial thickness of the ring wall, in metres; the first tier of seats starts this far
        /// outside the sand's edge.
        /// </summary>
        public const float WallThickness = 0.9f;

        /// <summary>
        /// Height of the wall face; courses are laid half a metre at a time up to this value, and
        /// the capstone sits above it up to 3.38 m.
        /// </summary>
        public const float WallHeight = 3.2f;

        /// <summary>Depth and rise of each tier of seats.</summary>
        public const float TierDepth = 1.15f;
        /// <summary>
        /// Each tier stands this much above the one before, starting at 3.5 m, so eight tiers top
        /// out at 3.5 + 0.7 × 7 = 8.4 m.
        /// </summary>
        public const float TierRise = 0.7f;

        /// <summary>
        /// Number of angular slices used for every ring (sand, wall, stands, cornice); each slice
        /// spans 360 / 96 = 3.75 degrees.
        /// </summary>
        const int Segments = 96;

        /// <summary>
        /// Parent of every generated object; its being non-null is what Built reports, and
        /// destroying it removes all child objects at once.
        /// </summary>
        static GameObject _root;

        /// <summary>
        /// The map's own circular boundary quad, switched off while the arena is
        /// up and switched back on when it is torn down.
        /// </summary>
        static Renderer _hiddenGrid;

        /// <summary>
        /// Created once by Material and kept across Clear and later builds, so every arena reuses
        /// the same material.
        /// </summary>
        static Material _mat;

        public static bool Built { get { return _root != null; } }

        /// <summary>World-space centre of the sand (the map's arena centre).</summary>
        public static Vector3 Center { get; private set; }

        /// <summary>Radius of the sand, where the fighters stand.</summary>
        public static float Radius { get; private set; }

        /// <summary>Outer radius of the stands, where the colonnade stands.</summary>
        public static float OuterRadius { get { return Radius + WallThickness + TierDepth * Tiers; } }

        /// <summary>Height of the top tier of seats above the sand.</summary>
        public static float TopHeight { get { return 3.5f + TierRise * (Tiers - 1); } }

        /// <summary>
        /// Number of child meshes given a MeshCollider; Build sets it to match its two Add calls
        /// with collider true, the wall and the stands.
        /// </summary>
        public static int WallColliders { get; private set; }
        public static GameObject Root { get { return _root; } }

        /// <summary>
        /// One entry per tier, innermost first, filled by BuildStands with each tier's inner
        /// radius, depth and seat height in the arena's local frame.
        /// </summary>
        public static readonly List<StandTier> Stands = new List<StandTier>();
        /// <summary>
        /// World positions of the gate feet, at 0 and 180 degrees, filled by BuildGates; unlike the
        /// mesh vertices these have Center added.
        /// </summary>
        public static readonly List<Vector3> Gates = new List<Vector3>();
        /// <summary>
        /// Meshes made in code are not freed when the object using them is destroyed, so they are
        /// kept here for Clear to destroy.
        /// </summary>
        static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();

        /// <summary>
        /// Base colours; the Build methods vary their brightness per face with Vary and Noise
        /// rather than using them flat.
        /// </summary>
        static readonly Color SandC = new Color(0.86f, 0.73f, 0.50f);
        static readonly Color StoneC = new Color(0.66f, 0.60f, 0.52f);
        static readonly Color StoneDark = new Color(0.45f, 0.40f, 0.35f);
        static readonly Color StoneLight = new Color(0.80f, 0.75f, 0.66f);

        /// <summary>
        /// Build the arena around the centre of the current map.  The map's own
        /// boundary quad is switched off here and back on in <see cref="Clear"/>.
        /// </summary>
        public static bool Build(float radius)
        {
            // Clearing first removes any previous arena and re-enables the boundary renderer
            // before it is looked up again below.
            Clear();

            RaycastHit hit;
            // The ray starts 200 m up and reaches 500 m, so ground is found down to 300 m below
            // zero; on a miss nothing is created and false is returned.
            if (!Physics.Raycast(new Vector3(0f, 200f, 0f), Vector3.down, out hit, 500f))
            {
                Log.Warn("[Arena] no ground at the map centre");
                return false;
            }

            Center = hit.point;
            Radius = radius;

            // Child meshes are built around the local origin and parented without keeping world
            // position, so placing the root here moves the whole arena onto the ground point.
            _root = new GameObject("GM_Arena");
            _root.transform.position = Center;

            // The boundary is found by object name; if no such object or Renderer exists,
            // _hiddenGrid stays null and Clear has nothing to re-enable.
            GameObject circle = GameObject.Find("Circle");
            _hiddenGrid = circle != null ? circle.GetComponent<Renderer>() : null;
            if (_hiddenGrid != null) _hiddenGrid.enabled = false;

            MeshBuilder sand = new MeshBuilder();
            BuildSand(sand);

            MeshBuilder wall = new MeshBuilder();
            BuildWall(wall);

            MeshBuilder stands = new MeshBuilder();
            BuildStands(stands);

            // Gates and colonnade share one builder, so they end up in a single mesh with no
            // collider.
            MeshBuilder decor = new MeshBuilder();
            BuildGates(decor);
            BuildColonnade(decor);

            // Only the wall and stands get colliders; the sand and decor are visual only.
            Add("Sand", sand, false);
            Add("Wall", wall, true);
            Add("Stands", stands, true);
            Add("Decor", decor, false);
            WallColliders = 2;

            // Count is the number of triangle indices, so the summed counts divided by three give
            // triangles.
            Log.Info(string.Format("[Arena] built: centre {0}, sand radius {1}, {2} stand rows up to {3:F1} m, " +
                                    "outer radius {4:F1} m; {5} triangles",
                                    Center, Radius, Tiers, TopHeight, OuterRadius,
                                    (sand.Count + wall.Count + stands.Count + decor.Count) / 3));
            return true;
        }

        /// <summary>Tear the current arena down, with no match behind it.</summary>
        public static void Clear()
        {
            // Destroy is deferred to the end of the frame, but clearing the reference now makes
            // Built false at once.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;

            // The boundary renderer is switched back on only when Build had found one.
            if (_hiddenGrid != null) _hiddenGrid.enabled = true;
            _hiddenGrid = null;

            // Null entries are skipped because Unity objects already destroyed elsewhere compare
            // equal to null.
            for (int i = 0; i < Owned.Count; i++)
                if (Owned[i] != null) UnityEngine.Object.Destroy(Owned[i]);
            Owned.Clear();

            // Emptied so callers reading these lists between matches see no tiers or gates from
            // the last arena.
            Stands.Clear();
            Gates.Clear();
        }

        /// <summary>
        /// The shared material, found on one of the game's own renderers so it is
        /// the exact shader the game's geometry uses, with lookups by name as a
        /// fallback.
        /// </summary>
        public static Material Material()
        {
            // The material is cached, so the renderer search below runs only on the first call.
            if (_mat != null) return _mat;

            Shader ours = null;
            // Taking the shader from a live renderer reuses the instance the scene already has
            // loaded; the first match ends the search.
            Renderer[] rs = UnityEngine.Object.FindObjectsOfType<Renderer>();
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i].sharedMaterial == null || rs[i].sharedMaterial.shader == null) continue;
                if (rs[i].sharedMaterial.shader.name == "TFBG/SimpleVertexColor") { ours = rs[i].sharedMaterial.shader; break; }
            }
            // Each name lookup runs only when the one before returns null, ending with the
            // built-in Standard shader.
            if (ours == null)
                ours = Shader.Find("TFBG/SimpleVertexColor") ?? Shader.Find("TFBG/SimpleVertexColorUnit") ?? Shader.Find("Standard");

            _mat = new Material(ours);
            _mat.name = "GM_ArenaVertexColour";
            return _mat;
        }

        /// <summary>
        /// Wraps one builder's triangles in a child of _root named after the part, with the shared
        /// material and, when asked, a MeshCollider on the same mesh.
        /// </summary>
        static void Add(string name, MeshBuilder b, bool collider)
        {
            GameObject go = new GameObject("GM_Arena_" + name);
            // Passing false keeps the local transform at zero, so the child sits exactly on the
            // root and the locally built vertices land around Center.
            go.transform.SetParent(_root.transform, false);
            go.layer = 9;

            Mesh mesh = b.ToMesh("GM_Arena_" + name);
            // Recorded as soon as it exists so Clear can free it, separately from the GameObject
            // that displays it.
            Owned.Add(mesh);

            MeshFilter f = go.AddComponent<MeshFilter>();
            f.sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Material();

            if (collider)
            {
                MeshCollider c = go.AddComponent<MeshCollider>();
                c.sharedMesh = mesh;
            }
        }

        /// <summary>
        /// Converts polar coordinates to a local point: angle in radians from +X toward +Z, r from
        /// the centre, y as height; P(0, 5, 1) is (5, 1, 0).
        /// </summary>
        static Vector3 P(float angle, float r, float y)
        {
            return new Vector3(Mathf.Cos(angle) * r, y, Mathf.Sin(angle) * r);
        }

        /// <summary>Cheap value variation so big quads do not read as flat colour.</summary>
        static float Noise(float x, float y)
        {
            // Samples smooth Perlin noise at scaled and shifted inputs, so neighbouring faces get
            // close but different values, roughly between 0 and 1.
            return Mathf.PerlinNoise(x * 0.37f + 11.3f, y * 0.37f + 7.1f);
        }

        static Color Vary(Color c, float n, float amount)
        {
            // Maps noise in 0..1 to a brightness factor between 1 − amount and 1 + amount; with
            // amount 0.06, n = 0.75 gives k = 1.03 and n = 0.25 gives 0.97.
            float k = 1f + (n - 0.5f) * 2f * amount;
            // Each channel is clamped to 0..1 after scaling, and alpha is forced to 1.
            return new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), 1f);
        }

        /// <summary>A flat disc of sand in ten rings, with faint raked bands.</summary>
        static void BuildSand(MeshBuilder b)
        {
            // The sand sits 2 cm above the ground point so it stays clear of the terrain surface
            // at Center.
            float y = 0.02f;
            for (int ring = 0; ring < 10; ring++)
            {
                // Ten rings of equal width; with radius 20, ring 3 runs from 6 m to 8 m.
                float r0 = Radius * ring / 10f;
                float r1 = Radius * (ring + 1) / 10f;
                for (int i = 0; i < Segments; i++)
                {
                    float a0 = i * Mathf.PI * 2f / Segments;
                    float a1 = (i + 1) * Mathf.PI * 2f / Segments;
                    Vector3 mid = P((a0 + a1) * 0.5f, (r0 + r1) * 0.5f, y);
                    // A sine of the ring's mid-diameter lightens or darkens every channel by up to
                    // 0.03, alternating with distance from the centre to form the raked bands.
                    float rake = Mathf.Sin((r0 + r1) * 2.2f) * 0.03f;
                    Color c = Vary(SandC, Noise(mid.x * 3f, mid.z * 3f), 0.06f);
                    c = new Color(c.r + rake, c.g + rake, c.b + rake, 1f);
                    // Rings whose mid radius lies within WallThickness of 3 m are darkened by 7%;
                    // with radius 20 the rings are 2 m wide with mid radii 1, 3, 5 and so on, so
                    // only the 2–4 m ring qualifies.
                    if (Mathf.Abs((r0 + r1) * 0.5f - 3f) < WallThickness) c *= 0.93f;

                    // The innermost ring has no inner edge, so it is a fan of triangles meeting at
                    // the centre; every other ring is a band of quads.
                    if (ring == 0)
                        b.Tri(P(a0, r1, y), P(0f, 0f, y), P(a1, r1, y), c);
                    else
                        b.Quad(P(a0, r0, y), P(a1, r0, y), P(a1, r1, y), P(a0, r1, y), c);
                }
            }
        }

        /// <summary>The ring wall round the sand, in half-metre courses with a capstone.</summary>
        static void BuildWall(MeshBuilder b)
        {
            float inner = Radius;
            float outer = Radius + WallThickness;
            // ceil(3.2 / 0.5) = 7 courses; the Min below cuts the seventh short to run from 3.0 to
            // 3.2 m.
            int courses = Mathf.CeilToInt(WallHeight / 0.5f);

            for (int i = 0; i < Segments; i++)
            {
                float a0 = i * Mathf.PI * 2f / Segments;
                float a1 = (i + 1) * Mathf.PI * 2f / Segments;

                for (int l = 0; l < courses; l++)
                {
                    float y0 = l * 0.5f;
                    float y1 = Mathf.Min(WallHeight, (l + 1) * 0.5f);
                    // The bottom course is always dark stone; the l % 2 term shifts the noise on
                    // alternate courses so their blocks do not line up.
                    Color col = l == 0 ? StoneDark : Vary(StoneC, Noise(i * 1.7f + l % 2 * 0.5f, l * 3.1f), 0.12f);
                    // Only the inner face of each course, toward the sand, is drawn.
                    b.Quad(P(a1, inner, y0), P(a1, inner, y1), P(a0, inner, y1), P(a0, inner, y0), col);
                }

                float capBottom = WallHeight;
                // The capstone runs from 3.2 to 3.38 m and overhangs the wall face by 0.12 m
                // toward the sand; its three quads are the overhanging front, the top out to the
                // outer radius, and the dark underside of the overhang.
                float capTop = 3.38f;
                float capInner = inner - 0.12f;
                Color light = Vary(StoneLight, Noise(i, 9f), 0.05f);
                b.Quad(P(a1, capInner, capBottom), P(a1, capInner, capTop), P(a0, capInner, capTop), P(a0, capInner, capBottom), light);
                b.Quad(P(a0, capInner, capTop), P(a1, capInner, capTop), P(a1, outer, capTop), P(a0, outer, capTop), light);
                b.Quad(P(a0, capInner, capBottom), P(a0, inner, capBottom), P(a1, inner, capBottom), P(a1, capInner, capBottom), StoneDark);
            }
        }

        /// <summary>Terraced tiers of seats behind the wall, closed by an outer wall with windows.</summary>
        static void BuildStands(MeshBuilder b)
        {
            // Cleared here too, so the list holds exactly one entry per tier even if this runs
            // without Clear.
            Stands.Clear();
            // Starts at the capstone's top, so the first riser climbs from the wall cap to the
            // first tier.
            float below = 3.38f;

            for (int tier = 0; tier < Tiers; tier++)
            {
                // With radius 20, tier 0 spans 20.9–22.05 m at 3.5 m high and tier 7 spans
                // 28.95–30.1 m at 8.4 m, ending exactly at OuterRadius.
                float r0 = Radius + WallThickness + tier * TierDepth;
                float r1 = r0 + TierDepth;
                float top = 3.5f + tier * TierRise;
                Stands.Add(new StandTier { Radius = r0, Depth = TierDepth, Height = top });

                for (int i = 0; i < Segments; i++)
                {
                    float a0 = i * Mathf.PI * 2f / Segments;
                    float a1 = (i + 1) * Mathf.PI * 2f / Segments;
                    // Risers alternate between plain stone and a brightened dark stone from tier
                    // to tier.
                    Color riser = Vary(tier % 2 == 0 ? StoneC : StoneDark * 1.2f, Noise(i * 0.9f, tier * 5f), 0.08f);
                    b.Quad(P(a1, r0, below), P(a1, r0, top), P(a0, r0, top), P(a0, r0, below), riser);

                    // A 0.25 m light strip marks each tier's front edge; the seat surface
                    // continues from there to r1.
                    float lip = r0 + 0.25f;
                    b.Quad(P(a0, r0, top), P(a1, r0, top), P(a1, lip, top), P(a0, lip, top), StoneLight);
                    b.Quad(P(a0, lip, top), P(a1, lip, top), P(a1, r1, top), P(a0, r1, top), Vary(StoneC, Noise(i * 2.3f, tier * 1.7f), 0.06f));
                }
                // The next riser starts at this tier's height, so risers stack without gaps.
                below = top;
            }

            float outer = OuterRadius;
            // The outer wall rises 1.2 m above the top tier, and BuildColonnade stands its columns
            // at this same height.
            float crown = TopHeight + 1.2f;
            for (int i = 0; i < Segments; i++)
            {
                float a0 = i * Mathf.PI * 2f / Segments;
                float a1 = (i + 1) * Mathf.PI * 2f / Segments;
                Color stone = Vary(StoneC, Noise(i * 1.3f, 40f), 0.1f);
                // Three quads per slice: the inner face above the top tier, the outside facade 0.6
                // m further out from 0.5 m below ground to the crown, and the cap joining them.
                b.Quad(P(a1, outer, below), P(a1, outer, crown), P(a0, outer, crown), P(a0, outer, below), stone);
                b.Quad(P(a0, outer + 0.6f, -0.5f), P(a0, outer + 0.6f, crown), P(a1, outer + 0.6f, crown), P(a1, outer + 0.6f, -0.5f), stone * 0.9f);
                b.Quad(P(a0, outer, crown), P(a1, outer, crown), P(a1, outer + 0.6f, crown), P(a0, outer + 0.6f, crown), StoneLight);

                // Every second slice gets a dark window 1.2 m tall; half is 32% of the slice
                // angle, so the window covers 64% of the slice, set 2 cm in front of the wall face
                // as seen from the stands.
                if (i % 2 == 0)
                {
                    float mid = (a0 + a1) * 0.5f;
                    float half = (a1 - a0) * 0.32f;
                    b.Quad(P(mid + half, outer - 0.02f, crown - 1.6f), P(mid + half, outer - 0.02f, crown - 0.4f),
                           P(mid - half, outer - 0.02f, crown - 0.4f), P(mid - half, outer - 0.02f, crown - 1.6f), StoneDark * 0.55f);
                }
            }
        }

        /// <summary>Two barred, arched gates in the wall facing each other, flanked by banners.</summary>
        static void BuildGates(MeshBuilder b)
        {
            Gates.Clear();
            // Two gates on opposite sides of the sand, at +X and −X from the centre.
            foreach (float degrees in new float[] { 0f, 180f })
            {
                float angle = degrees * Mathf.Deg2Rad;
                // Set 3 cm inside the wall face so the gate geometry lies in front of the stone
                // courses.
                float r = Radius - 0.03f;
                // inward points toward the centre and side runs along the wall; inward is passed
                // as the facing vector so every gate face turns toward the sand.
                Vector3 inward = -new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 side = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                Vector3 foot = P(angle, r, 0f);
                // Stored in world space by adding Center, while foot itself stays local for the
                // mesh.
                Gates.Add(Center + foot);

                Color dark = new Color(0.08f, 0.06f, 0.05f);
                // The dark opening is 2.8 m wide, ±1.4 m along side, and 2.1 m high.
                b.QuadF(foot - side * 1.4f, foot - side * 1.4f + Vector3.up * 2.1f, foot + side * 1.4f + Vector3.up * 2.1f, foot + side * 1.4f, dark, inward);

                const int archSteps = 10;
                // Ten slices of a half-ellipse above the opening: the dark fill reaches 1.4 × 0.7
                // = 0.98 m above 2.1 m, and a ring of stones 1.7 m wide and 1.28 m high surrounds
                // it, alternating light and plain colour per slice.
                for (int l = 0; l < archSteps; l++)
                {
                    float t0 = Mathf.PI * l / archSteps;
                    float t1 = Mathf.PI * (l + 1) / archSteps;
                    Vector3 in0 = foot + Vector3.up * 2.1f + side * Mathf.Cos(t0) * 1.4f + Vector3.up * Mathf.Sin(t0) * 1.4f * 0.7f;
                    Vector3 in1 = foot + Vector3.up * 2.1f + side * Mathf.Cos(t1) * 1.4f + Vector3.up * Mathf.Sin(t1) * 1.4f * 0.7f;
                    b.TriF(foot + Vector3.up * 2.1f, in1, in0, dark, inward);

                    // The stone ring is pulled 2 cm further inward than the dark fill so it draws
                    // over it.
                    Vector3 out0 = foot + inward * 0.02f + Vector3.up * 2.1f + side * Mathf.Cos(t0) * 1.7f + Vector3.up * Mathf.Sin(t0) * 1.28f;
                    Vector3 out1 = foot + inward * 0.02f + Vector3.up * 2.1f + side * Mathf.Cos(t1) * 1.7f + Vector3.up * Mathf.Sin(t1) * 1.28f;
                    b.QuadF(in0 + inward * 0.02f, out0, out1, in1 + inward * 0.02f, l % 2 == 0 ? StoneLight : StoneC, inward);
                }

                // Pillars at ±1.58 m, 2.1 m tall and centred at half that height so they stand on
                // the sand.
                b.Box(foot - side * 1.58f + inward * 0.12f + Vector3.up * 2.1f * 0.5f, side, inward, new Vector3(0.36f, 2.1f, 0.24f), StoneLight);
                b.Box(foot + side * 1.58f + inward * 0.12f + Vector3.up * 2.1f * 0.5f, side, inward, new Vector3(0.36f, 2.1f, 0.24f), StoneLight);

                Color iron = new Color(0.25f, 0.24f, 0.24f);
                // Nine vertical bars 0.3 m apart from −1.2 to 1.2 m, 2.5 m tall standing on the
                // sand, then three cross bars at 0.65, 1.3 and 1.95 m, each set slightly inward of
                // the opening.
                for (int t = -4; t <= 4; t++)
                    b.Box(foot + side * (t * 0.3f) + inward * 0.06f + Vector3.up * 1.25f, side, inward, new Vector3(0.06f, 2.5f, 0.06f), iron);
                for (int u = 1; u <= 3; u++)
                    b.Box(foot + inward * 0.08f + Vector3.up * (u * 0.65f), side, inward, new Vector3(2.8f, 0.06f, 0.05f), iron);

                // A red banner on each side at ±2.2 m, hanging from 3.1 m: a 0.9 × 1.6 m panel
                // with a point reaching 2.1 m below the top, and a gold patch 1 cm in front of it.
                foreach (float x in new float[] { -2.2f, 2.2f })
                {
                    Vector3 top = foot + side * x + inward * 0.05f + Vector3.up * 3.1f;
                    Color red = new Color(0.62f, 0.1f, 0.1f);
                    b.QuadF(top - side * 0.45f - Vector3.up * 1.6f, top - side * 0.45f, top + side * 0.45f, top + side * 0.45f - Vector3.up * 1.6f, red, inward);
                    b.TriF(top - side * 0.45f - Vector3.up * 1.6f, top + side * 0.45f - Vector3.up * 1.6f, top - Vector3.up * 2.1f, red, inward);
                    b.QuadF(top - side * 0.15f - Vector3.up * 1f + inward * 0.01f, top - side * 0.15f - Vector3.up * 0.5f + inward * 0.01f,
                            top + side * 0.15f - Vector3.up * 0.5f + inward * 0.01f, top + side * 0.15f - Vector3.up * 1f + inward * 0.01f,
                            new Color(0.9f, 0.72f, 0.25f), inward);
                }
            }
        }

        /// <summary>A ring of columns with banners at the crest of the stands, under a cornice.</summary>
        static void BuildColonnade(MeshBuilder b)
        {
            // The columns stand 0.1 m inside OuterRadius, at the height of the outer wall's crown.
            float r = OuterRadius - 0.1f;
            float y = TopHeight + 1.2f;
            // 32 columns, 11.25 degrees apart, each 2.8 m tall with a 0.2 m capital above it.
            const int columns = 32;
            Color[] banners =
            {
                new Color(0.62f, 0.1f, 0.1f), new Color(0.85f, 0.65f, 0.2f), new Color(0.2f, 0.25f, 0.55f)
            };

            for (int i = 0; i < columns; i++)
            {
                float angle = i * Mathf.PI * 2f / columns;
                Vector3 inward = -new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 side = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                Vector3 foot = P(angle, r, y);
                b.Box(foot + Vector3.up * 1.4f, side, inward, new Vector3(0.45f, 2.8f, 0.45f), StoneLight);
                b.Box(foot + Vector3.up * 2.9f, side, inward, new Vector3(0.7f, 0.2f, 0.7f), StoneC);

                // Odd columns carry a banner, 16 in all; i / 2 % 3 cycles the colours, so columns
                // 1, 3, 5 and 7 get red, gold, blue and red.
                if (i % 2 == 1)
                {
                    // Hung 0.4 m inward of the column centre, in front of it as seen from the
                    // sand.
                    Vector3 top = foot + inward * 0.4f + Vector3.up * 2.6f;
                    Color c = banners[i / 2 % banners.Length];
                    b.QuadF(top - side * 0.5f - Vector3.up * 2.2f, top - side * 0.5f, top + side * 0.5f, top + side * 0.5f - Vector3.up * 2.2f, c, inward);
                    b.TriF(top - side * 0.5f - Vector3.up * 2.2f, top + side * 0.5f - Vector3.up * 2.2f, top - Vector3.up * 2.7f, c, inward);
                }
            }

            // The cornice runs from 3 to 3.5 m above the column feet, its face 0.4 m inside the
            // column line and its top reaching 0.7 m outside it.
            for (int i = 0; i < Segments; i++)
            {
                float a0 = i * Mathf.PI * 2f / Segments;
                float a1 = (i + 1) * Mathf.PI * 2f / Segments;
                float y0 = y + 3f;
                float y1 = y + 3.5f;
                b.Quad(P(a1, r - 0.4f, y0), P(a1, r - 0.4f, y1), P(a0, r - 0.4f, y1), P(a0, r - 0.4f, y0), StoneC);
                b.Quad(P(a0, r - 0.4f, y1), P(a1, r - 0.4f, y1), P(a1, r + 0.7f, y1), P(a0, r + 0.7f, y1), StoneLight);
            }
        }
    }
}
