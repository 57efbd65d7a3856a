/*
 * Gives a skinned renderer its own copy of its mesh before the mesh is edited, and skins vertices
 * on the CPU so edits can be placed in world space. OwnMesh swaps in a copy marked with a "_GM"
 * suffix and registers it. Skin turns the bones into world matrices, blends them per vertex by
 * bone weight, and yields world positions and normals. ClearAll destroys everything registered.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GladiatorManager.Injury
{
    /// <summary>Per-instance mesh ownership + CPU skinning — the shared fighter mesh must never be edited.</summary>
    internal static class SkinUtil
    {
        private static readonly List<Object> Owned = new List<Object>();

        /// <summary>Track a runtime (non-asset) object so a world reload can free it.</summary>
        public static void Own(Object o) { if (o != null) Owned.Add(o); }

        public static void ClearAll()
        {
            foreach (var o in Owned) if (o != null) Object.Destroy(o);
            Owned.Clear();
        }

        public static Mesh OwnMesh(SkinnedMeshRenderer smr)
        {
            var shared = smr.sharedMesh;
            if (shared == null) return null;
            // The suffix marks a copy that was already made, so repeated calls return the same
            // mesh.
            if (shared.name.EndsWith("_GM")) return shared; // already ours
            var copy = Object.Instantiate(shared);
            copy.name = shared.name + "_GM";
            Own(copy);
            smr.sharedMesh = copy;
            return copy;
        }

        public static Matrix4x4[] SkinMatrices(SkinnedMeshRenderer smr, Mesh mesh)
        {
            var bones = smr.bones;
            var binds = mesh.bindposes;
            var result = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                result[i] = bones[i] != null && i < binds.Length ? bones[i].localToWorldMatrix * binds[i] : Matrix4x4.identity;
            return result;
        }

        private static Matrix4x4 Blend(Matrix4x4[] m, BoneWeight w)
        {
            // Starts at zero, so the result is the weight-scaled sum of the bone matrices.
            var r = default(Matrix4x4);
            Add(ref r, m[w.boneIndex0], w.weight0);
            if (w.weight1 > 0f) Add(ref r, m[w.boneIndex1], w.weight1);
            if (w.weight2 > 0f) Add(ref r, m[w.boneIndex2], w.weight2);
            if (w.weight3 > 0f) Add(ref r, m[w.boneIndex3], w.weight3);
            return r;
        }

        private static void Add(ref Matrix4x4 r, Matrix4x4 m, float w)
        {
            for (int i = 0; i < 16; i++) r[i] += m[i] * w;
        }

        public static void Skin(SkinnedMeshRenderer smr, Mesh mesh, out Vector3[] pos, out Vector3[] nrm)
        {
            var v = mesh.vertices;
            var n = mesh.normals;
            var bw = mesh.boneWeights;
            var m = SkinMatrices(smr, mesh);
            pos = new Vector3[v.Length];
            nrm = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                var blend = Blend(m, bw[i]);
                pos[i] = blend.MultiplyPoint3x4(v[i]);
                // Normals fall back to up when the normal count does not match the vertex count.
                nrm[i] = n.Length == v.Length ? blend.MultiplyVector(n[i]).normalized : Vector3.up;
            }
        }

        /// <summary>The bone with the highest weight on a vertex.</summary>
        public static int Dominant(BoneWeight w)
        {
            // A later weight must be strictly greater, so ties keep the earlier bone.
            int idx = w.boneIndex0; float best = w.weight0;
            if (w.weight1 > best) { best = w.weight1; idx = w.boneIndex1; }
            if (w.weight2 > best) { best = w.weight2; idx = w.boneIndex2; }
            if (w.weight3 > best) { idx = w.boneIndex3; }
            return idx;
        }

        public static SkinnedMeshRenderer Body(Component unit)
        {
            // Includes inactive children and returns the first renderer named "TabsUnit", or null
            // if there is none.
            foreach (var smr in unit.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.name == "TabsUnit") return smr;
            return null;
        }

        /// <summary>A level of detail below the first: "X_LOD1" or "LOD2", but not "X_LOD0" or "LOD0".</summary>
        public static bool CoarserLod(string name)
        {
            // "Arm_LOD2" and "LOD1" pass; "Arm_LOD0", "LOD0" and names with neither pattern do
            // not.
            return (name.Contains("_LOD") && !name.EndsWith("_LOD0")) || (name.StartsWith("LOD") && name != "LOD0");
        }
    }
}
