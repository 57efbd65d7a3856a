/*
 * Procedurally builds the town's geometry: the island, cobbled roads and square, houses, a church,
 * the amphitheatre and small props, all fed into a shared PropKit. Most builders open a local
 * frame with k.Push(position, yaw), place Box and Prism pieces in that frame, and close it with
 * k.Pop, so every Push must be matched by a Pop before the caller continues. Surfaces that need
 * per-vertex control (terrain, cliffs, cobbles, gable triangles) are written straight to k.Mesh,
 * and to k.Solid where they must block movement, after their points pass through k.World. Well and
 * Lamp also record world positions in static fields that other code can read after building.
 */
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using UnityEngine;

namespace GladiatorManager.City
{
    // The town: an island with cliffs, cobbled roads and a square, timber-framed
    // houses, a church, the amphitheatre, trees, fences, a well, lamps and
    // flower beds.
    internal static class TownBuilder
    {
        /// <summary>
        /// Shared palette; the darker twins let neighbouring pieces alternate shade, and callers
        /// scale some of these by factors such as 0.9 or 0.8 for further variation.
        /// </summary>
        public static readonly Color Grass = new Color(0.36f, 0.52f, 0.2f);
        public static readonly Color GrassDark = new Color(0.30f, 0.45f, 0.17f);
        public static readonly Color Dirt = new Color(0.55f, 0.43f, 0.29f);
        public static readonly Color Cobble = new Color(0.68f, 0.64f, 0.58f);
        public static readonly Color CobbleDark = new Color(0.56f, 0.53f, 0.48f);
        public static readonly Color Cliff = new Color(0.55f, 0.47f, 0.40f);
        public static readonly Color CliffDark = new Color(0.42f, 0.36f, 0.31f);
        public static readonly Color Tile = new Color(0.68f, 0.32f, 0.22f);
        public static readonly Color TileDark = new Color(0.55f, 0.25f, 0.18f);
        public static readonly Color Slate = new Color(0.36f, 0.40f, 0.48f);
        public static readonly Color Beam = new Color(0.33f, 0.22f, 0.14f);
        public static readonly Color Plaster = new Color(0.92f, 0.88f, 0.78f);
        public static readonly Color Stone = new Color(0.70f, 0.66f, 0.60f);

        // Low-level noise for terrain and wear variation.
        private static float Noise(float x, float z)
        {
            // Samples Unity's Perlin noise at a coarse scale, so nearby positions get similar
            // values and colour changes drift smoothly across the ground.
            return Mathf.PerlinNoise(x * 0.11f + 31.7f, z * 0.11f + 12.3f);
        }

        /// <summary>
        /// Brightens or darkens a colour by a noise value: n of 0.5 leaves it unchanged, and for n
        /// from 0 to 1 the factor runs from 1 - amount to 1 + amount. Each channel is clamped to
        /// 0..1 and alpha is forced to 1.
        /// </summary>
        private static Color Vary(Color c, float n, float amount)
        {
            // Example: n = 0.75, amount = 0.06 gives k = 1 + 0.25 * 2 * 0.06 = 1.03, a 3% lift.
            float k = 1f + ((n - 0.5f) * 2f * amount);
            return new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k),
                             Mathf.Clamp01(c.b * k), 1f);
        }

        // ---------- the island ----------

        public const float IslandRadius = 64f;

        /// <summary>
        /// Builds the ground disc from 12 concentric rings of 64 wedges out to a wobbly rim, then
        /// hangs a five-band cliff skirt from that rim down to 27 units below the surface. Both
        /// layers go to the render mesh and the collision mesh.
        /// </summary>
        public static void Island(PropKit k)
        {
            // A noisy grass disc with a cliff skirt dropping to the water.
            const int wedges = 64;
            // One radius per wedge boundary; the extra slot repeats the first so the last wedge
            // closes the loop.
            float[] rim = new float[wedges + 1];
            for (int i = 0; i <= wedges; i++)
            {
                // The rim radius is 64 times 0.92 plus a sine-cosine ripple of up to ±0.08 plus
                // noise of up to 0.05, so it ends up roughly between 54 and 67.
                rim[i] = IslandRadius * (0.92f + (0.08f * Mathf.Sin(i * 0.9f) * Mathf.Cos(i * 0.37f))
                        + (0.05f * Noise(i * 3f, 7f)));
            }
            // Without this the seam between the last and first wedge would use two different radii
            // and leave a crack.
            rim[wedges] = rim[0];

            // Each ring covers an equal slice of the radius, from f0 to f1 of the rim, so the disc
            // is tessellated as a polar grid.
            for (int ring = 0; ring < 12; ring++)
            {
                for (int i = 0; i < wedges; i++)
                {
                    float a0 = i * Mathf.PI * 2f / IslandRadius;
                    float a1 = (i + 1) * Mathf.PI * 2f / IslandRadius;
                    float f0 = ring / 12f, f1 = (ring + 1) / 12f;
                    Vector3 p00 = Dir(a0) * rim[i] * f0;
                    Vector3 p10 = Dir(a1) * rim[i + 1] * f0;
                    Vector3 p01 = Dir(a0) * rim[i] * f1;
                    Vector3 p11 = Dir(a1) * rim[i + 1] * f1;
                    Vector3 mid = (p00 + p11) * 0.5f;
                    // Grass turns dark where the coarse noise at the quad's centre passes 0.62,
                    // then gets a finer ±6% brightness variation.
                    Color c = Vary(Noise(mid.x, mid.z) > 0.62f ? GrassDark : Grass,
                                   Noise(mid.x * 2.3f, mid.z * 2.3f), 0.06f);
                    // On the innermost ring f0 is 0, so p00 and p10 both sit at the centre and one
                    // triangle covers the wedge.
                    if (ring == 0)
                    {
                        Both(k, p00, p11, p01, c);
                    }
                    else
                    {
                        Both(k, p00, p10, p11, c);
                        Both(k, p00, p11, p01, c);
                    }
                }
            }

            // Cliff skirt dropping to the water.
            float[] cliffDepth = { 0f, -1.2f, -5f, -11f, -19f, -27f };
            // Paired with cliffDepth: each entry is the rim scale at that depth, so the skirt
            // bulges out 1% just below the edge and then narrows to 18% of the rim at the bottom.
            float[] cliffRadius = { 1f, 1.01f, 0.93f, 0.78f, 0.52f, 0.18f };
            // Five bands, one fewer than the depth entries, since each band joins one depth to the
            // next.
            for (int ring = 0; ring < cliffDepth.Length - 1; ring++)
            {
                for (int i = 0; i < wedges; i++)
                {
                    float a0 = i * Mathf.PI * 2f / IslandRadius;
                    float a1 = (i + 1) * Mathf.PI * 2f / IslandRadius;
                    // The top edge of band 0 uses the exact rim so it meets the grass disc without
                    // a gap; lower bands reuse the wobble of the band above so their edges
                    // coincide.
                    float r0 = rim[i] * cliffRadius[ring] * (ring == 0 ? 1f : CliffWobble(i, ring - 1));
                    float r1 = rim[i + 1] * cliffRadius[ring] * (ring == 0 ? 1f : CliffWobble(i + 1, ring - 1));
                    // The lower edge of each cliff ring wobbles by ±6%, and the next ring's upper
                    // edge follows it. The wobble depends on the rim index and ring alone, so
                    // neighbouring quads agree on their shared corner.
                    float r0b = rim[i] * cliffRadius[ring + 1] * CliffWobble(i, ring);
                    float r1b = rim[i + 1] * cliffRadius[ring + 1] * CliffWobble(i + 1, ring);
                    Vector3 p00 = Dir(a0) * r0 + Vector3.up * cliffDepth[ring];
                    Vector3 p10 = Dir(a1) * r1 + Vector3.up * cliffDepth[ring];
                    Vector3 p11 = Dir(a1) * r1b + Vector3.up * cliffDepth[ring + 1];
                    Vector3 p01 = Dir(a0) * r0b + Vector3.up * cliffDepth[ring + 1];
                    // The top band is dirt, like an exposed bank under the turf; lower bands
                    // alternate the two cliff tones with ±12% noise.
                    Color col = ring == 0 ? Dirt : Vary(ring % 2 == 0 ? Cliff : CliffDark, Noise(i * 5f, ring * 9f), 0.12f);
                    Vector3 outward = Dir((a0 + a1) * 0.5f);
                    // Rendered and solid, so nothing walks off the disc through the cliff.
                    k.Mesh.QuadF(k.World(p00), k.World(p10), k.World(p11), k.World(p01), col, outward);
                    k.Solid.QuadF(k.World(p00), k.World(p10), k.World(p11), k.World(p01), col, outward);
                }
            }
        }

        /// <summary>
        /// The radius factor of the lower edge of cliff ring `ring` at rim index i, within ±6%.
        /// </summary>
        private static float CliffWobble(int i, int ring)
        {
            // Example: i = 3, ring = 1 gives sin(8.0), about 0.99, so the factor is about 1.059.
            return 1f + (0.06f * Mathf.Sin(i * 2.1f + ring * 1.7f));
        }

        /// <summary>
        /// Unit vector in the ground plane: angle 0 points along +x and a quarter turn points along
        /// +z.
        /// </summary>
        private static Vector3 Dir(float angle)
        {
            return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        }

        /// <summary>
        /// Adds one upward-facing triangle to both the render mesh and the collision mesh, so
        /// walkable ground is also standable.
        /// </summary>
        private static void Both(PropKit k, Vector3 a, Vector3 b, Vector3 c, Color col)
        {
            k.Mesh.TriF(k.World(a), k.World(b), k.World(c), col, Vector3.up);
            k.Solid.TriF(k.World(a), k.World(b), k.World(c), col, Vector3.up);
        }

        // ---------- roads and the square ----------

        // A road is a chain of cobbled quads, flat, just above the ground.
        public static void Road(PropKit k, Vector3 a, Vector3 b, float width)
        {
            // Builds a straight cobbled strip from a to b. Only the horizontal direction is used,
            // so the cobbles lie flat at a's height, and a and b must differ in x or z since dir
            // divides by the horizontal length.
            Vector3 flat = b - a;
            flat.y = 0f;
            float length = flat.magnitude;
            // across is perpendicular to the road in the ground plane; it positions lanes and the
            // gutter strips on either side.
            Vector3 dir = flat / length;
            Vector3 across = Vector3.Cross(Vector3.up, dir);
            // Stones are at most about 0.9 long and 0.9 wide: a 5-long, 3-wide road gets 6
            // segments and 4 lanes of 0.75.
            int segments = Mathf.CeilToInt(length / 0.9f);
            int lanes = Mathf.CeilToInt(width / 0.9f);
            for (int s = 0; s < segments; s++)
            {
                for (int l = 0; l < lanes; l++)
                {
                    float t0 = (s * length) / segments;
                    // Trimming 0.06 from the far end of each stone leaves a joint line between
                    // rows.
                    float t1 = (((s + 1) * length) / segments) - 0.06f;
                    // Odd rows shift half a stone sideways (0.45) for a staggered bond, and the
                    // clamp keeps every stone inside the road. Example, width 3, odd row, lane 0:
                    // w0 = -1.5 and w1 = -1.5 + 0.24, a narrow edge stone.
                    float w0 = (-width / 2f) + Mathf.Clamp((l * width) / lanes - ((s % 2) * 0.45f), 0f, width);
                    float w1 = (-width / 2f) + Mathf.Clamp(((l + 1) * width) / lanes - ((s % 2) * 0.45f) - 0.06f, 0f, width);
                    // Slivers under 0.1 wide left by the stagger and clamp are skipped.
                    if (w1 - w0 < 0.1f) continue;
                    Vector3 p = a + (dir * t0) + (across * w0);
                    // Every third stone along the diagonal pattern is darker, with ±7% noise on
                    // top.
                    Color c = Vary((s + l) % 3 == 0 ? CobbleDark : Cobble, Noise(p.x * 3f, p.z * 3f), 0.07f);
                    Vector3 p00 = a + (dir * t0) + (across * w0) + (Vector3.up * 0.03f);
                    Vector3 p10 = a + (dir * t0) + (across * w1) + (Vector3.up * 0.03f);
                    Vector3 p11 = a + (dir * t1) + (across * w1) + (Vector3.up * 0.03f);
                    Vector3 p01 = a + (dir * t1) + (across * w0) + (Vector3.up * 0.03f);
                    k.Mesh.QuadF(k.World(p00), k.World(p10), k.World(p11), k.World(p01), c, Vector3.up);
                    // Stones do not collide.
                }
            }
            // Gutter stones along both edges.
            foreach (float side in new[] { -1f, 1f })
            {
                // Each gutter strip is 0.24 wide, centred 0.12 outside the road edge, so it starts
                // exactly where the cobbles end, and sits 0.07 up, above the cobbles at 0.03.
                Vector3 e = a + across * side * (width / 2f + 0.12f);
                Vector3 f = b + across * side * (width / 2f + 0.12f);
                k.Mesh.QuadF(k.World(e + (Vector3.up * 0.07f) - (across * 0.12f)),
                             k.World(f + (Vector3.up * 0.07f) - (across * 0.12f)),
                             k.World(f + (Vector3.up * 0.07f) + (across * 0.12f)),
                             k.World(e + (Vector3.up * 0.07f) + (across * 0.12f)),
                             CobbleDark, Vector3.up);
            }
        }

        // The square: a round disc of cobbles laid in rings.
        public static void Square(PropKit k, float radius)
        {
            // Lays concentric rings about 0.9 deep around the current frame's origin; only the
            // render mesh gets them, so the square does not collide.
            int rings = Mathf.CeilToInt(radius / 0.9f);
            for (int r = 0; r < rings; r++)
            {
                float r0 = (r * radius) / rings;
                float r1 = (((r + 1) * radius) / rings) - 0.05f;
                // Wedge count follows the ring's outer circumference at about 0.9 per stone, with
                // at least six. Example, radius 4: 5 rings; the inner ring (r1 0.75) gets 6
                // wedges, the outer (r1 3.95) gets 28.
                int wedges = Mathf.Max(6, Mathf.CeilToInt((2f * Mathf.PI * r1) / 0.9f));
                for (int w = 0; w < wedges; w++)
                {
                    // Each stone spans only 3% to 97% of its wedge, leaving joint gaps between
                    // neighbours; ring radii are likewise trimmed 0.05.
                    float a0 = ((w + 0.03f) * Mathf.PI * 2f) / wedges;
                    float a1 = ((w + 0.97f) * Mathf.PI * 2f) / wedges;
                    Color c = Vary((r + w) % 4 == 0 ? CobbleDark : Cobble, Noise(r * 3f, w * 1.7f), 0.07f);
                    Vector3 up = Vector3.up * 0.04f;
                    // The centre ring has no inner radius, so each wedge is a triangle fanned from
                    // the middle.
                    if (r == 0)
                    {
                        k.Mesh.TriF(k.World(up), k.World(Dir(a0) * r1 + up), k.World(Dir(a1) * r1 + up), c, Vector3.up);
                    }
                    else
                    {
                        k.Mesh.QuadF(k.World(Dir(a0) * r0 + up), k.World(Dir(a1) * r0 + up),
                                     k.World(Dir(a1) * r1 + up), k.World(Dir(a0) * r1 + up), c, Vector3.up);
                    }
                }
            }
        }

        // ---------- buildings ----------

        public class BuildingSpec
        {
            /// <summary>
            /// Plain settings object read by Building; the defaults describe an ordinary
            /// timber-framed house, and Church overrides most of them.
            /// </summary>
            public float Width = 7f;
            public float Depth = 6f;
            public float Height = 3.4f;
            public Color Wall = Plaster;
            public Color Roof = Tile;
            public bool Timber = true;
            public bool Hollow;          // an open shell: own floor, open entrance instead of a door
            public bool Chimney = true;
            public float RoofPitch = 38f; // degrees
            public float DoorWidth = 1.6f;
            public float DoorHeight = 2.5f;
            public bool StoneBase = true;
        }

        // A house: stone course, timber-framed plaster walls, a gabled tile
        // roof, a door toward the street and windows on every wall.
        public static void Building(PropKit k, Vector3 at, float yaw, BuildingSpec b)
        {
            // Everything below is in a local frame centred on the footprint, with the front (door)
            // side at -z and the back at +z; the matching Pop comes at the end.
            k.Push(at, yaw);
            // wall is the thickness used to inset each wall so its outer face sits on the
            // footprint edge.
            float w = b.Width, d = b.Depth, h = b.Height, wall = 0.3f;

            // Floor for a hollow shell.
            if (b.Hollow) k.Box(new Vector3(0f, 0.05f, 0f), new Vector3(w - 0.1f, 0.1f, d - 0.1f),
                new Color(0.55f, 0.42f, 0.28f), true);

            // Walls: back and both sides.
            k.Box(new Vector3(0f, h / 2f, d / 2f - wall / 2f), new Vector3(w, h, wall), b.Wall, true);
            k.Box(new Vector3(-w / 2f + wall / 2f, h / 2f, 0f), new Vector3(wall, h, d), b.Wall, true);
            k.Box(new Vector3(w / 2f - wall / 2f, h / 2f, 0f), new Vector3(wall, h, d), b.Wall, true);
            // Front wall split around the doorway.
            float side = (w - b.DoorWidth) / 2f;
            // The two front pieces each fill (w - DoorWidth) / 2. Example, w 7 and door 1.6:
            // pieces 2.7 wide centred at ±2.15, and a 0.9-high header from 2.5 to 3.4 over the
            // gap.
            k.Box(new Vector3(-w / 2f + side / 2f, h / 2f, -d / 2f + wall / 2f), new Vector3(side, h, wall), b.Wall, true);
            k.Box(new Vector3(w / 2f - side / 2f, h / 2f, -d / 2f + wall / 2f), new Vector3(side, h, wall), b.Wall, true);
            k.Box(new Vector3(0f, (h + b.DoorHeight) / 2f, -d / 2f + wall / 2f),
                  new Vector3(b.DoorWidth, h - b.DoorHeight, wall), b.Wall, true);

            // Stone ground course.
            if (b.StoneBase)
            {
                // The ground course is 0.6 high and 0.1 larger than each wall, so it stands proud
                // of the plaster on both faces; it leaves the doorway open like the walls.
                k.Box(new Vector3(0f, 0.3f, d / 2f - wall / 2f), new Vector3(w + 0.1f, 0.6f, wall + 0.1f), Stone, false);
                k.Box(new Vector3(-w / 2f + wall / 2f, 0.3f, 0f), new Vector3(wall + 0.1f, 0.6f, d + 0.1f), Stone, false);
                k.Box(new Vector3(w / 2f - wall / 2f, 0.3f, 0f), new Vector3(wall + 0.1f, 0.6f, d + 0.1f), Stone, false);
                k.Box(new Vector3(-w / 2f + side / 2f, 0.3f, -d / 2f + wall / 2f),
                      new Vector3(side + 0.05f, 0.6f, wall + 0.1f), Stone, false);
                k.Box(new Vector3(w / 2f - side / 2f, 0.3f, -d / 2f + wall / 2f),
                      new Vector3(side + 0.05f, 0.6f, wall + 0.1f), Stone, false);
            }

            // Exposed timber frame: corner posts, a mid rail and a plate under
            // the eaves on all walls, braces on the side walls.
            if (b.Timber)
            {
                // Four posts on the footprint corners, full wall height.
                foreach (float x in new[] { -w / 2f, w / 2f })
                    foreach (float z in new[] { -d / 2f, d / 2f })
                        k.Box(new Vector3(x, h / 2f, z), new Vector3(0.24f, h, 0.24f), Beam, false);
                // Rails sit 0.02 outside the front and back faces so they show on the plaster
                // instead of inside it.
                foreach (float z in new[] { -d / 2f - 0.02f, d / 2f + 0.02f })
                {
                    k.Box(new Vector3(0f, h * 0.6f - 0.72f, z), new Vector3(w, 0.16f, 0.06f), Beam, false);
                    k.Box(new Vector3(0f, h - 0.08f, z), new Vector3(w, 0.16f, 0.06f), Beam, false);
                }
                foreach (float x in new[] { -w / 2f - 0.02f, w / 2f + 0.02f })
                {
                    k.Box(new Vector3(x, h * 0.6f - 0.72f, 0f), new Vector3(0.06f, 0.16f, d), Beam, false);
                    k.Box(new Vector3(x, h - 0.08f, 0f), new Vector3(0.06f, 0.16f, d), Beam, false);
                    // Diagonal braces on each side wall, tilted ±34° about x in opposite
                    // directions, one in each half of the wall.
                    k.Box(new Vector3(x, h * 0.28f, -d / 4f), new Vector3(0.06f, 0.14f, d * 0.45f),
                          Beam, false, new Vector3(-34f, 0f, 0f));
                    k.Box(new Vector3(x, h * 0.28f, d / 4f), new Vector3(0.06f, 0.14f, d * 0.45f),
                          Beam, false, new Vector3(34f, 0f, 0f));
                }
            }

            // Windows: two on the front, two on the back, one on each side.
            for (int i = 0; i < 2; i++)
            {
                // Windows stand 1.1 to either side of the door, pulled in to stay 1.1 from the
                // corners on narrow houses. Example, w 7, door 1.6: min(2.4, 1.9) gives ±1.9.
                float x = ((i == 0 ? -1 : 1) * (Mathf.Min(w / 2f - 1.1f, (b.DoorWidth / 2f) + 1.1f)));
                // Windows sit 0.022 outside the wall face; yaw turns each one's outward side to
                // face away from its wall.
                Window(k, new Vector3(x, h * 0.6f, -d / 2f - 0.022f), 0f, inside: b.Hollow);
                Window(k, new Vector3(x, h * 0.6f, d / 2f + 0.022f), 180f, inside: b.Hollow);
            }
            Window(k, new Vector3(-w / 2f - 0.022f, h * 0.6f, 0f), 90f, inside: b.Hollow);
            Window(k, new Vector3(w / 2f + 0.022f, h * 0.6f, 0f), -90f, inside: b.Hollow);

            // Door: a working door, or for a hollow shell a step and an open entrance.
            if (!b.Hollow) k.Door(new Vector3(0f, 0f, -d / 2f + 0.05f), 180f, true);
            else
            {
                // A hollow shell gets a stone step and a lintel instead of a Door.
                k.Box(new Vector3(0f, 0.06f, -d / 2f + 0.1f), new Vector3(b.DoorWidth + 0.2f, 0.12f, 0.5f), Stone, false);
                // a lintel over an open entrance
                k.Box(new Vector3(0f, b.DoorHeight + 0.1f, -d / 2f - 0.02f), new Vector3(b.DoorWidth + 0.5f, 0.2f, 0.36f), Beam, false);
            }

            // Roof: two pitched panels, tile courses, ridge cap, overhang.
            Roof(k, new Vector3(0f, h, 0f), w, d, b.RoofPitch, b.Roof);

            // Chimney runs from 0.075 d to 0.825 d above the wall top, off-centre on the back
            // half. Example, d 6: up to 4.95 above the walls against a ridge rise of about 2.3.
            if (b.Chimney)
                k.Box(new Vector3((w * 0.28f), h + d * 0.45f, d * 0.12f), new Vector3(0.7f, d * 0.75f, 0.7f), Stone, true);

            // Closes the frame opened at the start; Roof and Window open and close their own
            // frames inside it.
            k.Pop();
        }

        // A gabled roof: two pitched panels with overhang and fascia, plus a
        // little triangle of infill over each gable end so the shell reads.
        public static void Roof(PropKit k, Vector3 at, float w, float d, float pitch, Color tile)
        {
            // Works in the caller's frame with the eaves line at at.y: four tile courses per side,
            // a board beneath each panel, a ridge cap, gable triangles and rafters.
            const float over = 0.45f;                       // overhang past the walls
            float span = (d / 2f) + over;
            // Height of the ridge above the walls. Example, d 6 at 38°: rise = tan 38° * 3, about
            // 2.34.
            float rise = Mathf.Tan(pitch * Mathf.Deg2Rad) * (d / 2f);
            // Slope length of one panel including overhang: the horizontal span with its vertical
            // drop at the same slope. Example: span 3.45, drop 2.70, run about 4.38.
            float run = Mathf.Sqrt((span * span) + (rise * span / (d / 2f) * (rise * span / (d / 2f))));
            foreach (float side in new[] { -1f, 1f })
            {
                for (int course = 0; course < 4; course++)
                {
                    // Course centres are at 1/8, 3/8, 5/8 and 7/8 of the way from ridge to wall
                    // line.
                    float frac = (course + 0.5f) / 4f;
                    // The centre is then pushed out by the same fraction of the overhang and
                    // dropped along the slope, so the courses continue past the walls.
                    Vector3 center = new Vector3(0f, (rise * (1f - frac)) + 0.05f, side * (d / 2f) * frac);
                    center.z += side * (over * frac);
                    center.y -= (over * frac) * rise / (d / 2f);
                    // Each course is a quarter of the run plus 0.32 long, so neighbours overlap;
                    // lifting each 0.012 higher keeps overlapping tiles off the same plane, and
                    // the tilt of side * pitch about x lays it on the slope.
                    k.Box(at + center + new Vector3(0f, 0.012f * course, 0f),
                          new Vector3(w + 0.8f, 0.14f, (run / 4f) + 0.32f),
                          (course % 2 == 0 ? tile : tile * 0.9f), true, new Vector3(side * pitch, 0f, 0f));
                }
                // Fascia board at the eaves.
                Vector3 eave = new Vector3(0f, (rise * 0.5f) - 0.1f, side * (d / 2f) * 0.5f);
                eave.z += side * (over * 0.5f);
                eave.y -= (over * 0.5f) * rise / (d / 2f);
                // A thin board under the whole panel at its mid-slope, slightly longer than the
                // run.
                k.Box(at + eave, new Vector3(w + 0.6f, 0.05f, run + 0.1f), Beam * 0.95f, false,
                      new Vector3(side * pitch, 0f, 0f));
            }
            // Ridge cap.
            k.Box(at + new Vector3(0f, rise + 0.12f, 0f), new Vector3(w + 0.9f, 0.22f, 0.3f), tile * 0.8f, false);
            // Gable-end infill: a plastered triangle closes the gap above the
            // wall, seen from both faces.
            foreach (float sx in new[] { -w / 2f + 0.15f, w / 2f - 0.15f })
            {
                // Gable corners go to world space directly because TriF takes world points, unlike
                // Box.
                Vector3 lo = k.World(at + new Vector3(sx, 0f, -d / 2f));
                Vector3 lo2 = k.World(at + new Vector3(sx, 0f, d / 2f));
                Vector3 hi = k.World(at + new Vector3(sx, rise, 0f));
                // The gable faces outward along the frame's local x, so the triangle is lit from
                // outside on each end wall.
                Vector3 outward = k.Rotation(0f) * (sx < 0f ? Vector3.left : Vector3.right);
                k.Mesh.TriF(lo, lo2, hi, Plaster * 0.95f, outward);
                // A second, darker triangle 0.012 inside with the opposite normal shows the gable
                // from within; only the outer face is added to the collision mesh.
                Vector3 thick = -outward * 0.012f;
                k.Mesh.TriF(lo + thick, lo2 + thick, hi + thick, Plaster * 0.8f, -outward);
                // Collider for the same surface.
                k.Solid.TriF(lo, lo2, hi, Plaster, outward);
                // Timber king-post up the middle of the gable.
                k.Box(at + new Vector3(sx + (sx < 0f ? -0.17f : 0.17f), rise * 0.5f, 0f),
                      new Vector3(0.06f, rise, 0.18f), Beam, false);
            }
            // Rafters across the width, under the panels.
            for (int i = 0; i < Mathf.CeilToInt(w / 1.6f); i++)
                k.Box(at + new Vector3(-w / 2f + 0.8f + (i * 1.6f), 0.05f, 0f), new Vector3(0.14f, 0.18f, d), Beam, false);
        }

        // A small window with shutters and a sill; yaw is the outward facing.
        public static void Window(PropKit k, Vector3 at, float yaw, bool inside)
        {
            // Local -z is the outward side: glass, bars, sill and shutters all sit at negative z,
            // in front of the wall.
            k.Push(at, yaw);
            // A single vertical and horizontal bar divide the glass into four panes.
            k.Box(new Vector3(0f, 0f, -0.02f), new Vector3(0.9f, 1f, 0.04f), new Color(0.20f, 0.24f, 0.30f), false); // glass
            k.Box(new Vector3(0f, 0f, -0.04f), new Vector3(0.06f, 1f, 0.03f), Beam, false);                          // mullion
            k.Box(new Vector3(0f, 0f, -0.04f), new Vector3(0.9f, 0.06f, 0.03f), Beam, false);
            k.Box(new Vector3(0f, -0.55f, -0.06f), new Vector3(1.1f, 0.1f, 0.14f), Beam, false);                      // sill
            k.Box(new Vector3(-0.62f, 0f, -0.04f), new Vector3(0.32f, 1.05f, 0.04f), new Color(0.32f, 0.45f, 0.36f), false); // shutters
            k.Box(new Vector3(0.62f, 0f, -0.04f), new Vector3(0.32f, 1.05f, 0.04f), new Color(0.32f, 0.45f, 0.36f), false);
            // Hollow buildings get a pale pane 0.32 inside so the window also reads from the
            // interior.
            if (inside) k.Box(new Vector3(0f, 0f, 0.32f), new Vector3(0.8f, 0.9f, 0.02f), new Color(0.78f, 0.86f, 0.95f, 1f), false);
            k.Pop();
        }

        // ---------- the buildings of the town ----------

        // A church: a hollow stone hall with a slate roof, a bell tower and
        // coloured windows down the long walls.
        public static void Church(PropKit k, Vector3 at, float yaw, float w, float d)
        {
            // The hall is a Building; the tower and coloured windows are then added in a second
            // frame with the same position and yaw, so both line up.
            Building(k, at, yaw, new BuildingSpec {
                Width = w, Depth = d, Height = 5.6f, Wall = new Color(0.80f, 0.76f, 0.68f),
                Roof = Slate, Timber = false, Hollow = true, Chimney = false,
                RoofPitch = 45f, DoorWidth = 2f, DoorHeight = 3f
            });
            // Same frame as the hall: front at -z, so the tower lands on the entrance side.
            k.Push(at, yaw);
            // A bell tower on the entrance side.
            const float th = 3.2f;
            // The tower's centre is half its width in front of the hall, moved 0.3 back so it
            // overlaps the front wall.
            Vector3 towerAt = new Vector3(0f, 0f, -d / 2f - th / 2f + 0.3f);
            // Two 11-high side walls, 0.7 thick, along the tower's depth.
            k.Box(towerAt + new Vector3(-th / 2f + 0.35f, 5.5f, 0f), new Vector3(0.7f, 11f, th), new Color(0.75f, 0.71f, 0.63f), true);
            k.Box(towerAt + new Vector3(th / 2f - 0.35f, 5.5f, 0f), new Vector3(0.7f, 11f, th), new Color(0.75f, 0.71f, 0.63f), true);
            // The front wall only runs from 3 to 11, leaving a 3-high opening at ground level in
            // front of the church door.
            k.Box(towerAt + new Vector3(0f, 7f, -th / 2f + 0.35f), new Vector3(th - 1.4f, 8f, 0.7f), new Color(0.75f, 0.71f, 0.63f), true);
            k.Box(towerAt + new Vector3(0f, 9.4f, -th / 2f - 0.03f), new Vector3(1f, 1.4f, 0.06f), new Color(0.18f, 0.15f, 0.12f), false); // belfry window
            // Pyramid spire, and a cross up top.
            k.Box(towerAt + new Vector3(0f, 11.1f, 0f), new Vector3(th + 0.3f, 0.3f, th + 0.3f), Stone, true);
            // A four-sided prism narrowing to a point forms the pyramid spire, from 11.25 to
            // 16.75.
            k.Prism(towerAt + new Vector3(0f, 11.25f, 0f), th * 0.72f, 0f, 5.5f, 4, Slate, true, false);
            // The cross's upright and arm rise above the spire's tip.
            k.Box(towerAt + new Vector3(0f, 17.2f, 0f), new Vector3(0.12f, 1.3f, 0.12f), PropKit.Gold, false);
            k.Box(towerAt + new Vector3(0f, 17.4f, 0f), new Vector3(0.7f, 0.12f, 0.12f), PropKit.Gold, false);
            // Three tall windows down each long wall.
            Color[] glass = { new Color(0.75f, 0.2f, 0.2f), new Color(0.2f, 0.4f, 0.75f), new Color(0.85f, 0.7f, 0.2f) };
            for (int i = 0; i < 3; i++)
            {
                foreach (float x in new[] { -w / 2f - 0.01f, w / 2f + 0.01f })
                {
                    // The first and last windows stand 2.5 from the front and back walls and the
                    // middle one midway. Example, d 12: z at -3.5, 0 and 3.5.
                    float z = -d / 2f + 2.5f + (i * (d - 5f) / 2f);
                    // Turned like the house's side windows so local -z faces out of each long
                    // wall.
                    k.Push(new Vector3(x, 3.2f, z), x < 0f ? 90f : -90f);
                    k.Box(new Vector3(0f, 0f, -0.02f), new Vector3(0.9f, 2f, 0.04f), glass[i], false);
                    k.Box(new Vector3(0f, 0f, -0.04f), new Vector3(1.05f, 0.1f, 0.03f), Stone, false);
                    k.Box(new Vector3(0f, 1.05f, -0.04f), new Vector3(1.05f, 0.1f, 0.03f), Stone, false);
                    // A brighter pane of the same colour 0.32 inside shows the window from within
                    // the hall.
                    k.Box(new Vector3(0f, 0f, 0.32f), new Vector3(0.8f, 1.9f, 0.02f), glass[i] * 1.2f, false);
                    k.Pop();
                }
            }
            // Closes the frame opened for the tower.
            k.Pop();
        }

        // A half-built amphitheatre: cased piers and open arch bays around the
        // rim, and a clear sand ground at the centre where the arena sits.
        public static void Amphitheatre(PropKit k, Vector3 at, float yaw, float radius)
        {
            // Places 24 wall bays around a circle in the caller's frame, then a sand disc inside
            // them.
            k.Push(at, yaw);
            Color coursed = new Color(0.82f, 0.76f, 0.66f);
            Color rubble = new Color(0.60f, 0.55f, 0.48f);
            Color hole = new Color(0.15f, 0.12f, 0.10f);
            const int bays = 24;
            for (int bay = 0; bay < bays; bay++)
            {
                // Starting at 180° puts bay 0, the gate, at local -z, the same side as a
                // building's front.
                float angle = (bay * 360f / bays) + 180f;
                Vector3 p = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, radius);
                // The bay's frame turns to face the centre, so its local +z points into the arena.
                k.Push(p, angle + 180f);
                // Each bay is the chord of a 24th of the circle, 0.06 longer so neighbouring bays
                // meet. Example, radius 20: about 5.28.
                float span = (2f * radius * Mathf.Sin(Mathf.PI / bays)) + 0.06f;
                // Only bay 0 gets the gate; every other bay gets the same rubble footing, piers
                // and openings.
                if (bay == 0)
                {
                    // The gate: two piers and a lintel, a dark opening behind
                    // an iron grille.
                    k.Box(new Vector3(-span * 0.40f, 4f, 0f), new Vector3(span * 0.2f, 8f, 1.4f), coursed, true);
                    k.Box(new Vector3(span * 0.4f, 4f, 0f), new Vector3(span * 0.2f, 8f, 1.4f), coursed, true);
                    k.Box(new Vector3(0f, 6.4f, 0f), new Vector3(span, 3.2f, 1.4f), coursed, true);
                    k.Box(new Vector3(0f, 2.4f, 0.4f), new Vector3(span * 0.6f, 4.8f, 0.5f), hole, true);
                    // Five bars 0.4 apart from -0.8 to 0.8, just outside the dark opening, with
                    // one crossbar at 3.8.
                    for (int i = 0; i < 5; i++)
                        k.Box(new Vector3(-0.8f + (i * 0.4f), 2.4f, -0.1f), new Vector3(0.07f, 4.8f, 0.07f), PropKit.Iron, false);
                    k.Box(new Vector3(0f, 3.8f, -0.1f), new Vector3(1.8f, 0.08f, 0.07f), PropKit.Iron, false);
                }
                else
                {
                    // The rest of the rim: a rubble footing, piers and bands,
                    // with dark arch and window openings.
                    k.Box(new Vector3(0f, 0.4f, 0f), new Vector3(span, 0.8f, 1.5f), rubble, true);
                    // Piers at each end of the bay, bands at 3.6 and 7.5 tying them together.
                    k.Box(new Vector3(-span * 0.42f, 4f, 0f), new Vector3(span * 0.16f, 8f, 1.3f), coursed, true);
                    k.Box(new Vector3(span * 0.42f, 4f, 0f), new Vector3(span * 0.16f, 8f, 1.3f), coursed, true);
                    k.Box(new Vector3(0f, 3.6f, 0f), new Vector3(span, 0.6f, 1.3f), coursed, true);
                    k.Box(new Vector3(0f, 7.5f, 0f), new Vector3(span, 1f, 1.3f), coursed, true);
                    // The dark openings stand 0.25 toward the arena and span 68% of the bay, one
                    // for the arch and one for the upper window.
                    k.Box(new Vector3(0f, 2.1f, 0.25f), new Vector3(span * 0.68f, 2.6f, 0.6f), hole, true);
                    k.Box(new Vector3(0f, 5.4f, 0.25f), new Vector3(span * 0.68f, 2.4f, 0.6f), hole, true);
                }
                // Cornice band along the top of each bay.
                k.Box(new Vector3(0f, 8.15f, 0f), new Vector3(span + 0.06f, 0.3f, 1.6f),
                      new Color(0.90f, 0.85f, 0.75f), false);
                // A red or gold banner on every fourth bay.
                if (bay % 4 == 2)
                    k.Banner(new Vector3(0f, 7.8f, -0.72f), 0f,
                             bay % 8 == 2 ? new Color(0.65f, 0.15f, 0.12f) : new Color(0.75f, 0.55f, 0.15f));
                // Banners go on bays 2, 6, 10, 14, 18 and 22: red on 2, 10 and 18, gold on the
                // others, hung on the outward face at negative z.
                k.Pop();
            }
            // Sand across the arena floor.
            k.Prism(new Vector3(0f, 0.02f, 0f), radius - 0.6f, radius - 0.6f, 0.05f, 24,
                    new Color(0.86f, 0.74f, 0.52f), false, true);
            k.Pop();
        }

        // ---------- trees, rock, fencing, the well ----------

        public static void PineTree(PropKit k, Vector3 at, float scale)
        {
            // A six-sided trunk, then three stacked seven-sided cones, each higher, narrower and
            // shorter than the one below; only the trunk's Prism call passes true in its first
            // flag.
            k.Prism(at, 0.18f * scale, 0.14f * scale, 1.4f * scale, 6, new Color(0.40f, 0.27f, 0.17f), true, true);
            Color firT = new Color(0.25f, 0.45f, 0.28f);
            for (int t = 0; t < 3; t++)
            {
                // Tier base radii are 1.6, 1.22 and 0.84 times scale, but the tip radius 0.05 is
                // not scaled.
                k.Prism(at + new Vector3(0f, (1.1f + (t * 1.15f)) * scale, 0f),
                        (1.6f - (t * 0.38f)) * scale, 0.05f, (1.9f - (t * 0.2f)) * scale, 7,
                        t % 2 == 0 ? firT : firT * 1.12f, false, true);
            }
        }

        public static void LeafTree(PropKit k, Vector3 at, float scale)
        {
            // A trunk under a three-layer canopy that flares from 0.5 to 1.5, narrows to 1.2 and
            // then closes to 0.2 at the top.
            k.Prism(at, 0.22f * scale, 0.16f * scale, 1.9f * scale, 6, new Color(0.42f, 0.30f, 0.20f), true, true);
            Color leaf = new Color(0.40f, 0.60f, 0.27f);
            k.Prism(at + new Vector3(0f, 1.6f * scale, 0f), 0.5f * scale, 1.5f * scale, 1.0f * scale, 8, leaf, false, false);
            k.Prism(at + new Vector3(0f, 2.6f * scale, 0f), 1.5f * scale, 1.2f * scale, 0.8f * scale, 8, leaf * 1.08f, false, false);
            k.Prism(at + new Vector3(0f, 3.4f * scale, 0f), 1.2f * scale, 0.2f * scale, 0.9f * scale, 8, leaf * 1.15f, false, true);
        }

        public static void Rock(PropKit k, Vector3 at, float scale, float yaw)
        {
            // Two tilted boxes read as one rough boulder; yaw turns the pair together so repeats
            // look different.
            k.Push(at, yaw);
            k.Box(new Vector3(0f, 0.3f * scale, 0f), new Vector3(1.2f, 0.7f, 0.9f) * scale, new Color(0.60f, 0.58f, 0.55f), true, new Vector3(8f, 0f, 12f));
            k.Box(new Vector3(0.4f * scale, 0.2f * scale, 0.3f * scale), new Vector3(0.7f, 0.5f, 0.6f) * scale, new Color(0.52f, 0.50f, 0.48f), false, new Vector3(-10f, 30f, 6f));
            k.Pop();
        }

        // A run of split-rail fence between two points on the ground.
        public static void Fence(PropKit k, Vector3 a, Vector3 b)
        {
            // Posts follow the full segment from a to b including height; a and b must differ,
            // since dir divides by the length.
            Vector3 v = b - a;
            float len = v.magnitude;
            Vector3 dir = v / len;
            // Only the heading about y is kept, so the rails stay level.
            float yaw = Quaternion.LookRotation(dir).eulerAngles.y;
            // ceil(len / 1.8) gaps give one more post than gaps. Example, len 5: 3 gaps, 4 posts
            // at 0, 1.67, 3.33 and 5.
            int posts = Mathf.CeilToInt(len / 1.8f);
            for (int i = 0; i <= posts; i++)
                k.Box(a + dir * (len * i / posts) + Vector3.up * 0.5f, new Vector3(0.12f, 1f, 0.12f), PropKit.WoodDark, true);
            // Rails are centred midway and stretch the full length along local z, at 0.75 and 0.4.
            k.Push(a + dir * len * 0.5f, yaw);
            k.Box(new Vector3(0f, 0.75f, 0f), new Vector3(0.06f, 0.1f, len), PropKit.Wood, false);
            k.Box(new Vector3(0f, 0.4f, 0f), new Vector3(0.06f, 0.1f, len), PropKit.Wood, false);
            k.Pop();
        }

        // The town well: a stone ring, posts and beam, a windlass, a rope with
        // a bucket, and a small tiled roof.
        public static Vector3 WellPoint;

        /// <summary>
        /// World position 0.46 above the well's base; like WellPoint it holds whichever well was
        /// built last.
        /// </summary>
        public static Vector3 WaterAt;

        /// <summary>
        /// Builds a well around at in the caller's frame and records its world position and water
        /// point in the static fields.
        /// </summary>
        public static void Well(PropKit k, Vector3 at, Transform lightParent)
        {
            WellPoint = k.World(at);
            // A ring of twelve stone blocks with caps and a dark inner face.
            for (int i = 0; i < 12; i++)
            {
                // Twelve frames 30° apart each place one block 0.86 out, so the blocks close into
                // a ring.
                k.Push(at, i * 30f);
                k.Box(new Vector3(0f, 0.42f, 0.86f), new Vector3(0.48f, 0.84f, 0.3f), Stone, true);
                k.Box(new Vector3(0f, 0.875f, 0.86f), new Vector3(0.5f, 0.07f, 0.38f), new Color(0.62f, 0.6f, 0.56f), false);
                k.Box(new Vector3(0f, 0.4f, 0.7f), new Vector3(0.46f, 0.8f, 0.02f), new Color(0.2f, 0.2f, 0.21f), false);
                k.Pop();
            }
            // Dark water.
            k.Prism(at + new Vector3(0f, 0.02f, 0f), 0.72f, 0.72f, 0.02f, 12, new Color(0.05f, 0.07f, 0.09f), false, true);

            // Posts and beam.
            WaterAt = k.World(at + new Vector3(0f, 0.46f, 0f));
            // Posts run from 0.88 to 2.16, standing just outside the stone ring, with the beam
            // laid on top at 2.2.
            foreach (float x in new[] { -0.92f, 0.92f })
            {
                k.Box(at + new Vector3(x, 1.52f, 0f), new Vector3(0.14f, 1.28f, 0.14f), PropKit.WoodDark, true);
            }
            k.Box(at + new Vector3(0f, 2.2f, 0f), new Vector3(2.1f, 0.12f, 0.12f), PropKit.WoodDark, false);   // beam

            // A wooden collar on the left post.
            k.Prism(at + new Vector3(-0.85f, 1.55f, 0f), .07f, .07f, .01f, 8, PropKit.Wood, false, true);

            // The windlass: axle, hub, crank arm and handle.
            k.Push(at + new Vector3(0f, 1.6f, 0f), 0f);
            // The axle spans between the posts; the crank arm, its downward link and the handle
            // sit past the right end.
            k.Box(new Vector3(0f, 0f, 0f), new Vector3(1.72f, 0.11f, 0.11f), PropKit.Wood, false);
            k.Box(new Vector3(0f, 0f, 0f), new Vector3(0.3f, 0.16f, 0.16f), new Color(0.75f, 0.65f, 0.45f), false);
            k.Box(new Vector3(1.04f, 0f, 0f), new Vector3(0.16f, 0.05f, 0.05f), PropKit.Iron, false);
            k.Box(new Vector3(1.1f, -0.13f, 0f), new Vector3(0.05f, 0.28f, 0.05f), PropKit.Iron, false);
            k.Box(new Vector3(1.1f, -0.28f, 0f), new Vector3(0.06f, 0.06f, 0.14f), PropKit.WoodDark, false);
            k.Pop();

            // The rope down to the bucket: an iron bail, the wooden pail and its band.
            k.Box(at + new Vector3(0f, 1.27f, 0f), new Vector3(0.03f, 0.6f, 0.03f), new Color(0.75f, 0.65f, 0.45f), false);
            k.Box(at + new Vector3(0f, 0.95f, 0f), new Vector3(0.36f, 0.03f, 0.03f), PropKit.Iron, false);
            foreach (float x in new[] { -0.17f, 0.17f })
                k.Box(at + new Vector3(x, 0.87f, 0f), new Vector3(0.03f, 0.16f, 0.03f), PropKit.Iron, false);
            // The pail hangs below the bail, banded in iron near its rim.
            k.Prism(at + new Vector3(0f, 0.56f, 0f), 0.15f, 0.18f, 0.24f, 8, PropKit.Wood, false, true);
            k.Prism(at + new Vector3(0f, 0.74f, 0f), 0.185f, 0.185f, 0.03f, 8, PropKit.Iron, false, true);

            // A small pitched tile roof.
            k.Push(at + new Vector3(0f, 2.5f, 0f), 0f);
            // Two tile slabs tilted ±25° about x meet over the beam to form the pitched cover.
            k.Box(new Vector3(0f, 0f, -0.45f), new Vector3(2.3f, 0.1f, 1f), Tile, false, new Vector3(25f, 0f, 0f));
            k.Box(new Vector3(0f, 0f, 0.45f), new Vector3(2.3f, 0.1f, 1f), Tile, false, new Vector3(-25f, 0f, 0f));
            k.Pop();
        }

        // A standing street lamp; left out where a sign stands close by.
        public static readonly List<Vector3> LampPoints = new List<Vector3>();

        /// <summary>
        /// Adds a lamp post with a hanging lantern and a light unless a sign already stands within
        /// 2.2 of the spot. Signs must be registered in PropKit.SignPoints before lamps are placed
        /// for this check to see them.
        /// </summary>
        public static void Lamp(PropKit k, Vector3 at, Transform lightParent)
        {
            Vector3 lampWorld = k.World(at);
            // Squared distance against 2.2² avoids a square root per sign.
            if (PropKit.SignPoints.Any(s => (s - lampWorld).sqrMagnitude < 2.2f * 2.2f))
            {
                Log.Info("[Town] lamp at " + lampWorld.ToString("F1") + " left out: a sign stands there");
                return;
            }
            // Only lamps that are actually built are recorded.
            LampPoints.Add(lampWorld);
            k.Prism(at, 0.20f, 0.17f, 0.22f, 6, PropKit.StoneDark, true, true);
            k.Prism(at, 0.08f, 0.06f, 2.92f, 6, PropKit.Iron, true, true);
            k.Box(at + new Vector3(0.33f, 2.86f, 0f), new Vector3(0.72f, 0.06f, 0.06f), PropKit.Iron, false);
            k.Box(at + new Vector3(0.18f, 2.70f, 0f), new Vector3(0.04f, 0.32f, 0.04f), PropKit.Iron, false, new Vector3(0f, 0f, -45f));
            k.Box(at + new Vector3(0.6f, 2.73f, 0f), new Vector3(0.03f, 0.2f, 0.03f), PropKit.Iron, false);
            k.Box(at + new Vector3(0.6f, 2.6f, 0f), new Vector3(0.30f, 0.06f, 0.30f), PropKit.Iron, false);
            k.Box(at + new Vector3(0.6f, 2.42f, 0f), new Vector3(0.22f, 0.3f, 0.22f), new Color(1f, 0.85f, 0.45f), false);
            k.Box(at + new Vector3(0.6f, 2.255f, 0f), new Vector3(0.27f, 0.04f, 0.27f), PropKit.Iron, false);
            // The light sits inside the glowing lantern box at the end of the arm; lightParent is
            // passed through to it.
            k.Light(at + new Vector3(0.6f, 2.4f, 0f), new Color(1f, 0.8f, 0.5f), 1.2f, 6f, lightParent, false);
        }

        // A low planter of bedding flowers by a door or fountain.
        public static void FlowerBed(PropKit k, Vector3 at, float yaw)
        {
            // A timber planter holding a strip of soil and seven flowers.
            k.Push(at, yaw);
            k.Box(new Vector3(0f, 0.15f, 0f), new Vector3(2.0f, 0.3f, 0.8f), PropKit.WoodDark, true);
            k.Box(new Vector3(0f, 0.31f, 0f), new Vector3(1.85f, 0.04f, 0.65f), new Color(0.35f, 0.25f, 0.16f), false); // soil
            Color[] blooms = { new Color(0.90f, 0.30f, 0.35f), new Color(0.95f, 0.85f, 0.30f), new Color(0.60f, 0.40f, 0.85f) };
            // Flowers run 0.27 apart from -0.8 to 0.82, alternating 0.1 to either side of the
            // centre line, and cycle through the three colours.
            for (int i = 0; i < 7; i++)
                k.Prism(new Vector3(-0.8f + (i * 0.27f), 0.33f, (i % 2 * 0.2f) - 0.1f), 0.1f, 0.04f, 0.25f, 5, blooms[i % 3], false, false);
            k.Pop();
        }
    }
}
