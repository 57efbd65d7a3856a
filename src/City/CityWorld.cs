/*
 * Builds a walkable town around the point the main camera looks at, then runs it every frame.
 * Build hides the base scene, draws the island, roads, houses, woodland and street detail into one
 * seeded kit, then builds each place; every place adds anchors, NPCs and interactables to shared
 * static lists and dictionaries. The public Refresh methods rebuild the parts that come from the
 * save (graves, portraits and statue, trainees, market offers, house gladiators): each destroys
 * its own children and removes interactables by id prefix. Tick moves the citizens, picks the
 * thing the player faces and fills the HUD. Clear undoes all of it, and Build calls Clear first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.TabsBridge;
using UnityEngine;

namespace GladiatorManager.City
{
    /// <summary>
    /// The town the player walks around between fights: a square with a well, four roads, houses,
    /// woodland, and the named places — the market, the forge, the arena, the church, the house,
    /// the cemetery, the Hall of Fame and the training yard — with citizens walking between them.
    /// </summary>
    internal static class CityWorld
    {
        /// <summary>Where the cemetery, the Hall of Fame and the training yard stand, relative to the town centre.</summary>
        public static readonly Vector3 CemeteryAt = new Vector3(-26f, 0f, 29f);
        /// <summary>
        /// The Hall and Yard offsets, and the Cemetery's, are repeated by hand as the centres of
        /// their boxes in Footprints (28,-29, -21,-32 and -26,29). If one of these moves and that
        /// list does not, trees, bushes and clutter will be scattered where the new building
        /// stands.
        /// </summary>
        public static readonly Vector3 HallAt = new Vector3(28f, 0f, -29f);
        public static readonly Vector3 YardAt = new Vector3(-21f, 0f, -32f);

        /// <summary>
        /// Building footprints in town space as (centre, half extents). Trees, bushes and clutter are
        /// measured against this list, so none of them is placed where a building stands.
        /// </summary>
        static readonly List<KeyValuePair<Vector3, Vector2>> Footprints =
            new List<KeyValuePair<Vector3, Vector2>>
            {
                // Market / Forge / Arena / Church / House / Cemetery / Hall / Yard, and every house along the road
                F(18f, 9.5f, 7.5f, 6f), F(30f, -9.5f, 6.5f, 5.5f), F(0f, 50f, 14f, 14f),
                F(-26f, 10f, 8.5f, 9f), F(-24f, -11f, 6.5f, 6.5f), F(-26f, 29f, 8f, 7f),
                F(28f, -29f, 8f, 8.5f), F(-21f, -32f, 7.6f, 6.6f),
                F(9f, 22f, 5f, 4.5f), F(9f, 32f, 5f, 4.5f), F(-9f, 22f, 5f, 4.5f), F(-9f, 32f, 5f, 4.5f),
                F(9f, -20f, 5f, 4.5f), F(9f, -32f, 5f, 4.5f), F(-9f, -30f, 5f, 4.5f), F(-10f, -41f, 5f, 4.5f),
                F(38f, 9f, 5f, 4.5f), F(40f, -9f, 5f, 4.5f), F(-38f, -9f, 5f, 4.5f), F(-40f, 10f, 5f, 4.5f),
                F(20f, -21f, 5f, 4.5f), F(21f, 32f, 7.5f, 6.5f)
            };

        /// <summary>Footpaths that come off the street and run to a place.</summary>
        static readonly List<KeyValuePair<Vector3, Vector3>> Paths =
            new List<KeyValuePair<Vector3, Vector3>>
            {
                new KeyValuePair<Vector3, Vector3>(new Vector3(-14.5f, 0f, 2.2f), new Vector3(-14.5f, 0f, 29f)),
                new KeyValuePair<Vector3, Vector3>(new Vector3(-14.5f, 0f, 29f), new Vector3(-18.6f, 0f, 29f)),
                new KeyValuePair<Vector3, Vector3>(new Vector3(14f, 0f, -2.2f), new Vector3(14f, 0f, -29f)),
                new KeyValuePair<Vector3, Vector3>(new Vector3(14f, 0f, -29f), new Vector3(19.4f, 0f, -29f)),
                new KeyValuePair<Vector3, Vector3>(new Vector3(-2.2f, 0f, -24f), new Vector3(-14.2f, 0f, -24f)),
                new KeyValuePair<Vector3, Vector3>(new Vector3(-17f, 0f, -16.8f), new Vector3(-17f, 0f, -25.2f))
            };

        /// <summary>
        /// Leaf and LeafDark alternate between the clumps of a bush. Grass is scaled by a random
        /// shade for each tuft blade, and Sackcloth colours the sack bodies, with a 0.9 shade for
        /// the neck.
        /// </summary>
        static readonly Color Leaf = new Color(0.36f, 0.56f, 0.26f);
        static readonly Color LeafDark = new Color(0.26f, 0.44f, 0.2f);
        static readonly Color Grass = new Color(0.47f, 0.68f, 0.3f);
        static readonly Color Sackcloth = new Color(0.78f, 0.68f, 0.5f);

        /// <summary>
        /// Makes one footprint entry on the ground plane from a centre and half extents. For
        /// example, F(18, 9.5, 7.5, 6) covers x from 10.5 to 25.5 and z from 3.5 to 15.5.
        /// </summary>
        static KeyValuePair<Vector3, Vector2> F(float x, float z, float hx, float hz)
        {
            return new KeyValuePair<Vector3, Vector2>(new Vector3(x, 0f, z), new Vector2(hx, hz));
        }

        /// <summary>
        /// Tests a town-space point against everything built, with every clearance widened by
        /// margin: the round square, the two crossing roads, each footpath and each footprint box.
        /// Only x and z are tested. Callers raise the margin for bigger props: clutter uses 0.9,
        /// rocks 1.5 and trees 2.5. Example: (0, 0, -40) with the default 0.6 has |x| &lt; 3.2 and
        /// z inside -47..38, so the north–south road blocks it.
        /// </summary>
        static bool Blocked(Vector3 p, float margin = 0.6f)
        {
            // the square
            Vector2 lake = new Vector2(p.x, p.z);
            // This is the distance from the town centre on the ground plane. With the default
            // margin, anything within 10.6 of the well counts as the square.
            if (lake.magnitude < 10f + margin) return true;
            // the two crossing roads
            if (Mathf.Abs(p.x) < 2.6f + margin && p.z > -47f && p.z < 38f) return true;
            // The roads are blocked a little past the ends laid in Build (37, -46, 44 and -46).
            // The north–south road runs from z -47 to 38 and the east–west road to |x| < 47 on
            // both sides.
            if (Mathf.Abs(p.z) < 2.6f + margin && Mathf.Abs(p.x) < 47f) return true;

            // Each footpath blocks a strip of WalkerRadius plus the margin on each side of its
            // centreline, which is 1.05 with the default margin.
            foreach (KeyValuePair<Vector3, Vector3> line in Paths)
                if (DistToSegment(p, line.Key, line.Value) < WalkerRadius + margin) return true;
            // This is an axis-aligned box test. Value.x is the half extent along x and Value.y is
            // the half extent along z, each widened by the margin.
            foreach (KeyValuePair<Vector3, Vector2> box in Footprints)
                if (Mathf.Abs(p.x - box.Key.x) < box.Value.x + margin &&
                    Mathf.Abs(p.z - box.Key.z) < box.Value.y + margin) return true;
            return false;
        }

        /// <summary>
        /// Returns the distance from p to segment ab on the ground plane. It projects p onto the
        /// line, clamps the parameter to 0..1 so the nearest point stays on the segment, and
        /// measures the rest. The Max keeps a zero-length segment from dividing by zero; that case
        /// gives the distance to a. Example: a=(0,0,0), b=(10,0,0), p=(12,0,3) gives a parameter of
        /// 1.2, clamped to 1, so the distance is |(2,0,3)| ≈ 3.61.
        /// </summary>
        static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a; ab.y = 0f;
            Vector3 ap = p - a; ap.y = 0f;
            float d = Mathf.Clamp01(Vector3.Dot(ap, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            return (ap - ab * d).magnitude;
        }

        static void DetailTown(PropKit k)
        {
            // The seed is fixed, so kerbs, flagstones, bushes and clutter come out the same on
            // every build. That only holds while the draw order below stays the same: adding,
            // removing or reordering a random draw shifts every placement after it.
            System.Random rg = new System.Random(303);

            // Kerb stones along both sides of each road, broken where a footpath joins it, and loose
            // flagstones scattered over the road itself.
            foreach (float[] line in new[] { new[] { 0f, 9f, 0f, 37f }, new[] { 0f, -9f, 0f, -46f }, new[] { 9f, 0f, 44f, 0f }, new[] { -9f, 0f, -46f, 0f } })
            {
                // Each entry is x0, z0, x1, z1 in town space. Each starts at the square's edge (9)
                // and runs out along one road to the end laid in Build.
                Vector3 a = new Vector3(line[0], 0f, line[1]);
                Vector3 b = new Vector3(line[2], 0f, line[3]);
                // side is perpendicular to the road on the ground plane. All four roads run
                // exactly along x or z, and the kerb box sizing below relies on that.
                Vector3 dir = (b - a).normalized, side = Vector3.Cross(Vector3.up, dir);
                float len = Vector3.Distance(a, b);
                // A kerb stone goes every 0.9 along the road, 2.4 to each side of the centreline,
                // with the first 0.6 from the square. The 28-long north road gets 31 positions per
                // side.
                for (float d = 0.6f; d < len; d += 0.9f)
                    foreach (float s in new[] { -2.4f, 2.4f })
                    {
                        Vector3 p = a + dir * d + side * s;
                        // A kerb stone within 1.4 of any footpath is skipped, so each path meets
                        // the road through a gap. The skip happens before the shade draw, so
                        // skipped stones consume no random numbers.
                        if (Paths.Any(pa => DistToSegment(p, pa.Key, pa.Value) < 1.4f)) continue;
                        float shade = 0.85f + (float)rg.NextDouble() * 0.2f;
                        // The long side of each stone follows the road. On the north road dir is
                        // (0,0,1), so the box is 0.22 across in x and 0.82 along in z.
                        k.Box(p + Vector3.up * 0.05f,
                            new Vector3(dir.x != 0f ? 0.82f : 0.22f, 0.12f, dir.z != 0f ? 0.82f : 0.22f),
                            PropKit.Stone * shade);
                    }
                // About 2.2 flagstones go down per unit of road length: (int)(28 × 2.2) = 61 on
                // the north road. They are spread along the full length and up to 2 either side of
                // the centreline.
                for (int i = 0; i < (int)(len * 2.2f); i++)
                {
                    Vector3 g = a + dir * (float)rg.NextDouble() * len +
                                     side * ((float)rg.NextDouble() * 4f - 2f);
                    float sz = 0.25f + (float)rg.NextDouble() * 0.3f;
                    // Each flagstone is a 0.03-thick slab 0.25 to 0.55 across. Its depth is 0.6 to
                    // 1.2 times that, and it is turned at random by up to 90 degrees so the slabs
                    // do not line up.
                    k.Box(g + Vector3.up * 0.012f, new Vector3(sz, 0.03f, sz * (0.6f + (float)rg.NextDouble() * 0.6f)),
                        PropKit.StoneDark * (0.95f + (float)rg.NextDouble() * 0.15f), false,
                        new Vector3(0f, (float)rg.NextDouble() * 90f, 0f));
                }
            }

            // Cobbled footpaths into each place
            foreach (KeyValuePair<Vector3, Vector3> line in Paths)
            {
                // The path surface is laid first, then a lamp every 6 along it, set 1.6 to one
                // side.
                TownBuilder.Road(k, line.Key, line.Value, 2.2f);
                // The direction is normalised by hand, which needs a non-zero length; every entry
                // in Paths has one.
                Vector3 dir = line.Value - line.Key; float len = dir.magnitude; dir /= len;
                // The first path is 26.8 long, so it gets lamps at 1, 7, 13, 19 and 25; the loop
                // stops 0.5 short of the end.
                for (float f = 1f; f < len - 0.5f; f += 6f)
                    TownBuilder.Lamp(k, line.Key + dir * f + Vector3.Cross(Vector3.up, dir) * 1.6f, _root);
            }

            // Bushes and tufts kept clear of every building and footpath
            int bushes = 0, tufts = 0;
            // Up to 900 tries scatter points in a ring 6 to 54 from the centre. The loop stops
            // early once there are 90 bushes and 420 tufts. A blocked try is spent without placing
            // anything, so fewer of either may appear.
            for (int i = 0; i < 900 && (bushes < 90 || tufts < 420); i++)
            {
                float a = (float)rg.NextDouble() * Mathf.PI * 2f, d = 6f + (float)rg.NextDouble() * 48f;
                Vector3 p = new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                if (Blocked(p)) continue;
                // While bushes remain, a free point becomes a bush with chance 0.18, otherwise a
                // tuft. Because && short-circuits, the chance roll stops being drawn once 90
                // bushes exist, which changes every later random value. Bush scale runs from 0.5
                // to 1.
                if (bushes < 90 && rg.NextDouble() < 0.18) { Bush(k, p, 0.5f + (float)rg.NextDouble() * 0.5f, rg); bushes++; }
                else if (tufts < 420) { Tuft(k, p, rg); tufts++; }
            }

            // A few benches in the middle of the town, facing inwards
            for (int i = 0; i < 4; i++)
            {
                // The benches stand 11.2 from the centre, just outside the square's radius of 10.
                // They sit at 20, 110, 200 and 290 degrees, and each bench's yaw is that angle
                // plus 180.
                Vector3 p = Quaternion.Euler(0f, i * 90f + 20f, 0f) * new Vector3(0f, 0f, 11.2f);
                k.Bench(p, i * 90f + 20f + 180f, 1.8f);
            }

            // A barrel, a crate or a pile of wood tucked against the buildings
            List<Vector3> clutter = new List<Vector3>();
            // Up to 400 tries look for at most 34 clutter spots in a ring 11 to 43 from the
            // centre. Each spot must be clear with the wider 0.9 margin and at least 4 from every
            // spot already taken.
            for (int i = 0; i < 400 && clutter.Count < 34; i++)
            {
                float a = (float)rg.NextDouble() * Mathf.PI * 2f, d = 11f + (float)rg.NextDouble() * 32f;
                Vector3 p = new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                if (Blocked(p, 0.9f) || clutter.Any(s => Vector3.Distance(s, p) < 4f)) continue;
                // Beyond 18 from the centre, a spot must lie within 8 of a road axis, so outer
                // clutter stays near the roads. Example: (20, 0, 15) is 25 out with min(|x|,|z|) =
                // 15, so it is rejected. (20, 0, 6) passes this test.
                if (Mathf.Min(Mathf.Abs(p.x), Mathf.Abs(p.z)) > 8f && d > 18f) continue;
                clutter.Add(p);
                // Next(6) returns 0 to 5, and 5 falls to the default case, so each of the six
                // groups has an equal chance. The yaw is drawn even for groups that ignore it,
                // which keeps the random stream the same length whatever is picked.
                int pick = rg.Next(6);
                float yaw = (float)rg.NextDouble() * 360f;
                switch (pick)
                {
                    case 0: // barrels and sacks by a doorway
                        k.Barrel(p, 0.9f); k.Barrel(p + new Vector3(0.75f, 0f, 0.2f), 0.80f);
                        Sack(k, p + new Vector3(-0.6f, 0f, 0.4f), yaw);
                        break;
                    case 1: // crates and a sack
                        // The second crate sits 0.7 up, the size given to the first, and is turned
                        // 20 degrees further.
                        k.Crate(p, 0.7f, yaw); k.Crate(p + new Vector3(0.1f, 0.7f, 0.05f), 0.55f, yaw + 20f);
                        Sack(k, p + new Vector3(0.8f, 0f, -0.3f), yaw);
                        break;
                    case 2: // a pile of logs
                        WoodPile(k, p, yaw);
                        break;
                    case 3: // a hand-cart
                        Cart(k, p, yaw);
                        break;
                    case 4: // hay bales
                        Hay(k, p); Hay(k, p + new Vector3(1.1f, 0f, 0.3f));
                        break;
                    default: // sacks of grain
                        Sack(k, p, yaw); Sack(k, p + new Vector3(0.45f, 0f, 0.2f), yaw + 40f);
                        Sack(k, p + new Vector3(0.2f, 0.32f, 0.1f), yaw + 80f);
                        break;
                }
            }

            // A stall near the square
            k.Stall(new Vector3(11.5f, 0f, -5.5f), 180f, new Color(0.25f, 0.45f, 0.7f));
            k.Crate(new Vector3(13.2f, 0f, -6.2f), 0.6f, 10f);
            Sack(k, new Vector3(10.0f, 0f, -6.4f), 30f);

            // A sign at the crossroads pointing the way to each place
            Signpost(k, new Vector3(3.6f, 0f, 3.6f), 45f);

            // A low stone garden wall between the gardens
            StoneWall(k, new Vector3(30f, 0f, 26f), new Vector3(30f, 0f, 40f));
            StoneWall(k, new Vector3(-31f, 0f, -19f), new Vector3(-31f, 0f, -24f));
        }

        /// <summary>
        /// A bush is three prisms offset up to ±0.45·s from p, alternating the two leaf colours.
        /// Each clump draws three numbers from the caller's generator: two for the offset and one
        /// for the height. So each bush moves DetailTown's later draws on by nine.
        /// </summary>
        static void Bush(PropKit k, Vector3 p, float s, System.Random rng)
        {
            int n = 3; // a low shrub made of clumps, never a single ball on a trunk
            for (int i = 0; i < n; i++)
            {
                Vector3 o = new Vector3((float)rng.NextDouble() - 0.5f, 0f, (float)rng.NextDouble() - 0.5f) * s * 0.9f;
                k.Prism(p + o, s * 0.55f, s * 0.25f, s * (0.7f + (float)rng.NextDouble() * 0.4f), 6,
                    i % 2 == 0 ? Leaf : LeafDark, false, true);
            }
        }

        /// <summary>
        /// A tuft is three thin blades, each 0.18 to 0.34 tall, leaning 10 to 30 degrees at a
        /// random yaw. Each box's centre is raised by 0.45 of its height, so the blade stands on
        /// the ground. Each blade takes six draws from the caller's generator.
        /// </summary>
        static void Tuft(PropKit k, Vector3 p, System.Random rng)
        {
            for (int i = 0; i < 3; i++)
            {
                float yaw = (float)rng.NextDouble() * 360f, lean = 10f + (float)rng.NextDouble() * 20f;
                float h = 0.18f + (float)rng.NextDouble() * 0.16f;
                k.Box(p + new Vector3((float)rng.NextDouble() * 0.2f, h * 0.45f, (float)rng.NextDouble() * 0.2f),
                    new Vector3(0.05f, h, 0.015f), Grass * (0.9f + (float)rng.NextDouble() * 0.2f), false,
                    new Vector3(lean, yaw, 0f));
            }
        }

        /// <summary>
        /// Push makes the offsets below local to p and turned by yaw, and the matching Pop returns
        /// the kit to the caller's frame. The body is 0.42 tall, a narrower neck sits on top, and a
        /// dark tie box caps it at 0.50.
        /// </summary>
        static void Sack(PropKit k, Vector3 p, float yaw)
        {
            k.Push(p, yaw);
            k.Prism(Vector3.zero, 0.24f, 0.20f, 0.42f, 7, Sackcloth);
            k.Prism(new Vector3(0f, 0.42f, 0f), 0.20f, 0.06f, 0.10f, 7, Sackcloth * 0.9f);
            k.Box(new Vector3(0f, 0.50f, 0f), new Vector3(0.1f, 0.06f, 0.1f), PropKit.WoodDark);
            k.Pop();
        }

        /// <summary>
        /// A log pile is three layers of 4, 3 and 2 logs, each layer 0.21 higher and centred on the
        /// pile. For layer 0 the z offsets are (i − 1.5) × 0.22: -0.33, -0.11, 0.11 and 0.33. Layer
        /// 1 gets -0.22, 0 and 0.22, so each upper log sits between two below it.
        /// </summary>
        static void WoodPile(PropKit k, Vector3 p, float yaw)
        {
            k.Push(p, yaw);
            for (int layer = 0; layer < 3; layer++)
                for (int i = 0; i < 4 - layer; i++)
                    k.Log(new Vector3(0f, 0.12f + layer * 0.21f, (i - (3 - layer) / 2f) * 0.22f), 0.11f, 1.1f, 7,
                        PropKit.Wood * (0.9f + 0.05f * i));
            k.Pop();
        }

        static void Hay(PropKit k, Vector3 p)
        {
            k.Push(p, 0f);
            // The log's centre is raised by its own 0.45 radius, so the bale rests on the ground.
            k.Log(new Vector3(0f, 0.45f, 0f), 0.45f, 0.9f, 10, PropKit.Straw);
            k.Pop();
        }

        static void Cart(PropKit k, Vector3 p, float yaw)
        {
            // The outer Push places the whole cart at p turned by yaw, and the final Pop undoes
            // it. The wheels use a nested Push turned 90 degrees and 0.30 forward, so both logs
            // share one axle across the bed.
            k.Push(p, yaw);
            k.Box(new Vector3(0f, 0.75f, 0f), new Vector3(1.2f, 0.12f, 2.0f), PropKit.Wood, true); // bed
            k.Box(new Vector3(-0.58f, 0.98f, 0f), new Vector3(0.06f, 0.4f, 2.0f), PropKit.WoodDark);
            k.Box(new Vector3(0.58f, 0.98f, 0f), new Vector3(0.06f, 0.4f, 2.0f), PropKit.WoodDark);
            k.Box(new Vector3(0f, 0.98f, -0.98f), new Vector3(1.2f, 0.4f, 0.06f), PropKit.WoodDark);
            // two wheels
            k.Push(new Vector3(0f, 0.42f, 0.30f), 90f);
            k.Log(new Vector3(-0.68f, 0f, 0f), 0.42f, 0.1f, 10, PropKit.WoodDark);
            k.Log(new Vector3(0.68f, 0f, 0f), 0.42f, 0.1f, 10, PropKit.WoodDark);
            k.Pop();
            // The shaft runs 1.6 forward of the bed and is tipped 10 degrees about x.
            k.Box(new Vector3(0f, 0.6f, 1.6f), new Vector3(0.08f, 0.08f, 1.4f), PropKit.Wood, false, new Vector3(-10f, 0f, 0f));
            Sack(k, new Vector3(-0.25f, 0.81f, -0.4f), 20f);
            Sack(k, new Vector3(0.25f, 0.81f, 0.10f), 70f);
            k.Pop();
        }

        static void Signpost(PropKit k, Vector3 p, float yaw)
        {
            // Four arms step down the post from 2.2 by 0.32: 2.2, 1.88, 1.56 and 1.24. Each arm's
            // angle is a yaw in the town frame. The post's own yaw is subtracted to get the local
            // turn, so the arms point the same way however the post is rotated.
            k.Push(p, yaw);
            k.Box(new Vector3(0f, 1.3f, 0f), new Vector3(0.12f, 2.6f, 0.12f), PropKit.WoodDark, true);
            KeyValuePair<string, float>[] arms =
            {
                new KeyValuePair<string, float>(Core.Loc.T("city.signArena"), 0f),
                new KeyValuePair<string, float>(Core.Loc.T("city.signCemetery"), -60f),
                new KeyValuePair<string, float>(Core.Loc.T("city.signHall"), 150f),
                new KeyValuePair<string, float>(Core.Loc.T("city.signYard"), -150f)
            };
            for (int i = 0; i < arms.Length; i++)
            {
                float h2 = 2.2f - i * 0.32f, rel = arms[i].Value - yaw;
                k.Push(new Vector3(0f, h2, 0f), rel);
                k.Box(new Vector3(0.55f, 0f, 0f), new Vector3(1.0f, 0.24f, 0.05f), PropKit.WoodLight);
                k.Pop();
                // The label is built apart from the kit mesh, so its position is worked out by
                // hand. It starts at the arm's pivot, moves 0.55 along the arm's yaw and 0.03
                // toward its face, and uses the same yaw as its rotation.
                Label(k.World(new Vector3(0f, h2, 0f)) + _root.position +
                      Quaternion.Euler(0f, arms[i].Value, 0f) * new Vector3(0.55f, 0f, -0.03f) + Vector3.zero,
                    Quaternion.Euler(0f, arms[i].Value, 0f), arms[i].Key, 0.95f, 0.22f, new Color(0.25f, 0.14f, 0.07f), 2.4f);
            }
            k.Pop();
        }

        /// <summary>
        /// A wall is two courses of stones every 0.55 from a toward b, with the upper course
        /// shifted 0.27 so the joints alternate. The seed comes from a, so each wall keeps its own
        /// shading on every build: the wall starting at (30, 0, 26) uses 30·13 + 26·7 = 572. The
        /// box sizing assumes the wall runs along x or z.
        /// </summary>
        static void StoneWall(PropKit k, Vector3 a, Vector3 b)
        {
            Vector3 dir = (b - a).normalized;
            float len = Vector3.Distance(a, b);
            System.Random rg = new System.Random((int)(a.x * 13 + a.z * 7));
            for (float d = 0.3f; d < len; d += 0.55f)
                for (int row = 0; row < 2; row++)
                {
                    Vector3 p = a + dir * (d + (row == 1 ? 0.27f : 0f)) + Vector3.up * (0.2f + row * 0.36f);
                    k.Box(p, new Vector3(dir.x != 0f ? 0.52f : 0.42f, 0.34f, dir.z != 0f ? 0.52f : 0.42f),
                        PropKit.Stone * (0.82f + (float)rg.NextDouble() * 0.25f), true);
                }
        }

        /// <summary>
        /// Creates a TextMeshPro object under the root, keeps its given world position, and adds a
        /// half turn about Y on top of rot. Auto-sizing shrinks the text between 0.4 and size to
        /// fit the width × height box, with word wrap. The object goes into Owned so Clear destroys
        /// it. The component is returned so callers can reparent it.
        /// </summary>
        static TMPro.TextMeshPro Label(Vector3 world, Quaternion rot, string text, float width, float height,
            Color col, float size = 2.4f)
        {
            GameObject o = new GameObject("GM_Label");
            o.transform.SetParent(_root, true);
            o.transform.SetPositionAndRotation(world, rot * Quaternion.Euler(0f, 180f, 0f));
            TMPro.TextMeshPro t = o.AddComponent<TMPro.TextMeshPro>();
            t.text = text;
            t.alignment = TMPro.TextAlignmentOptions.Center;
            t.color = col;
            t.fontStyle = TMPro.FontStyles.Bold;
            t.rectTransform.sizeDelta = new Vector2(width, height);
            t.enableWordWrapping = true;
            t.enableAutoSizing = true;
            t.fontSizeMin = 0.4f;
            t.fontSizeMax = size;
            TMPro.TMP_FontAsset font = UI.UiFactory.FontAsset();
            // Without a font from the UI factory, TextMeshPro's default font stays.
            if (font != null) t.font = font;
            Owned.Add(o);
            return t;
        }

        // ── The places that remember: a cemetery, the Hall of Fame, a training yard ──────────

        static void BuildNewPlaces()
        {
            // Each of these places gets a world position: the town centre plus its fixed offset.
            BuildCemetery(Centre + CemeteryAt);
            BuildHall(Centre + HallAt);
            BuildYard(Centre + YardAt);
        }

        /// <summary>
        /// A walled plot north-west of the square. Dead gladiators lie here as headstones
        /// with their totals on them, so the world keeps what the menus forgot.
        /// </summary>
        static void BuildCemetery(Vector3 c)
        {
            PropKit k = new PropKit();
            // All positions below are local to the plot, whose walls enclose x -7..7 and z -6..6.
            k.Push(c - _root.position, 0f);
            StoneWallLocal(k, new Vector3(-7f, 0f, -6f), new Vector3(7f, 0f, -6f));
            StoneWallLocal(k, new Vector3(-7f, 0f, 6f), new Vector3(7f, 0f, 6f));
            StoneWallLocal(k, new Vector3(-7f, 0f, -6f), new Vector3(-7f, 0f, 6f));
            // The east wall is split, leaving a gap from z -2.2 to 2.2 for the gate. The two tall
            // posts at z ±1.9 and the lintel frame that gap.
            StoneWallLocal(k, new Vector3(7f, 0f, -6f), new Vector3(7f, 0f, -2.2f));
            StoneWallLocal(k, new Vector3(7f, 0f, 2.2f), new Vector3(7f, 0f, 6f));
            k.Box(new Vector3(7f, 1.3f, -1.9f), new Vector3(0.5f, 2.6f, 0.5f), PropKit.StoneDark, true);
            k.Box(new Vector3(7f, 1.3f, 1.9f), new Vector3(0.5f, 2.6f, 0.5f), PropKit.StoneDark, true);
            k.Box(new Vector3(7f, 2.7f, 0f), new Vector3(0.4f, 0.25f, 4.3f), PropKit.WoodDark);
            // the paths through it
            k.Box(new Vector3(0f, 0.02f, 0f), new Vector3(13.6f, 0.03f, 1.6f), new Color(0.72f, 0.68f, 0.6f));
            k.Box(new Vector3(-5.8f, 0.02f, 0f), new Vector3(1.6f, 0.03f, 11f), new Color(0.72f, 0.68f, 0.6f));
            // evergreens for age
            TownBuilder.PineTree(k, new Vector3(-6f, 0f, 5f), 0.9f);
            TownBuilder.PineTree(k, new Vector3(-6f, 0f, -5f), 1.0f);
            TownBuilder.LeafTree(k, new Vector3(5.5f, 0f, 5f), 0.8f);
            TownBuilder.FlowerBed(k, new Vector3(5.2f, 0f, -4.8f), 0f);
            TownBuilder.FlowerBed(k, new Vector3(-4.3f, 0f, 4.8f), 0f);
            // the big stone with the lit candles at its foot
            k.Prism(new Vector3(-5.8f, 0f, 0f), 0.6f, 0.5f, 0.40f, 4, PropKit.StoneDark, true, true);
            k.Prism(new Vector3(-5.8f, 0.4f, 0f), 0.36f, 0.16f, 2.6f, 4, PropKit.Stone, true, true);
            k.Candle(new Vector3(-5.2f, 0.4f, 0.5f), _root);
            k.Candle(new Vector3(-5.2f, 0.4f, -0.5f), _root);
            // a lectern with the book of the dead
            k.Box(new Vector3(-4.4f, 0.55f, 1.4f), new Vector3(0.12f, 1.1f, 0.12f), PropKit.WoodDark, true);
            k.Box(new Vector3(-4.4f, 1.12f, 1.4f), new Vector3(0.6f, 0.06f, 0.45f), PropKit.Wood, false, new Vector3(-20f, 90f, 0f));
            k.Box(new Vector3(-4.4f, 1.18f, 1.4f), new Vector3(0.5f, 0.05f, 0.38f), PropKit.ClothLight, false, new Vector3(-20f, 90f, 0f));
            k.Torch(new Vector3(7.6f, 0f, -2.6f), _root, 2.2f);
            k.Torch(new Vector3(7.6f, 0f, 2.6f), _root, 2.2f);
            k.Sign(new Vector3(8.6f, 0f, 3.6f), 90f, Core.Loc.T("city.signCemetery"), _root, true);
            // These points must be read before Pop, while the plot frame is still pushed on the
            // kit.
            Vector3 keeperAt = k.World(new Vector3(9.5f, 0f, 0f));
            Vector3 deadbook = k.World(new Vector3(-4.4f, 0f, 1.4f));
            Vector3 stoneAt = k.World(new Vector3(8.4f, 0f, -1.6f));
            // Emit puts the drawn pieces under the root with the town material and records them in
            // Owned. The figure and the interactables added after it are separate objects.
            k.Pop(); Emit(k, "Cemetery");

            Anchors["cemetery"] = new Pose(keeperAt + Vector3.up * 0.05f, Quaternion.Euler(0f, 270f, 0f));
            // The keeper figure and its interactable stand at stoneAt, while the "cemetery" anchor
            // uses keeperAt.
            Keeper = Npc(new TabsFigure.Look { Name = "Gravekeeper", Unit = "UNIT_LEGACY_PEASANT" },
                stoneAt, 270f, FigurePose.Wait);
            // The keeper figure's right-hand weapon is switched off.
            if (Keeper != null && Keeper.RightWeapon != null) Keeper.RightWeapon.gameObject.SetActive(false);
            Add(new CityInteractable { Id = "keeper", Position = stoneAt, Radius = 2.4f, Place = "cemetery",
                Prompt = () => Core.Loc.T("city.talkKeeper"), Use = () => CityPlacesUI.TalkKeeper() });
            Add(new CityInteractable { Id = "deadbook", Position = deadbook, Radius = 1.8f, Place = "cemetery",
                Prompt = () => Core.Loc.T("city.readBook"), Use = () => CityPlacesUI.DeadBook(0) });

            // The graves get their own parent so RefreshGraves can clear them without touching the
            // walls. The parent is in Owned, so Clear destroys it too.
            _graves = new GameObject("GM_Graves").transform;
            _graves.SetParent(_root, false);
            Owned.Add(_graves.gameObject);
            RefreshGraves();
        }

        static void StoneWallLocal(PropKit k, Vector3 a, Vector3 b) => StoneWall(k, a, b);

        /// <summary>
        /// There are six plots per row, 1.9 apart from x -3.5, and rows are 2.3 apart from z -4.6.
        /// From the third row on there is an extra 1.2, which moves those rows past the cross path
        /// at z 0. Example: slot 13 is row 2, column 1, giving x -1.6 and z -4.6 + 4.6 + 1.2 = 1.2.
        /// The result is a world position.
        /// </summary>
        public static Vector3 PlotPosition(int slot)
        {
            int row = slot / 6, col = slot % 6;
            return Centre + CemeteryAt + new Vector3(-3.5f + col * 1.9f, 0f, -4.6f + row * 2.3f + (row >= 2 ? 1.2f : 0f));
        }

        /// <summary>Rebuild the headstones from the save, keeping the newest plots.</summary>
        public static void RefreshGraves()
        {
            // This does nothing until BuildCemetery has made the parent, and it stops after
            // clearing when there is no session.
            if (_graves == null) return;
            // Destroy takes effect at the end of the frame, so the old headstones still exist
            // while the new ones are added.
            foreach (Transform t in _graves) UnityEngine.Object.Destroy(t.gameObject);
            // Only interactables whose id starts with "grave:" are removed; the keeper and the
            // book stay.
            Interactables.RemoveAll(i => i.Id.StartsWith("grave:"));
            Services.GameSession s = Mod.Session;
            if (s == null) return;
            // The plot has room for four rows; the cemetery book keeps the rest readable.
            List<Domain.GraveRecord> show = s.State.Graves.OrderByDescending(g => g.Plot).Take(GravesShown)
                .OrderBy(g => g.Plot).ToList();
            // show keeps the GravesShown graves with the highest Plot values, re-sorted ascending,
            // so slot 0 holds the oldest of those kept. With 30 graves, the 6 lowest Plot values
            // are left out. Four rows of six fill exactly 24 slots.
            for (int slot = 0; slot < show.Count; slot++)
            {
                Domain.GraveRecord gr = show[slot];
                Vector3 at = PlotPosition(slot);
                // A rise of 1 stands the grave at full height.
                BuildGrave(gr, at, 1f);
                string key = gr.GladiatorId;
                // The interaction point is 0.6 toward +z from the plot, over the mound. The
                // callbacks capture key and read it when the player presses E.
                Add(new CityInteractable { Id = "grave:" + key, Position = at + Vector3.forward * 0.6f, Radius = 1.3f,
                    Place = "cemetery", Prompt = () => Core.Loc.T("city.readGrave"), Use = () => CityPlacesUI.GraveStory(key) });
            }
        }

        /// <summary>
        /// One grave on its earth mound: a stone for a gladiator who levelled up or won a fight, a
        /// wooden cross for the rest, with the carving on it. Below 1, <paramref name="rise"/> sinks
        /// it into the ground.
        /// </summary>
        public static GameObject BuildGrave(Domain.GraveRecord gr, Vector3 at, float rise)
        {
            // Draws one grave in a holder's local frame (the kit is pushed at zero), then
            // reparents the emitted mesh to the holder. The holder sits under the graves parent,
            // or under the root before the cemetery exists. Callers get the holder back, so they
            // can move or destroy the grave as one object.
            PropKit k = new PropKit();
            GameObject holder = new GameObject("GM_Grave_" + gr.GladiatorId);
            holder.transform.SetParent(_graves != null ? _graves : _root, false);
            holder.transform.position = at;
            k.Push(Vector3.zero, 0f);
            k.Push(new Vector3(0f, 0f, 0.75f), 0f);
            k.Log(new Vector3(0f, 0.02f, 0f), 0.32f, 1.6f, 9, new Color(0.42f, 0.30f, 0.20f)); // earth mound
            k.Pop();
            k.Box(new Vector3(0f, 0.01f, 0.75f), new Vector3(0.9f, 0.04f, 1.7f), new Color(0.36f, 0.27f, 0.18f));
            // fine chooses a stone or a cross. Level 1 with 0 wins gets a cross, while Level 1
            // with 1 win, or Level 2 with none, gets a stone.
            bool fine = gr.Level >= 2 || gr.Wins > 0;
            if (fine)
            {
                // a good stone with a round head and carving
                k.Box(new Vector3(0f, 0.08f, 0f), new Vector3(0.9f, 0.16f, 0.32f), PropKit.StoneDark, true);
                k.Box(new Vector3(0f, 0.5f, 0f), new Vector3(0.72f, 0.7f, 0.16f), PropKit.Stone * 0.95f, true);
                k.Push(new Vector3(0f, 0.85f, 0f), 90f);
                k.Log(Vector3.zero, 0.36f, 0.16f, 12, PropKit.Stone * 0.95f);
                k.Pop();
            }
            else
            {
                // a common grave: a wooden cross with a board
                k.Box(new Vector3(0f, 0.6f, 0f), new Vector3(0.12f, 1.2f, 0.10f), PropKit.WoodDark, true);
                k.Box(new Vector3(0f, 0.9f, 0f), new Vector3(0.62f, 0.12f, 0.10f), PropKit.WoodDark);
                k.Box(new Vector3(0f, 0.55f, 0.06f), new Vector3(0.5f, 0.32f, 0.03f), PropKit.WoodLight);
            }
            k.Pop();
            // Emit may return null. Only a mesh that was made is snapped to the holder's origin.
            GameObject mesh = k.Emit("GraveMesh", holder.transform, _mat, Owned);
            if (mesh != null) { mesh.transform.SetParent(holder.transform, false); mesh.transform.localPosition = Vector3.zero; }
            // The name sits on top and the stats below at 60% size, using TextMeshPro rich text.
            // grave.line gets level, wins, losses and day of death, in that order.
            string carving = gr.Name + "\n<size=60%>" + Core.Loc.T("grave.line", gr.Level, gr.Wins, gr.Losses, gr.DiedDay) + "</size>";
            // The label goes just in front of the stone's face (z -0.085) or onto the cross board
            // (z 0.08). It is placed relative to at, before the holder is lowered.
            Vector3 plaque = at + new Vector3(0f, fine ? 0.62f : 0.55f, fine ? -0.085f : 0.08f) * 1f;
            // SetParent with true keeps the label's world position, so the label sinks with the
            // holder on the next line.
            Label(plaque, Quaternion.Euler(0f, 180f, 0f), carving, fine ? 0.66f : 0.48f,
                fine ? 0.6f : 0.30f, fine ? new Color(0.20f, 0.18f, 0.16f) : new Color(0.25f, 0.14f, 0.07f), 1.2f).transform.SetParent(holder.transform, true);
            // The holder is moved last so the mesh and label go down with it. rise is clamped to
            // 0..1, and each unit below 1 lowers the grave by 1.3: a rise of 0.5 puts it 0.65
            // under at, and a rise of 0 puts it 1.3 under.
            holder.transform.position = at + Vector3.down * (1f - Mathf.Clamp01(rise)) * 1.3f;
            return holder;
        }

        /// <summary>
        /// The Hall of Fame: a long hall with the champions' portraits along the walls and
        /// the statue of the current Arena champion at the far end.
        /// </summary>
        static void BuildHall(Vector3 c)
        {
            PropKit k = new PropKit();
            // The kit is turned 90 degrees, so local axes are not world axes here. Every position
            // read back goes through k.World, and the frame rotations through k.Rotation.
            k.Push(c - _root.position, 90f);
            TownBuilder.Building(k, Vector3.zero, 0f, new TownBuilder.BuildingSpec
            {
                Width = 10f, Depth = 15f, Height = 5.6f, Hollow = true,
                Wall = new Color(0.86f, 0.82f, 0.74f), Roof = TownBuilder.Slate, DoorWidth = 2.2f, DoorHeight = 3.2f
            });
            // The four front columns stand at x -3.3, -1.1, 1.1 and 3.3, under a shared
            // entablature at z -8.8.
            for (int i = 0; i < 4; i++) // a row of columns across the front
            {
                float x = -3.3f + i * 2.2f;
                k.Prism(new Vector3(x, 0f, -8.8f), 0.30f, 0.26f, 4.4f, 10, PropKit.Stone, true, true);
                k.Box(new Vector3(x, 4.5f, -8.8f), new Vector3(0.75f, 0.25f, 0.75f), PropKit.StoneDark); // capital
            }
            k.Box(new Vector3(0f, 4.75f, -8.8f), new Vector3(8.2f, 0.40f, 1.0f), PropKit.Stone); // entablature
            k.Box(new Vector3(0f, 0.08f, -8.8f), new Vector3(8.6f, 0.16f, 2.4f), PropKit.StoneDark, true); // the low step
            k.Banner(new Vector3(-4.4f, 4.2f, -7.58f), 180f, new Color(0.55f, 0.12f, 0.12f));
            k.Banner(new Vector3(4.4f, 4.2f, -7.58f), 180f, new Color(0.55f, 0.12f, 0.12f));
            k.Sign(new Vector3(3.8f, 0f, -10.7f), 180f, Core.Loc.T("city.signHall"), _root, true);
            k.Sign(new Vector3(-3.8f, 0f, -10.7f), 180f, Core.Loc.T("support.sign"), _root, true);
            // The support sign's interaction point is read while the hall frame is still pushed,
            // 0.7 in front of its sign.
            Vector3 supportAt = k.World(new Vector3(-3.8f, 0f, -11.4f));
            // inside: a plain floor, a carpet, two rows of columns, torches, and a pedestal for the
            // statue at the far end
            k.Box(new Vector3(0f, 0.02f, 0f), new Vector3(9.4f, 0.03f, 14.4f), new Color(0.6f, 0.56f, 0.50f));
            k.Box(new Vector3(0f, 0.05f, -2.0f), new Vector3(1.6f, 0.02f, 10.0f), new Color(0.55f, 0.12f, 0.10f));
            foreach (float sx in new[] { -2.8f, 2.8f })
                for (int i = 0; i < 4; i++)
                    k.Prism(new Vector3(sx, 0f, -5.0f + i * 3.2f), 0.26f, 0.22f, 5.2f, 10, PropKit.Stone, true, true);
            // The torches sit at x ±4.606 (4.7 × 0.98), just inside the side walls, at z -4.4, 0
            // and 4.4.
            foreach (float sx in new[] { -4.7f, 4.7f })
                for (int i = 0; i < 3; i++)
                    k.Torch(new Vector3(sx * 0.98f, 0.4f, -4.4f + i * 4.4f), _root, 1.8f);
            k.Prism(new Vector3(0f, 0.05f, 4.6f), 2.4f, 2.4f, 0.04f, 18, new Color(0.88f, 0.78f, 0.56f)); // gilded base for the statue
            k.Box(new Vector3(0f, 0.45f, 6.6f), new Vector3(1.4f, 0.9f, 1.4f), PropKit.StoneDark, true);
            k.Light(new Vector3(0f, 4.8f, 0f), new Color(1f, 0.88f, 0.7f), 1.5f, 16f, _root);
            k.Light(new Vector3(0f, 3.5f, 5.5f), new Color(1f, 0.85f, 0.6f), 1.2f, 8f, _root);
            // a table with the ledger
            k.Box(new Vector3(-1.8f, 0.55f, -6.2f), new Vector3(0.6f, 1.1f, 0.45f), PropKit.Wood, true);
            k.Box(new Vector3(-1.8f, 1.13f, -6.2f), new Vector3(0.5f, 0.05f, 0.4f), PropKit.ClothLight);
            Vector3 curator = k.World(new Vector3(0f, 0.1f, -6.1f));
            Vector3 bookAt = k.World(new Vector3(0f, 0f, -10.7f));
            Vector3 tableAt = k.World(new Vector3(-1.8f, 0f, -6.2f));
            // the portraits and the statue are placed later, in RefreshHall
            HallStage = k.World(new Vector3(0f, 0.08f, 4.6f)) + _root.position;
            HallStatue = k.World(new Vector3(0f, 0.9f, 6.6f)) + _root.position;
            HallYaw = 90f;
            HallFrames.Clear();
            // There are eight frames: indices 0 to 3 on the west wall, 4 to 7 on the east, at z
            // -4.4, -1.5, 1.4 and 4.3. Their count also caps how many rows RefreshHall asks the
            // session for.
            for (int i = 0; i < 8; i++) // four along each long wall, facing the middle
            {
                bool west = i < 4;
                float z2 = -4.4f + (i % 4) * 2.9f;
                Vector3 framePos = k.World(new Vector3(west ? -4.58f : 4.58f, 2.4f, z2)) + _root.position;
                HallFrames.Add(new Pose(framePos, k.Rotation(west ? 270f : 90f)));
            }
            k.Pop(); Emit(k, "HallOfFame");

            Anchors["hall"] = new Pose(bookAt + Vector3.up * 0.05f, Quaternion.Euler(0f, 90f, 0f));
            Anchors["hallIn"] = new Pose(curator, Quaternion.Euler(0f, 90f, 0f));
            // The bounds are centred on the hall, 15 by 15 across and 5 tall. PlaceAt tests the
            // player against them to report "hallInside", the place the ledger and portraits
            // belong to.
            HallInside = new Bounds(c + Vector3.up * 2.5f, new Vector3(15f, 5f, 15f));
            Add(new CityInteractable { Id = "ledger", Position = tableAt, Radius = 1.8f, Place = "hallInside",
                Prompt = () => Core.Loc.T("city.readLedger"), Use = () => CityPlacesUI.Ledger() });
            Add(new CityInteractable { Id = "support", Position = supportAt, Radius = 1.8f, Place = "hall",
                Prompt = () => Core.Loc.T("support.prompt"), Use = () => UI.SupportWindow.Show() });

            // Portraits and the statue get their own parent under the root, so each refresh can
            // delete just them.
            _hallDynamic = new GameObject("GM_HallDynamic").transform;
            _hallDynamic.SetParent(_root, false);
            Owned.Add(_hallDynamic.gameObject);
            RefreshHall();
        }

        /// <summary>Fill the Hall of Fame from the save, with the current leader's statue.</summary>
        public static void RefreshHall()
        {
            // Does nothing until BuildHall has made the parent. PortraitsShown is reset before the
            // session check, so it reads 0 when there is no session.
            if (_hallDynamic == null) return;
            // Destroy is deferred to the end of the frame, so the old frames and statue are still
            // present while new ones are added.
            foreach (Transform t in _hallDynamic) UnityEngine.Object.Destroy(t.gameObject);
            Interactables.RemoveAll(i => i.Id.StartsWith("fame:"));
            PortraitsShown = 0;
            Services.GameSession s = Mod.Session;
            if (s == null) return;
            // The session returns at most one row per frame. Row i hangs on frame i, and row 0
            // also becomes the statue.
            List<Services.GameSession.FameRow> rows = s.HallOfFame(HallFrames.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                Services.GameSession.FameRow r = rows[i];
                Pose w = HallFrames[i];
                Texture2D picture = PortraitStudio.Portrait(r.Gladiator, r.Dead);
                // a plain gilded frame; the picture itself goes on a canvas mesh
                PropKit k = new PropKit(); k.Push(w.position - _root.position, w.rotation.eulerAngles.y);
                // The frame is drawn in the frame pose's local space, using only the Y angle of
                // the pose's rotation.
                k.Box(new Vector3(0f, 0f, -0.03f), new Vector3(1.3f, 1.6f, 0.06f), PropKit.Gold * 0.85f);
                k.Box(new Vector3(0f, -1.05f, -0.02f), new Vector3(1.1f, 0.30f, 0.04f), PropKit.WoodDark); // plaque plinth
                // Frames go under _hallDynamic so the next refresh removes them.
                k.Pop(); k.Emit("Frame", _hallDynamic, _mat, Owned);
                // the picture, painted onto a quad in the world
                GameObject canvas = new GameObject("GM_Portrait_" + r.Gladiator.Id);
                // Every portrait shares one cached quad mesh; only the material differs.
                canvas.AddComponent<MeshFilter>().sharedMesh = CanvasMesh();
                canvas.AddComponent<MeshRenderer>();
                canvas.transform.SetParent(_hallDynamic, false);
                // The frame board spans z -0.06 to 0 in the frame's space, so the canvas at -0.065
                // sits just in front of it. The canvas is turned half round to face the same way
                // as the board, and scaled to 1.12 by 1.4 inside the 1.3 by 1.6 frame.
                canvas.transform.position = w.position + w.rotation * new Vector3(0f, 0f, -0.065f);
                canvas.transform.rotation = w.rotation * Quaternion.Euler(0f, 180f, 0f);
                canvas.transform.localScale = new Vector3(1.12f, 1.4f, 1f);
                // Unlit/Texture is used when present, otherwise Sprites/Default. Each portrait
                // gets its own material, added to Owned with the canvas so Clear destroys both.
                Material pm = new Material(Shader.Find("Unlit/Texture") ?? Shader.Find("Sprites/Default")) { mainTexture = picture, name = "GM_Portrait" };
                ((Renderer)canvas.GetComponent<MeshRenderer>()).sharedMaterial = pm;
                Owned.Add(pm); Owned.Add(canvas);

                // A dagger after the name marks a dead gladiator; fame.plaque gets level, wins and
                // the rounded score.
                string plaque = Core.Loc.Name(r.Gladiator) + (r.Dead ? " †" : "");
                Label(w.position + w.rotation * new Vector3(0f, -1.05f, -0.05f), w.rotation * Quaternion.Euler(0f, 180f, 0f),
                    plaque + "\n<size=70%>" + Core.Loc.T("fame.plaque", r.Gladiator.Level, r.Gladiator.Wins, Mathf.RoundToInt(r.Score)) + "</size>",
                    1.0f, 0.26f, PropKit.Gold, 1.4f).transform.SetParent(_hallDynamic, true);
                string key = r.Gladiator.Id;
                // The interaction point is 2.4 below the frame's centre and 1.2 out into the room,
                // at floor level, so the player stands under the portrait to view it.
                Add(new CityInteractable { Id = "fame:" + key, Position = w.position + w.rotation *
                    new Vector3(0f, -2.4f, -1.2f) * 1f - Vector3.up * 0f, Radius = 1.8f, Place = "hallInside",
                    Prompt = () => Core.Loc.T("city.viewPortrait"), Use = () => CityPlacesUI.FameStory(key) });
                PortraitsShown++;
            }
            // The statue is made only when there is at least one row, from the top-ranked
            // gladiator.
            if (rows.Count > 0) Statue(rows[0].Gladiator, rows[0].Dead);
        }

        /// <summary>
        /// A quad with faces on both sides, so a portrait shows whichever way it is looked at.
        /// </summary>
        static Mesh CanvasMesh()
        {
            // The quad is built once and cached in _canvas for every portrait. The cache is not in
            // Owned and Clear does not reset it, so later builds reuse it.
            if (_canvas != null) return _canvas;
            Mesh m = new Mesh { name = "GM_PortraitCanvas" };
            _canvas = m;
            _canvas.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f)
            };
            _canvas.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            // There are two triangles per face: 0-1-2 and 0-2-3 for one, and the same corners in
            // reverse winding for the other. So back-face culling never hides the picture.
            _canvas.triangles = new[] { 0, 1, 2, 0, 2, 3, 2, 1, 0, 3, 2, 0 };
            _canvas.RecalculateNormals();
            return _canvas;
        }

        /// <summary>A statue of the leader, posed from their own look and made of stone-grey material.</summary>
        static void Statue(Domain.GladiatorData g, bool dead)
        {
            // The statue is built from the gladiator's own look at HallStatue, turned a half turn
            // from HallYaw, and placed under _hallDynamic so the next refresh removes it. If the
            // figure cannot be built, no statue appears.
            FigureAnimator f = TabsFigure.Build(PortraitStudio.LookOf(g, dead), HallStatue,
                Quaternion.Euler(0f, HallYaw + 180f, 0f), _hallDynamic);
            if (f == null) return;
            f.name = "GM_Statue";
            // The true flag includes inactive children, so every eye object goes.
            foreach (GooglyEye e in f.GetComponentsInChildren<GooglyEye>(true)) UnityEngine.Object.Destroy(e.gameObject);
            Material stone = new Material(Shader.Find("Standard")) { color = new Color(0.78f, 0.76f, 0.72f), name = "GM_StatueStone" };
            stone.SetFloat("_Glossiness", 0.15f);
            Owned.Add(stone);
            foreach (Renderer r in f.GetComponentsInChildren<Renderer>(true))
                r.sharedMaterials = r.sharedMaterials.Select(_ => stone).ToArray();
            f.Pose = FigurePose.Talk;
            f.Stationary = false;
            f.gameObject.AddComponent<FreezeAfter>().Seconds = 0.6f;
        }

        /// <summary>
        /// A training yard in the south-west of the town: sand floor, fence, straw dummies, a sparring
        /// square, a weapon rack, and a master who hands out drills.
        /// </summary>
        static void BuildYard(Vector3 c)
        {
            PropKit k = new PropKit();
            k.Push(c - _root.position, 0f);
            // The four sides enclose x -7..7 and z -6..6. The north side is split from x 2.5 to
            // 6.2, leaving the entrance beside the sign at x 3.2.
            TownBuilder.Fence(k, new Vector3(-7f, 0f, -6f), new Vector3(7f, 0f, -6f));
            TownBuilder.Fence(k, new Vector3(-7f, 0f, -6f), new Vector3(-7f, 0f, 6f));
            TownBuilder.Fence(k, new Vector3(7f, 0f, -6f), new Vector3(7f, 0f, 6f));
            TownBuilder.Fence(k, new Vector3(-7f, 0f, 6f), new Vector3(2.5f, 0f, 6f));
            TownBuilder.Fence(k, new Vector3(6.2f, 0f, 6f), new Vector3(7f, 0f, 6f));
            k.Box(new Vector3(0f, 0.015f, 0f), new Vector3(13.6f, 0.03f, 11.6f), new Color(0.84f, 0.74f, 0.54f)); // the sand
            // a ring of lighter sand round the yard
            for (int i = 0; i < 28; i++)
            {
                // The 28 light patches sit on an ellipse 5.6 by 4.6. Each is turned by its own
                // angle so it follows the curve.
                float a = i * Mathf.PI * 2f / 28f;
                k.Box(new Vector3(Mathf.Cos(a) * 5.6f, 0.025f, Mathf.Sin(a) * 4.6f), new Vector3(1.2f, 0.01f, 1.2f),
                    new Color(0.9f, 0.82f, 0.62f), false, new Vector3(0f, -a * Mathf.Rad2Deg, 0f));
            }
            // two posts with straw dummies, one for each dummy drill
            foreach (float sx in new[] { -4.2f, -2.8f })
            {
                // The two dummy posts at x -4.2 and -2.8 match the "dummy0" and "dummy1" yard
                // points 0.8 in front of them.
                k.Box(new Vector3(sx, 0.8f, 3.4f), new Vector3(0.12f, 1.6f, 0.12f), PropKit.WoodDark, true);
                k.Prism(new Vector3(sx, 0.9f, 3.4f), 0.22f, 0.2f, 0.6f, 8, PropKit.Straw);
                k.Prism(new Vector3(sx, 1.5f, 3.4f), 0.13f, 0.11f, 0.22f, 8, PropKit.Straw);
                k.Box(new Vector3(sx, 1.3f, 3.4f), new Vector3(0.9f, 0.08f, 0.08f), PropKit.Wood);
            }
            // a sparring square: four posts with straw ropes between them
            foreach (Vector3 at in new[] { new Vector3(1f, 0f, 1.2f), new Vector3(4.6f, 0f, 1.2f),
                new Vector3(1f, 0f, 4.6f), new Vector3(4.6f, 0f, 4.6f) })
                k.Box(at + Vector3.up * 0.55f, new Vector3(0.12f, 1.1f, 0.12f), PropKit.WoodDark, true);
            k.Box(new Vector3(2.8f, 0.9f, 1.2f), new Vector3(3.6f, 0.04f, 0.04f), PropKit.Straw);
            k.Box(new Vector3(2.8f, 0.9f, 4.6f), new Vector3(3.6f, 0.04f, 0.04f), PropKit.Straw);
            k.Box(new Vector3(1.0f, 0.9f, 2.9f), new Vector3(0.04f, 0.04f, 3.4f), PropKit.Straw);
            k.Box(new Vector3(4.6f, 0.9f, 2.9f), new Vector3(0.04f, 0.04f, 3.4f), PropKit.Straw);
            // a couple of rocks to push and throw
            TownBuilder.Rock(k, new Vector3(-4.6f, 0f, -0.6f), 0.35f, 10f);
            TownBuilder.Rock(k, new Vector3(-5.3f, 0f, -1.4f), 0.45f, 50f);
            TownBuilder.Rock(k, new Vector3(-3.9f, 0f, -1.5f), 0.28f, 80f);
            // weapon rack with practice weapons on it
            k.WeaponRack(new Vector3(-6.2f, 0f, 2.0f), 90f, _root, new[] { "WEAPON_ANCIENT_GLADIUS", "WEAPON_MEDIEVAL_SWORD" });
            // a board where the master writes up the day's orders
            k.Prism(new Vector3(-6.4f, 0.6f, 0.4f), 0.4f, 0.4f, 0.06f, 12, PropKit.Wood);
            // the striking post, the beam the pendulums hang from, and a pile of sacks
            k.Box(new Vector3(-1.4f, 0.75f, -1.2f), new Vector3(0.2f, 1.5f, 0.2f), PropKit.WoodDark, true);
            k.Box(new Vector3(2.0f, 2.3f, -2.6f), new Vector3(4.2f, 0.16f, 0.16f), PropKit.WoodDark); // pendulum beam
            k.Box(new Vector3(0f, 1.15f, -2.6f), new Vector3(0.16f, 2.3f, 0.16f), PropKit.WoodDark, true);
            k.Box(new Vector3(4.0f, 1.15f, -2.6f), new Vector3(0.16f, 2.3f, 0.16f), PropKit.WoodDark, true);
            // Six sacks make two layers of three: i 0 to 2 on the ground and 3 to 5 raised 0.35.
            // Their z alternates by 0.3 with the parity of i, and each is turned 40 degrees more
            // than the last.
            for (int i = 0; i < 6; i++)
                Sack(k, new Vector3(-5.2f + (i % 3) * 0.45f, (i / 3) * 0.35f, -4.6f + (i % 2) * 0.3f), i * 40f);
            k.Box(new Vector3(0.6f, 0.15f, -4.8f), new Vector3(1.2f, 0.30f, 0.8f), PropKit.Wood, true); // a bench for watchers
            k.Sign(new Vector3(3.2f, 0f, 6.6f), 0f, Core.Loc.T("city.signYard"), _root, true);
            Vector3 masterAt = k.World(new Vector3(4.3f, 0f, 7.6f));
            Vector3 trainerAt = k.World(new Vector3(5.6f, 0f, 4.9f));
            // The yard points are rebuilt here with every build. RefreshYard looks up "dummy0",
            // "sparB" and each activity's Station in this dictionary by indexer, which throws if a
            // key is missing.
            YardPoints.Clear();
            foreach (KeyValuePair<string, Vector3> p in new Dictionary<string, Vector3>
            {
                { "dummy0", new Vector3(-4.2f, 0f, 2.6f) }, { "dummy1", new Vector3(-2.8f, 0f, 2.6f) },
                { "sparA", new Vector3(2.2f, 0f, 2.9f) }, { "sparB", new Vector3(3.4f, 0f, 2.9f) },
                { "weights", new Vector3(-4.4f, 0f, -1f) }, { "post", new Vector3(-1.4f, 0f, -0.5f) },
                { "dodge", new Vector3(2f, 0f, -2f) }, { "pile", new Vector3(-4.6f, 0f, -4f) },
                { "drop", new Vector3(0.6f, 0f, -4.1f) }, { "postArm", new Vector3(-1.4f, 1.25f, -1.2f) },
                { "pend0", new Vector3(1f, 2.3f, -2.6f) }, { "pend1", new Vector3(2f, 2.3f, -2.6f) }, { "pend2", new Vector3(3f, 2.3f, -2.6f) }
            })
                YardPoints[p.Key] = k.World(p.Value) + _root.position;
            k.Pop(); Emit(k, "TrainingYard");

            // The "yard" anchor is at masterAt, while the yard master figure and its interactable
            // stand at trainerAt.
            Anchors["yard"] = new Pose(masterAt + Vector3.up * 0.05f, Quaternion.Euler(0f, 200f, 0f));
            // YardArea is 14 by 12, the fenced plot. CemeteryArea, the same size around the
            // cemetery's centre, is also set here, so PlaceAt can report the cemetery only once
            // BuildYard has run.
            YardArea = new Bounds(c + Vector3.up * 2f, new Vector3(14f, 4f, 12f));
            CemeteryArea = new Bounds(Centre + CemeteryAt + Vector3.up * 2f, new Vector3(14f, 4f, 12f));
            YardMaster = Npc(new TabsFigure.Look { Name = "YardMaster", Unit = "UNIT_ANCIENT_SHIELD_ROMAN" },
                trainerAt, 225f, FigurePose.Wait);
            // The yard master's left-hand weapon is switched off.
            if (YardMaster != null && YardMaster.LeftWeapon != null) YardMaster.LeftWeapon.gameObject.SetActive(false);
            Add(new CityInteractable { Id = "yardmaster", Position = trainerAt, Radius = 2.4f, Place = "yard",
                Prompt = () => Core.Loc.T("city.talkYardMaster"), Use = () => CityPlacesUI.TalkYardMaster() });

            // Trainees get their own parent so RefreshYard can delete them alone.
            _yardDynamic = new GameObject("GM_YardDynamic").transform;
            _yardDynamic.SetParent(_root, false);
            Owned.Add(_yardDynamic.gameObject);
            RefreshYard();
        }

        /// <summary>Put the gladiators who are in training into the yard from the save.</summary>
        public static void RefreshYard()
        {
            // Does nothing until BuildYard has made the parent. YardFigures and the trainee
            // interactables are cleared before the session check, so both end up empty when there
            // is no session.
            if (_yardDynamic == null) return;
            foreach (Transform t in _yardDynamic) UnityEngine.Object.Destroy(t.gameObject);
            YardFigures.Clear();
            Interactables.RemoveAll(i => i.Id.StartsWith("trainee:"));
            Services.GameSession s = Mod.Session;
            if (s == null) return;
            // Each dummy drill takes the next dummy slot.
            int dummy = 0;
            // shown keeps a gladiator from being built twice. A trainee who is also someone's
            // sparring partner is placed as the partner, and skipped when the loop reaches them.
            HashSet<string> shown = new HashSet<string>();
            foreach (Domain.GladiatorData g in s.State.Gladiators.Where(s.IsTraining))
            {
                if (shown.Contains(g.Id)) continue;
                Domain.TrainingAssignment a = g.Progress.Training;
                // Every trainee is first built at "dummy0" with no rotation. The TrainingActivity
                // added to it is given the kind, id and slot, and its Station names the yard point
                // where the interactable goes below.
                FigureAnimator f = TabsFigure.Build(GladiatorLook(g, s), YardPoints["dummy0"], Quaternion.identity, _yardDynamic);
                if (f == null) continue;
                ShowLostLimbs(f, g);
                f.Stationary = false;
                TrainingActivity work = f.gameObject.AddComponent<TrainingActivity>();
                work.Kind = a.Kind;
                work.GladiatorId = g.Id;
                // Slot counts dummy drills only. Two dummy trainees get slots 0 and 1, and a
                // sparring trainee between them uses none.
                work.Slot = dummy;
                if (a.Kind == Domain.TrainingKind.Dummy) dummy++;
                YardFigures[g.Id] = f;
                shown.Add(g.Id);
                // a sparring match puts a matched partner in the yard with them
                if (a.Kind == Domain.TrainingKind.Sparring)
                {
                    // When the partner is missing, unknown or already shown, a generic sparring
                    // figure stands in at "sparB". That figure is not put in YardFigures.
                    Domain.GladiatorData partner = a.PartnerId != null ? s.Gladiator(a.PartnerId) : null;
                    FigureAnimator second;
                    if (partner != null && !shown.Contains(partner.Id))
                    {
                        second = TabsFigure.Build(GladiatorLook(partner, s), YardPoints["sparB"], Quaternion.identity, _yardDynamic);
                        if (second != null) { YardFigures[partner.Id] = second; shown.Add(partner.Id); }
                    }
                    else
                        second = TabsFigure.Build(new TabsFigure.Look
                        {
                            Name = "SparringPartner", Unit = "UNIT_ANCIENT_HOPLITE", RightWeapon = "WEAPON_ANCIENT_GLADIUS"
                        }, YardPoints["sparB"], Quaternion.identity, _yardDynamic);
                    // Either kind of partner is handed to the activity as its Partner and can move
                    // about.
                    if (second != null) { second.Stationary = false; work.Partner = second; }
                }
                string key = g.Id;
                // The interaction point follows the activity's Station, so a dummy trainee in slot
                // 1 is watched from that station's point.
                Add(new CityInteractable { Id = "trainee:" + key, Position = YardPoints[work.Station], Radius = 2.2f, Place = "yard",
                    Prompt = () => Core.Loc.T("city.watchTrainee"), Use = () => CityPlacesUI.TrainMenu(key) });
            }
        }

        /// <summary>Where the island sits, found by looking along the camera.</summary>
        public static Vector3 Centre { get; private set; }
        /// <summary>The town's walking height. Everything that stands on the street uses this as its Y.</summary>
        public static float StreetY { get; private set; }
        /// <summary>The key of the place the player is in, refreshed every tick.</summary>
        public static string CurrentPlace { get; private set; }

        /// <summary>
        /// Build the town under <paramref name="root"/>, centred where the camera looks, after hiding
        /// the base scene.
        /// </summary>
        public static void Build(Transform root)
        {
            // Clear turns back on anything a previous build hid and empties the shared lists
            // before _root is replaced.
            Clear();
            _root = root;
            _mat = GladiatorManager.Arena.GladiatorArena.Material();

            Camera cam = Camera.main;
            Centre = Vector3.zero;
            // The ray goes from the main camera straight ahead for up to 2000. With no camera, or
            // nothing hit, the town is centred at the world origin.
            if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit sky, 2000f))
                Centre = sky.point;
            // Both hiding passes run before anything is built, so neither can catch the new town
            // pieces.
            HideSandboxOverlay();
            HideBaseScene();

            // StreetY is the hit height. FreeSpot rejects ground more than 1.2 above or below it.
            StreetY = Centre.y;
            if (SelfTest.Enabled)
                SelfTest.Write("   town origin " + Centre.ToString("F1") + ", base scene hidden: " +
                    HiddenRenderers.Count + " renderers, " + HiddenColliders.Count + " colliders");
            // The island and the town are built locally around the centre and then moved into the world.
            PropKit island = new PropKit(); island.Push(Centre - _root.position, 0f);
            // The island is emitted as its own object, separate from the town.
            TownBuilder.Island(island); island.Pop();
            Emit(island, "Island");

            PropKit town = new PropKit(); town.Push(Centre - _root.position, 0f);

            // The cobbled square, the two crossing roads and the well in the middle
            TownBuilder.Square(town, 9f);
            // The roads start at 8.6, just inside the square's radius of 9, and are 4.5 wide;
            // Blocked keeps clutter 2.6 plus its margin off their centrelines.
            TownBuilder.Road(town, new Vector3(0f, 0f, 8.6f), new Vector3(0f, 0f, 37f), 4.5f);
            TownBuilder.Road(town, new Vector3(0f, 0f, -8.6f), new Vector3(0f, 0f, -46f), 4.5f);
            TownBuilder.Road(town, new Vector3(8.6f, 0f, 0f), new Vector3(44f, 0f, 0f), 4.5f);
            TownBuilder.Road(town, new Vector3(-8.6f, 0f, 0f), new Vector3(-46f, 0f, 0f), 4.5f);
            TownBuilder.Well(town, Vector3.zero, _root);
            // The well water is added to Owned directly, so Clear destroys it with the rest.
            Owned.Add(WellWater.Build(TownBuilder.WaterAt + _root.position, 0.7f, _root));

            // Houses, Nature and DetailTown each make their own seeded generator, so their layouts
            // do not depend on one another. They all draw into the same town kit.
            Houses(town);
            Nature(town);
            DetailTown(town);

            // Lamp posts round the middle of town and along each road
            for (int i = 0; i < 4; i++)
            {
                // Four lamps stand at 45, 135, 225 and 315 degrees, 9.6 from the centre, between
                // the roads.
                float a = i * 90f + 45f;
                TownBuilder.Lamp(town, Quaternion.Euler(0f, a, 0f) * new Vector3(0f, 0f, 9.6f), _root);
            }
            // On the roads, lamps stand 2.8 off the centreline on alternate sides: the east side
            // of the north road and the west side of the south road.
            foreach (float z2 in new[] { 18f, 30f })
            {
                TownBuilder.Lamp(town, new Vector3(2.8f, 0f, z2), _root);
                TownBuilder.Lamp(town, new Vector3(-2.8f, 0f, -z2), _root);
            }
            // The east road's lamps stand at z -2.8 and the west road's at z 2.8.
            foreach (float x2 in new[] { 20f, 34f })
            {
                TownBuilder.Lamp(town, new Vector3(x2, 0f, -2.8f), _root);
                TownBuilder.Lamp(town, new Vector3(-x2, 0f, 2.8f), _root);
            }

            town.Pop(); Emit(town, "Town");
            // The street anchor, just south of the square
            Anchors["street"] = new Pose(Centre + new Vector3(0f, 0.05f, -12f), Quaternion.Euler(0f, 180f, 0f));

            // The places are built after the town kit is emitted, each registering its own
            // anchors. BuildCitizens must come last: it reads the market, street, forge, arena,
            // home and church anchors by indexer, which throws if one is missing.
            BuildMarket(Centre + new Vector3(18f, 0f, 9.5f));
            BuildForge(Centre + new Vector3(30f, 0f, -9.5f));
            BuildArena(Centre + new Vector3(0f, 0f, 50f));
            BuildChurch(Centre + new Vector3(-26f, 0f, 10f));
            BuildHouse(Centre + new Vector3(-24f, 0f, -11f));
            BuildNewPlaces();
            BuildCitizens();
            if (SelfTest.Enabled)
                foreach (KeyValuePair<string, Pose> a in Anchors)
                    SelfTest.Write("   anchor " + a.Key + " at " + (a.Value.position - Centre).ToString("F1"));
        }

        /// <summary>
        /// Switch off the renderers and colliders of the base scene, bar the town itself, small camera
        /// rigs, UI and huge backdrops such as the sky, so nothing of it stands in the town.
        /// </summary>
        static void HideBaseScene()
        {
            foreach (GameObject o in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
            {
                // Only root objects of the active scene are scanned. The town root and anything
                // named with the GM_ or GladiatorManager prefixes are skipped whole.
                if (o == _root.gameObject || o.name.StartsWith("GM_") || o.name.StartsWith("GladiatorManager")) continue;
                // A root holding a camera and fewer than three renderers is treated as a camera
                // rig and left untouched, colliders included.
                if (o.GetComponentInChildren<Camera>(true) != null && o.GetComponentsInChildren<Renderer>(true).Length < 3)
                    continue;
                foreach (Renderer r in o.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers that are already off are not recorded, so Clear turns back on only
                    // what this pass switched off.
                    if (!r.enabled) continue;
                    if (r is ParticleSystemRenderer && r.GetComponentInParent<Camera>() != null) continue; // particles on a camera
                    if (r.GetComponentInParent<Canvas>() != null) continue;   // UI
                    // Anything whose bounds diagonal exceeds 600 stays visible.
                    if (r.bounds.size.magnitude > 600f) continue;  // the sky and other huge backdrops
                    r.enabled = false;
                    HiddenRenderers.Add(r);
                }
                // Every enabled collider under a scanned root is switched off and recorded, even
                // where its renderer stayed on, such as a huge backdrop.
                foreach (Collider c in o.GetComponentsInChildren<Collider>(true))
                {
                    if (!c.enabled) continue;
                    c.enabled = false;
                    HiddenColliders.Add(c);
                }
            }
        }

        static void Houses(PropKit k)
        {
            // The seed is fixed, so the houses come out the same every build. Each house takes
            // seven draws for its spec, plus one more when a garden is allowed, so changing the
            // list order or a draw changes every later house.
            System.Random rg = new System.Random(2024);
            Color[] walls = { TownBuilder.Plaster, new Color(0.93f, 0.84f, 0.68f), new Color(0.86f, 0.82f, 0.74f), new Color(0.9f, 0.78f, 0.62f) };
            Color[] roofs = { TownBuilder.Tile, TownBuilder.TileDark, new Color(0.45f, 0.32f, 0.22f), TownBuilder.Slate };
            // These thirteen positions are the centres of the house footprints in Footprints; the
            // last, larger footprint covers the paddock built in Nature. Each yaw is passed to the
            // building as its turn.
            foreach (KeyValuePair<Vector3, float> h in new[]
            {
                P(9f, 0f, 22f, 270f), P(9f, 0f, 32f, 270f), P(-9f, 0f, 22f, 90f), P(-9f, 0f, 32f, 90f),
                P(9f, 0f, -20f, 270f), P(9f, 0f, -32f, 270f), P(-9f, 0f, -30f, 90f), P(-10f, 0f, -41f, 90f),
                P(38f, 0f, 9f, 180f), P(40f, 0f, -9f, 0f), P(-38f, 0f, -9f, 0f), P(-40f, 0f, 10f, 180f), P(20f, 0f, -21f, 0f)
            })
            {
                TownBuilder.BuildingSpec spec = new TownBuilder.BuildingSpec
                {
                    Width = 6f + (float)rg.NextDouble() * 2.5f,
                    Depth = 5.5f + (float)rg.NextDouble() * 1.5f,
                    Height = 3.1f + (float)rg.NextDouble() * 0.8f,
                    Wall = walls[rg.Next(walls.Length)],
                    Roof = roofs[rg.Next(roofs.Length)],
                    Timber = rg.NextDouble() < 0.8,
                    Chimney = rg.NextDouble() < 0.7
                };
                TownBuilder.Building(k, h.Key, h.Value, spec);

                // A flower bed, or a barrel and a crate, at the front of houses away from the footpaths
                k.Push(h.Key, h.Value);
                // gardenAt is a town-space point 0.7 in front of the house's -z wall, used only
                // for the footpath test. The props themselves are placed in the house's local
                // frame pushed above.
                Vector3 gardenAt = h.Key + Quaternion.Euler(0f, h.Value, 0f) * new Vector3(0f, 0f, -spec.Depth / 2f - 0.7f);
                // No garden goes where a footpath passes within half the house width plus 1.6, for
                // example 4.6 for a house 6 wide.
                if (!Paths.Any(pa => DistToSegment(gardenAt, pa.Key, pa.Value) < spec.Width / 2f + 1.6f))
                {
                    // The coin flip is drawn only for houses that get a garden.
                    if (rg.NextDouble() < 0.5)
                        TownBuilder.FlowerBed(k, new Vector3(-spec.Width / 2f + 1.2f, 0f, -spec.Depth / 2f - 0.8f), 0f);
                    else
                    {
                        k.Barrel(new Vector3(spec.Width / 2f - 0.6f, 0f, -spec.Depth / 2f - 0.6f), 0.85f);
                        k.Crate(new Vector3(spec.Width / 2f - 1.4f, 0f, -spec.Depth / 2f - 0.6f), 0.6f, 15f);
                    }
                }
                k.Pop();
            }
        }

        /// <summary>
        /// Pairs a town-space position with the yaw a house is turned by.
        /// </summary>
        static KeyValuePair<Vector3, float> P(float x, float y, float z, float yaw)
        {
            return new KeyValuePair<Vector3, float>(new Vector3(x, y, z), yaw);
        }

        static void Nature(PropKit k)
        {
            // The seed is fixed, so trees and rocks come out the same on every build.
            System.Random rg = new System.Random(77);

            // A belt of woodland round the edge of the island, kept clear of the roads, the buildings
            // and the arena.
            int placed = 0;
            // There are at most 90 tries, and each blocked try places nothing, so fewer than 90
            // trees usually appear. The tries fall in a ring 44 to 59 from the centre.
            for (int i = 0; i < 90 && placed < 90; i++)
            {
                float a = (float)rg.NextDouble() * Mathf.PI * 2f;
                float d = 44f + (float)rg.NextDouble() * 15f;
                Vector3 p = new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                // Trees stay 4 clear of both road axes, and 2.5 plus the usual clearances clear of
                // everything Blocked knows.
                if (Mathf.Abs(p.x) < 4f || Mathf.Abs(p.z) < 4f || Blocked(p, 2.5f)) continue;
                // Trees also stay 15 from the arena's centre at (0, 50).
                if (new Vector2(p.x, p.z - 50f).magnitude < 15f) continue;
                float s = 0.8f + (float)rg.NextDouble() * 0.6f;
                // About 55% are pines, and every tree is scaled between 0.8 and 1.4.
                if (rg.NextDouble() < 0.55) TownBuilder.PineTree(k, p, s);
                else TownBuilder.LeafTree(k, p, s);
                placed++;
            }

            // Rocks round the edge of the island
            for (int i = 0; i < 18; i++)
            {
                // There are eighteen tries for rocks in a ring 40 to 60 out; a rejected try places
                // nothing. Rock size runs 0.7 to 1.7, with any yaw.
                float a = (float)rg.NextDouble() * Mathf.PI * 2f;
                float d = 40f + (float)rg.NextDouble() * 20f;
                Vector3 p = new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                if (Mathf.Abs(p.x) < 4f || Mathf.Abs(p.z) < 4f || Blocked(p, 1.5f)) continue;
                TownBuilder.Rock(k, p, 0.7f + (float)rg.NextDouble(), (float)rg.NextDouble() * 360f);
            }

            // A paddock, with straw bundles inside the rail
            TownBuilder.Fence(k, new Vector3(14f, 0f, 26f), new Vector3(28f, 0f, 26f));
            TownBuilder.Fence(k, new Vector3(28f, 0f, 26f), new Vector3(28f, 0f, 38f));
            TownBuilder.Fence(k, new Vector3(28f, 0f, 38f), new Vector3(14f, 0f, 38f));
            // Six strips 1.2 wide stand at x 16 to 26, inside the paddock rail, with a low green
            // prism on each at z 30.
            for (int i = 0; i < 6; i++)
                k.Box(new Vector3(16f + i * 2f, 0.15f, 32f), new Vector3(1.2f, 0.3f, 10f), new Color(0.5f, 0.38f, 0.24f));
            for (int i = 0; i < 6; i++) k.Prism(new Vector3(16f + i * 2f, 0.3f, 30f), 0.40f, 0.05f, 0.5f, 5, new Color(0.45f, 0.65f, 0.30f), false, false);
        }

        /// <summary>
        /// Where to stand for a named spot, as a position and the way a figure there should face.
        /// When one is missing, the street is used.
        /// </summary>
        public static Vector3 Anchor(string name, out float yaw)
        {
            // Looks up name, with null standing for "street". If that fails it tries "street", and
            // if both fail, as before Build, it returns the centre with yaw 0. Example:
            // Anchor("nowhere", out y) gives the street anchor 12 south of the centre with y =
            // 180.
            Pose p;
            if (!Anchors.TryGetValue(name ?? "street", out p) && !Anchors.TryGetValue("street", out p))
                p = new Pose(Centre, Quaternion.identity);
            // The yaw comes back through eulerAngles, so it is always 0 to 360: an anchor made
            // with 450 reads back as 90.
            yaw = p.rotation.eulerAngles.y;
            return p.position;
        }

        // ── Ground ────────────────────────────────────────────────────────────

        /// <summary>Where a standing man's feet go for this spot: the first thing below it, or the spot itself.</summary>
        public static Vector3 Ground(Vector3 p)
        {
            // Casts down from 40 above p over a length of 120, so it finds surfaces from 40 above
            // to 80 below. The nearest hit counts even if its renderer is off, unlike
            // VisibleGround. Triggers and the Ignore Raycast and UI layers are ignored. With no
            // hit, p comes back unchanged.
            if (!Physics.Raycast(p + Vector3.up * 40f, Vector3.down, out RaycastHit hit, 120f, StreetMask, QueryTriggerInteraction.Ignore))
                return p;
            return hit.point;
        }

        /// <summary>
        /// The first visible surface under this spot, skipping colliders whose renderer is missing or
        /// switched off, such as the hidden base scene.
        /// </summary>
        public static bool VisibleGround(Vector3 p, out Vector3 point)
        {
            point = p;
            // RaycastAll returns hits in no set order, so they are sorted nearest first below.
            RaycastHit[] all = Physics.RaycastAll(p + Vector3.up * 40f, Vector3.down, 120f, StreetMask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in System.Linq.Enumerable.OrderBy(all, x => x.distance))
            {
                // A hit counts only when an enabled renderer sits on the collider's object or
                // above it. Collider-only objects and switched-off pieces are passed through to
                // the next surface.
                Renderer r = h.collider.GetComponent<Renderer>() ?? h.collider.GetComponentInParent<Renderer>();
                if (r == null || !r.enabled) continue;
                point = h.point;
                return true;
            }
            // point is still p when nothing visible was found.
            return false;
        }

        /// <summary>The nearest spot to walk to from here: on the street, clear of walls and lake.</summary>
        public static Vector3 FreeSpot(Vector3 wanted, float radius)
        {
            // Searches rings of radius 0, 1.5, 3 … 18 around wanted, nearest first. Ring r holds
            // ceil(2.2·r) evenly spaced candidates, such as 7 at radius 3, and ring 0 holds wanted
            // itself. The first candidate that passes every test below is returned, so the result
            // is close to the nearest free point.
            for (float ring = 0f; ring <= 18f; ring += 1.5f)
            {
                int count = ring < 0.1f ? 1 : Mathf.CeilToInt(ring * 2.2f);
                for (int i = 0; i < count; i++)
                {
                    float a = i * Mathf.PI * 2f / count;
                    Vector3 candidate;
                    // A candidate needs visible ground under it, within 1.2 of street height,
                    // before the costlier checks run.
                    if (!VisibleGround(wanted + new Vector3(Mathf.Cos(a) * ring, 0f, Mathf.Sin(a) * ring), out candidate)) continue;
                    if (Mathf.Abs(candidate.y - StreetY) > 1.2f) continue;
                    // The capsule's lower sphere centre is radius + 0.35 above the ground. For
                    // radius 0.5 the capsule spans 0.35 to 3.2 above the candidate, so the floor
                    // itself never counts as a blocker.
                    if (Physics.CheckCapsule(candidate + Vector3.up * (radius + 0.35f),
                        candidate + Vector3.up * (radius + 2.2f), radius, StreetMask, QueryTriggerInteraction.Ignore))
                        continue;
                    // The ground must also be level under the whole stance, not only at its centre.
                    bool flat = true;
                    // Six points every 60 degrees at 0.9·radius are sampled. Any one more than 1
                    // above or below the candidate rejects it, as on a step or a ledge.
                    for (int s = 0; s < 6 && flat; s++)
                    {
                        float t = s * Mathf.PI / 3f;
                        flat = Mathf.Abs(Ground(candidate + new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t)) * radius * 0.9f).y - candidate.y) < 1f;
                    }
                    if (flat) return candidate;
                }
            }
            if (SelfTest.Enabled)
                SelfTest.Write("   no free spot of radius " + radius + " near " + (wanted - Centre).ToString("F0") + ", using it anyway");
            // When every candidate fails, the ground under wanted is used even if it is blocked.
            return Ground(wanted);
        }

        // ── Built pieces ──────────────────────────────────────────────────────

        static GameObject Emit(PropKit kit, string name)
        {
            // Emits a kit under the root with the town material, adding what it makes to Owned.
            return kit.Emit(name, _root, _mat, Owned);
        }

        /// <summary>A folding stool under a figure, for the ones told to sit down.</summary>
        public static GameObject AddStool(FigureAnimator f)
        {
            // Returns null for a null figure, or before Build has set the material. The mesh is
            // drawn at sizes times s, the figure's world height scale. The part's local scale of
            // 1/s cancels the figure's own scale, so a figure scaled 1.2 gets a stool 1.2 times
            // the base size. The Max keeps a zero scale from dividing by zero.
            if (f == null || _mat == null) return null;
            PropKit k = new PropKit();
            float s = f.transform.lossyScale.y;
            k.Push(Vector3.zero, 0f);
            // The seat sits 0.43·s up and 0.12·s behind the figure's root.
            k.Prism(new Vector3(0f, 0.215f, -0.06f) * s * 2f, 0.2f * s, 0.2f * s, 0.05f * s, 10, PropKit.Wood);
            for (int i = 0; i < 3; i++)
            {
                // Each leg frame is centred under the seat and turned 0, 120 and 240 degrees, so
                // the three legs stand 0.12·s from the seat's centre.
                k.Push(new Vector3(0f, 0f, -0.12f * s), i * 120f);
                k.Box(new Vector3(0f, 0.215f * s, 0.12f * s), new Vector3(0.04f * s, 0.43f * s, 0.04f * s), PropKit.WoodDark);
                k.Pop();
            }
            k.Pop();
            GameObject part = k.Emit("GM_Stool", f.transform, _mat, Owned);
            if (part != null)
            {
                part.transform.SetParent(f.transform, false);
                part.transform.localPosition = Vector3.zero;
                part.transform.localRotation = Quaternion.identity;
                part.transform.localScale = Vector3.one / Mathf.Max(0.01f, s);
            }
            return part;
        }

        public static Material TownMaterial { get { return _mat; } }
        public static List<UnityEngine.Object> OwnedList { get { return Owned; } }

        // ── Living figures ────────────────────────────────────────────────────

        static FigureAnimator Npc(TabsFigure.Look look, Vector3 at, float yaw, FigurePose pose)
        {
            // Pose and DefaultPose are set together, so Attention can bring a figure back from
            // Talk to its default. Only walking figures move freely. Figures is the list that
            // Attention and Neighbours scan.
            FigureAnimator f = TabsFigure.Build(look, at, Quaternion.Euler(0f, yaw, 0f), _root);
            if (f == null) return null;
            f.Pose = f.DefaultPose = pose;
            f.Stationary = pose != FigurePose.Walk;
            Figures.Add(f);
            return f;
        }

        /// <summary>
        /// Returns 0 when the points coincide, else the heading from one to the other. Example:
        /// from (18, 0, 9.5) to the origin is about 242 degrees.
        /// </summary>
        static float YawTo(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from; d.y = 0f;
            return d.sqrMagnitude < 0.0001f ? 0f : Quaternion.LookRotation(d).eulerAngles.y;
        }

        static void Add(CityInteractable i)
        {
            // Adds to the list Tick scans every frame. Ids are not checked for duplicates, and Get
            // returns the first match.
            Interactables.Add(i);
        }

        /// <summary>
        /// The market: three stalls, a block where the gladiators for sale stand, and the trader,
        /// all turned to face the square.
        /// </summary>
        static void BuildMarket(Vector3 c)
        {
            // The market is turned to face the town centre. Its anchor stands 4.5 toward the
            // square from c and faces back at the stalls.
            float yaw = YawTo(c, Centre);
            Anchors["market"] = new Pose(c + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, 4.5f), Quaternion.Euler(0f, yaw + 180f, 0f));
            PropKit k = new PropKit();
            k.Push(c - _root.position, yaw);
            k.Stall(new Vector3(-3.2f, 0f, -2.5f), 0f, new Color(0.7f, 0.18f, 0.15f));
            k.Stall(new Vector3(0f, 0f, -3.1f), 0f, new Color(0.2f, 0.35f, 0.6f));
            k.Stall(new Vector3(3.2f, 0f, -2.5f), 0f, new Color(0.25f, 0.5f, 0.25f));
            // Five boards 1.6 apart, from x -3.2 to 3.2, top the block; they are also where
            // MarketSpots are taken.
            k.Box(new Vector3(0f, 0.12f, 0.6f), new Vector3(8.4f, 0.24f, 1.4f), PropKit.Wood, true); // the block the offers stand on
            for (int i = 0; i < 5; i++)
                k.Box(new Vector3(-3.2f + i * 1.6f, 0.26f, 0.6f), new Vector3(1.2f, 0.04f, 1.1f), PropKit.WoodLight);
            k.Barrel(new Vector3(-5.2f, 0f, -1f), 1f);
            k.Barrel(new Vector3(-5.6f, 0f, -0.1f), 0.9f);
            k.Crate(new Vector3(5.3f, 0f, -1.2f), 0.7f, 20f);
            k.Crate(new Vector3(5.6f, 0f, -0.3f), 0.55f, -10f);
            k.Crate(new Vector3(5.4f, 0.7f, -1.2f), 0.5f, 35f);
            k.Torch(new Vector3(-4.4f, 0f, 1.8f), _root, 2.2f);
            k.Torch(new Vector3(4.4f, 0f, 1.8f), _root, 2.2f);
            k.Sign(new Vector3(0f, 0.8f, -3.9f), 180f, Core.Loc.T("city.signMarket"), _root, false);
            // The spots are read in the market's frame and made world positions with the root
            // position, so up to five offers can stand at once.
            for (int i = 0; i < 5; i++)
                MarketSpots.Add(new Pose(k.World(new Vector3(-3.2f + i * 1.6f, 0.28f, 0.6f)) + _root.position, k.Rotation(0f)));
            k.Pop(); Emit(k, "Market");

            Trader = Npc(new TabsFigure.Look { Name = "Trader", Unit = "UNIT_FARMER_POTIONSELLER" },
                c + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, -2.3f), yaw, FigurePose.Trade);
            // When the trader figure could not be built, its interactable falls back to c.
            Vector3 traderAt = Trader != null ? Trader.transform.position : c;
            Add(new CityInteractable { Id = "trader", Position = traderAt, Place = "market",
                Prompt = () => Core.Loc.T("city.talkTrader"), Use = () => CityLocations.TalkTrader() });
            RefreshMarketFigures();
        }

        /// <summary>Stand the gladiators on offer on the market block, one to a spot.</summary>
        public static void RefreshMarketFigures()
        {
            // Old offer figures are destroyed and their "offer:" interactables removed. With no
            // session, or before BuildMarket has filled MarketSpots, it stops there. Offer n
            // stands on spot n, so any offers past the fifth are not shown.
            foreach (FigureAnimator f in MarketFigures.Values)
                if (f != null) UnityEngine.Object.Destroy(f.gameObject);
            MarketFigures.Clear();
            Interactables.RemoveAll(i => i.Id.StartsWith("offer:"));
            Services.GameSession s = Mod.Session;
            if (s == null || MarketSpots.Count == 0) return;
            for (int n = 0; n < s.State.Market.Count && n < MarketSpots.Count; n++)
            {
                Domain.GladiatorData g = s.State.Market[n].Gladiator;
                Pose spot = MarketSpots[n];
                // Offers are built with no session, so they show no equipment, only their
                // appearance and the default clothes.
                FigureAnimator f = TabsFigure.Build(GladiatorLook(g, null), spot.position, spot.rotation, _root);
                if (f == null) continue;
                f.Pose = FigurePose.Idle;
                // Each offer looks at the player's merchant as it is at refresh time, or at
                // nothing.
                f.LookAt = CityController.Merchant != null ? CityController.Merchant.transform : null;
                MarketFigures[g.Id] = f;
                string key = g.Id;
                Add(new CityInteractable { Id = "offer:" + key, Position = spot.position, Radius = 1.6f, Place = "market",
                    Prompt = () => Core.Loc.T("city.inspectOffer"), Use = () => CityLocations.InspectOffer(key) });
            }
        }

        /// <summary>
        /// How a gladiator looks as a figure: their hair, beard and clothes, what they have equipped,
        /// and a tunic, a skirt and sandals for whatever they still lack.
        /// </summary>
        public static TabsFigure.Look GladiatorLook(Domain.GladiatorData g, Services.GameSession game)
        {
            // Size defaults to 1 when there is no appearance. Equipment is added only when a
            // session is passed in; the market passes null.
            TabsFigure.Look look = new TabsFigure.Look
            {
                Name = g.Id,
                Size = g.Appearance != null ? g.Appearance.Size : 1f,
                Skin = new Color(0.9f, 0.72f, 0.58f)
            };
            if (g.Appearance != null)
            {
                if (g.Appearance.Hair != null) look.Props.Add(g.Appearance.Hair);
                if (g.Appearance.Beard != null) look.Props.Add(g.Appearance.Beard);
                look.Props.AddRange(g.Appearance.Clothing.Where(x => x != null));
            }
            if (game != null)
                foreach (Domain.ItemDefinition item in game.EquippedDefs(g))
                {
                    // Main-hand and off-hand items become the right and left weapons, and every
                    // other slot's content becomes a prop.
                    if (item.Slot == Domain.EquipmentSlot.MainHand) look.RightWeapon = item.Content;
                    else if (item.Slot == Domain.EquipmentSlot.OffHand) look.LeftWeapon = item.Content;
                    else look.Props.Add(item.Content);
                }
            // Coverage is judged by substrings of the prop ids. A prop containing "DRESS" counts
            // as both top and bottom, and "KNEE" counts as feet.
            bool top = look.Props.Any(p => p != null && (p.Contains("SHIRT") || p.Contains("TUNIC") || p.Contains("CHEST") ||
                                                         p.Contains("CAPE") || p.Contains("DRESS") || p.Contains("COAT")));
            bool bottom = look.Props.Any(p => p != null && (p.Contains("SKIRT") || p.Contains("BELT") || p.Contains("WAIST") ||
                                                            p.Contains("PANTS") || p.Contains("DRESS")));
            bool feet = look.Props.Any(p => p != null && (p.Contains("SANDAL") || p.Contains("BOOT") || p.Contains("SHOE") ||
                                                          p.Contains("KNEE")));
            // Only missing pieces get a default, appended after every other prop.
            if (!top) look.Props.Add("PROP_TRIBAL_TUNICA001");
            if (!bottom) look.Props.Add("PROP_ANCIENT_SKIRT001");
            if (!feet) look.Props.Add("PROP_ANCIENT_SANDALS_LOW");
            return look;
        }

        /// <summary>Shrink away the limbs a gladiator has lost for good.</summary>
        public static void ShowLostLimbs(FigureAnimator f, Domain.GladiatorData g)
        {
            // Nothing happens with a null figure, gladiator or injury list. Each permanent
            // injury's bone is scaled to 0.001 rather than removed. Scaling a transform also
            // shrinks its children, so a lost upper arm takes the forearm and hand with it.
            if (f == null || g == null || g.Injuries == null) return;
            foreach (Domain.InjuryRecord injury in g.Injuries.Where(x => x.Permanent))
            {
                Transform bone = f.Bone(LimbBone(injury.Region));
                if (bone != null) bone.localScale = Vector3.one * 0.001f;
            }
        }

        /// <summary>The figure's bone for a body region, or null when it is not a limb.</summary>
        public static string LimbBone(Domain.BodyRegion r)
        {
            // Each side has three limb segments per arm and per leg. Any other region returns
            // null.
            switch (r)
            {
                case Domain.BodyRegion.UpperArmL: return "M_Arm_Left";
                case Domain.BodyRegion.ForearmL: return "M_Elbow_Left";
                case Domain.BodyRegion.HandL: return "M_Hand_Left";
                case Domain.BodyRegion.UpperArmR: return "M_Arm_Right";
                case Domain.BodyRegion.ForearmR: return "M_Elbow_Right";
                case Domain.BodyRegion.HandR: return "M_Hand_Right";
                case Domain.BodyRegion.ThighL: return "M_Leg_Left";
                case Domain.BodyRegion.ShinL: return "M_Knee_Left";
                case Domain.BodyRegion.FootL: return "M_Foot_Left";
                case Domain.BodyRegion.ThighR: return "M_Leg_Right";
                case Domain.BodyRegion.ShinR: return "M_Knee_Right";
                case Domain.BodyRegion.FootR: return "M_Foot_Right";
                default: return null;
            }
        }

        /// <summary>The forge: an open lean-to with a furnace, an anvil, a rack and the smith at work.</summary>
        static void BuildForge(Vector3 c)
        {
            // The forge faces the town centre, and its anchor stands 3.6 toward the square from c.
            float yaw = YawTo(c, Centre);
            Anchors["forge"] = new Pose(c + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, 3.6f), Quaternion.Euler(0f, yaw + 180f, 0f));
            PropKit k = new PropKit();
            k.Push(c - _root.position, yaw);
            // four posts, the back ones taller, under a sloping plank roof
            foreach (float x in new[] { -2.8f, 2.8f })
                foreach (float z in new[] { -2.2f, 1.6f })
                    k.Box(new Vector3(x, z < 0f ? 1.8f : 1.45f, z), new Vector3(0.2f, z < 0f ? 3.6f : 2.9f, 0.2f), PropKit.WoodDark, true);
            // Nine planks 0.75 apart, from x -3 to 3, alternate shades and tilt -9 degrees about
            // x, lying on posts 3.6 tall at the back and 2.9 at the front.
            for (int i = 0; i < 9; i++)
                k.Box(new Vector3(-3f + i * 0.75f, 3.3f, -0.3f), new Vector3(0.72f, 0.08f, 4.6f),
                    i % 2 == 0 ? PropKit.Wood : PropKit.WoodLight, false, new Vector3(-9f, 0f, 0f));
            k.Box(new Vector3(0f, 1.6f, -2.35f), new Vector3(5.8f, 3.2f, 0.15f), PropKit.WoodDark, true); // back wall
            k.Furnace(new Vector3(-1.6f, 0f, -1.4f), 0f, _root);
            k.Anvil(new Vector3(0.6f, 0f, -0.1f), 15f);
            k.WeaponRack(new Vector3(2.3f, 0f, -1.9f), 0f, _root, new[] { "WEAPON_ANCIENT_GLADIUS", "WEAPON_MEDIEVAL_KNIGHTSWORD", "WEAPON_VIKING_BRAWLERAXE" });
            k.Barrel(new Vector3(2.4f, 0f, 0.7f), 0.85f);
            // the quenching tub
            k.Prism(new Vector3(-2.6f, 0f, 0.6f), 0.4f, 0.45f, 0.5f, 9, PropKit.WoodDark, true, true);
            k.Prism(new Vector3(-2.6f, 0.45f, 0.6f), 0.36f, 0.36f, 0.04f, 9, new Color(0.25f, 0.4f, 0.55f), false, false);
            k.Sign(new Vector3(4.6f, 0f, 1.9f), 0f, Core.Loc.T("city.signForge"), _root, true);
            k.Torch(new Vector3(-3.4f, 0f, 1.8f), _root, 2.2f);
            k.Pop(); Emit(k, "Forge");

            Smith = Npc(new TabsFigure.Look
            {
                Name = "Smith",
                Props = new List<string> { "PROP_FARMER_APRON", "PROP_VIKING_PANTS001", "PROP_VIKING_BOOTS001", "PROP_VIKING_HAIR002", "PROP_ANCIENT_BEARD002" },
                RightWeapon = "WEAPON_MISC_VLADHAMMER",
                Skin = new Color(0.8f, 0.6f, 0.45f),
                Size = 1.08f
            }, c + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0.82f, 0f, 0.45f), yaw + 180f, FigurePose.Hammer);
            if (Smith != null)
            {
                FigureAnimator smith = Smith;
                // The strike target is the anvil top in world terms: the anvil's local (0.6,
                // -0.1), turned by yaw, 0.77 up.
                smith.StrikeTarget = c + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0.6f, 0.77f, -0.1f);
                // The callback captures the local smith rather than the static field, so it keeps
                // pointing at this figure. Sparks come from the hammer head, or from the right
                // hand when there is no head, and only while the city root exists.
                smith.OnBlow = () =>
                {
                    Transform head = smith.RightHead != null ? smith.RightHead : smith.Bone("M_Hand_Right");
                    if (head != null && CityController.Root != null) CityLocations.Sparks(head.position);
                };
            }
            Add(new CityInteractable { Id = "smith", Position = c + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0.2f, 0f, 1.2f), Place = "forge",
                Prompt = () => Core.Loc.T("city.talkSmith"), Use = () => CityLocations.TalkSmith() });
        }

        /// <summary>The arena: an amphitheatre north of the square, with the arena master at the gate.</summary>
        static void BuildArena(Vector3 c)
        {
            PropKit k = new PropKit();
            k.Push(c - _root.position, 0f);
            TownBuilder.Amphitheatre(k, Vector3.zero, 0f, 11f);
            k.Sign(new Vector3(0f, 4.6f, -11.9f), 180f, Core.Loc.T("city.signArena"), _root, false);
            k.Torch(new Vector3(-2.4f, 0f, -12.6f), _root, 2.2f);
            k.Torch(new Vector3(2.4f, 0f, -12.6f), _root, 2.2f);
            k.Banner(new Vector3(-3.6f, 6.5f, -11.75f), 180f, new Color(0.65f, 0.15f, 0.12f));
            k.Banner(new Vector3(3.6f, 6.5f, -11.75f), 180f, new Color(0.65f, 0.15f, 0.12f));
            k.Pop(); Emit(k, "Arena");

            // The gate is 12.2 south of the arena's centre. The anchor stands 3 further south with
            // yaw 0, facing the gate.
            Vector3 gate = c + new Vector3(0f, 0f, -12.2f);
            Anchors["arena"] = new Pose(gate + new Vector3(0f, 0.05f, -3f), Quaternion.Euler(0f, 0f, 0f));
            Vector3 masterAt = gate + new Vector3(2.2f, 0.05f, -0.8f);
            Master = Npc(new TabsFigure.Look { Name = "ArenaMaster", Unit = "UNIT_ANCIENT_SHIELD_ROMAN" }, masterAt, 180f, FigurePose.Idle);
            // The arena master plays a nod gesture once it is built.
            if (Master != null) Master.Play(FigureGesture.Nod, 0.1f);
            Add(new CityInteractable { Id = "master", Position = masterAt, Place = "arena",
                Prompt = () => Core.Loc.T("city.talkMaster"), Use = () => CityLocations.TalkMaster() });
        }

        /// <summary>The church: pews, an altar, candles along the walls, and the priest by the altar.</summary>
        static void BuildChurch(Vector3 c)
        {
            PropKit k = new PropKit();
            // The kit is turned 270 degrees, which points local -z, the door side at -11.1, toward
            // +x, toward the square from the church at x -26.
            k.Push(c - _root.position, 270f);
            TownBuilder.Church(k, Vector3.zero, 0f, 9f, 15f);
            k.Sign(new Vector3(3.6f, 0f, -9.9f), 180f, Core.Loc.T("city.signChurch"), _root, true);
            for (int i = 0; i < 4; i++)
            {
                k.Pew(new Vector3(-2f, 0.1f, -3.6f + i * 1.7f), 180f, 2.8f);
                k.Pew(new Vector3(2f, 0.1f, -3.6f + i * 1.7f), 180f, 2.8f);
            }
            k.Box(new Vector3(0f, 0.2f, 5f), new Vector3(8.2f, 0.2f, 3.4f), PropKit.Stone, true); // the chancel step
            k.Altar(new Vector3(0f, 0.3f, 6.2f), 180f, _root);
            k.Box(new Vector3(0f, 0.12f, -1.5f), new Vector3(1.4f, 0.02f, 10f), new Color(0.6f, 0.15f, 0.12f)); // the aisle carpet
            foreach (float x in new[] { -4.15f, 4.15f })
                for (int i = 0; i < 3; i++)
                {
                    k.Box(new Vector3(x, 1.5f, -4f + i * 4f), new Vector3(0.25f, 0.06f, 0.25f), PropKit.Iron);
                    k.Candle(new Vector3(x, 1.55f, -4f + i * 4f), _root);
                }
            k.Light(new Vector3(0f, 4.6f, 0f), new Color(1f, 0.92f, 0.78f), 1.6f, 15f, _root);
            // The heal, priest, inside and door points are read before Pop, while the church frame
            // is pushed.
            Vector3 healAt = k.World(new Vector3(-1.3f, 0.3f, 4.4f));
            Vector3 priestAt = k.World(new Vector3(0.9f, 0.3f, 4.7f));
            Vector3 inside = k.World(new Vector3(0f, 0.1f, -5.9f));
            Vector3 door = k.World(new Vector3(0f, 0f, -11.1f));
            k.Pop(); Emit(k, "Church");

            // The box is 15 by 15 across and 5 tall, centred on the church. PlaceAt tests it
            // first, so the church interior wins over every other place.
            ChurchInside = new Bounds(c + Vector3.up * 2.5f, new Vector3(15f, 5f, 15f));
            Anchors["church"] = new Pose(door + Vector3.up * 0.05f, Quaternion.Euler(0f, 450f, 0f));
            Anchors["churchIn"] = new Pose(inside, Quaternion.Euler(0f, 270f, 0f));
            Anchors["churchHeal"] = new Pose(healAt, Quaternion.Euler(0f, 360f, 0f));
            Priest = Npc(new TabsFigure.Look { Name = "Priest", Unit = "UNIT_MEDIEVAL_PRIEST" }, priestAt, 450f, FigurePose.Wait);
            Add(new CityInteractable { Id = "priest", Position = priestAt, Radius = 2.6f, Place = "churchInside",
                Prompt = () => Core.Loc.T("city.talkPriest"), Use = () => CityLocations.TalkPriest() });
        }

        /// <summary>
        /// The house: the player's bed and chest, a table, a weapon rack, and six pallets for the
        /// gladiators, three along each side wall.
        /// </summary>
        static void BuildHouse(Vector3 c)
        {
            PropKit k = new PropKit();
            // Like the church, the kit is turned 270 degrees, so the door side faces +x, toward
            // the square from the house at x -24.
            k.Push(c - _root.position, 270f);
            TownBuilder.Building(k, Vector3.zero, 0f, new TownBuilder.BuildingSpec
            {
                Width = 11f, Depth = 11f, Height = 3.8f, Hollow = true,
                Wall = new Color(0.9f, 0.82f, 0.66f), Roof = TownBuilder.TileDark, DoorWidth = 1.8f, DoorHeight = 2.6f
            });
            k.Sign(new Vector3(-3.4f, 0f, -6.8f), 180f, Core.Loc.T("city.signHouse"), _root, true);
            // The bed anchor is kept for the sleep anchor and BedYaw below.
            BedSleep = k.Bed(new Vector3(3.8f, 0.1f, 3.6f), 180f, new Color(0.55f, 0.15f, 0.15f));
            k.Chest(new Vector3(2.2f, 0.1f, 4.6f), 180f);
            k.Table(new Vector3(0f, 0.1f, 0.8f), 90f, 2.2f);
            k.Bench(new Vector3(-0.8f, 0.1f, 0.8f), 90f, 2f);
            k.Bench(new Vector3(0.8f, 0.1f, 0.8f), 90f, 2f);
            k.WeaponRack(new Vector3(-2.4f, 0.1f, 4.8f), 180f, _root, new[] { "WEAPON_ANCIENT_GLADIUS", "WEAPON_ANCIENT_SPEARHOPLITE" });
            // each pallet has a spot beside it where its gladiator stands when awake
            for (int i = 0; i < 6; i++)
            {
                bool west = i < 3;
                // The west pallets stand at x -4.3 and z -3.2, -1.0 and 1.2. The east pallets
                // stand at x 4.3 and z -3.8, -2.2 and -0.6.
                Vector3 at = new Vector3(west ? -4.3f : 4.3f, 0.1f, west ? -3.2f + i * 2.2f : -3.8f + (i - 3) * 1.6f);
                if (!west && i == 5) at.z = -0.6f;
                HouseBeds.Add(k.Pallet(at, west ? 270f : 90f));
                // Each standing spot is 1.2 toward the room from its pallet and faces into the
                // room. Spot n and pallet n belong to gladiator n in RefreshHouseFigures.
                HouseSpots.Add(new Pose(k.World(at + new Vector3(west ? 1.2f : -1.2f, 0f, 0f)) + _root.position, k.Rotation(west ? 90f : 270f)));
            }
            k.Torch(new Vector3(-5f, 0.1f, 5f), _root, 1.8f);
            k.Light(new Vector3(0f, 3.2f, 0f), new Color(1f, 0.85f, 0.65f), 1.3f, 12f, _root);
            Vector3 bedAt = k.World(new Vector3(3.8f, 0.1f, 2f));
            Vector3 chestAt = k.World(new Vector3(2.2f, 0.1f, 3.8f));
            Vector3 inside = k.World(new Vector3(0f, 0.15f, -3.9f));
            Vector3 door = k.World(new Vector3(0f, 0f, -8.1f));
            k.Pop(); Emit(k, "SchoolHouse");

            HouseInside = new Bounds(c + Vector3.up * 2f, new Vector3(11f, 4f, 11f));
            Anchors["home"] = new Pose(door + Vector3.up * 0.05f, Quaternion.Euler(0f, 450f, 0f));
            Anchors["houseIn"] = new Pose(inside, Quaternion.Euler(0f, 270f, 0f));
            // The bed anchor takes the sleeping root for a figure of size 1.
            Anchors["bed"] = new Pose(BedSleep.RootFor(1f), BedSleep.SleepRotation);
            BedYaw = BedSleep.SleepRotation.eulerAngles.y;
            Add(new CityInteractable { Id = "bed", Position = bedAt, Radius = 2f, Place = "houseInside",
                Prompt = () => Core.Loc.T("city.sleep"), Use = () => CityLocations.AskSleep() });
            Add(new CityInteractable { Id = "chest", Position = chestAt, Radius = 1.6f, Place = "houseInside",
                Prompt = () => Core.Loc.T("city.chest"), Use = () => CityLocations.OpenChest() });
            RefreshHouseFigures();
        }

        /// <summary>
        /// Put the player's gladiators who are not in training into the house: the unfit ones lie on
        /// their pallets, the rest stand beside them.
        /// </summary>
        public static void RefreshHouseFigures()
        {
            // Gladiator n always uses spot and pallet n. A trainee leaves its spot empty, and the
            // loop stops at the spot count, so at most six gladiators show. Without a session, or
            // before BuildHouse, it stops after clearing.
            foreach (FigureAnimator f in HouseFigures.Values)
                if (f != null) UnityEngine.Object.Destroy(f.gameObject);
            HouseFigures.Clear();
            Interactables.RemoveAll(i => i.Id.StartsWith("own:"));
            Services.GameSession s = Mod.Session;
            if (s == null || HouseSpots.Count == 0) return;
            for (int n = 0; n < s.State.Gladiators.Count && n < HouseSpots.Count; n++)
            {
                Domain.GladiatorData g = s.State.Gladiators[n];
                if (s.IsTraining(g)) continue;
                Pose spot = HouseSpots[n];
                // An unfit gladiator lies on its pallet when one exists for its index, otherwise
                // it stands.
                bool resting = !s.IsFit(g);
                TabsFigure.Look look = GladiatorLook(g, s);
                PropKit.BedAnchor bed = n < HouseBeds.Count ? HouseBeds[n] : null;
                bool inBed = resting && bed != null;
                // In bed, the root comes from the pallet for the figure's size, shifted into world
                // terms by the root position. Standing spots are already world positions.
                Vector3 at = inBed ? bed.RootFor(look.Size) + _root.position : spot.position;
                Quaternion rot = inBed ? bed.SleepRotation : spot.rotation;
                FigureAnimator f = TabsFigure.Build(look, at, rot, _root);
                if (f == null) continue;
                if (inBed)
                {
                    // Sleepers are pinned in place, keep the pallet's yaw and look at nothing.
                    f.Stationary = true;
                    f.HomeYaw = rot.eulerAngles.y;
                    f.LookAt = null;
                }
                f.Pose = inBed ? FigurePose.Sleep : FigurePose.Idle;
                ShowLostLimbs(f, g);
                HouseFigures[g.Id] = f;
                string key = g.Id;
                // The interactable stays at the standing spot even for someone in bed.
                Add(new CityInteractable { Id = "own:" + key, Position = spot.position, Radius = 1.4f, Place = "houseInside",
                    Prompt = () => Core.Loc.T("city.inspectOwn"), Use = () => CityLocations.InspectOwn(key) });
            }
        }

        /// <summary>Hide the sandbox's circle overlays so they do not show through the town.</summary>
        static void HideSandboxOverlay()
        {
            // Scans every active renderer in the loaded scenes and matches the overlay by shader
            // name. Each one switched off goes into Hidden so Clear turns it back on.
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (r.sharedMaterial != null && r.sharedMaterial.shader != null &&
                    r.sharedMaterial.shader.name == "TFBG/FillCircle" && r.enabled)
                {
                    r.enabled = false;
                    Hidden.Add(r);
                }
            }
        }

        /// <summary>Citizens who walk between three of the places, one for each outfit.</summary>
        static void BuildCitizens()
        {
            // The seed is fixed, so citizens take the same routes on every build.
            System.Random rng = new System.Random(4242);
            List<Vector3> stops = new List<Vector3>
            {
                Anchors["market"].position, Anchors["street"].position, Anchors["forge"].position,
                Anchors["arena"].position, Anchors["home"].position, Anchors["church"].position
            };
            for (int i = 0; i < CitizenOutfits.Length; i++)
            {
                // Each citizen takes three of the six stops in a shuffled order. Each stop is
                // jittered by up to 2 on x and z, then moved to a free spot of radius 0.5.
                List<Vector3> path = stops.OrderBy(_ => rng.Next()).Take(3)
                    .Select(p => FreeSpot(p + new Vector3((float)rng.NextDouble() * 4f - 2f, 0f, (float)rng.NextDouble() * 4f - 2f), 0.5f))
                    .ToList();
                // There is one citizen per outfit, starting at its first stop with yaw 0. The Walk
                // pose leaves it free to move, so Attention passes it by.
                FigureAnimator f = Npc(new TabsFigure.Look { Name = "Citizen" + i, Props = CitizenOutfits[i].ToList() },
                    path[0], 0f, FigurePose.Walk);
                if (f == null) continue;
                // Both hand weapons are switched off.
                if (f.RightWeapon != null) f.RightWeapon.gameObject.SetActive(false);
                if (f.LeftWeapon != null) f.LeftWeapon.gameObject.SetActive(false);
                // Next of 1 sends the citizen first to its second stop. An opening wait of up to 3
                // seconds staggers the starts.
                Walkers.Add(new Walker { F = f, Path = path, Next = 1, Wait = (float)rng.NextDouble() * 3f });
            }
        }

        /// <summary>
        /// The root and material are set by Build and read by almost every builder. _root is
        /// cleared by Clear, but _mat is not.
        /// </summary>
        static Transform _root;
        static Material _mat;
        /// <summary>Everything but the Ignore Raycast and UI layers.</summary>
        const int StreetMask = ~((1 << 2) | (1 << 5));
        public const float WalkerSpeed = 1.3f;
        /// <summary>
        /// WalkerRadius also sets how much ground Blocked keeps clear along each footpath.
        /// </summary>
        public const float WalkerRadius = 0.45f;

        /// <summary>
        /// These are the parents of the save-driven pieces. Each Refresh method returns early while
        /// its parent is null, that is, before its place is built or after Clear.
        /// </summary>
        static Transform _graves;
        static Transform _hallDynamic;
        static Transform _yardDynamic;
        static Mesh _canvas;

        /// <summary>
        /// These figure handles are null until their place is built, or when a figure could not be
        /// made. Clear resets them.
        /// </summary>
        public static FigureAnimator Keeper;
        public static FigureAnimator HallKeeper;
        public static FigureAnimator YardMaster;
        public static FigureAnimator Priest;
        public static FigureAnimator Smith;
        public static FigureAnimator Trader;
        public static FigureAnimator Master;

        /// <summary>
        /// The Hall values are set by BuildHall and read by RefreshHall and Statue.
        /// </summary>
        public static Vector3 HallStage;
        public static Vector3 HallStatue;
        public static float HallYaw;
        /// <summary>
        /// These boxes are tested by PlaceAt in a fixed order; none of them is reset by Clear.
        /// </summary>
        public static Bounds HallInside;
        public static Bounds YardArea;
        public static Bounds CemeteryArea;
        public static Bounds ChurchInside;
        public static Bounds HouseInside;
        public static float BedYaw;
        public static PropKit.BedAnchor BedSleep;

        public static readonly Dictionary<string, Vector3> YardPoints = new Dictionary<string, Vector3>();
        public static readonly Dictionary<string, FigureAnimator> YardFigures = new Dictionary<string, FigureAnimator>();
        /// <summary>
        /// Tick scans this list every frame. Save-driven entries carry an id prefix ("grave:",
        /// "fame:", "trainee:", "offer:", "own:"), so each Refresh method can remove only its own.
        /// </summary>
        public static readonly List<CityInteractable> Interactables = new List<CityInteractable>();
        public static readonly Dictionary<string, Pose> Anchors = new Dictionary<string, Pose>();
        /// <summary>
        /// Only figures made through Npc are here: the place keepers and the citizens.
        /// </summary>
        public static readonly List<FigureAnimator> Figures = new List<FigureAnimator>();
        public static readonly Dictionary<string, FigureAnimator> MarketFigures = new Dictionary<string, FigureAnimator>();
        public static readonly Dictionary<string, FigureAnimator> HouseFigures = new Dictionary<string, FigureAnimator>();
        /// <summary>
        /// Everything recorded here is destroyed by Clear.
        /// </summary>
        static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
        static readonly List<Walker> Walkers = new List<Walker>();
        /// <summary>Where the portraits hang in the Hall of Fame.</summary>
        public static readonly List<Pose> HallFrames = new List<Pose>();
        /// <summary>
        /// Twenty-four graves fill exactly four rows of six in PlotPosition.
        /// </summary>
        public const int GravesShown = 24;
        static readonly List<Pose> MarketSpots = new List<Pose>();
        static readonly List<Pose> HouseSpots = new List<Pose>();
        /// <summary>
        /// The base-scene renderers and colliders switched off by HideBaseScene go here; the
        /// overlays go in Hidden.
        /// </summary>
        static readonly List<Renderer> HiddenRenderers = new List<Renderer>();
        static readonly List<Collider> HiddenColliders = new List<Collider>();
        public static readonly List<PropKit.BedAnchor> HouseBeds = new List<PropKit.BedAnchor>();
        static readonly List<Renderer> Hidden = new List<Renderer>();
        static readonly string[][] CitizenOutfits =
        {
            new[] { "PROP_FARMER_SHIRT001", "PROP_FARMER_PANTS001", "PROP_FARMER_SHOES001", "PROP_FARMER_HAT001", "PROP_FARMER_BEARD001" },
            new[] { "PROP_LEGACY_PEASANT_DRESS001", "PROP_LEGACY_PEASANT_SHOES001", "PROP_FARMER_HAIR002" },
            new[] { "PROP_MEDIEVAL_SHIRT002", "PROP_MEDIEVAL_PANTS001", "PROP_MEDIEVAL_SHOES001", "PROP_FARMER_APRON", "PROP_VIKING_HAIR001" },
            new[] { "PROP_ANCIENT_SHIRT002", "PROP_ANCIENT_BELT001", "PROP_ANCIENT_SANDALS_HIGH", "PROP_ANCIENT_HAIR001", "PROP_ANCIENT_BEARD001" },
            new[] { "PROP_RENAISSANCE_SHIRT002", "PROP_RENAISSANCE_PANTS001", "PROP_RENAISSANCE_SHOES001", "PROP_RENAISSANCE_HAT001" },
            new[] { "PROP_LEGACY_DARKPEASANT_SHIRT001", "PROP_LEGACY_DARKPEASANT_VEST001", "PROP_LEGACY_DARKPEASANT_PANTS001", "PROP_LEGACY_DARKPEASANT_SHOES001", "PROP_FARMER_HAT003" }
        };

        /// <summary>
        /// Holds each citizen's walking state. Path is walked in a loop, and Next indexes the stop
        /// being walked to. Wait counts down a pause in seconds, and Speed eases toward the target
        /// Walk works out.
        /// </summary>
        class Walker
        {
            public FigureAnimator F;
            public List<Vector3> Path;
            public int Next;
            public float Wait;
            public float Speed;
        }

        /// <summary>
        /// Without the player's merchant nothing runs, not even the citizens.
        /// </summary>
        public static void Tick(float dt)
        {
            MerchantController m = CityController.Merchant;
            if (m == null) return;

            // A pending rematch is taken up once no location screen or dialogue is open. Both
            // static fields are cleared first, so exactly one battle starts, and the rest of the
            // tick is skipped.
            if (ArenaController.RematchGladiatorId != null && !CityLocations.Busy && !NPCDialogueSystem.IsOpen)
            {
                string fightThem = ArenaController.RematchGladiatorId;
                ArenaController.RematchGladiatorId = null;
                string campaign = ArenaController.RematchCampaign;
                ArenaController.RematchCampaign = null;
                // PrepareEndless is called only when there is no campaign and a session exists.
                Domain.BattleSession ready = campaign == null && Mod.Session != null ? Mod.Session.PrepareEndless() : null;
                if (campaign != null)
                {
                    // The campaign value is split at ':', and the second part is parsed as a
                    // number. For example, "north:3" gives "north" and 3.
                    string[] c = campaign.Split(':');
                    CityLocations.StartCampaignBattle(c[0], int.Parse(c[1]), fightThem);
                }
                else if (ready != null && ready.Allies.Count > 0)
                    CityLocations.StartTeamBattle(new List<string> { fightThem }.Concat(ready.Allies).ToList());
                else
                    CityLocations.StartBattle(fightThem);
                return;
            }

            foreach (Walker w in Walkers) Walk(w, dt);

            // Figures only react to the player when nothing else has their attention.
            if (!NPCDialogueSystem.IsOpen && !CityLocations.Busy) Attention(m);

            CityInteractable best = null;
            float bestDist = float.MaxValue;
            Vector3 mp = m.transform.position;
            Vector3 mf = m.transform.forward;
            // Picks the nearest enabled interactable within its Radius on the ground plane and
            // within 2.5 in height. Beyond 0.6 it must also lie within 80 degrees of where the
            // merchant faces. So something right at the player's feet is chosen whichever way they
            // face.
            foreach (CityInteractable i in Interactables)
            {
                if (!i.Enabled) continue;
                Vector3 to = i.Position - mp;
                float dy = Mathf.Abs(to.y);
                to.y = 0f;
                float d = to.magnitude;
                if (d > i.Radius || dy > 2.5f) continue;
                // For example, a thing 1.5 away and straight behind is skipped, but at 0.5 away it
                // is kept.
                if (d > 0.6f && Vector3.Angle(mf, to) > 80f) continue;
                if (d < bestDist) { bestDist = d; best = i; }
            }
            Focused = best;

            bool quiet = NPCDialogueSystem.IsOpen || CityLocations.Busy;
            // The hint is blank while a dialogue or location screen is open.
            CityHud.SetHint(best != null && !quiet ? best.Prompt() : "");
            CurrentPlace = PlaceAt(mp);
            // The HUD text for a place comes from "city.place." plus the key PlaceAt returns.
            CityHud.SetPlace(Core.Loc.T("city.place." + CurrentPlace));

            // E, or a press handed in through PressE, uses the focused thing.
            if (best != null && !quiet && (Input.GetKeyDown(KeyCode.E) || PressE))
                Use(best);
            // PressE is cleared every tick, used or not, so a press from elsewhere lasts one tick.
            PressE = false;
            if (!quiet && Input.GetKeyDown(KeyCode.Escape)) CityLocations.Pause();
        }

        /// <summary>The thing the player is close enough to press E on, if any.</summary>
        public static CityInteractable Focused { get; private set; }

        /// <summary>Set to press E from elsewhere; cleared every tick.</summary>
        public static bool PressE;

        /// <summary>How many times something has been used.</summary>
        public static int UseCount;

        /// <summary>
        /// Counts every use and has the player's figure reach out, then runs the callback. An
        /// exception from it is logged with the id and does not escape into Tick.
        /// </summary>
        public static void Use(CityInteractable i)
        {
            UseCount++;
            MerchantController m = CityController.Merchant;
            if (m != null && m.Figure != null)
            {
                m.Figure.Play(FigureGesture.Interact, 0.9f); // the player's figure reaches out
            }
            try { if (i.Use != null) i.Use(); }
            catch (Exception e) { Log.Error("[City] using " + i.Id + " failed", e); }
        }

        public static CityInteractable Get(string id)
        {
            // Returns the first entry with this id, or null when none matches.
            return Interactables.FirstOrDefault(i => i.Id == id);
        }

        /// <summary>
        /// Each box is tested 1 above p, so a point on the floor sits inside. The indoor and fenced
        /// areas win over the anchor rule. Otherwise the nearest of five anchors within 12 names
        /// the place, else "town": 8 from the market anchor and 10 from the forge's gives "market".
        /// </summary>
        static string PlaceAt(Vector3 p)
        {
            if (ChurchInside.Contains(p + Vector3.up)) return "churchInside";
            if (HouseInside.Contains(p + Vector3.up)) return "houseInside";
            if (HallInside.Contains(p + Vector3.up)) return "hallInside";
            if (YardArea.Contains(p + Vector3.up)) return "yard";
            if (CemeteryArea.Contains(p + Vector3.up)) return "cemetery";
            string best = "town";
            float d = 12f;
            foreach (string name in new[] { "market", "forge", "arena", "church", "home" })
            {
                Pose a;
                if (!Anchors.TryGetValue(name, out a)) continue;
                float dd = Vector3.Distance(a.position, p);
                if (dd < d) { d = dd; best = name; }
            }
            return best;
        }

        // How many portraits the Hall of Fame shows
        public static int PortraitsShown;

        // ── Walkers ───────────────────────────────────────────────────────────

        static void Attention(MerchantController m)
        {
            // Only fixed figures react. Every tick, a figure in Talk returns to its default and
            // FaceTarget is cleared. It then looks at the merchant when the merchant is within 4.5
            // and within 100 degrees of its front.
            foreach (FigureAnimator f in Figures)
            {
                if (f == null || !f.Stationary) continue;
                if (f.Pose == FigurePose.Talk) f.Pose = f.DefaultPose;
                f.FaceTarget = null;
                Vector3 to = m.transform.position - f.transform.position;
                to.y = 0f;
                f.LookAt = to.magnitude < 4.5f && Vector3.Angle(f.transform.forward, to) < 100f ? m.transform : null;
            }
        }

        static void Walk(Walker w, float dt)
        {
            // A figure destroyed elsewhere leaves its walker idle rather than failing.
            if (w.F == null) return;
            Transform t = w.F.transform;
            // While the wait runs, the figure idles and its speed resets, so the next leg starts
            // from rest.
            if (w.Wait > 0f) { w.Wait -= dt; w.F.Pose = FigurePose.Idle; w.Speed = 0f; return; }

            Vector3 to = w.Path[w.Next] - t.position;
            to.y = 0f;
            // Arriving within 0.4 moves on to the next stop, wrapping round, and pauses 2 to 6
            // seconds. With three stops, Next goes 1, 2, 0, 1, and so on.
            if (to.magnitude < 0.4f)
            {
                w.Next = (w.Next + 1) % w.Path.Count;
                w.Wait = 2f + UnityEngine.Random.value * 4f;
                w.Speed = 0f;
                return;
            }

            // Steer towards the next corner, but not into anyone
            Vector3 steer = to.normalized;
            bool jam = false;
            // Only neighbours within 1.4 and ahead push: a dot product above 0.3 is about 73
            // degrees either side of forward. The push is to the right of the line to them and
            // grows as they get closer; at 0.7 it adds 1.4 times the side direction. Anyone ahead
            // closer than 0.9 stops the walker.
            foreach (Vector3 o in Neighbours(w.F))
            {
                Vector3 d = o - t.position; d.y = 0f;
                float dist = d.magnitude;
                if (dist < 0.01f || dist > 1.4f) continue;
                if (Vector3.Dot(d / dist, t.forward) <= 0.3f) continue; // behind us
                steer += Vector3.Cross(Vector3.up, d / dist) * (1.4f - dist) * 2f; // edge round them
                if (dist < 0.9f) jam = true;
            }
            steer.y = 0f; steer.Normalize();

            float angle = Vector3.SignedAngle(t.forward, steer, Vector3.up);
            // The turn is capped at 150 degrees a second, so a walker swings round gradually
            // instead of snapping.
            float turn = Mathf.Clamp(angle, -150f * dt, 150f * dt);
            t.rotation = Quaternion.Euler(0f, t.eulerAngles.y + turn, 0f);

            // Target speed falls with the heading error, from full at 0 to zero at about 73
            // degrees or more. Near the stop it also scales by distance / 0.8 + 0.3, so at 0.4
            // away it gives 0.8 of full. A jam sets it to 0.
            float target = jam ? 0f : WalkerSpeed * Mathf.Clamp01((Mathf.Cos(angle * Mathf.Deg2Rad) - 0.3f) / 0.7f) *
                                   Mathf.Clamp01(to.magnitude / 0.8f + 0.3f);
            // Speed changes by at most 2.5 per second toward the target.
            w.Speed = Mathf.MoveTowards(w.Speed, target, 2.5f * dt);
            Vector3 moveTo = t.position + t.forward * (w.Speed * dt);
            // Each step is snapped to the ground beneath it, so walkers follow slopes and steps.
            moveTo.y = Ground(moveTo).y;
            t.position = moveTo;
            w.F.Pose = FigurePose.Walk;
        }

        /// <summary>
        /// Yields every NPC but self (the other citizens included), the market offers, and the
        /// merchant. House and yard figures are not included.
        /// </summary>
        static IEnumerable<Vector3> Neighbours(FigureAnimator self)
        {
            foreach (FigureAnimator o in Figures)
                if (o != null && o != self) yield return o.transform.position;
            foreach (FigureAnimator o in MarketFigures.Values)
                if (o != null) yield return o.transform.position;
            if (CityController.Merchant != null) yield return CityController.Merchant.transform.position;
        }

        public static IEnumerable<FigureAnimator> WalkerFigures
        {
            get { foreach (Walker wk in Walkers) if (wk.F != null) yield return wk.F; }
        }

        public static int FigureCount
        {
            // Counts live NPCs plus every market and house entry.
            get { return Figures.Count(f => f != null) + MarketFigures.Count + HouseFigures.Count; }
        }

        /// <summary>
        /// Turns back on the overlays and base-scene renderers and colliders, then destroys
        /// everything owned. It empties every list, anchor and figure handle, including the lamp,
        /// sign and light lists kept by TownBuilder and PropKit. The cached canvas mesh, the
        /// material, the Bounds and the Hall values are kept.
        /// </summary>
        public static void Clear()
        {
            foreach (Renderer r in Hidden) if (r != null) r.enabled = true;
            Hidden.Clear();
            foreach (Renderer r in HiddenRenderers) if (r != null) r.enabled = true;
            HiddenRenderers.Clear();
            foreach (Collider c in HiddenColliders) if (c != null) c.enabled = true;
            HiddenColliders.Clear();
            foreach (UnityEngine.Object o in Owned) if (o != null) UnityEngine.Object.Destroy(o);
            Owned.Clear();
            Interactables.Clear(); Anchors.Clear(); Figures.Clear();
            MarketFigures.Clear(); HouseFigures.Clear(); Walkers.Clear();
            MarketSpots.Clear(); HouseSpots.Clear(); HouseBeds.Clear(); TownBuilder.LampPoints.Clear();
            PropKit.SignPoints.Clear(); PropKit.Lights.Clear();
            Master = null; Trader = null; Smith = null; Priest = null; YardMaster = null; HallKeeper = null; Keeper = null;
            YardPoints.Clear(); YardFigures.Clear(); HallFrames.Clear(); _yardDynamic = null; _hallDynamic = null; _graves = null;
            Focused = null;
            _root = null;
        }
    }
}
