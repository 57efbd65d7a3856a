using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using UnityEngine;

namespace GladiatorManager.Injury
{
    // Visible wounds: a real mesh lying just off the skin, never a material trick.
    // The patch follows the displaced vertices of the character's own
    // SkinnedMeshRenderer so it sits on the skin, taking the limb's bones and clip with it
    internal static class WoundDecals
    {
        /// <summary>
        /// One cap per owner, shared by skinned and rigid patches.
        /// </summary>
        public const int MaxPerFighter = 24;
        public static int Created;
        public static int Skipped;

        // What the last placement actually hit, kept for the acceptance logs
        public static Vector3 LastSurfacePoint, LastNormal;

        // Closest point on a triangle, for the clamp on what a dent may reach
        private static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            // Vertex, edge and face regions are tested in turn, so the result is the true closest
            // point even beyond an edge.
            if (d1 <= 0f && d2 <= 0f) return a;
            var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            // Inside the face: the closest point from its barycentric weights.
            float d = 1f / (va + vb + vc);
            return a + ab * (vb * d) + ac * (vc * d);
        }
        // Wounds placed per owner, for the per-fighter cap
        private static readonly Dictionary<Component, int> Count = new Dictionary<Component, int>();

        // Per-mesh vertex normals, computed once per mesh instead of for every wound
        private static readonly Dictionary<Mesh, Vector3[]> SmoothCache = new Dictionary<Mesh, Vector3[]>();

        /// <summary>
        /// Both dictionaries hold references to owners and meshes until cleared.
        /// </summary>
        public static void ClearAll() { Count.Clear(); SmoothCache.Clear(); }

        /// <summary>Raise a wound patch over the skinned renderer's surface at the contact
        /// point. The renderer keeps its bones and bindposes, so when it is the limb's clothing
        /// renderer the patch deforms through the exact clip that drives the skin.</summary>
        public static SkinnedMeshRenderer Add(Component owner, SkinnedMeshRenderer smr, Vector3 point,
            Vector3 along, float sizeU, float sizeV, WoundLook look, float lift = 1f)
        {
            // Vertices and triangles are read on the CPU, so an unreadable mesh is skipped.
            if (smr == null || smr.sharedMesh == null || !smr.sharedMesh.isReadable) { Skipped++; return null; }
            int n;
            // An owner not yet seen leaves n at zero.
            Count.TryGetValue(owner, out n);
            if (n >= MaxPerFighter) { Skipped++; return null; }

            var mesh = smr.sharedMesh;
            Vector3[] pos, nrm;
            SkinUtil.Skin(smr, mesh, out pos, out nrm);      // the posed surface
            var tris = mesh.triangles;
            var verts = mesh.vertices;
            var norms = mesh.normals;
            var weights = mesh.boneWeights;
            var smooth = SmoothNormals(mesh, verts, norms);

            // Lift is measured off the mesh's own bounds, not the renderer's world bounds
            float lift2 = mesh.bounds.size.magnitude * 0.0025f * lift;

            var src = new List<int>();
            var nuv = new List<Vector2>();
            var nt = new List<int>();
            if (!Select(pos, nrm, tris, point, along, sizeU, sizeV, src, nuv, nt)) { Skipped++; return null; }

            var nv = new List<Vector3>();
            var nn = new List<Vector3>();
            var nw = new List<BoneWeight>();
            foreach (int i in src)
            {
                // The lift goes on the bind-pose vertex, not the posed one, because the patch is
                // skinned through the same bones and the offset is posed with it. Select used the
                // posed positions only to find where the strike landed. Example: a bounds diagonal
                // of 2 lifts by 0.005 units at lift 1.
                nv.Add(verts[i] + smooth[i] * lift2);
                nn.Add(norms.Length == verts.Length ? norms[i] : Vector3.up);
                nw.Add(weights[i]);
            }
            // n is passed through so the per-owner count is raised only once the patch exists.
            return BuildSkinned(owner, smr, mesh, look, nv, nn, nuv, nw, nt, n);
        }

        /// <summary>The same wound on a rigid mesh: a child patch raised along the mesh's
        /// own smoothed normals, with the wound material for the look.</summary>
        public static MeshRenderer AddRigid(Component owner, MeshRenderer mr, Vector3 point,
            Vector3 along, float sizeU, float sizeV, WoundLook look, float lift = 1f)
        {
            var filter = mr != null ? mr.GetComponent<MeshFilter>() : null;
            var mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null || !mesh.isReadable) { Skipped++; return null; }
            int n;
            Count.TryGetValue(owner, out n);
            if (n >= MaxPerFighter) { Skipped++; return null; }

            var lverts = mesh.vertices;
            var lnorms = mesh.normals;
            var tris = mesh.triangles;
            var tr = mr.transform;
            var verts = new Vector3[lverts.Length];
            var norms = new Vector3[lverts.Length];
            for (int i = 0; i < lverts.Length; i++)
            {
                // Selection runs in world space to match the world contact point; the patch itself
                // is built from the local vertices.
                verts[i] = tr.TransformPoint(lverts[i]);
                norms[i] = lnorms.Length == lverts.Length ? tr.TransformDirection(lnorms[i]).normalized : Vector3.up;
            }
            // The lift is measured along the MESH's vertex normal (smoothed, like the
            // skinned patches), not the contact normal: the makehuman panels carry helmet
            // and greave plates that stand proud of the skin they overlap, so a contact
            // offset turned one wound into three coplanar copies
            var smooth = SmoothNormals(mesh, lverts, lnorms);
            // Example: a bounds diagonal of 0.5 lifts the patch 0.002 mesh units at lift 1.
            float meshLift = mesh.bounds.size.magnitude * 0.004f * lift;

            var src = new List<int>();
            var nuv = new List<Vector2>();
            var nt = new List<int>();
            if (!Select(verts, norms, tris, point, along, sizeU, sizeV, src, nuv, nt)) { Skipped++; return null; }

            var m = new Mesh { name = "GM_Patch_" + look };
            // Local vertices: the patch is a child with an identity local transform, so it lies
            // over the parent mesh exactly.
            m.SetVertices(src.Select(i => lverts[i] + smooth[i] * meshLift).ToList());
            m.SetNormals(src.Select(i => lnorms.Length == lverts.Length ? lnorms[i] : Vector3.up).ToList());
            m.SetUVs(0, nuv);
            m.SetTriangles(nt, 0);
            m.RecalculateBounds();
            SkinUtil.Own(m);

            var go = new GameObject("GM_Mark_" + look);
            // false keeps the identity local transform instead of preserving a world placement.
            go.transform.SetParent(tr, false);
            // Same layer as the piece, so the same cameras and culling apply.
            go.layer = mr.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var nm = go.AddComponent<MeshRenderer>();
            nm.sharedMaterial = WoundTextures.Get(look);
            nm.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Count[owner] = n + 1;
            Created++;
            return nm;
        }

        // Patch topology, shared by both paths: the triangle of the surface nearest the
        // contact, every triangle lying on it within reach, renormalised into zero-to-one
        // texture coordinates on the contact plane - so the opening always reads from the
        // same side whatever the target's hip angle
        private static bool Select(Vector3[] pos, Vector3[] nrm, int[] tris, Vector3 point, Vector3 along,
            float sizeU, float sizeV, List<int> src, List<Vector2> nuv, List<int> nt)
        {
            int seed = -1;
            float best = float.MaxValue;
            for (int i = 0; i < tris.Length; i += 3)
            {
                // The seed is the triangle whose centroid is nearest, not whose surface is
                // nearest, so a large triangle under the contact can lose to a smaller one whose
                // centre lies closer.
                float d = ((pos[tris[i]] + pos[tris[i + 1]] + pos[tris[i + 2]]) / 3f - point).sqrMagnitude;
                if (d < best) { best = d; seed = i; }
            }
            if (seed < 0) return false;

            // This projects onto the seed's plane or falls back to its centroid. The dent clamp
            // needs the exact closest point and uses ClosestPointOnTriangle instead.
            var cp = ClosestOnTriangle(point, pos[tris[seed]], pos[tris[seed + 1]], pos[tris[seed + 2]]);
            var n = Vector3.Cross(pos[tris[seed + 1]] - pos[tris[seed]],
                                  pos[tris[seed + 2]] - pos[tris[seed]]).normalized;
            var vn = (nrm[tris[seed]] + nrm[tris[seed + 1]] + nrm[tris[seed + 2]]).normalized;
            // The cross product's direction depends on winding. Turning it to agree with the
            // summed vertex normals keeps the patch frame facing out of the surface whichever way
            // the triangle is wound.
            if (Vector3.Dot(n, vn) < 0f) n = -n;
            LastSurfacePoint = cp; LastNormal = n;
            var u = Vector3.ProjectOnPlane(along, n);
            // Falls back to world up when the stroke direction runs along the normal, and to a
            // cross with world right when the normal itself is vertical.
            if (u.sqrMagnitude < 1e-6f) u = Vector3.ProjectOnPlane(Vector3.up, n);
            if (u.sqrMagnitude < 1e-6f) u = Vector3.Cross(n, Vector3.right);
            u.Normalize();
            var v = Vector3.Cross(n, u).normalized;

            // The reach is tested against triangle centroids. Example: sizeU 0.1 and sizeV 0.06
            // give a reach of 0.075.
            float reach = Mathf.Max(sizeU, sizeV) * 0.75f;
            var remap = new Dictionary<int, int>();
            for (int i = 0; i < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                if (((pos[a] + pos[b] + pos[c]) / 3f - cp).sqrMagnitude > reach * reach) continue;
                var tn = Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a]);
                if (tn.sqrMagnitude < 1e-12f) continue;
                // A dot of 0.3 keeps triangles within about 72 degrees of the contact face, and
                // drops back faces and the far side of a thin limb or plate.
                if (Vector3.Dot(tn.normalized, n) < 0.3f) continue;   // not the same face
                var ua = Uv(pos[a], cp, u, v, sizeU, sizeV);
                var ub = Uv(pos[b], cp, u, v, sizeU, sizeV);
                var uc = Uv(pos[c], cp, u, v, sizeU, sizeV);
                // Only triangles wholly beyond one edge of the zero-to-one square are dropped. A
                // triangle straddling the edge is kept, with some texture coordinates outside that
                // range.
                if (ua.x < 0f && ub.x < 0f && uc.x < 0f) continue;
                if (ua.x > 1f && ub.x > 1f && uc.x > 1f) continue;
                if (ua.y < 0f && ub.y < 0f && uc.y < 0f) continue;
                if (ua.y > 1f && ub.y > 1f && uc.y > 1f) continue;
                // The remap gives each source vertex one patch vertex, so neighbouring triangles
                // share corners and the patch stays one connected sheet.
                foreach (int idx in new[] { a, b, c })
                {
                    int d;
                    if (!remap.TryGetValue(idx, out d))
                    {
                        d = src.Count;
                        remap[idx] = d; src.Add(idx); nuv.Add(Uv(pos[idx], cp, u, v, sizeU, sizeV));
                    }
                    nt.Add(d);
                }
            }
            return nt.Count > 0;
        }

        private static SkinnedMeshRenderer BuildSkinned(Component owner, SkinnedMeshRenderer smr, Mesh mesh,
            WoundLook look, List<Vector3> nv, List<Vector3> nn, List<Vector2> nuv, List<BoneWeight> nw,
            List<int> nt, int n)
        {
            var m = new Mesh { name = "GM_Patch_" + look };
            m.SetVertices(nv); m.SetNormals(nn); m.SetUVs(0, nuv);
            // Unity needs the bone weights to match the vertex count, so the vertices must be set
            // first.
            m.boneWeights = nw.ToArray();
            m.bindposes = mesh.bindposes;     // same skeleton: the clip poses it
            m.SetTriangles(nt, 0);
            m.RecalculateBounds();
            SkinUtil.Own(m);

            var go = new GameObject("GM_Wound_" + look);
            // The patch takes the source's parent and local transform, so anything reading the
            // renderer's own transform sees the source's placement.
            go.transform.SetParent(smr.transform.parent, false);
            go.transform.localPosition = smr.transform.localPosition;
            go.transform.localRotation = smr.transform.localRotation;
            go.transform.localScale = smr.transform.localScale;
            go.layer = smr.gameObject.layer;
            var nm = go.AddComponent<SkinnedMeshRenderer>();
            nm.sharedMesh = m;
            nm.bones = smr.bones;                 // exactly the source's, no remap needed
            nm.rootBone = smr.rootBone;
            nm.sharedMaterial = WoundTextures.Get(look);
            // Bounds follow the bones every frame, so the patch is not culled when the limb moves
            // outside its rest-pose bounds.
            nm.updateWhenOffscreen = true;
            nm.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Count[owner] = n + 1;
            Created++;
            return nm;
        }
        // Per-vertex normal averaged between vertices that share a position: the stored
        // normals of a seamed mesh are per-face, and a rim built on them is visibly faceted
        private static Vector3[] SmoothNormals(Mesh mesh, Vector3[] verts, Vector3[] normals)
        {
            Vector3[] cached;
            // The length check drops an entry whose mesh changed vertex count after it was cached.
            if (SmoothCache.TryGetValue(mesh, out cached) && cached.Length == verts.Length) return cached;
            var key = new Dictionary<Vector3Int, Vector3>();
            // Vertices merge when they round to the same grid cell, one two-thousandth of the
            // bounds diagonal wide. Example: a diagonal of 2 gives a cell of 0.001 and q = 1000.
            // The floor keeps q finite when the bounds have zero size.
            float q = 1f / Mathf.Max(1e-5f, mesh.bounds.size.magnitude * 0.0005f);
            var ks = new Vector3Int[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                var k = new Vector3Int(Mathf.RoundToInt(verts[i].x * q), Mathf.RoundToInt(verts[i].y * q), Mathf.RoundToInt(verts[i].z * q));
                ks[i] = k;
                Vector3 acc;
                key.TryGetValue(k, out acc);
                // With no per-vertex normals every sum stays zero, the smoothed normal comes out
                // zero, and the patch gets no lift.
                key[k] = acc + (normals.Length == verts.Length ? normals[i] : Vector3.zero);
            }
            var smooth = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++) smooth[i] = key[ks[i]].normalized;
            SmoothCache[mesh] = smooth;
            return smooth;
        }

        private static Vector2 Uv(Vector3 p, Vector3 o, Vector3 u, Vector3 v, float su, float sv)
        {
            var d = p - o;
            // The contact maps to (0.5, 0.5), and a point sizeU/2 along u maps to x = 1, so the
            // texture spans sizeU by sizeV on the contact plane.
            return new Vector2(Vector3.Dot(d, u) / su + 0.5f, Vector3.Dot(d, v) / sv + 0.5f);
        }

        // The contact projected onto the triangle's plane, or the triangle's centroid when
        // the projection falls outside it
        private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var n = Vector3.Cross(b - a, c - a);
            // A degenerate triangle returns its first corner.
            if (n.sqrMagnitude < 1e-12f) return a;
            n.Normalize();
            var q = p - n * Vector3.Dot(p - a, n);
            var e0 = b - a; var e1 = c - a; var r = q - a;
            float d00 = Vector3.Dot(e0, e0), d01 = Vector3.Dot(e0, e1), d11 = Vector3.Dot(e1, e1);
            float d20 = Vector3.Dot(r, e0), d21 = Vector3.Dot(r, e1);
            float den = d00 * d11 - d01 * d01;
            if (Mathf.Abs(den) < 1e-12f) return a;
            float v = (d11 * d20 - d01 * d21) / den, w = (d00 * d21 - d01 * d20) / den;
            if (v >= 0f && w >= 0f && v + w <= 1f) return q;
            return (a + b + c) / 3f;
        }

        // The worn mesh nearest a contact, or null when none lies within the tolerance
        public static Renderer ClothAt(Component unit, Vector3 point, float tolerance)
            { return Nearest(unit, point, tolerance, false); }

        /// Metal armour nearest the point. With a content name, a piece whose prop root
        /// matches it is looked for first, within a wider reach
        public static Renderer ArmorAt(Component unit, Vector3 point, float tolerance, string content = null)
        {
            if (!string.IsNullOrEmpty(content))
            {
                var want = Norm(content);
                // The named piece first; when it is not found, fall back to any armour
                var matched = Nearest(unit, point, tolerance * 3f, true, x => Norm(PropRoot(x)) == want);
                if (matched != null) return matched;
            }
            return Nearest(unit, point, tolerance, true);
        }

        // The prop root a mesh rides on, "" when it is not a prop
        private static string PropRoot(Renderer r)
        {
            // The walk starts at the renderer itself and returns the nearest transform whose name
            // starts with CP_.
            for (var t = r.transform; t != null; t = t.parent)
                if (t.name.StartsWith("CP_", System.StringComparison.OrdinalIgnoreCase)) return t.name;
            return "";
        }
        private static string Norm(string s)
        {
            s = (s ?? "").ToLowerInvariant().Replace("(clone)", "").Trim();
            if (s.StartsWith("prop_")) s = s.Substring(5);
            if (s.StartsWith("cp_")) s = s.Substring(3);
            return s;
        }

        // ---- worn meshes and armour denting ------------------------------------------
        //
        // Worn gear is either a SkinnedMeshRenderer riding the body's bones or a
        // MeshFilter+MeshRenderer prop rigidly placed on the skeleton; both are searched

        private static Renderer Nearest(Component unit, Vector3 point, float tolerance,
            bool metalOnly, System.Func<Renderer, bool> filter = null)
        {
            Renderer best = null;
            // Only vertices within the tolerance count, and distance is to vertices, not faces:
            // the contact must lie within the tolerance of some vertex.
            float bd = tolerance * tolerance;
            foreach (var r in unit.GetComponentsInChildren<Renderer>(false))
            {
                // Skips the patches this class makes, and every LOD but LOD0.
                if (r == null || !r.enabled || r.name.StartsWith("TabsUnit") || r.name.StartsWith("GM_") ||
                    SkinUtil.CoarserLod(r.name)) continue;
                if (r.GetComponentInParent<Holdable>() != null) continue;   // weapon / shield / powerup props
                if (filter != null && !filter(r)) continue;
                if (r.transform.parent != null && r.transform.parent.name.Contains("Eye")) continue;
                if (r.name == "White" || r.name == "Pupil") continue;       // eyeball insert, vertex-lit

                bool hair = false, plate = false;
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    if (m.name.Contains("Hair") || m.name.Contains("Beard")) hair = true;
                    else if (m.shader != null && m.shader.name == "Standard") plate = true;
                }
                // A renderer with any hair or beard material is never chosen; in metal mode at
                // least one material must use the Standard shader.
                if (hair || (metalOnly && !plate)) continue;                // metal answers for metal

                Vector3[] pos;
                var skin = r as SkinnedMeshRenderer;
                if (skin != null)
                {
                    if (skin.sharedMesh == null || !skin.sharedMesh.isReadable) continue;
                    Vector3[] nrm;
                    SkinUtil.Skin(skin, skin.sharedMesh, out pos, out nrm);
                }
                else if (r is MeshRenderer)
                {
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                    var lv = mf.sharedMesh.vertices;
                    pos = new Vector3[lv.Length];
                    for (int i = 0; i < lv.Length; i++) pos[i] = r.transform.TransformPoint(lv[i]);
                }
                else continue;
                foreach (var v in pos)
                {
                    float d = (v - point).sqrMagnitude;
                    if (d < bd) { bd = d; best = r; }
                }
            }
            return best;
        }

        /// <summary>A wound over a worn mesh Nearest already answered with: a skinned
        /// renderer gets a skinned patch, a rigid prop a child mesh patch.</summary>
        public static Renderer AddAny(Component owner, Renderer r, Vector3 point, Vector3 along,
            float sizeU, float sizeV, WoundLook look, float lift = 1f)
        {
            var smr = r as SkinnedMeshRenderer;
            if (smr != null) return Add(owner, smr, point, along, sizeU, sizeV, look, lift);
            var mr = r as MeshRenderer;
            return mr != null ? AddRigid(owner, mr, point, along, sizeU, sizeV, look, lift) : null;
        }

        public static string LastDentInfo = "";      // which piece and how hard, for the log

        /// <summary>Dent worn armour: the vertices within the radius of the struck vertex
        /// move inward along their smoothed normals, a smooth falloff out to the radius and
        /// nothing beyond, clamped above the body's skin when the body is given.</summary>
        public static int DentArmor(Renderer r, Vector3 point, float radius, float depth,
            SkinnedMeshRenderer body = null)
        {
            Mesh mesh; Vector3[] pos;
            var smr = r as SkinnedMeshRenderer;
            if (smr != null)
            {
                // The renderer's own mesh copy, so the dent does not reach other fighters wearing
                // the same asset.
                mesh = SkinUtil.OwnMesh(smr);                                 // this one piece
                if (mesh == null || !mesh.isReadable) return 0;
                Vector3[] _n;
                SkinUtil.Skin(smr, mesh, out pos, out _n);                    // its posed world vertices
            }
            else
            {
                var mf = r.GetComponent<MeshFilter>();                        // rigid armour prop
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) return 0;
                // The "_GM" suffix marks a copy already made by an earlier dent, so later strikes
                // edit that copy instead of cloning again.
                if (!mf.sharedMesh.name.EndsWith("_GM"))
                {
                    var own = Object.Instantiate(mf.sharedMesh); own.name = mf.sharedMesh.name + "_GM";
                    SkinUtil.Own(own); mf.sharedMesh = own;                   // own before the verts move
                }
                mesh = mf.sharedMesh;
                var lv = mesh.vertices;
                pos = new Vector3[lv.Length];
                for (int i = 0; i < lv.Length; i++) pos[i] = r.transform.TransformPoint(lv[i]);
            }
            // The dent centres on the VERTEX nearest the strike, not the contact point,
            // so the ring stays on this piece
            float best = float.MaxValue;
            // LastDentCentre ends as the posed world position of the vertex nearest the strike.
            foreach (var v in pos)
            {
                float d = (v - point).sqrMagnitude;
                if (d < best) { best = d; LastDentCentre = v; }
            }
            point = LastDentCentre;
            var verts = mesh.vertices; var norms = mesh.normals;
            if (norms.Length != verts.Length) return 0;
            // The cache is dropped before and after because this mesh's vertices move; a kept
            // entry would group vertices by their old positions.
            SmoothCache.Remove(mesh);
            var smooth = SmoothNormals(mesh, verts, norms);
            float extent = mesh.bounds.size.magnitude;

            // Metres per mesh unit, through the posed vertices: the depth is given in
            // world terms, the vertices move in the mesh's own units
            float worldPerMesh = WorldPerMesh(pos, verts);

            // The armour may not dent farther in than the skin beneath: the body's own
            // triangles near the ring clamp the indentation
            List<Vector3[]> bone = null;
            if (body != null && body.sharedMesh != null && body.sharedMesh.isReadable)
            {
                Vector3[] bv, _n;
                SkinUtil.Skin(body, body.sharedMesh, out bv, out _n);
                var bt = body.sharedMesh.triangles;
                bone = new List<Vector3[]>();
                // Only body triangles whose centroid lies within 2.5 times the radius of the dent
                // centre take part. Example: radius 0.05 m gathers those within 0.125 m.
                float reach = radius * 2.5f;
                for (int t = 0; t < bt.Length; t += 3)
                {
                    var ca = (bv[bt[t]] + bv[bt[t + 1]] + bv[bt[t + 2]]) / 3f;
                    if ((ca - point).sqrMagnitude < reach * reach) bone.Add(new[] { bv[bt[t]], bv[bt[t + 1]], bv[bt[t + 2]] });
                }
            }
            const float margin = 0.004f;

            // Depth is in metres: deepest at the centre, easing to nothing at the rim so
            // the edges of the bite blend back into the plate
            int moved = 0, clamped = 0;
            for (int i = 0; i < verts.Length; i++)
            {
                float dist = Vector3.Distance(pos[i], point);
                if (dist > radius) continue;
                float k = 1f - dist / radius;
                // Smoothstep: full depth at the centre, zero with zero slope at the rim. Example:
                // at half the radius k = 0.5 and the vertex moves half the depth.
                float shaped = depth * k * k * (3f - 2f * k);

                // not past the skin: the nearest body triangle caps it
                if (bone != null && bone.Count > 0)
                {
                    float nearest = float.MaxValue;
                    foreach (var t in bone)
                        nearest = Mathf.Min(nearest, Vector3.Distance(pos[i], ClosestPointOnTriangle(pos[i], t[0], t[1], t[2])));
                    // The armour stops 4 mm short of the skin; a vertex already inside the margin
                    // gets zero depth but still counts as moved.
                    float stop = Mathf.Max(0f, nearest - margin);
                    if (shaped > stop) { shaped = stop; clamped++; }
                }
                // metres -> this mesh's own units
                verts[i] -= smooth[i] * (shaped / worldPerMesh);
                moved++;
            }
            LastDentClamped = clamped;
            // With no vertex in range the mesh is left as it was and LastDentInfo keeps the
            // previous dent, though LastDentClamped is already reset.
            if (moved == 0) return 0;
            // Only positions are written back; the normals keep their values from before the dent.
            mesh.vertices = verts;
            mesh.RecalculateBounds();
            SmoothCache.Remove(mesh);
            LastDentInfo = $"{(r.transform.parent != null ? r.transform.parent.name : "-")}/{r.name}: {moved} vertices, radius {radius:F2} m, depth {depth:F3} m, {LastDentClamped} held above the skin";
            Log.Info("[Injury] armour dent on " + LastDentInfo);
            return moved;
        }
        /// <summary>Metres per mesh unit: a vertex displaced by D mesh units moves the
        /// world point by D times this</summary>
        private static float WorldPerMesh(Vector3[] world, Vector3[] mesh)
        {
            // Vertex 0 and the vertex farthest from it in mesh space give the longest baseline;
            // the single ratio assumes the renderer scales all axes alike.
            int k1 = 0; float far = 0f;
            for (int j = 1; j < mesh.Length; j++)
            {
                float d = (mesh[j] - mesh[0]).sqrMagnitude;
                if (d > far) { far = d; k1 = j; }
            }
            float m = Mathf.Sqrt(far);
            // Also catches NaN and meshes with fewer than two distinct vertices, which fall back
            // to one metre per unit.
            if (!(m > 1e-6f)) return 1f;
            // Example: a pair 2 mesh units apart lying 0.02 m apart in the world gives 0.01. The
            // floor keeps the callers' division finite.
            return Mathf.Max(1e-4f, (world[k1] - world[0]).magnitude / m);
        }

        public static Vector3 LastDentCentre;       // the vertex the last armour dent centred on
        public static int LastDentVertices, LastDentClamped;

        /// <summary>Dent the body's own skin by a depth in metres, along its smoothed
        /// normals with a smooth falloff to the radius, scaled into mesh units through
        /// the posed vertices.</summary>
        public static void DentWorld(SkinnedMeshRenderer body, Vector3 point, float radius, float worldDepth)
        {
            if (body == null) return;
            var mesh = SkinUtil.OwnMesh(body);
            if (mesh == null || !mesh.isReadable) return;
            Vector3[] pos, nrm;
            SkinUtil.Skin(body, mesh, out pos, out nrm);
            var verts = mesh.vertices;
            var normals = mesh.normals;
            if (normals.Length != verts.Length) return;
            SmoothCache.Remove(mesh);
            var smooth = SmoothNormals(mesh, verts, normals);
            float worldPerMesh = WorldPerMesh(pos, verts);
            bool any = false;
            for (int i = 0; i < verts.Length; i++)
            {
                float dist = Vector3.Distance(pos[i], point);
                if (dist > radius) continue;
                float k = 1f - dist / radius;
                // The same conversion and falloff as DentArmor, with no skin clamp.
                verts[i] -= smooth[i] * (worldDepth / worldPerMesh) * k * k * (3f - 2f * k);
                any = true;
            }
            if (!any) return;
            mesh.vertices = verts;
            mesh.RecalculateBounds();
            SmoothCache.Remove(mesh);
        }

        /// <summary>Bite the body's own skin at the contact. The vertices within the radius
        /// move inward along their own normals, by a depth relative to the mesh's size,
        /// with a falloff to the rim so the edge blends in</summary>
        public static void Dent(SkinnedMeshRenderer body, Vector3 point, float radius, float depth)
        {
            if (body == null) return;
            var mesh = SkinUtil.OwnMesh(body);                       // this unit's own copy
            if (mesh == null || !mesh.isReadable) return;
            Vector3[] pos, nrm;
            SkinUtil.Skin(body, mesh, out pos, out nrm);              // posed, in world space
            var verts = mesh.vertices;
            var normals = mesh.normals;
            float extent = mesh.bounds.size.magnitude;
            bool any = false;
            for (int i = 0; i < verts.Length; i++)
            {
                float dist = Vector3.Distance(pos[i], point);
                if (dist > radius) continue;
                float t = 1f - dist / radius;
                float w = t * t;                                     // falloff to the rim
                // Without per-vertex normals no vertex moves and the mesh is not written.
                if (normals.Length != verts.Length) continue;
                // Here depth is a fraction of the bounds diagonal, not metres. Example: depth 0.01
                // on a diagonal of 2 moves the centre vertex 0.02 mesh units, falling off as t
                // squared.
                verts[i] -= normals[i] * (depth * extent * w);
                any = true;
            }
            if (!any) return;
            mesh.vertices = verts;                                   // ours, so this is allowed; skinning redone
            mesh.RecalculateBounds();
            Log.Info("[Injury] body dented at the contact");
        }
    }
}
