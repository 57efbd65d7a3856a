using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GladiatorManager.Core;
using GladiatorManager.Domain;

namespace GladiatorManager.Injury
{
    // ============================================================ SEVERANCE
    //
    // The unit's renderers are skinned meshes sharing one skeleton. Dismemberment cuts those meshes
    // at the joint: triangles that mostly ride the lost bones are removed, and the weights of the
    // remaining vertices are redistributed onto the surviving bones, so the part that stays in the
    // unit keeps animating and shows a capped stump. The removed triangles, plus the prop meshes
    // parented under the lost bones, are rebuilt as one rigidbody piece that falls under physics.
    //
    // Bone chains below a cut (e.g. everything under M_Elbow_Left when M_Arm_Left goes) are hidden
    // outright rather than hunted per-mesh — they are unreachable once their parent is gone.
    internal static class GladiatorDismemberment
    {
        private static readonly List<GameObject> Pieces = new List<GameObject>();

        /// <summary>
        /// Destroyed pieces compare equal to null under Unity's equality, so they are pruned each
        /// time the count is read.
        /// </summary>
        public static int PieceCount { get { Pieces.RemoveAll(p => p == null); return Pieces.Count; } }

        // Statistics of the most recent cut, for diagnostics.
        public static int LastCapTriangles;
        public static int LastPieceTriangles;
        public static int LastMeshesCut;

        public static void ClearAll()
        {
            foreach (var p in Pieces) if (p != null) UnityEngine.Object.Destroy(p);
            Pieces.Clear();
        }

        // Which joints go with a given cut.
        //   Bodies        — rigidbodies whose colliders are switched off; their masses give the
        //                   severed piece its mass.
        //   Lost          — every mesh-bone name that no longer exists below the cut.
        //   Parent        — the surviving bone the stump is capped onto.
        //   Colliders     — optional restriction to the named colliders, e.g. foot strikes only
        //                   switch off the foot collider.
        private struct Plan
        {
            public string[] Lost;
            public string Parent;
            public Rigidbody[] Bodies;
            public string[] Colliders;
            public Rigidbody Anchor;   // body the piece inherits transform/velocity from
        }

        private static Plan PlanFor(GladiatorAnatomy a, BodyRegion r)
        {
            switch (r)
            {
                case BodyRegion.UpperArmL:
                    return new Plan { Lost = new[] { "M_Arm_Left", "M_Elbow_Left", "M_Hand_Left" },
                        Parent = "M_Torso", Bodies = new[] { a.ArmL, a.ElbowL }, Anchor = a.ArmL };
                case BodyRegion.UpperArmR:
                    return new Plan { Lost = new[] { "M_Arm_Right", "M_Elbow_Right", "M_Hand_Right" },
                        Parent = "M_Torso", Bodies = new[] { a.ArmR, a.ElbowR }, Anchor = a.ArmR };
                case BodyRegion.ForearmL:
                    return new Plan { Lost = new[] { "M_Elbow_Left", "M_Hand_Left" },
                        Parent = "M_Arm_Left", Bodies = new[] { a.ElbowL }, Anchor = a.ElbowL };
                case BodyRegion.ForearmR:
                    return new Plan { Lost = new[] { "M_Elbow_Right", "M_Hand_Right" },
                        Parent = "M_Arm_Right", Bodies = new[] { a.ElbowR }, Anchor = a.ElbowR };
                case BodyRegion.HandL:
                    // Hand plans have no bodies, so no colliders are switched off and the piece
                    // mass falls to the 1.5 floor.
                    return new Plan { Lost = new[] { "M_Hand_Left" },
                        Parent = "M_Elbow_Left", Bodies = new Rigidbody[0], Anchor = a.ElbowL };
                case BodyRegion.HandR:
                    return new Plan { Lost = new[] { "M_Hand_Right" },
                        Parent = "M_Elbow_Right", Bodies = new Rigidbody[0], Anchor = a.ElbowR };
                case BodyRegion.ThighL:
                    return new Plan { Lost = new[] { "M_Leg_Left", "M_Knee_Left", "M_Foot_Left" },
                        Parent = "M_Hip", Bodies = new[] { a.LegL, a.KneeL }, Anchor = a.LegL };
                case BodyRegion.ThighR:
                    return new Plan { Lost = new[] { "M_Leg_Right", "M_Knee_Right", "M_Foot_Right" },
                        Parent = "M_Hip", Bodies = new[] { a.LegR, a.KneeR }, Anchor = a.LegR };
                case BodyRegion.ShinL:
                    return new Plan { Lost = new[] { "M_Knee_Left", "M_Foot_Left" },
                        Parent = "M_Leg_Left", Bodies = new[] { a.KneeL }, Anchor = a.KneeL };
                case BodyRegion.ShinR:
                    return new Plan { Lost = new[] { "M_Knee_Right", "M_Foot_Right" },
                        Parent = "M_Leg_Right", Bodies = new[] { a.KneeR }, Anchor = a.KneeR };
                case BodyRegion.FootL:
                    return new Plan { Lost = new[] { "M_Foot_Left" },
                        Parent = "M_Knee_Left", Bodies = new[] { a.KneeL }, Colliders = new[] { "FootCollider" }, Anchor = a.KneeL };
                case BodyRegion.FootR:
                    return new Plan { Lost = new[] { "M_Foot_Right" },
                        Parent = "M_Knee_Right", Bodies = new[] { a.KneeR }, Colliders = new[] { "FootCollider" }, Anchor = a.KneeR };
                case BodyRegion.Neck:
                    return new Plan { Lost = new[] { "M_Neck", "M_Head" },
                        Parent = "M_Torso", Bodies = new[] { a.Head }, Anchor = a.Head };
                default:
                    return default(Plan);
            }
        }

        // ------------------------------------------------------------ SEVER

        // Cuts the region off the unit and returns the flying piece (or null when there is none).
        public static GameObject Sever(GladiatorAnatomy a, BodyRegion region, Vector3 blowDir)
        {
            var plan = PlanFor(a, region);
            // Regions without a plan are not severable, and nothing is changed for them.
            if (plan.Lost == null) return null;

            var lost = new HashSet<string>(plan.Lost);
            var piece = new PieceBuilder();
            var cutCentroid = Vector3.zero;
            int cutCount = 0;
            LastMeshesCut = LastPieceTriangles = LastCapTriangles = 0;

            // 1) cut every skinned mesh in the unit that rides a lost bone
            foreach (var smr in a.Unit.GetComponentsInChildren<SkinnedMeshRenderer>(true).ToList())
            {
                // The vertex data of non-readable meshes cannot be read on the CPU, so such meshes
                // are left as they are.
                if (smr == null || smr.sharedMesh == null || !smr.sharedMesh.isReadable) continue;
                var bones = smr.bones;
                var lostIdx = new HashSet<int>();
                var parentIdx = -1;
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == null) continue;
                    if (lost.Contains(bones[i].name)) lostIdx.Add(i);
                    if (bones[i].name == plan.Parent) parentIdx = i;
                }
                if (lostIdx.Count == 0) continue;

                bool isBody = smr.name.StartsWith("TabsUnit");
                // only the visible top-detail mesh contributes geometry to the piece
                bool visible = smr.enabled && smr.gameObject.activeInHierarchy
                    && (isBody ? smr.name == "TabsUnit"
                               : !SkinUtil.CoarserLod(smr.name));

                // Only capped meshes, which are body meshes, contribute a wound centre.
                if (CutMesh(smr, lostIdx, parentIdx, isBody, visible ? piece : null, out var centre))
                {
                    cutCentroid += centre;
                    cutCount++;
                }
                // This counts every mesh that rode a lost bone, whether or not it was capped.
                LastMeshesCut++;
            }

            // 2) collect the chains that go with the lost joints (everything that rides them)
            var lostTransforms = new HashSet<Transform>();
            foreach (var n in plan.Lost)
            {
                if (!a.MeshBones.TryGetValue(n, out var bone) || bone == null) continue;
                foreach (var t in bone.GetComponentsInChildren<Transform>(true)) lostTransforms.Add(t);
            }
            if (region == BodyRegion.Neck && a.Head != null)
            {
                // SpawnEyes sits next to the skull, not under it
                var eyes = a.Head.transform.Find("SpawnEyes");
                if (eyes != null) foreach (var t in eyes.GetComponentsInChildren<Transform>(true)) lostTransforms.Add(t);
            }

            // 3) rigid props (MeshRenderer, not skinned) beneath those chains
            var rigid = new List<MeshRenderer>();
            // Inactive renderers are skipped, so only props showing at the moment of the cut go
            // with the piece.
            foreach (var mr in a.Unit.GetComponentsInChildren<MeshRenderer>(false))
                if (mr != null && mr.enabled && lostTransforms.Contains(mr.transform.parent)
                    || mr != null && mr.enabled && IsUnder(mr.transform, lostTransforms)) rigid.Add(mr);

            // 4) build the piece (must happen while the limb's transforms still hold their skinned pose)
            var result = plan.Anchor != null ? BuildPiece(a, region, plan, piece, rigid, blowDir) : null;

            // 5) hide what's left of it and silence the limb's colliders
            foreach (var mr in rigid) mr.enabled = false;
            foreach (var rb in plan.Bodies)
            {
                if (rb == null) continue;
                foreach (var c in rb.GetComponentsInChildren<Collider>(true))
                    if (plan.Colliders == null || plan.Colliders.Contains(c.name)) c.enabled = false;
            }

            // 6) the stump: blood spurting from the wound
            if (cutCount > 0 && a.MeshBones.TryGetValue(plan.Parent, out var parent) && parent != null)
            {
                var stump = new GameObject("GM_Stump");
                stump.transform.SetParent(parent, false);
                // The position is set after parenting, so the spurt sits at the average ring
                // centre in world space and then follows the parent bone.
                stump.transform.position = cutCentroid / cutCount;
                var dir = (cutCentroid / cutCount) - parent.position;
                InjuryVisuals.AttachSpurt(stump.transform, dir, region == BodyRegion.Neck ? 4f : 2.5f);
            }
            Log.Info($"[Injury] {a.Name}: {region} severed — {LastMeshesCut} meshes cut, {LastCapTriangles} cap triangles, piece {LastPieceTriangles} triangles");
            return result;
        }

        // Splits one skinned mesh. Triangles with at least two mostly-lost vertices move to the piece
        // mesh; everything else stays, with the lost influences renormalised onto the surviving bones.
        // The body mesh gets a cap over the hole. Returns true if a cap was built.
        private static bool CutMesh(SkinnedMeshRenderer smr, HashSet<int> lostIdx, int parentIdx,
            bool isBody, PieceBuilder piece, out Vector3 worldCentre)
        {
            worldCentre = Vector3.zero;
            var mesh = SkinUtil.OwnMesh(smr);
            SkinUtil.Skin(smr, mesh, out var verts, out var normals);
            var src = mesh.vertices; var srcN = mesh.normals; var srcUV = mesh.uv; var weights = mesh.boneWeights;
            bool hasN = srcN.Length == src.Length, hasUV = srcUV.Length == src.Length;

            // How much of each vertex's influence sits on a lost bone.
            var lostWeight = new float[src.Length];
            for (int i = 0; i < src.Length; i++) lostWeight[i] = LostWeight(weights[i], lostIdx);

            // Fuse positionally coincident vertices on a quantised position key, so edges match
            // across seams where the mesh holds the same position under different vertex indices.
            var weld = new int[src.Length];
            var seen = new Dictionary<Vector3Int, int>();
            // The weld cell is 0.05% of the mesh's bounds diagonal, with a floor of 1e-5. A 2-unit
            // diagonal gives a 0.001 cell (inv = 1000), so seam copies that round to the same cell
            // fuse.
            float inv = 1f / Mathf.Max(1e-5f, mesh.bounds.size.magnitude * 0.0005f);
            for (int i = 0; i < src.Length; i++)
            {
                var key = new Vector3Int(Mathf.RoundToInt(src[i].x * inv), Mathf.RoundToInt(src[i].y * inv), Mathf.RoundToInt(src[i].z * inv));
                // The first index seen in a cell becomes the representative, and every later
                // vertex in that cell maps to it.
                if (!seen.TryGetValue(key, out int c)) { c = i; seen[key] = i; }
                weld[i] = c;
            }
            // Edges are compared in fused space, so a kept and a removed triangle still share an
            // edge across a UV or normal seam.
            System.Func<int, int, long> edge = (x, y) => Edge(weld[x], weld[y]);

            var mats = smr.sharedMaterials.ToList();
            int subs = mesh.subMeshCount;
            var kept = new List<int[]>();
            var edges = new HashSet<long>();        // undirected edges of removed triangles, fused-vertex space
            // kept triangles' directed edges that border the removed part, in source winding
            var capEdges = new List<KeyValuePair<int, int>>();
            // source vertex -> piece-mesh index, per piece submesh
            var capRep = new Dictionary<int, int>();
            var subVerts = new List<int>();      // all kept triangle indices

            for (int s = 0; s < subs; s++)
            {
                var tris = mesh.GetTriangles(s);
                var k = new List<int>(tris.Length);
                List<int> pk = null;             // this submesh's piece portion, made on demand
                for (int t = 0; t < tris.Length; t += 3)
                {
                    int x = tris[t], y = tris[t + 1], z = tris[t + 2];
                    // A vertex counts as lost when more than half its weight is on lost bones, and
                    // a triangle goes with two or three such vertices. For example, lost weights
                    // 0.7, 0.6 and 0.1 move the triangle; 0.7, 0.4 and 0.1 keep it.
                    int lostCount = (lostWeight[x] > 0.5f ? 1 : 0) + (lostWeight[y] > 0.5f ? 1 : 0) + (lostWeight[z] > 0.5f ? 1 : 0);
                    if (lostCount >= 2)
                    {
                        edges.Add(edge(x, y)); edges.Add(edge(y, z)); edges.Add(edge(z, x));
                        if (piece != null)
                        {
                            // capRep is reset for each new piece submesh, so a vertex shared
                            // across submeshes gets its own copy in each. Submeshes beyond the
                            // material list reuse the last material.
                            if (pk == null) { pk = piece.Submesh(s < mats.Count ? mats[s] : mats.LastOrDefault()); capRep.Clear(); }
                            foreach (int v in new[] { x, y, z })
                            {
                                if (!capRep.TryGetValue(v, out int ix))
                                {
                                    ix = piece.V.Count;
                                    capRep[v] = ix;
                                    // The piece takes the skinned world positions, not the
                                    // bind-pose vertices. This is why the piece has to be built
                                    // before the limb's transforms move.
                                    piece.V.Add(verts[v]); piece.N.Add(normals[v]);
                                    piece.UV.Add(hasUV ? srcUV[v] : Vector2.zero);
                                }
                                pk.Add(ix);
                            }
                            LastPieceTriangles++;
                        }
                    }
                    else
                    {
                        k.Add(x); k.Add(y); k.Add(z);
                    }
                }
                kept.Add(k.ToArray());
                subVerts.AddRange(k);
            }

            // survivors: strip the lost influences and renormalise
            for (int i = 0; i < weights.Length; i++)
            {
                // Vertices with no lost influence keep their weights untouched.
                if (lostWeight[i] <= 0f) continue;
                weights[i] = Renormalize(weights[i], lostIdx, parentIdx);
            }
            mesh.boneWeights = weights;

            // boundary = directed edges of kept triangles that are shared with a removed triangle,
            // kept in the surface's winding so the cap can copy it.
            for (int t = 0; t < subVerts.Count; t += 3)
            {
                int x = subVerts[t], y = subVerts[t + 1], z = subVerts[t + 2];
                // A boundary edge is a kept triangle's edge whose fused edge also belongs to a
                // removed triangle. It is stored in the kept triangle's winding.
                if (edges.Contains(edge(x, y))) capEdges.Add(new KeyValuePair<int, int>(x, y));
                if (edges.Contains(edge(y, z))) capEdges.Add(new KeyValuePair<int, int>(y, z));
                if (edges.Contains(edge(z, x))) capEdges.Add(new KeyValuePair<int, int>(z, x));
            }
            bool capped = false;

            // The rebuilt mesh: the original vertex pool, plus the cap vertices appended after it.
            var nv = new List<Vector3>(src);
            var nn = hasN ? new List<Vector3>(srcN) : null;
            var nu = hasUV ? new List<Vector2>(srcUV) : null;
            var nw = new List<BoneWeight>(weights);
            var capTris = new List<int>();
            if (isBody && capEdges.Count >= 3)
            {
                // The ring is the unordered set of boundary vertices. Ordering is not needed,
                // because each boundary edge becomes its own fan triangle to the centre.
                var loop = capEdges.SelectMany(e => new[] { e.Key, e.Value }).Distinct().ToList();
                // Ring centre in mesh space, and in skinned world space for the wound position.
                Vector3 centre = Vector3.zero;
                Vector3 worldSum = Vector3.zero;
                foreach (int i in loop) { centre += src[i]; worldSum += verts[i]; }
                centre /= loop.Count;
                worldSum /= loop.Count;
                worldCentre = worldSum;

                // Plane normal from the ring itself: the summed cross products of the boundary edges
                // about the centre.
                Vector3 ringN = Vector3.zero;
                foreach (var e in capEdges)
                    ringN += Vector3.Cross(src[e.Value] - centre, src[e.Key] - centre);  // (b-c)x(a-c)
                // A degenerate ring with a near-zero summed normal falls back to world up, so the
                // basis below stays defined.
                ringN = ringN.sqrMagnitude > 1e-12f ? ringN.normalized : Vector3.up;
                // The helper axis is switched to right when ringN is within about 25 degrees of
                // up, so the cross product cannot collapse.
                var bZ = Vector3.Cross(ringN, Mathf.Abs(ringN.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                var bY = Vector3.Cross(ringN, bZ);
                // Dividing by the largest ring distance maps the ring into a unit disc around UV
                // (0.5, 0.5). For example, a vertex at the full radius along bZ lands at u = 1.
                float radius = loop.Max(i => (src[i] - centre).magnitude);

                // Each face gets its own copies of the ring vertices, so the front and back can
                // carry opposite normals.
                for (int side = 0; side < 2; side++)
                {
                    Vector3 dir = side == 0 ? ringN : -ringN;
                    var idx = new Dictionary<int, int>();
                    foreach (int i in loop)
                    {
                        idx[i] = nv.Count;
                        var d = src[i] - centre;
                        nv.Add(src[i]);
                        if (nn != null) nn.Add(dir);
                        if (nu != null) nu.Add(new Vector2(0.5f + 0.5f * Vector3.Dot(d, bZ) / radius, 0.5f + 0.5f * Vector3.Dot(d, bY) / radius));
                        // Ring copies keep the source vertex's renormalised weights, so the cap's
                        // rim follows the stump's surface.
                        nw.Add(weights[i]);
                    }
                    {
                        int c = nv.Count;
                        nv.Add(centre);
                        if (nn != null) nn.Add(dir);
                        if (nu != null) nu.Add(new Vector2(0.5f, 0.5f));
                        // The centre rides only the parent bone when this mesh has it. Otherwise
                        // it borrows the first ring vertex's weights.
                        nw.Add(parentIdx >= 0 ? new BoneWeight { boneIndex0 = parentIdx, weight0 = 1f } : weights[loop[0]]);

                        foreach (var e in capEdges)
                        {
                            // The front face follows the cut surface's own winding; the back face
                            // reverses it, so the cap is visible from both sides.
                            if (side == 0)
                            {
                                capTris.Add(idx[e.Value]); capTris.Add(idx[e.Key]);
                            }
                            else
                            {
                                capTris.Add(idx[e.Key]); capTris.Add(idx[e.Value]);
                            }
                            capTris.Add(c);
                        }
                    }
                }
                // This counts one per boundary edge, while the two faces together add twice that
                // many triangles.
                LastCapTriangles += capEdges.Count;
                capped = true;

                // The piece gets a matching cap in world space. Its windings are the stump's,
                // swapped, because it closes the other side of the cut.
                if (piece != null)
                {
                    var acc = piece.Submesh(WoundTextures.Get(WoundLook.StumpCap));
                    for (int side = 0; side < 2; side++)
                    {
                        var idx = new Dictionary<int, int>();
                        foreach (int i in loop)
                        {
                            idx[i] = piece.V.Count;
                            var d = (src[i] - centre);
                            // Zero normals are placeholders here, since the piece mesh recomputes
                            // its normals when it is built.
                            piece.V.Add(verts[i]); piece.N.Add(Vector3.zero);
                            piece.UV.Add(new Vector2(0.5f + 0.5f * Vector3.Dot(d, bZ) / radius, 0.5f + 0.5f * Vector3.Dot(d, bY) / radius));
                        }
                        int c = piece.V.Count;
                        piece.V.Add(worldSum); piece.N.Add(Vector3.zero);
                        piece.UV.Add(new Vector2(0.5f, 0.5f));
                        foreach (var e in capEdges)
                        {
                            if (side == 0) { acc.Add(idx[e.Key]); acc.Add(idx[e.Value]); } else { acc.Add(idx[e.Value]); acc.Add(idx[e.Key]); }
                            acc.Add(c);
                        }
                    }
                }
            }

            // Dropping the submeshes first means the old index buffers are not checked against the
            // vertex arrays while those arrays are replaced.
            mesh.subMeshCount = 0;
            mesh.SetVertices(nv);
            if (nn != null) mesh.SetNormals(nn);
            if (nu != null) mesh.SetUVs(0, nu);
            // nw was grown in step with nv, so the weight count matches the new vertex count, cap
            // vertices included.
            mesh.boneWeights = nw.ToArray();
            mesh.subMeshCount = kept.Count + (capped ? 1 : 0);
            for (int s = 0; s < kept.Count; s++) mesh.SetTriangles(kept[s], s);
            if (capped)
            {
                mesh.SetTriangles(capTris, kept.Count);
                // the cap submesh gets the wound material
                while (mats.Count < kept.Count) mats.Add(mats.LastOrDefault());
                mats.Add(WoundTextures.Get(WoundLook.StumpCap));
                smr.sharedMaterials = mats.ToArray();
            }
            mesh.RecalculateBounds();
            return capped;
        }

        // ------------------------------------------------------------ PIECE MESH

        // Vertices are collected in source world space and stored in the piece root's local space.
        private sealed class PieceBuilder
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<List<int>> Sub = new List<List<int>>();
            public readonly List<Material> Mats = new List<Material>();
            public List<int> Submesh(Material m) { Sub.Add(new List<int>()); Mats.Add(m); return Sub[Sub.Count - 1]; }
        }

        /// <summary>
        /// Packs an unordered index pair into one key, smaller index in the high 32 bits, so both
        /// windings of an edge match. For example, Edge(7, 3) and Edge(3, 7) both give (3 &lt;&lt;
        /// 32) | 7.
        /// </summary>
        private static long Edge(int a, int b) => a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;

        // ------------------------------------------------------------ WEIGHTS

        private static float LostWeight(BoneWeight w, HashSet<int> lost)
        {
            float s = 0f;
            if (lost.Contains(w.boneIndex0)) s += w.weight0;
            if (lost.Contains(w.boneIndex1)) s += w.weight1;
            if (lost.Contains(w.boneIndex2)) s += w.weight2;
            if (lost.Contains(w.boneIndex3)) s += w.weight3;
            return s;
        }

        // Strip lost influences and renormalise the survivors to sum to 1; if none survive, the
        // vertex goes wholly to the parent bone.
        private static BoneWeight Renormalize(BoneWeight w, HashSet<int> lost, int parent)
        {
            var keep = new List<KeyValuePair<int, float>>();
            if (!lost.Contains(w.boneIndex0) && w.weight0 > 0f) keep.Add(new KeyValuePair<int, float>(w.boneIndex0, w.weight0));
            if (!lost.Contains(w.boneIndex1) && w.weight1 > 0f) keep.Add(new KeyValuePair<int, float>(w.boneIndex1, w.weight1));
            if (!lost.Contains(w.boneIndex2) && w.weight2 > 0f) keep.Add(new KeyValuePair<int, float>(w.boneIndex2, w.weight2));
            if (!lost.Contains(w.boneIndex3) && w.weight3 > 0f) keep.Add(new KeyValuePair<int, float>(w.boneIndex3, w.weight3));
            // When nothing survives, the vertex goes wholly to the parent bone. If this mesh lacks
            // the parent bone, it goes to its own first bone instead.
            if (keep.Count == 0)
                return new BoneWeight { boneIndex0 = parent >= 0 ? parent : w.boneIndex0, weight0 = 1f };

            // Survivors are scaled to sum to 1. For example, 0.5 lost, 0.3 on A and 0.2 on B
            // become 0.6 on A and 0.4 on B.
            var total = keep.Sum(p => p.Value);
            var n = new BoneWeight();
            for (int i = 0; i < keep.Count; i++)
            {
                float w2 = keep[i].Value / total;
                switch (i)
                {
                    case 0: n.boneIndex0 = keep[i].Key; n.weight0 = w2; break;
                    case 1: n.boneIndex1 = keep[i].Key; n.weight1 = w2; break;
                    case 2: n.boneIndex2 = keep[i].Key; n.weight2 = w2; break;
                    // At most four influences survive, so the default case is always the fourth
                    // slot.
                    default: n.boneIndex3 = keep[i].Key; n.weight3 = w2; break;
                }
            }
            return n;
        }

        // ------------------------------------------------------------ PIECE

        private static GameObject BuildPiece(GladiatorAnatomy a, BodyRegion region, Plan plan,
            PieceBuilder b, List<MeshRenderer> rigid, Vector3 blowDir)
        {
            var anchor = plan.Anchor;
            var root = new GameObject("GM_Severed_" + region);
            // The root takes the anchor's pose. Piece vertices and the collider are then expressed
            // in this frame.
            root.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
            Pieces.Add(root);

            // 1) the cut-away body mesh
            if (b.V.Count > 0)
            {
                var m = new Mesh { name = "GM_SeveredMesh_" + region };
                var local = new List<Vector3>();
                foreach (var p in b.V) local.Add(root.transform.InverseTransformPoint(p));
                m.SetVertices(local);
                m.SetUVs(0, b.UV);
                m.subMeshCount = b.Sub.Count;
                for (int s = 0; s < b.Sub.Count; s++) m.SetTriangles(b.Sub[s], s);
                // Normals are rebuilt from the triangles because the cap vertices were added with
                // zero normals.
                m.RecalculateNormals();
                m.RecalculateBounds();
                SkinUtil.Own(m);
                var mo = new GameObject("Mesh");
                mo.transform.SetParent(root.transform, false);
                mo.AddComponent<MeshFilter>().sharedMesh = m;
                mo.AddComponent<MeshRenderer>().sharedMaterials = b.Mats.ToArray();
            }

            // 2) the prop meshes that were parented under the lost joints
            foreach (var mr in rigid)
            {
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                if (mr.name.StartsWith("LOD") && mr.name != "LOD0") continue;
                var o = new GameObject(mr.name);
                o.transform.SetParent(root.transform, false);
                o.transform.SetPositionAndRotation(mr.transform.position, mr.transform.rotation);
                // The root is freshly made with unit scale, so the prop's world scale can be used
                // directly as its local scale.
                o.transform.localScale = mr.transform.lossyScale;
                o.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                o.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
            }

            // 3) mass, extent and a short limb-shaped collider so it doesn't fall through the floor
            var positions = new List<Vector3>(plan.Lost.Select(n =>
                a.MeshBones.TryGetValue(n, out var t) && t != null ? t.position : (Vector3?)null)
                .Where(p => p != null).Select(p => p.Value));
            // With no lost bone found, the extent collapses to a point at the anchor, and the
            // length floor sizes the collider.
            if (positions.Count == 0) positions.Add(anchor.position);
            var bounds = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) bounds.Encapsulate(p);

            var rb = root.AddComponent<Rigidbody>();
            // mass from the limb's own bodies, with a floor
            rb.mass = Mathf.Max(1.5f, plan.Bodies.Where(x => x != null).Sum(x => x.mass) * 0.6f);
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            var col = root.AddComponent<CapsuleCollider>();
            col.center = root.transform.InverseTransformPoint(bounds.center);
            var ex = bounds.extents;
            // For example, a largest extent of 0.25 gives 0.25 × 2 + 0.2 = 0.7. The floor is 0.18.
            float len = Mathf.Max(0.18f, Mathf.Max(ex.x, ex.y, ex.z) * 2f + 0.2f);
            col.radius = region == BodyRegion.Neck ? 0.18f : 0.09f;
            // A CapsuleCollider's height includes both end caps, so the radius is added on top of
            // the limb length.
            col.height = len + col.radius;
            // The world axis with the largest extent is turned into root space. Its dominant local
            // component then picks the capsule axis, with 0 = x, 1 = y and 2 = z.
            var ld = root.transform.InverseTransformDirection(ex.x >= ex.y && ex.x >= ex.z ? Vector3.right
                : ex.y >= ex.z ? Vector3.up : Vector3.forward);
            col.direction = Mathf.Abs(ld.x) > Mathf.Abs(ld.y) ? (Mathf.Abs(ld.x) > Mathf.Abs(ld.z) ? 0 : 2)
                : (Mathf.Abs(ld.y) > Mathf.Abs(ld.z) ? 1 : 2);

            // 4) fly: inherit the joint's velocity, kick along the blow, tumble
            rb.velocity = anchor.velocity + (blowDir.sqrMagnitude > 0.01f ? blowDir.normalized * 2.5f : Vector3.zero)
                + Vector3.up * 1.5f;
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 6f;

            // never let the limb collide with the unit it came off
            foreach (var c in a.Unit.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(col, c);

            // blood at the piece's wound, pointing back towards the body
            var parentT = a.MeshBones.TryGetValue(plan.Parent, out var pt) && pt != null ? pt.position : a.Torso.position;
            // The direction points from the piece's anchor back toward the parent bone, falling
            // back to the torso when the parent bone is not found.
            InjuryVisuals.AttachSpurt(root.transform, -(anchor.position - parentT),
                region == BodyRegion.Neck ? 2.5f : 1.6f);
            Log.Info($"[Injury] piece {root.name}: {b.V.Count} vertices, {rigid.Count} prop meshes, mass {rb.mass:F1}");
            return root;
        }

        private static bool IsUnder(Transform t, HashSet<Transform> set)
        {
            for (var p = t.parent; p != null; p = p.parent) if (set.Contains(p)) return true;
            return false;
        }
    }
}
