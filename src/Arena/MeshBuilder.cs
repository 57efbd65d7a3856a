/*
 * Collects coloured triangles as vertex, colour and index lists, which ToMesh turns into a Unity
 * mesh with recalculated normals and bounds. Quad splits into two Tri calls, TriF and QuadF choose
 * the winding from a facing vector, and Box builds six such faces.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GladiatorManager.Arena
{
    /// <summary>Minimal immediate-mode triangle builder that the game's own shaders draw.</summary>
    internal class MeshBuilder
    {
        readonly List<Vector3> _v = new List<Vector3>();
        readonly List<Color> _c = new List<Color>();
        readonly List<int> _t = new List<int>();

        /// <summary>
        /// Counts triangle indices, three per triangle, not vertices.
        /// </summary>
        public int Count { get { return _t.Count; } }

        public void Tri(Vector3 a, Vector3 b, Vector3 c, Color col)
        {
            col.a = 1f;
            // Each triangle gets three new vertices and shares none, so RecalculateNormals gives
            // every face its own flat normal and colours never blend between faces.
            int i = _v.Count;
            _v.Add(a); _v.Add(b); _v.Add(c);
            _c.Add(col); _c.Add(col); _c.Add(col);
            _t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
        }

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col)
        {
            Tri(a, b, c, col);
            Tri(a, c, d, col);
        }

        public void TriF(Vector3 a, Vector3 b, Vector3 c, Color col, Vector3 facing)
        {
            // The vertex order is swapped when the normal from Cross(b − a, c − a) points against
            // facing, so the drawn triangle's normal points along facing.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), facing) < 0) Tri(a, c, b, col);
            else Tri(a, b, c, col);
        }

        public void QuadF(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col, Vector3 facing)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), facing) < 0)
            {
                Tri(a, c, b, col);
                Tri(a, d, c, col);
            }
            else
            {
                Tri(a, b, c, col);
                Tri(a, c, d, col);
            }
        }

        /// <summary>Oriented box with its sides and bottom drawn slightly darker than its front, back and top.</summary>
        public void Box(Vector3 centre, Vector3 side, Vector3 forward, Vector3 size, Color col)
        {
            side = side.normalized;
            forward = forward.normalized;
            Vector3 up = Vector3.up;
            Vector3 u = side * size.x * 0.5f;
            Vector3 w = up * size.y * 0.5f;
            Vector3 d = forward * size.z * 0.5f;

            Vector3[] p =
            {
                centre - u - w - d, centre + u - w - d, centre + u + w - d, centre - u + w - d,
                centre - u - w + d, centre + u - w + d, centre + u + w + d, centre - u + w + d
            };

            Color side_col = col * 0.85f;
            side_col.a = 1f;

            // Each face gets its outward half-extent as facing, -d back, d front, ∓u sides, ±w top
            // and bottom, so all six normals point out of the box.
            QuadF(p[0], p[3], p[2], p[1], col, -d);
            QuadF(p[5], p[6], p[7], p[4], col,  d);
            QuadF(p[4], p[7], p[3], p[0], side_col, -u);
            QuadF(p[1], p[2], p[6], p[5], side_col,  u);
            QuadF(p[3], p[7], p[6], p[2], col,  w);
            QuadF(p[4], p[0], p[1], p[5], side_col, -w);
        }

        public Mesh ToMesh(string name)
        {
            Mesh m = new Mesh();
            m.name = name;
            // 16-bit indices can address at most 65,535 vertices, so larger builders switch to
            // 32-bit.
            m.indexFormat = _v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            m.SetVertices(_v);
            m.SetColors(_c);
            m.SetTriangles(_t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
