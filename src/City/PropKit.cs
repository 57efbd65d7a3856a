using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Arena;
using GladiatorManager.TabsBridge;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GladiatorManager.City
{
    /// <summary>
    /// Low-poly furniture and fittings from prism geometry: one MeshBuilder per GameObject, colour per
    /// vertex so a prop is a single draw call, solid parts only for ground-touching silhouettes.
    /// Props live in LOCAL space around a push/pop stack, which is what keeps the building code
    /// legible: "rotate this bench by 90" is Push(at, yaw) and be done.
    /// </summary>
    internal class PropKit
    {
        public readonly MeshBuilder Mesh = new MeshBuilder();
        public readonly MeshBuilder Solid = new MeshBuilder();
        private Vector3 _o = Vector3.zero;
        private Quaternion _r = Quaternion.identity;
        private readonly Stack<KeyValuePair<Vector3, Quaternion>> _stack = new Stack<KeyValuePair<Vector3, Quaternion>>();

        // Palette - one place, so the whole district shares a weathered medieval palette.
        public static readonly Color Wood = new Color(0.55f, 0.37f, 0.22f);
        public static readonly Color WoodDark = new Color(0.38f, 0.25f, 0.15f);
        public static readonly Color WoodLight = new Color(0.70f, 0.52f, 0.33f);
        public static readonly Color Stone = new Color(0.66f, 0.62f, 0.56f);
        public static readonly Color StoneDark = new Color(0.45f, 0.42f, 0.38f);
        public static readonly Color Plaster = new Color(0.90f, 0.87f, 0.80f);
        public static readonly Color Iron = new Color(0.32f, 0.33f, 0.36f);
        public static readonly Color Cloth = new Color(0.72f, 0.20f, 0.16f);
        public static readonly Color ClothLight = new Color(0.92f, 0.86f, 0.70f);
        public static readonly Color Straw = new Color(0.86f, 0.74f, 0.42f);
        public static readonly Color Fire = new Color(1.0f, 0.55f, 0.12f);
        public static readonly Color Gold = new Color(0.90f, 0.70f, 0.25f);

        /// <summary>Where each hanging sign stands, so the road pass can seat chairs and lamps on
        /// the walkable side and leave the legend in peace.</summary>
        public static readonly List<Vector3> SignPoints = new List<Vector3>();
        public static readonly Color SignFace = new Color(0.86f, 0.74f, 0.53f);
        public static readonly Color SignInk = new Color(0.17f, 0.09f, 0.04f);

        // Every point light the props create, shadowless.
        public static readonly List<Light> Lights = new List<Light>();

        // -- Stack ------------------------------------------------------- //

        /// <summary>World = parent * Translation(at) * RotationY(yaw) .</summary>
        public void Push(Vector3 localPos, float yaw)
        {
            // Saves the parent pose. Every Push needs a matching Pop, and Pop on an empty stack
            // throws InvalidOperationException.
            _stack.Push(new KeyValuePair<Vector3, Quaternion>(_o, _r));
            // The offset is taken in the parent's frame, before this level's yaw. With the parent
            // at yaw 90, Push((1,0,0), 0) moves the origin one unit along world -z.
            _o += _r * localPos;
            // The yaw composes on the right, so it turns about the already-rotated local up.
            _r = _r * Quaternion.Euler(0f, yaw, 0f);
        }
        public void Pop()
        {
            KeyValuePair<Vector3, Quaternion> t = _stack.Pop();
            _o = t.Key;
            _r = t.Value;
        }
        private Vector3 P(Vector3 v) { return _o + _r * v; }
        private Vector3 D(Vector3 v) { return _r * v; }
        public Vector3 World(Vector3 local) { return P(local); }
        public Quaternion Rotation(float yaw = 0f) { return _r * Quaternion.Euler(0f, yaw, 0f); }

        // -- Primitives --------------------------------------------------- //

        /// <summary>Box by centre and full size, optionally tilted (degrees, local to the current pose).</summary>
        public void Box(Vector3 c, Vector3 s, Color col, bool solid = false, Vector3 tilt = default(Vector3))
        {
            // The tilt is applied in the current pose's frame, after the stack rotation.
            Quaternion m = _r * Quaternion.Euler(tilt);
            Vector3 rx = m * Vector3.right, rz = m * Vector3.forward, ry = m * Vector3.up;
            Vector3 p = P(c);
            Vector3 hx = rx * s.x * 0.5f, hy = ry * s.y * 0.5f, hz = rz * s.z * 0.5f;
            // Corners 0-3 lie on the -z face and 4-7 on the +z face. Within each group the order
            // is (-x,-y), (+x,-y), (+x,+y), (-x,+y).
            Vector3[] v =
            {
                p - hx - hy - hz, p + hx - hy - hz, p + hx + hy - hz, p - hx + hy - hz,
                p - hx - hy + hz, p + hx - hy + hz, p + hx + hy + hz, p - hx + hy + hz,
            };
            // Multiplying a Color scales alpha too (0.86 would leave a = 0.86), so alpha is reset
            // to 1. Sides and bottom get the darker shade, the top gets the lighter one, and front
            // and back keep the plain colour.
            Color lo = col * 0.86f; lo.a = 1f;
            Color hi = col * 1.06f; hi.a = 1f;
            // Solid boxes go into both builders, so the render mesh stays complete and the
            // collider gets the same six faces.
            foreach (MeshBuilder mb in solid ? new[] { Mesh, Solid } : new[] { Mesh })
            {
                mb.QuadF(v[0], v[3], v[2], v[1], col, -hz);
                mb.QuadF(v[5], v[6], v[7], v[4], col, hz);
                mb.QuadF(v[4], v[7], v[3], v[0], lo, -hx);
                mb.QuadF(v[1], v[2], v[6], v[5], lo, hx);
                mb.QuadF(v[3], v[7], v[6], v[2], hi, hy);
                mb.QuadF(v[4], v[0], v[1], v[5], lo, -hy);
            }
        }

        /// <summary>Regular-polygon prism along local up: chamfered limbs, stools, pillars. r1 0 = cone.</summary>
        public void Prism(Vector3 baseCentre, float r0, float r1, float height, int n, Color col, bool solid = false, bool caps = true)
        {
            Vector3 b = P(baseCentre);
            Vector3 up = D(Vector3.up) * height;
            // n is the side count; with n 0 nothing is drawn.
            for (int i = 0; i < n; i++)
            {
                float a0 = i * Mathf.PI * 2f / n;
                float a1 = (i + 1) * Mathf.PI * 2f / n;
                Vector3 d0 = D(new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)));
                Vector3 d1 = D(new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)));
                // Side shading spans about 0.72 to 1.0 of col. At a0 = 0 the factor is 0.86 +
                // 0.14·cos(0.6) ≈ 0.98; where a0/2 + 0.6 nears π it drops to about 0.72. Using the
                // half angle gives one gradient around the girth rather than two.
                Color c = col * (0.86f + 0.14f * Mathf.Cos(a0 * 0.5f + 0.6f)); c.a = 1f;
                // The side normal points out through the middle of the facet, halfway between its
                // two spokes.
                Vector3 n01 = (d0 + d1).normalized;
                Mesh.QuadF(b + d0 * r0, b + d1 * r0, b + up + d1 * r1, b + up + d0 * r1, c, n01);
                // Only the side walls reach the collider; caps never do.
                if (solid) Solid.QuadF(b + d0 * r0, b + d1 * r0, b + up + d1 * r1, b + up + d0 * r1, c, n01);
                if (caps)
                {
                    // With r1 at or below 0.001 the top cap is skipped and the sides meet at a
                    // point. This is the cone case the candle and torch flames use.
                    if (r1 > 0.001f) Mesh.TriF(b + up, b + up + d0 * r1, b + up + d1 * r1, col * 1.05f, D(Vector3.up));
                    Mesh.TriF(b, b + d1 * r0, b + d0 * r0, col * 0.8f, -D(Vector3.up));
                }
            }
        }

        /// <summary>Log along local right: a polygonal barrel seen end-on, shaded around its girth.</summary>
        public void Log(Vector3 centre, float radius, float length, int n, Color col)
        {
            Vector3 c = P(centre);
            // This is the half-length, so the log spans centre ± length/2 along local right.
            Vector3 axis = D(Vector3.right) * length * 0.5f;
            for (int i = 0; i < n; i++)
            {
                float a0 = i * Mathf.PI * 2f / n;
                float a1 = (i + 1) * Mathf.PI * 2f / n;
                // Angle 0 points along local up, so facets are listed starting from the top of the
                // girth.
                Vector3 o0 = D(new Vector3(0f, Mathf.Cos(a0), Mathf.Sin(a0))) * radius;
                Vector3 o1 = D(new Vector3(0f, Mathf.Cos(a1), Mathf.Sin(a1))) * radius;
                // Shading runs from 0.70 to 1.0 of col: brightest on the top facet (a0 = 0),
                // darkest underneath.
                Color col2 = col * (0.85f + 0.15f * Mathf.Cos(a0)); col2.a = 1f;
                Mesh.QuadF(c - axis + o0, c - axis + o1, c + axis + o1, c + axis + o0, col2, o0 + o1);
                Mesh.TriF(c + axis, c + axis + o0, c + axis + o1, col * 0.9f, axis);
                Mesh.TriF(c - axis, c - axis + o1, c - axis + o0, col * 0.9f, -axis);
            }
        }

        // -- Props -------------------------------------------------------- //

        /// <summary>Oak barrel standing at <c>at</c>: swelling body and two iron hoops.</summary>
        public void Barrel(Vector3 at, float scale = 1f)
        {
            // Two frusta meet at mid-height (0.45·scale) at the wider radius 0.38, which gives the
            // bulge. Total height is 0.9·scale.
            Prism(at, 0.32f * scale, 0.38f * scale, 0.45f * scale, 10, Wood, true, true);
            Prism(at + new Vector3(0f, 0.45f * scale, 0f), 0.38f * scale, 0.32f * scale, 0.45f * scale, 10, Wood, true, true);
            // At radius 0.36 the hoops stand about 0.02 proud of the body, whose radius is about
            // 0.336 at height 0.12 and about 0.34 at 0.75. They have no caps and no collision.
            Prism(at + new Vector3(0f, 0.12f * scale, 0f), 0.36f * scale, 0.36f * scale, 0.05f * scale, 10, Iron, false, false);
            Prism(at + new Vector3(0f, 0.75f * scale, 0f), 0.36f * scale, 0.36f * scale, 0.05f * scale, 10, Iron, false, false);
        }

        /// <summary>Stacked wooden crate, optionally rotated about Y.</summary>
        public void Crate(Vector3 at, float size = 0.7f, float yaw = 0f)
        {
            Push(at, yaw);
            Box(new Vector3(0f, size / 2f, 0f), Vector3.one * size, WoodLight, true);
            // The 0.08-wide posts are centred at ±0.45·size; at size 0.7 they reach 0.355, just
            // past the 0.35 half-width, so they show on the faces. They are also 1% taller, so
            // their tops do not share the lid's plane.
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    Box(new Vector3(sx * size * 0.45f, size / 2f, sz * size * 0.45f),
                        new Vector3(0.08f, size * 1.01f, 0.08f), WoodDark);
            // Sits at z -0.505·size, just in front of the -z face, and is tilted 40° about z so it
            // runs diagonally.
            Box(new Vector3(0f, size / 2f, -size * 0.505f), new Vector3(size * 0.95f, 0.08f, 0.02f),
                WoodDark, false, new Vector3(0f, 0f, 40f));
            Pop();
        }

        /// <summary>Trading stall: four posts carry a striped awning above a waist-high counter; local +z
        /// faces out from under the cloth.</summary>
        public void Stall(Vector3 at, float yaw, Color stripe)
        {
            Push(at, yaw);
            // Back posts (z -0.7) are 2.6 tall and front posts (z +0.7) are 2.2, so the awning
            // supports are lower on the +z side.
            foreach (float sx in new[] { -1.3f, 1.3f })
                foreach (float sz in new[] { -0.7f, 0.7f })
                    Box(new Vector3(sx, sz > 0f ? 1.10f : 1.30f, sz), new Vector3(0.12f, sz > 0f ? 2.2f : 2.6f, 0.12f), WoodDark, true);
            Box(new Vector3(0f, 0.9f, 0.55f), new Vector3(2.8f, 0.12f, 0.6f), Wood, true);       // counter top
            Box(new Vector3(0f, 0.45f, 0.82f), new Vector3(2.8f, 0.9f, 0.06f), WoodLight, true); // counter front
            // Six 0.5-wide strips, centred from -1.25 to 1.25, cover x -1.5 to 1.5 and overhang
            // the posts at ±1.3.
            for (int i = 0; i < 6; i++)
            {
                float x = -1.5f + i * 0.5f;   // thin awning strips: six stripes
                Box(new Vector3(x + 0.25f, 2.45f, 0f), new Vector3(0.5f, 0.05f, 1.9f),
                    (i % 2 == 0) ? stripe : ClothLight, false, new Vector3(-12f, 0f, 0f));
            }
            // Goods stand at y 0.96, the upper face of the counter top.
            Prism(new Vector3(-0.9f, 0.96f, 0.5f), 0.12f, 0.08f, 0.22f, 7, new Color(0.75f, 0.45f, 0.30f));
            Prism(new Vector3(-0.6f, 0.96f, 0.55f), 0.10f, 0.12f, 0.25f, 7, new Color(0.70f, 0.65f, 0.55f));
            Log(new Vector3(0.6f, 1.02f, 0.50f), 0.08f, 0.6f, 7, new Color(0.35f, 0.45f, 0.65f));
            Log(new Vector3(0.6f, 1.16f, 0.50f), 0.08f, 0.6f, 7, new Color(0.75f, 0.6f, 0.3f));
            Pop();
        }

        /// <summary>Blacksmith's anvil on a wooden stump, oriented by <paramref name="yaw"/>.</summary>
        public void Anvil(Vector3 at, float yaw)
        {
            Push(at, yaw);
            Prism(Vector3.zero, 0.32f, 0.28f, 0.45f, 8, WoodDark, true);  // stump
            Box(new Vector3(0f, 0.55f, 0f), new Vector3(0.25f, 0.18f, 0.20f), Iron);             // waist
            Box(new Vector3(0f, 0.70f, 0f), new Vector3(0.62f, 0.14f, 0.24f), Iron, true);       // body
            // The horn starts inside the body end (x 0.31) and reaches out to about 0.47.
            Box(new Vector3(0.38f, 0.72f, 0f), new Vector3(0.18f, 0.08f, 0.14f), Iron,
                false, new Vector3(0f, 0f, -10f));                                               // horn
            Pop();
        }

        /// <summary>Forge: stone slab, dark fire mouth, glowing ember slit and chimney with a warm light.</summary>
        public void Furnace(Vector3 at, float yaw, Transform lightParent)
        {
            Push(at, yaw);
            Box(new Vector3(0f, 0.6f, 0f), new Vector3(1.8f, 1.2f, 1.3f), StoneDark, true);
            Box(new Vector3(0f, 1.25f, 0f), new Vector3(1.9f, 0.12f, 1.4f), Stone, true);
            Box(new Vector3(0f, 0.62f, 0.62f), new Vector3(0.8f, 0.5f, 0.10f), new Color(0.12f, 0.08f, 0.06f));
            Box(new Vector3(0f, 0.5f, 0.6f), new Vector3(0.7f, 0.12f, 0.10f), Fire);
            Box(new Vector3(0f, 0.68f, 0.62f), new Vector3(0.5f, 0.15f, 0.06f), new Color(1f, 0.8f, 0.3f));
            Prism(new Vector3(0f, 1.3f, -0.2f), 0.45f, 0.35f, 2.2f, 6, StoneDark, true);          // chimney
            // At z 1.0 the light sits in front of the slab, whose face is at 0.65, rather than
            // inside the stone.
            Light(new Vector3(0f, 0.8f, 1.0f), Fire, 3.5f, 5f, lightParent, true);
            Pop();
        }

        /// <summary>Weapon rack holding copies of the named arena weapons; weapons that can't be found are
        /// skipped. Weapons stage under <paramref name="parent"/>. Each copy is rebuilt from the
        /// weapon's own mesh renderers (hand markers excluded, and only the finest LOD level kept), and
        /// its bounds are measured from those meshes.</summary>
        public void WeaponRack(Vector3 at, float yaw, Transform parent, params string[] weapons)
        {
            Push(at, yaw);
            Box(new Vector3(-0.9f, 0.8f, 0f), new Vector3(0.10f, 1.6f, 0.3f), WoodDark, true);
            Box(new Vector3(0.9f, 0.8f, 0f), new Vector3(0.10f, 1.6f, 0.3f), WoodDark, true);
            Box(new Vector3(0f, 1.45f, -0.08f), new Vector3(1.9f, 0.08f, 0.1f), Wood);           // leaning rail
            Box(new Vector3(0f, 0.2f, 0.1f), new Vector3(1.9f, 0.1f, 0.3f), Wood);               // base bar

            for (int w = 0; w < weapons.Length; w++)
            {
                // Names that resolve to null get no wrapper. An empty list builds only the frame.
                GameObject src = ContentLookup.Weapon(weapons[w]);
                if (src == null) continue;
                Transform wrap = new GameObject("Rack_" + weapons[w]).transform;
                wrap.SetParent(parent, false);

                // The copy goes under an extra "Model" child so its posing rotation and offset
                // stay separate from the wrapper's slot and lean.
                Transform src2 = new GameObject("Model").transform;
                src2.SetParent(wrap, false);
                // Disabled renderers, renderers without a MeshFilter, and hand markers are
                // dropped.
                List<MeshRenderer> rs = src.GetComponentsInChildren<MeshRenderer>(true)
                    .Where(r => r.enabled && r.GetComponent<MeshFilter>() != null
                                && r.GetComponent<HandRight>() == null && r.GetComponent<HandLeft>() == null)
                    .ToList();
                var lod = src.GetComponent<LODGroup>();
                if (lod != null)
                {
                    // Coarse renderers are those listed in LOD 1 and up that do not also appear in
                    // LOD 0. Only these are removed, so renderers outside the LODGroup are kept.
                    var coarse = new HashSet<Renderer>(lod.GetLODs().Skip(1).SelectMany(l => l.renderers).Where(x => x != null));
                    foreach (Renderer r in lod.GetLODs().Take(1).SelectMany(l => l.renderers)) coarse.Remove(r);
                    rs.RemoveAll(r => coarse.Contains(r));
                }

                Bounds bb = default(Bounds);
                bool boundsSet = false;
                foreach (MeshRenderer r in rs)
                {
                    var go = new GameObject(r.name);
                    go.transform.SetParent(src2, false);
                    // Parts are placed relative to the source root, so the copy does not inherit
                    // the source's world pose.
                    go.transform.localPosition = src.transform.InverseTransformPoint(r.transform.position);
                    go.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * r.transform.rotation;
                    go.transform.localScale = r.transform.lossyScale;
                    Mesh m = r.GetComponent<MeshFilter>().sharedMesh;
                    go.AddComponent<MeshFilter>().sharedMesh = m;
                    var nr = go.AddComponent<MeshRenderer>();
                    nr.sharedMaterials = r.sharedMaterials;
                    // A part with no mesh still gets its copy but adds nothing to the bounds.
                    if (m == null) continue;
                    // In the model root's local space, accumulated corner by corner through each
                    // part's own scale and rotation.
                    Bounds lb = m.bounds;
                    // Bits 0, 1 and 2 of c choose the sign on x, y and z. For example, c = 5 is
                    // the (+x, -y, +z) corner.
                    for (int c = 0; c < 8; c++)
                    {
                        Vector3 corner = go.transform.localPosition + go.transform.localRotation *
                            Vector3.Scale(lb.center + Vector3.Scale(lb.extents, new Vector3(
                                (c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1)), go.transform.localScale);
                        if (!boundsSet) { bb = new Bounds(corner, Vector3.zero); boundsSet = true; }
                        else bb.Encapsulate(corner);
                    }
                }

                // If no mesh was measured, the wrapper stays at the parent's origin, unposed.
                if (boundsSet)
                {
                    // Stand the longest extent upright and rest the lowest point on the rack base.
                    Vector3 s = bb.size;
                    // Ties go to x, then z, over y. 90° about z stands an x-longest weapon
                    // upright, and -90° about x does the same for a z-longest one. A weapon whose
                    // longest extent is already y is left unrotated.
                    Quaternion posed = (s.x >= s.y && s.x >= s.z) ? Quaternion.Euler(0f, 0f, 90f)
                        : (s.z >= s.y) ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.identity;
                    src2.localRotation = posed;
                    Vector3 pc = posed * bb.center, pe = posed * bb.extents;
                    // Rotated extents can come out negative, hence the Abs.
                    float minY = pc.y - Mathf.Abs(pe.y);
                    // Moves the rotated centre onto the wrapper's vertical axis and puts the
                    // lowest point at y 0.
                    src2.localPosition = new Vector3(-pc.x, -minY, -pc.z);
                    // Slots spread evenly over x -0.6 to 0.6, so three weapons land at -0.6, 0 and
                    // 0.6. A single weapon is centred, which also keeps the divisor from reaching
                    // zero.
                    float slot = weapons.Length == 1 ? 0f : -0.6f + w * 1.2f / (weapons.Length - 1);
                    // y 0.25 is the top of the base bar (0.2 + 0.1/2).
                    wrap.position = P(new Vector3(slot, 0.25f, 0.1f));
                    // The -8° tilt about x leans the weapon's top toward -z, where the rail sits
                    // at z -0.08.
                    wrap.rotation = Rotation(0f) * Quaternion.Euler(-8f, 0f, 0f);
                }
            }
            Pop();
        }

        /// <summary>Dining table with a place setting; yaw picks the facing.</summary>
        public void Table(Vector3 at, float yaw, float length = 1.8f)
        {
            Push(at, yaw);
            Box(new Vector3(0f, 0.78f, 0f), new Vector3(length, 0.08f, 0.9f), Wood, true);
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    Box(new Vector3(sx * (length / 2f - 0.12f), 0.38f, sz * 0.33f), new Vector3(0.10f, 0.76f, 0.10f), WoodDark);
            Prism(new Vector3(-0.3f, 0.82f, 0.1f), 0.07f, 0.08f, 0.14f, 7, new Color(0.6f, 0.45f, 0.3f), false);
            Box(new Vector3(0.3f, 0.84f, -0.1f), new Vector3(0.35f, 0.04f, 0.25f), ClothLight);
            Pop();
        }

        /// <summary>Plank bench with two end struts (yaw = facing direction).</summary>
        public void Bench(Vector3 at, float yaw, float length = 1.6f)
        {
            Push(at, yaw);
            Box(new Vector3(0f, 0.45f, 0f), new Vector3(length, 0.07f, 0.4f), Wood, true);
            foreach (int sx in new[] { -1, 1 })
                Box(new Vector3(sx * (length / 2f - 0.12f), 0.22f, 0f), new Vector3(0.08f, 0.44f, 0.36f), WoodDark);
            Pop();
        }

        /// <summary>Church pew: bench with a backrest plank.</summary>
        public void Pew(Vector3 at, float yaw, float length = 2.6f)
        {
            Push(at, yaw);
            Box(new Vector3(0f, 0.45f, 0f), new Vector3(length, 0.07f, 0.45f), Wood, true);
            Box(new Vector3(0f, 0.8f, -0.22f), new Vector3(length, 0.6f, 0.06f), WoodDark, true);
            foreach (int sx in new[] { -1, 1 })
                Box(new Vector3(sx * length / 2f, 0.45f, -0.02f), new Vector3(0.08f, 0.9f, 0.5f), WoodDark);
            Pop();
        }

        /// <summary>Framed bed with mattress, coloured blanket, pillow and headboard. Returns its geometry
        /// as a <see cref="BedAnchor"/>: where to put a sleeping body and how to turn it to match.</summary>
        public BedAnchor Bed(Vector3 at, float yaw, Color blanket)
        {
            Push(at, yaw);
            Box(new Vector3(0f, 0.22f, 0f), new Vector3(1.0f, 0.24f, 2.1f), WoodDark, true);       // frame
            Box(new Vector3(0f, 0.40f, 0.05f), new Vector3(0.92f, 0.14f, 1.95f), ClothLight);      // mattress
            Box(new Vector3(0f, 0.49f, -0.15f), new Vector3(0.94f, 0.06f, 1.4f), blanket);         // blanket
            Box(new Vector3(0f, 0.52f, 0.75f), new Vector3(0.6f, 0.12f, 0.3f), new Color(0.95f, 0.93f, 0.88f)); // pillow
            Box(new Vector3(0f, 0.55f, 1.03f), new Vector3(1.0f, 0.75f, 0.08f), Wood, true);       // headboard
            // The headboard is at +z, so the feet point along local -z.
            var anchor = new BedAnchor
            {
                HeadPosition = P(new Vector3(0f, 0.58f, 0.72f)),
                BodyPosition = P(new Vector3(0f, 0.47f, 0f)),
                FeetDirection = D(Vector3.back),
                SidePosition = P(new Vector3(-0.95f, 0f, 0.1f)),
                BedSurfaceHeight = P(new Vector3(0f, 0.44f, 0f)).y,
            };
            // The body's forward ends up pointing toward the feet.
            anchor.SleepRotation = Quaternion.LookRotation(anchor.FeetDirection);
            // Anchor values are taken before Pop, while the bed's pose is still current.
            Pop();
            return anchor;
        }

        /// <summary>Straw pallet on the floor (tavern / barracks / poorhouse). Returns its geometry as a
        /// <see cref="BedAnchor"/>: where to put a sleeping body and how to turn it to match.</summary>
        public BedAnchor Pallet(Vector3 at, float yaw)
        {
            Push(at, yaw);
            Box(new Vector3(0f, 0.08f, 0f), new Vector3(0.9f, 0.16f, 2.0f), Straw); // straw mass
            Box(new Vector3(0f, 0.18f, -0.2f), new Vector3(0.85f, 0.04f, 1.2f), new Color(0.5f, 0.42f, 0.32f)); // blanket
            Box(new Vector3(0f, 0.21f, 0.72f), new Vector3(0.55f, 0.1f, 0.28f), new Color(0.82f, 0.72f, 0.5f));  // pillow
            var anchor = new BedAnchor
            {
                HeadPosition = P(new Vector3(0f, 0.26f, 0.7f)),
                BodyPosition = P(new Vector3(0f, 0.16f, 0f)),
                FeetDirection = D(-Vector3.forward),
                SidePosition = P(new Vector3(0f, 0f, -1.25f)),
                BedSurfaceHeight = P(new Vector3(0f, 0.14f, 0f)).y,
            };
            anchor.SleepRotation = Quaternion.LookRotation(anchor.FeetDirection);
            Pop();
            return anchor;
        }

        /// <summary>Iron-banded chest with a gold clasp.</summary>
        public void Chest(Vector3 at, float yaw)
        {
            Push(at, yaw);
            Box(new Vector3(0f, 0.25f, 0f), new Vector3(0.9f, 0.5f, 0.55f), Wood, true);
            Box(new Vector3(0f, 0.55f, 0f), new Vector3(0.92f, 0.12f, 0.57f), WoodDark);
            Box(new Vector3(0f, 0.35f, 0.29f), new Vector3(0.14f, 0.16f, 0.03f), Gold);  // clasp
            foreach (float sx in new[] { -0.35f, 0.35f })
                Box(new Vector3(sx, 0.3f, 0f), new Vector3(0.05f, 0.62f, 0.6f), Iron);
            Pop();
        }

        /// <summary>Church altar: stone cube, a cloth cover, cross and candles,
        /// a warm light on each candle.</summary>
        public void Altar(Vector3 at, float yaw, Transform lightParent)
        {
            Push(at, yaw);
            Box(new Vector3(0f, 0.5f, 0f), new Vector3(2.0f, 1.0f, 0.9f), Stone, true);
            Box(new Vector3(0f, 1.03f, 0f), new Vector3(2.1f, 0.08f, 1.0f), ClothLight);   // cloth
            Box(new Vector3(0f, 0.75f, 0.47f), new Vector3(0.6f, 0.50f, 0.03f), Gold);     // reliquary front
            foreach (float sx in new[] { -0.8f, 0.8f })
                Candle(new Vector3(sx, 1.07f, 0f), lightParent);
            Box(new Vector3(0f, 1.6f, -0.30f), new Vector3(0.08f, 1.1f, 0.08f), Gold);     // crucifix..
            Box(new Vector3(0f, 1.85f, -0.30f), new Vector3(0.50f, 0.08f, 0.08f), Gold);   // ..bar
            Pop();
        }

        /// <summary>Candle: a pale taper and a small flame, with a warm flickering light.</summary>
        public void Candle(Vector3 at, Transform lightParent)
        {
            Prism(at, 0.04f, 0.04f, 0.22f, 6, new Color(0.95f, 0.92f, 0.80f), false);
            Prism(at + new Vector3(0f, 0.22f, 0f), 0.025f, 0f, 0.06f, 5, new Color(1f, 0.8f, 0.3f), false, false);
            Light(at + new Vector3(0f, 0.35f, 0f), new Color(1.0f, 0.75f, 0.40f), 1.4f, 3.5f, lightParent, true);
        }

        /// <summary>Wall torch bracket + flickering light.</summary>
        public void Torch(Vector3 at, Transform lightParent, float height = 2.2f)
        {
            Prism(at, 0.05f, 0.06f, height, 6, WoodDark, true);
            Prism(at + new Vector3(0f, height, 0f), 0.10f, 0.13f, 0.15f, 6, Iron, false);
            Prism(at + new Vector3(0f, height + 0.15f, 0f), 0.12f, 0f, 0.30f, 5, Fire, false, false);
            Light(at + new Vector3(0f, height + 0.4f, 0f), Fire, 2.2f, 7f, lightParent, true);
        }

        /// <summary>Hanging banner on a crossbar; local +z is the facing.</summary>
        public void Banner(Vector3 at, float yaw, Color col)
        {
            Push(at, yaw);
            Box(new Vector3(0f, 0f, 0f), new Vector3(1.0f, 0.06f, 0.06f), WoodDark);               // crossbar
            Box(new Vector3(0f, -0.8f, 0f), new Vector3(0.9f, 1.5f, 0.02f), col);                  // cloth
            Mesh.TriF(P(new Vector3(-0.45f, -1.55f, 0.011f)), P(new Vector3(0.45f, -1.55f, 0.011f)), P(new Vector3(0f, -1.9f, 0.011f)), col, D(Vector3.forward));
            Mesh.TriF(P(new Vector3(-0.45f, -1.55f, -0.011f)), P(new Vector3(0.45f, -1.55f, -0.011f)), P(new Vector3(0f, -1.9f, -0.011f)), col, -D(Vector3.forward));
            Box(new Vector3(0f, -0.7f, 0.012f), new Vector3(0.4f, 0.4f, 0.01f), Gold);             // sigil disc
            Pop();
        }

        /// <summary>Hanging board on a short gallows post, facing <paramref name="yaw"/>. The legend is
        /// placed under <c>parent</c>.
        ///
        /// The mount point is shifted sideways until it stands clear of every lamp point; if no
        /// candidate is clear, the original spot is kept.</summary>
        public void Sign(Vector3 at, float yaw, string text, Transform parent, bool post = true)
        {
            // Candidates are tried in order along the sign's own right: 0, +2.2, -2.2, +3.6, -3.6.
            // The first one at least 1.9 units from every lamp point wins. With no lamp points,
            // the unshifted spot is taken.
            foreach (float candidate in new[] { 0f, 2.2f, -2.2f, 3.6f, -3.6f })
            {
                Vector3 shifted = at + Quaternion.Euler(0f, yaw, 0f) * Vector3.right * candidate;
                Vector3 w = P(shifted);
                // Height is ignored here; only horizontal distance counts.
                bool clear = !TownBuilder.LampPoints.Any(l => { var d = l - w; d.y = 0f; return d.magnitude < 1.9f; });
                if (clear) { at = shifted; break; }
            }
            Push(at, yaw);
            // Recorded in world space at the mount, after any shift.
            SignPoints.Add(P(Vector3.zero));
            if (post)
                Box(new Vector3(0f, 1.32f, -0.08f), new Vector3(0.12f, 2.64f, 0.12f), WoodDark, true); // gallows upright
            Box(new Vector3(0f, 2.6f, 0f), new Vector3(2.3f, 0.72f, 0.08f), WoodDark);             // hanging board
            Box(new Vector3(0f, 2.6f, 0.05f), new Vector3(2.1f, 0.56f, 0.04f), SignFace);          // parchment
            // text must be non-null because Replace is called on it. Newlines are replaced so the
            // object name stays on one line.
            var go = new GameObject("Sign_" + text.Replace("\n", " "));
            go.transform.SetParent(parent, false);
            go.transform.position = P(new Vector3(0f, 2.6f, 0.09f));
            // Turned 180° so the legend reads from the +z side. The text sits at z 0.09, just in
            // front of the parchment face, which ends at 0.07.
            go.transform.rotation = Rotation(180f);
            var tmp = go.AddComponent<TextMeshPro>();
            var font = GladiatorManager.UI.UiFactory.FontAsset();
            if (font != null) tmp.font = font;
            tmp.text = text;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = SignInk;
            tmp.fontStyle = FontStyles.Bold;
            // 1.9 × 0.46 leaves a margin inside the 2.1 × 0.56 parchment. Autosizing between 0.8
            // and 3.0, with truncation, keeps long legends on the board.
            tmp.rectTransform.sizeDelta = new Vector2(1.9f, 0.46f);
            tmp.enableWordWrapping = false;
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 0.8f; tmp.fontSizeMax = 3.0f;
            tmp.overflowMode = TextOverflowModes.Truncate;
            go.AddComponent<SignboardController>().Board = new Vector2(2.1f, 0.56f);
            Pop();
        }

        /// <summary>Oak door in a stone surround (local -z = outside the building).
        /// Solid frames back buildings; arena facades pass <c>solid: false</c>.</summary>
        public void Door(Vector3 at, float yaw, bool solid = true)
        {
            Push(at, yaw);
            Box(new Vector3(-0.72f, 1.2f, 0f), new Vector3(0.18f, 2.4f, 0.3f), Stone, solid);    // jambs
            Box(new Vector3(0.72f, 1.2f, 0f), new Vector3(0.18f, 2.4f, 0.3f), Stone, solid);
            Box(new Vector3(0f, 2.45f, 0f), new Vector3(1.62f, 0.2f, 0.32f), Stone, solid);     // lintel
            // Plank centres -0.47, -0.16, 0.15 and 0.46 at width 0.3 span -0.62 to 0.61. This
            // fills the gap between the jambs, whose inner faces are at ±0.63.
            for (int i = 0; i < 4; i++)                                                          // planks
                Box(new Vector3(-0.47f + i * 0.31f, 1.12f, 0.02f), new Vector3(0.3f, 2.2f, 0.07f),
                    (i % 2 == 0) ? Wood : WoodLight, solid);
            Box(new Vector3(0f, 1.6f, 0.07f), new Vector3(1.26f, 0.08f, 0.03f), Iron);          // straps..
            Box(new Vector3(0f, 0.6f, 0.07f), new Vector3(1.26f, 0.08f, 0.03f), Iron);
            Prism(new Vector3(0.45f, 1.1f, 0.08f), 0.04f, 0.04f, 0.04f, 6, Gold, false);         // knob
            Pop();
        }

        /// <summary>Point light at a local position, optionally with a looping flicker, and no shadows.
        /// Nothing is created without a parent.</summary>
        public void Light(Vector3 at, Color color, float intensity, float range, Transform parent, bool flicker = false)
        {
            // Without a parent no object is made and nothing is added to Lights.
            if (parent == null) return;
            var go = new GameObject("GM_Light");
            go.transform.SetParent(parent, false);
            // Set in world space after parenting, so the light lands at P(at) whatever the
            // parent's pose.
            go.transform.position = P(at);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None;
            l.renderMode = LightRenderMode.Auto;
            // Awake does not read Base, so assigning it after AddComponent is still in time for
            // the first Update.
            if (flicker) go.AddComponent<Flicker>().Base = intensity;
            // Every call appends here; this code never removes entries.
            Lights.Add(l);
        }

        /// <summary>Where to lay a sleeping body on a bed or pallet.</summary>
        public class BedAnchor
        {
            public Vector3 HeadPosition;
            public Vector3 BodyPosition;
            public Vector3 FeetDirection;
            public Vector3 SidePosition;
            public Quaternion SleepRotation;
            public float BedSurfaceHeight;

            /// <summary>Root position for a body of the given size, lying from the head toward the feet.</summary>
            public Vector3 RootFor(float size)
            {
                // For example, size 2 puts the root 1.5 units from the head toward the feet, with
                // y then forced to the bed surface.
                Vector3 root = HeadPosition + FeetDirection * (0.75f * size);
                root.y = BedSurfaceHeight;
                return root;
            }
        }

        private class Flicker : MonoBehaviour
        {
            public float Base;
            private Light _l;
            private float _seed;
            private void Awake() { _l = GetComponent<Light>(); _seed = UnityEngine.Random.value * 10f; }
            private void Update()
            {
                float a = Time.unscaledTime * 9f + _seed;
                // Intensity stays within 0.70 to 1.00 of Base (0.85 ± 0.10 ± 0.05). Unscaled time
                // keeps the flicker running while timeScale is 0, and the random seed keeps lights
                // out of step.
                _l.intensity = Base * (0.85f + 0.10f * Mathf.Sin(a) + 0.05f * Mathf.Sin(a * 2.7f));
            }
        }

        // -- Emit --------------------------------------------------------- //

        /// <summary>Finish current accumulations into a MeshRenderer child (+ collider when solid verts
        /// exist). The created meshes are added to <paramref name="owned"/>.</summary>
        public GameObject Emit(string name, Transform parent, Material mat, List<UnityEngine.Object> owned)
        {
            var go = new GameObject("GM_" + name);
            go.transform.SetParent(parent, false);
            go.layer = 9;
            Mesh m = Mesh.ToMesh("GM_" + name);
            // owned must be non-null; each mesh is added as soon as it is created.
            owned.Add(m);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // A collider is added only when solid geometry was written, so trim and other
            // non-solid parts never block movement.
            if (Solid.Count > 0)
            {
                Mesh c = Solid.ToMesh("GM_" + name + "_col");
                owned.Add(c);
                go.AddComponent<MeshCollider>().sharedMesh = c;
            }
            return go;
        }
    }
}
