/*
 * Supplies a Mesh for each Organ to the X-ray viewer, taking it from a prebuilt asset bundle when
 * possible and otherwise sculpting one procedurally. Get is the single entry point: it checks the
 * cache, then FromBundle, then Build. Each of Build's organ builders deforms a subdivided
 * icosphere, may append vessel tubes with Tube, and hands the result to Facet, which colours each
 * triangle through Shade and Noise. The bundle is opened lazily on the first cache miss and is
 * never retried, so the static fields Cache, _bundle, _bundleTried and Source hold for the whole
 * process. ExportObj goes through Get, so exporting also fills the cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using UnityEngine;

namespace GladiatorManager.Cinematic
{
    // The org-model viewer's organ meshes, loaded from a prebuilt asset bundle and built from the
    // procedural organ generators on any failure.
    internal static class OrganMeshes
    {
        /// <summary>
        /// Keyed by organ; an entry is replaced only when the stored mesh has been destroyed.
        /// </summary>
        private static readonly Dictionary<Organ, Mesh> Cache = new Dictionary<Organ, Mesh>();

        private static AssetBundle _bundle;     // the prebuilt organ models, null = use the generators
        /// <summary>
        /// Set before the load attempt, so a missing or failing bundle is probed only once.
        /// </summary>
        private static bool _bundleTried;

        /// <summary>
        /// Stays "generated" unless the bundle opens, after which it reads "AssetBundle " followed
        /// by the bundle's path.
        /// </summary>
        public static string Source = "generated";

        // The mesh for an organ: the prebuilt gladiator_anatomy bundle when it is present and loads,
        // otherwise the procedural generators. Each organ's mesh is cached once built.
        public static Mesh Get(Organ o)
        {
            // Unity's overloaded null comparison treats a destroyed Mesh as null, so a destroyed
            // cached mesh is rebuilt rather than returned.
            if (Cache.TryGetValue(o, out var m) && m != null) return m;
            // The bundle wins whenever it holds a prefab with a MeshFilter for this organ; organs
            // absent from it still get a generated mesh, so the two sources can mix.
            m = FromBundle(o) ?? Build(o);
            Cache[o] = m;
            return m;
        }

        // Loads the organ's prefab, named after the organ, from the prebuilt asset bundle.
        // Null on any failure, which makes the caller fall back to the generators.
        private static Mesh FromBundle(Organ o)
        {
            try
            {
                if (!_bundleTried)
                {
                    _bundleTried = true;
                    // gladiator_anatomy ships in the mod folder.
                    string path = Path.Combine(Mod.PluginDir ?? "", "gladiator_anatomy");
                    // With a null plugin directory the path is just the bare file name, resolved
                    // against the current directory.
                    if (File.Exists(path)) _bundle = AssetBundle.LoadFromFile(path);
                    if (_bundle != null) { Source = "AssetBundle " + path; Log.Info("[XRay] organ models from " + Source); }
                }
                if (_bundle == null) return null;
                // The asset name is the enum member's name, e.g. Organ.LungL looks up "LungL".
                var prefab = _bundle.LoadAsset<GameObject>(o.ToString());
                var mf = prefab != null ? prefab.GetComponentInChildren<MeshFilter>() : null;
                return mf != null ? mf.sharedMesh : null;
            }
            catch (Exception e)
            {
                Log.Error("[XRay] organ bundle failed, using generated models", e);
                // An exception while loading any one organ discards the bundle for all later calls
                // too, because _bundleTried stays true.
                _bundle = null;
                return null;
            }
        }

        /// <summary>
        /// Goes through Get, so asking for the count builds and caches the mesh if needed.
        /// </summary>
        public static int Triangles(Organ o) => Get(o).triangles.Length / 3;

        // ---------------------------------------------------------- primitives

        // Icosphere via edge midpoints, projected to the unit sphere.
        private static void Icosphere(int subdivisions, out List<Vector3> v, out List<int> t)
        {
            // p is the golden ratio; the twelve points (±1, ±p, 0) and their cyclic permutations
            // are the corners of a regular icosahedron, normalised onto the unit sphere below.
            float p = (1f + Mathf.Sqrt(5f)) / 2f;
            v = new List<Vector3> {
                new Vector3(-1,p,0), new Vector3(1,p,0), new Vector3(-1,-p,0), new Vector3(1,-p,0),
                new Vector3(0,-1,p), new Vector3(0,1,p), new Vector3(0,-1,-p), new Vector3(0,1,-p),
                new Vector3(p,0,-1), new Vector3(p,0,1), new Vector3(-p,0,-1), new Vector3(-p,0,1)};
            for (int i = 0; i < v.Count; i++) v[i] = v[i].normalized;
            t = new List<int> {
                0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1};
            // Each pass splits every triangle into four, so faces grow as 20·4^n and vertices as
            // 10·4^n+2: level 2 gives 320 faces and 162 vertices, level 3 gives 1280 and 642.
            for (int s = 0; s < subdivisions; s++)
            {
                var mid = new Dictionary<long, int>();
                var nt = new List<int>();
                // Local copy of the out parameter, because a lambda cannot capture an out
                // parameter.
                var verts = v;
                Func<int, int, int> Mid = (a, b) =>
                {
                    // Packs the smaller index into the high 32 bits and the larger into the low
                    // bits, so (a,b) and (b,a) share a key and the two triangles on an edge reuse
                    // one midpoint; e.g. (5,2) gives (2<<32)|5.
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (mid.TryGetValue(key, out int m)) return m;
                    verts.Add(((verts[a] + verts[b]) * 0.5f).normalized);
                    mid[key] = verts.Count - 1;
                    return verts.Count - 1;
                };
                for (int i = 0; i < t.Count; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                    // Three corner triangles plus the central one, each keeping the parent's
                    // winding order.
                    nt.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
                }
                t = nt;
            }
        }

        // Coherent value noise in [0..1].
        private static float Noise(Vector3 p, float f, float seed)
        {
            // Each PerlinNoise sample is weighted by half, so the sum stays in the range of one
            // sample; the seed shifts the sampling window so organs with different seeds get
            // different patterns.
            return Mathf.PerlinNoise(p.x * f + seed, p.y * f + seed * 0.7f) * 0.5f
                 + Mathf.PerlinNoise(p.z * f + seed * 1.3f, p.y * f - seed) * 0.5f;
        }

        // Flat-shaded, one colour per triangle.
        private static Mesh Facet(string name, List<Vector3> v, List<int> t, Func<Vector3, Vector3, Color> faceColor)
        {
            // Every triangle gets three fresh vertices, so the vertex count equals the index count
            // (320 triangles give 960 vertices); with nothing shared, RecalculateNormals yields
            // one normal per face and the colour is constant across it.
            var verts = new List<Vector3>(t.Count);
            var cols = new List<Color>(t.Count);
            var tri = new List<int>(t.Count);
            for (int i = 0; i < t.Count; i += 3)
            {
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                // The face normal follows the corner order and is passed, with the centroid, to
                // the colour callback.
                Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                Color col = faceColor((a + b + c) / 3f, n);
                foreach (var corner in new[] { a, b, c })
                {
                    tri.Add(verts.Count); verts.Add(corner); cols.Add(col);
                }
            }
            var m = new Mesh { name = "GM_Organ_" + name };
            m.SetVertices(verts);
            m.SetColors(cols);
            m.SetTriangles(tri, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// The brightness multiplier is 1 ± variation from the noise band, minus up to 0.18 for
        /// faces pointing down; with the default 0.12, band 0.75 and n.y = -1 give 1 + 0.06 - 0.18
        /// = 0.88. Channels clamp to [0..1] and alpha is forced to 1.
        /// </summary>
        private static Color Shade(Color baseC, Vector3 centre, Vector3 n, float seed, float variation = 0.12f)
        {
            float band = Noise(centre, 7f, seed);
            float light = 1f + (band - 0.5f) * 2f * variation
                            - Mathf.Clamp01(-n.y) * 0.18f;   // undersides darker
            return new Color(Mathf.Clamp01(baseC.r * light), Mathf.Clamp01(baseC.g * light),
                             Mathf.Clamp01(baseC.b * light), 1f);
        }

        // Tube along a polyline with varying radius, for vessels.
        private static void Tube(List<Vector3> v, List<int> t, Vector3[] path, float r0, float r1, int sides = 6)
        {
            // Appends to the caller's lists, so every index below is offset by the vertex count at
            // entry.
            int baseIdx = v.Count;
            for (int i = 0; i < path.Length; i++)
            {
                Vector3 fwd = (i < path.Length - 1 ? path[i + 1] - path[i] : path[i] - path[i - 1]).normalized;
                // The reference axis switches from up to right when a segment is nearly vertical,
                // which keeps the cross product away from zero length.
                Vector3 side = Vector3.Cross(fwd, Mathf.Abs(fwd.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 up = Vector3.Cross(side, fwd);
                // The radius goes linearly from r0 at the first path point to r1 at the last.
                float r = Mathf.Lerp(r0, r1, i / (float)(path.Length - 1));
                for (int s = 0; s < sides; s++)
                {
                    float a = s / (float)sides * Mathf.PI * 2f;
                    // One ring of `sides` vertices per path point, lying in the plane
                    // perpendicular to the local direction.
                    v.Add(path[i] + (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * r);
                }
            }
            for (int i = 0; i < path.Length - 1; i++)
                for (int s = 0; s < sides; s++)
                {
                    // Vertex s of ring i and its neighbour; the modulo wraps the last side back to
                    // vertex 0 of the ring, and c, d are the same positions on ring i+1.
                    int a = baseIdx + i * sides + s, b = baseIdx + i * sides + (s + 1) % sides;
                    int c = a + sides, d = b + sides;
                    t.AddRange(new[] { a, c, b, b, c, d });
                }
            // The far end is capped with a fan to a vertex at the last path point, the centre of
            // the last ring; the start of the tube gets no cap.
            int tipStart = baseIdx + (path.Length - 1) * sides;
            v.Add(path[path.Length - 1]);
            int tip = v.Count - 1;
            for (int s = 0; s < sides; s++) t.AddRange(new[] { tipStart + s, tip, tipStart + (s + 1) % sides });
        }

        // ------------------------------------------------------------ organs

        private static Mesh Build(Organ o)
        {
            // Any other Organ value gets the brain mesh.
            switch (o)
            {
                case Organ.Heart: return Heart();
                case Organ.LungL: return Lung(-1f);
                case Organ.LungR: return Lung(1f);
                case Organ.Liver: return Liver();
                case Organ.KidneyL: return Kidney(-1f);
                case Organ.KidneyR: return Kidney(1f);
                default: return Brain();
            }
        }

        // A heart seen from the front, apex down, great vessels up.
        private static Mesh Heart()
        {
            Icosphere(2, out var v, out var t);
            for (int i = 0; i < v.Count; i++)
            {
                Vector3 p = v[i];
                // Form: flatten front-back and tilt the apex toward the patient's left and front.
                float taper = Mathf.Clamp01(-p.y);
                p *= (1f - 0.45f * taper * taper);
                p += new Vector3(-0.35f, -0.25f, 0.2f) * taper * taper;
                p.x *= 0.92f;
                p.z *= 0.82f;
                // Inter-ventricular groove: a shallow front-back cleft along the rim.
                float groove = Mathf.Exp(-Mathf.Pow((p.x + 0.1f + p.y * 0.3f) * 6f, 2f))
                               * Mathf.Clamp01(p.z * 2f);
                p -= new Vector3(0, 0, 0.06f) * groove;
                // Surface relief.
                p *= 1f + (Noise(p, 3f, 11f) - 0.5f) * 0.08f;
                v[i] = p;
            }
            // Great vessels at the base.
            Tube(v, t, new[] { new Vector3(0.05f, 0.55f, 0.05f), new Vector3(0.08f, 0.95f, 0.02f),
                               new Vector3(-0.12f, 1.12f, -0.12f), new Vector3(-0.32f, 1.0f, -0.28f),
                               new Vector3(-0.35f, 0.7f, -0.35f) }, 0.15f, 0.12f);
            Tube(v, t, new[] { new Vector3(-0.15f, 0.5f, 0.25f), new Vector3(-0.2f, 0.85f, 0.25f),
                               new Vector3(-0.1f, 1.0f, 0.1f) }, 0.13f, 0.1f);
            Tube(v, t, new[] { new Vector3(0.35f, 0.45f, -0.1f), new Vector3(0.45f, 0.8f, -0.15f) }, 0.09f, 0.08f);

            var heart = new Color(0.72f, 0.12f, 0.14f);
            var vessel = new Color(0.55f, 0.2f, 0.35f);
            // Any face whose centroid lies above y = 0.5 takes the vessel colour, including faces
            // on the top of the heart body as well as the tubes.
            return Facet("Heart", v, t, (c, n) => Shade(c.y > 0.5f ? vessel : heart, c, n, 3f));
        }

        // An upright lung: a flattened dome seen from the patient's front, with the oblique fissure
        // as a groove and a bronchus at the hilum.
        private static Mesh Lung(float side)
        {
            // side is -1 for LungL and +1 for LungR; it mirrors the medial face, the bronchus and
            // the noise seed.
            Icosphere(2, out var v, out var t);
            for (int i = 0; i < v.Count; i++)
            {
                Vector3 p = v[i];
                p.y *= 1.45f;                       // tall
                // h runs from 0 at the equator to 1 at the apex; the lower half stays at 0 and
                // keeps its full width.
                float h = Mathf.Clamp01(p.y / 1.45f);
                p.x *= 0.62f * (1f - 0.35f * h);    // narrower toward the apex
                p.z *= 0.8f * (1f - 0.25f * h);
                // Flat medial pole: the hilum region of the inner face is pulled inward.
                float inner = -side * p.x;
                // inner is positive on the half facing the midline; those points move 55% of the
                // way toward x = 0, e.g. a left-lung x of 0.4 becomes 0.18.
                if (inner > 0) p.x += side * inner * 0.55f;
                // Notch at the hilum base.
                if (side < 0 && inner > 0 && p.y < 0.1f && p.y > -0.9f && p.z > -0.1f)
                    p.x += side * 0.18f * inner;
                // Oblique fissure groove.
                float fissure = Mathf.Exp(-Mathf.Pow((p.y + p.z * 0.6f - 0.05f) * 9f, 2f));
                p *= 1f - 0.07f * fissure;
                p *= 1f + (Noise(p, 4f, 5f + side) - 0.5f) * 0.07f;
                v[i] = p;
            }
            // Bronchus at the hilum.
            Tube(v, t, new[] { new Vector3(side * 0.05f, 0.35f, 0f), new Vector3(-side * 0.45f, 0.55f, 0f) },
                 0.1f, 0.08f);
            var lung = new Color(0.9f, 0.55f, 0.6f);
            var bronchus = new Color(0.85f, 0.78f, 0.7f);
            return Facet(side < 0 ? "LungL" : "LungR", v, t,
                         (c, n) => Shade(Mathf.Abs(c.x) < 0.2f && c.y > 0.3f && -side * c.x > 0 ? bronchus : lung, c, n, 7f + side, 0.1f));
        }

        private static Mesh Liver()
        {
            Icosphere(2, out var v, out var t);
            for (int i = 0; i < v.Count; i++)
            {
                Vector3 p = v[i];
                // Maps unit-sphere x from -1..1 onto 0..1, so the scale factors below grow from
                // the left end to the right.
                float right = (p.x + 1f) * 0.5f;     // 0 left to 1 right
                p.x *= 1.35f;
                p.y *= Mathf.Lerp(0.35f, 0.85f, right);   // right lobe deepest vertically
                p.z *= Mathf.Lerp(0.55f, 0.9f, right);
                if (p.y < -0.15f) p.y = -0.15f - (p.y + 0.15f) * 0.25f; // flattened underside
                // Groove on the left side.
                float groove = Mathf.Exp(-Mathf.Pow((p.x + 0.15f) * 7f, 2f)) * Mathf.Clamp01(p.z * 3f);
                p.y -= 0.12f * groove;
                p *= 1f + (Noise(p, 3f, 21f) - 0.5f) * 0.06f;
                v[i] = p;
            }
            var liver = new Color(0.48f, 0.13f, 0.1f);
            return Facet("Liver", v, t, (c, n) => Shade(liver, c, n, 21f));
        }

        private static Mesh Kidney(float side)
        {
            Icosphere(2, out var v, out var t);
            for (int i = 0; i < v.Count; i++)
            {
                Vector3 p = v[i];
                p.y *= 1.45f;
                p.x *= 0.75f;
                p.z *= 0.5f;                        // kidney-bean: flat front-back
                // Same medial test as the lung; the pull toward the midline is strongest at y = 0
                // and fades with height through exp(-1.8y²).
                float inner = -side * p.x;
                if (inner > 0) p.x += side * inner * 0.6f * Mathf.Exp(-p.y * p.y * 1.8f); // hilum pocket
                p *= 1f + (Noise(p, 5f, 31f + side) - 0.5f) * 0.05f;
                v[i] = p;
            }
            // Two five-sided vessels leave the medial side, one roughly horizontal and one running
            // down to y = -0.9.
            Tube(v, t, new[] { new Vector3(-side * 0.2f, 0.05f, 0f), new Vector3(-side * 0.55f, 0.1f, 0.05f) }, 0.09f, 0.07f, 5);
            Tube(v, t, new[] { new Vector3(-side * 0.2f, -0.15f, 0f), new Vector3(-side * 0.3f, -0.9f, 0.05f) }, 0.06f, 0.05f, 5);
            var kidney = new Color(0.55f, 0.13f, 0.17f);
            var vessel = new Color(0.8f, 0.7f, 0.55f);
            return Facet(side < 0 ? "KidneyL" : "KidneyR", v, t,
                         (c, n) => Shade(-side * c.x > 0.3f ? vessel : kidney, c, n, 31f + side));
        }

        // A brain: cerebrum with a midline notch and a cerebellum behind and below.
        private static Mesh Brain()
        {
            Icosphere(3, out var v, out var t);
            for (int i = 0; i < v.Count; i++)
            {
                Vector3 p = v[i];
                p.z *= 1.22f;
                p.y *= 0.82f;
                // Points below y = -0.25 are squeezed to 55% of their distance past it, e.g. -0.82
                // becomes about -0.56, which flattens the base.
                if (p.y < -0.25f) p.y = -0.25f + (p.y + 0.25f) * 0.55f;
                // Interhemispheric fissure: a midline recess on top.
                float notch = Mathf.Exp(-p.x * p.x * 90f) * Mathf.Clamp01(p.y * 2.5f + 0.4f);
                p.y -= 0.13f * notch;
                // Sulci: smooth fine relief.
                float sulci = Mathf.Sin(p.z * 16f + Mathf.Sin(p.y * 9f) * 1.5f)
                              * Mathf.Sin(p.y * 14f + p.x * 8f);
                p *= 1f + sulci * 0.035f;
                // Cerebellum: a lobe behind and below.
                float cereb = Mathf.Clamp01(-p.z * 1.2f - 0.4f) * Mathf.Clamp01(-p.y * 2f - 0.2f);
                p += new Vector3(0, -0.08f, -0.05f) * cereb;
                v[i] = p;
            }
            var brain = new Color(0.92f, 0.66f, 0.7f);
            var cerebellum = new Color(0.82f, 0.55f, 0.62f);
            return Facet("Brain", v, t, (c, n) =>
            {
                Color cc = Shade(c.z < -0.6f && c.y < -0.15f ? cerebellum : brain, c, n, 41f, 0.08f);
                // Gyri read as alternating pale ridges and shaded furrows.
                float ridge = Mathf.Sin(c.z * 16f + Mathf.Sin(c.y * 9f) * 1.5f)
                              * Mathf.Sin(c.y * 14f + c.x * 8f);
                return ridge < -0.4f ? cc * 0.82f : cc;
            });
        }

        // Write each organ as a Wavefront OBJ. The vertex colours are baked into the "v x y z r g b"
        // extension, and mirrored on x.
        public static void ExportObj(string dir)
        {
            Directory.CreateDirectory(dir);
            foreach (Organ o in Enum.GetValues(typeof(Organ)))
            {
                var m = Get(o);
                var sb = new System.Text.StringBuilder();
                var inv = CultureInfo.InvariantCulture;
                // The header and the object name use the enum name, which is also the file name.
                sb.AppendLine("# Gladiator Manager organ model " + o.ToString() + " (" + (m.triangles.Length / 3)
                              + " triangles). +Y up, +Z anterior, +X body right.");
                sb.AppendLine("o " + o.ToString());
                var verts = m.vertices;
                var cols = m.colors;
                // A mesh with no vertex colours, or too few, gets white for every vertex so that
                // every line keeps its colour columns.
                if (cols.Length < verts.Length)
                {
                    cols = new Color[verts.Length];
                    for (int i = 0; i < cols.Length; i++) cols[i] = Color.white;
                }
                for (int i = 0; i < verts.Length; i++)
                    sb.AppendLine(string.Format(inv, "v {0:F5} {1:F5} {2:F5} {3:F3} {4:F3} {5:F3}",
                        -verts[i].x, verts[i].y, verts[i].z, cols[i].r, cols[i].g, cols[i].b));
                // OBJ face indices start at 1, hence the +1 on each index.
                var tri = m.triangles;
                for (int i = 0; i < tri.Length; i += 3)     // winding reversed by the x mirror
                    sb.AppendLine(string.Format(inv, "f {0} {1} {2}", tri[i] + 1, tri[i + 2] + 1, tri[i + 1] + 1));
                // Replaces any existing file of the same name.
                File.WriteAllText(Path.Combine(dir, o.ToString() + ".obj"), sb.ToString());
            }
        }
    }
}
