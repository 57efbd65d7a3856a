using System;
using System.Collections.Generic;
using UnityEngine;

namespace GladiatorManager.Injury
{
    /// <summary>
    /// Procedurally generated RGBA wound textures, wrapped in cutout materials and
    /// cached per look. Each look (except the stump cap) gets a few seeded,
    /// reproducible variants; one is picked at random on each request.
    ///
    /// Colour lives in the texture on a straight alpha channel (a = coverage 0..1);
    /// the material colour stays white.
    /// </summary>
    internal static class WoundTextures
    {
        private const int Size = 256;
        private const int Variants = 3;
        private static readonly Dictionary<WoundLook, List<Material>> Mats = new Dictionary<WoundLook, List<Material>>();
        private static readonly System.Random Rng = new System.Random(1234);

        /// <summary>Name of the shader the materials ended up on.</summary>
        public static string Shader = "";

        // ---------------------------------------------------------------- public

        public static Material Get(WoundLook look)
        {
            List<Material> list;
            if (!Mats.TryGetValue(look, out list))
            {
                list = new List<Material>();
                // StumpCap has a single variant; every other look has Variants.
                for (int i = 0; i < (look == WoundLook.StumpCap ? 1 : Variants); i++)
                {
                    list.Add(MakeMaterial(look, i));
                }
                Mats[look] = list;
            }
            // Rng is seeded with a fixed value, so the sequence of variant picks repeats between
            // runs only if Get is called in the same order. ClearCache does not reset it.
            return list[Rng.Next(list.Count)];
        }

        private static Material MakeMaterial(WoundLook look, int variant)
        {
            // Legacy Cutout/Diffuse is preferred; Standard is the fallback, so the
            // cutoff is only set where the shader has that property.
            Shader sh = UnityEngine.Shader.Find("Legacy Shaders/Transparent/Cutout/Diffuse")
                     ?? UnityEngine.Shader.Find("Standard");
            Shader = sh != null ? sh.name : "-";
            // The seed is 977 * variant + 131 * (int)look. For example, variant 2 of a look whose
            // value is 3 gets 1954 + 393 = 2347. Each (look, variant) pair therefore always yields
            // the same texture, and the seed is also part of the texture name.
            var m = new Material(sh) { name = "GM_Wound_" + look + variant, mainTexture = Make(look, 977 * variant + (int)look * 131), color = Color.white };
            if (m.HasProperty("_Cutoff"))
            {
                m.SetFloat("_Cutoff", 0.5f);
            }
            // Each look gets its own queue, from 2460 upward, which fixes the draw order between
            // overlapping looks. The queue stays between AlphaTest (2450) and Transparent (3000)
            // while (int)look is below 540.
            m.renderQueue = 2460 + (int)look;                      // after opaque geometry
            return m;
        }

        /// <summary>Blood droplet for detached gibs — an unlit particle material.</summary>
        public static Material Drop()
        {
            if (_drop != null) { return _drop; }
            var sh = UnityEngine.Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? UnityEngine.Shader.Find("Particles/Standard Unlit");
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "GM_Droplet" };
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Centres each texel so dx and dy span -1..1 across the 64 texels.
                    float dx = (x + 0.5f) / 32f - 1f, dy = (y + 0.5f) / 32f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha is fully opaque up to r = 0.75 and reaches 0 at r = 1, so the corners
                    // are transparent.
                    float a = Mathf.Clamp01((1f - r) * 4f);                 // soft, rounded edge
                    float v = Mathf.Lerp(1f, 0.55f, Mathf.SmoothStep(0.45f, 1f, r)); // darker rim
                    // small hotspot upper-left suggests wet reflection without a real light call
                    float spec = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(dx, dy), new Vector2(-0.35f, 0.35f)) * 4f) * 0.6f;
                    px[y * 64 + x] = new Color(v + spec, v + spec, v + spec, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply(true);

            var m = new Material(sh) { name = "GM_BloodDrop", mainTexture = tex };
            _drop = m;
            // Only the shader that exposes _TintColor gets the blood tint; otherwise the droplet
            // keeps the texture's colours.
            if (_drop.HasProperty("_TintColor")) { _drop.SetColor("_TintColor", new Color(0.62f, 0.05f, 0.06f, 0.9f)); }
            return _drop;
        }
        private static Material _drop;

        public static void ClearCache()
        {
            // Only drops references. The next Get rebuilds identical textures, because their seeds
            // depend only on look and variant.
            Mats.Clear();
            _drop = null;
        }

        // ---------------------------------------------------------------- noise
        // Unity has no fBm. Perlin is deterministic per input, so octaves are
        // offset in input space rather than by a seed parameter.

        private static float Fbm(float x, float y, float seed, int oct = 4)
        {
            float sum = 0f, amp = 0.5f, freq = 1f, norm = 0f;
            for (int o = 0; o < oct; o++)
            {
                // The y offset uses seed * 1.7, so the x and y phases differ even with the same
                // seed.
                sum += amp * Mathf.PerlinNoise(x * freq + seed, y * freq + seed * 1.7f);
                norm += amp; amp *= 0.5f; freq *= 2.03f;    // 2.03 not 2: breaks the moiré grid axis
            }
            // Dividing by the summed amplitudes (0.9375 for four octaves) keeps the result on the
            // same scale as one PerlinNoise sample.
            return sum / norm;
        }

        // ------------------------------------------------------------- generate

        private static readonly Color
            BloodDark = new Color(0.36f, 0.02f, 0.04f),
            Blood = new Color(0.60f, 0.04f, 0.06f),
            BloodWet = new Color(0.74f, 0.10f, 0.10f),     // fresh, pre-coagulation
            Flesh = new Color(0.88f, 0.42f, 0.40f),
            FleshDark = new Color(0.66f, 0.22f, 0.22f),
            Deep = new Color(0.16f, 0.01f, 0.03f),
            Fat = new Color(0.96f, 0.86f, 0.70f),
            BoneC = new Color(0.94f, 0.91f, 0.83f),
            Clear = new Color(0.60f, 0.04f, 0.06f, 0f);

        private static Texture2D Make(WoundLook look, int seed)
        {
            // Clamp stops bilinear filtering from pulling in texels from the opposite edge.
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "GM_" + look + "_" + seed };
            tex.anisoLevel = 4;
            var px = new Color[Size * Size];
            var rng = new System.Random(seed);
            // The noise phase is in 10..110.
            float noff = (float)rng.NextDouble() * 100f + 10f;     // per-texture noise phase

            // a handful of round stray droplets, shared by stab + splat so a
            // cluster of stabs doesn't pile identical satellites
            var drops = new List<Vector3>();
            for (int i = 0; i < 9; i++)
            {
                // x and y are 0..1 positions and z is a radius of 0.01..0.04 in uv. These are
                // drawn after noff from the same rng, so adding draws before them shifts every
                // later value.
                drops.Add(new Vector3((float)rng.NextDouble(), (float)rng.NextDouble(), 0.01f + (float)rng.NextDouble() * 0.03f));
            }

            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float u = (x + 0.5f) / Size, v = (y + 0.5f) / Size;
                    Color c;
                    switch (look)
                    {
                        case WoundLook.CutLight: c = Cut(u, v, noff, 0.022f, 0.050f, false); break;
                        case WoundLook.CutDeep: c = Cut(u, v, noff, 0.085f, 0.110f, true); break;
                        case WoundLook.Stab: c = Stab(u, v, noff, drops); break;
                        case WoundLook.Bruise: c = Bruise(u, v, noff, false); break;
                        case WoundLook.Abrasion: c = Bruise(u, v, noff, true); break;
                        case WoundLook.Drip: c = DripTex(u, v, noff, rng.GetHashCode()); break;
                        case WoundLook.GroundSplat: c = Splat(u, v, noff, drops); break;
                        // Stretches v by 1.8 about the centre, which squashes the splat
                        // vertically.
                        case WoundLook.BloodSmear: c = Splat(u, 0.5f + (v - 0.5f) * 1.8f, noff, drops); break;
                        case WoundLook.StumpCap: c = Cap(u, v, noff); break;
                        case WoundLook.ArmorScratch: c = Scratch(u, v, noff); break;
                        case WoundLook.ArmorDent: c = Dent(u, v, noff); break;
                        default: c = Puncture(u, v, noff); break;      // ArmorPuncture
                    }

                    // break quad edges: noise-erode opaque texels near the rim so the
                    // square outline of the texture doesn't show.
                    float edge = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
                    // Erosion only touches opaque texels within 0.12 of a border. The threshold
                    // rises from 0 at the rim to 0.75 at the band's inner edge. At edge 0.06 the
                    // threshold is 0.375, so any texel there with noise above 0.375 is cut.
                    if (edge < 0.12f && c.a > 0.5f &&
                        Fbm(u * 14f, v * 14f, noff + 13f, 2) > edge / 0.12f * 0.75f)
                    {
                        c.a = 0f;
                    }
                    px[y * Size + x] = c;
                }
            }

            // This replaces the whole per-texel result, edge erosion included, so drip textures
            // are never rim-eroded.
            if (look == WoundLook.Drip)
            {
                // rewrite with per-column runs so they read as streams, not spray
                px = DripColumns(seed);
            }

            // texels below the cutout take the blood colour
            for (int i = 0; i < px.Length; i++)
            {
                // Texels under the 0.5 cutoff keep their alpha but take the Blood colour. This way
                // bilinear filtering and the mipmaps built by Apply(true) blend the cutout edge
                // toward blood, not toward whatever colour a generator left in a transparent
                // texel.
                if (px[i].a < 0.5f) { px[i] = new Color(Blood.r, Blood.g, Blood.b, px[i].a); }
            }
            tex.SetPixels(px);
            tex.Apply(true);
            return tex;
        }

        // --- cuts: a notch with a jagged wound bed, ragged rim and oozing halo

        private static Color Cut(float u, float v, float sd, float width, float halo, bool deep)
        {
            float nx = (u - 0.5f) / 0.46f;                         // -1..1 along the cut
            if (Mathf.Abs(nx) > 1.1f) { return Clear; }
            // the cut's centreline wanders and its width pinches/swells along its length
            float length = (0.5f + 0.035f * Mathf.Sin(u * 4.1f + sd) + (Fbm(u * 3f, 0.3f, sd) - 0.5f) * 0.04f);
            // An exponent below 1 keeps the ends blunter than a plain ellipse.
            float profile = Mathf.Pow(Mathf.Clamp01(1f - nx * nx), 0.55f);   // ellipse taper
            float w = width * profile * (0.8f + 0.45f * Fbm(u * 6f, 1.3f, sd));
            float d = v - length;

            float wobble = (Fbm(u * 18f, v * 18f, sd + 3f) - 0.5f) * (deep ? 0.03f : 0.012f);
            float core = Mathf.Abs(d);

            // Bands run outward from the centreline: core below 0.55w, rim below w, halo below w +
            // h. The wobble moves each boundary.
            if (core < w * 0.55f + wobble * 0.5f)
            {
                if (!deep)
                {
                    // shallow: a dark wet streak, no flesh visible
                    return Mix(Deep, BloodDark, Fbm(u * 20f, v * 40f, sd));
                }
                // deep gash: lumpy layered exposure with fat and a dark bed
                float lump = Fbm(u * 14f, v * 30f, sd + 7f);
                Color c = Mix(Deep, Blood, Mathf.SmoothStep(0.35f, 0.75f, lump));
                if (Fbm(u * 40f, v * 40f, sd + 11f) > 0.68f) { c = Mix(c, Fat, 0.7f); }   // fat crests
                if (Mathf.Abs(d) < w * 0.12f) { c = Mix(c, Deep, 0.8f); }                 // dark bed
                return new Color(c.r, c.g, c.b, 1f);
            }
            if (core < w + wobble)
            {
                // ragged rim: flesh on one side, flesh into blood on the other
                float t = (core - w * 0.55f) / Mathf.Max(0.0001f, w * 0.45f);
                // d > 0 is the side at higher v.
                Color c = d > 0 ? Mix(Flesh, FleshDark, t * 0.6f) : Mix(FleshDark, Blood, t * 0.5f);
                return new Color(c.r, c.g, c.b, 1f);
            }
            // oozing halo: uneven alpha so it reads as wet spillage, not a flat skirt
            float h = halo * profile * (0.6f + 0.9f * Fbm(u * 5f, v * 5f, sd + 5f));
            if (core < w + h)
            {
                float t = (core - w) / Mathf.Max(0.0001f, h);
                Color c = Mix(BloodWet, BloodDark, t * 0.8f + (Fbm(u * 25f, v * 25f, sd) - 0.5f) * 0.4f);
                // The alpha threshold grows outward. At t = 0 it is -0.15, so the texel is always
                // opaque; at t = 1 the noise must exceed 0.75.
                return new Color(c.r, c.g, c.b, Fbm(u * 30f, v * 30f, sd + 9f) > t * 0.9f - 0.15f ? 1f : 0f);
            }
            return Clear;
        }

        // --- stab: small dark entry, glistening exposed ring, blood ring, satellites

        private static Color Stab(float u, float v, float sd, List<Vector3> drops)
        {
            float cx = u - 0.5f, cy = v - 0.5f;
            // r = 1 on the inscribed circle; the corners reach about 1.41.
            float r = Mathf.Sqrt(cx * cx + cy * cy) * 2f;          // 0..1 from centre
            float ang = Mathf.Atan2(cy, cx);
            // irregular radius so the entry hole isn't a perfect disc
            float wob = 1f + 0.35f * (Fbm(Mathf.Cos(ang) * 2f + 2f, Mathf.Sin(ang) * 2f + 2f, sd) - 0.5f) * 2f;
            float hole = 0.16f * wob;
            float ring = 0.30f * wob;
            // The blood radius is 0.496..0.806 before any other variation.
            float blood = 0.62f * (0.8f + 0.5f * Fbm(Mathf.Cos(ang) * 3f, Mathf.Sin(ang) * 3f, sd + 4f));

            if (r < hole)
            {
                // dark pit
                return Mix(Deep, BloodDark, r / hole * 0.5f);
            }
            if (r < ring)
            {
                float t = (r - hole) / (ring - hole);
                // glistening bruised flesh with a faint star pattern
                Color c = Mix(FleshDark, Flesh, Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin(ang * 3f + sd)) * (1f - t * 0.4f));
                return new Color(c.r, c.g, c.b, 1f);
            }
            if (r < blood)
            {
                float t = (r - ring) / (blood - ring);
                Color c = Mix(BloodWet, BloodDark, t);
                return new Color(c.r, c.g, c.b, Fbm(u * 28f, v * 28f, sd) > t - 0.1f ? 1f : 0f);  // smudged feather
            }
            // stray droplets flung from the strike, outside the main splash
            for (int i = 0; i < drops.Count; i++)
            {
                // Pulls the drop positions 10% toward the centre, so they stay at least 0.05
                // inside the border. This loop is only reached outside the blood ring.
                Vector2 p = new Vector2(0.5f + (drops[i].x - 0.5f) * 0.9f, 0.5f + (drops[i].y - 0.5f) * 0.9f);
                if (Vector2.Distance(new Vector2(u, v), p) < drops[i].z) { return BloodDark; }
            }
            return Clear;
        }

        // --- bruise: swollen blob of clotted blood, violet → maroon

        private static Color Bruise(float u, float v, float sd, bool abrasion)
        {
            // an elliptical mass whose boundary is riddled with noise
            float dx = (u - 0.5f) * (abrasion ? 1.25f : 1.7f), dy = (v - 0.5f) * 2.1f;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            // At r = 0, edge is at least 0.9, so the centre is always coloured. With noise at its
            // maximum of 1, colour can reach out to r ≈ 1.19.
            float edge = Fbm(u * 2.2f, v * 2.2f, sd, 2) * 0.45f + (1f - r) * 0.9f;   // >0.62 = coloured

            if (edge < 0.62f) { return Clear; }

            // depth is 0 on the boundary and 1 once edge reaches 1.05.
            float depth = Mathf.SmoothStep(0.62f, 1.05f, edge);
            // ring structure: hot rim, violet middle, deep core — reads as swelling
            Color outer = depth < 0.22f ? new Color(0.72f, 0.33f, 0.40f)   // wet rim
                        : depth < 0.62f ? new Color(0.56f, 0.27f, 0.47f)   // violet
                        : new Color(0.43f, 0.19f, 0.40f);                  // deep maroon-violet
            // darker pockets where the blood has coagulated
            if (depth > 0.30f && Fbm(u * 7f, v * 7f, sd + 2f, 2) > 0.62f) { outer = Mix(outer, new Color(0.38f, 0.14f, 0.38f), 0.7f); }

            if (abrasion && depth > 0.20f)
            {
                // scraped streaks of wet blood and flesh
                if (Fbm(u * 2f, v * 30f, sd + 6f, 3) > 0.55f) { outer = Mix(BloodWet, Flesh, Fbm(u * 24f, v * 6f, sd, 2)); }
            }
            return new Color(outer.r, outer.g, outer.b, 1f);
        }

        // --- drip: vertical streams with droplet heads

        private static Color DripTex(float u, float v, float sd, int seed)
        {
            // drawn by DripColumns, not per-texel
            return Clear;
        }

        private static Color[] DripColumns(int seed)
        {
            var px = new Color[Size * Size];
            // The +77 keeps this sequence apart from the one Make drew with the same seed.
            var rng = new System.Random(seed + 77);
            float noff = (float)rng.NextDouble() * 50f;
            // Everything starts transparent; columns only write the texels they hit.
            for (int i = 0; i < px.Length; i++) { px[i] = Clear; }

            // Next(3) returns 0..2, giving 5..7 columns.
            int columns = 5 + rng.Next(3);
            for (int c = 0; c < columns; c++)
            {
                float col = 0.15f + 0.7f * (float)rng.NextDouble();     // horizontal position, 0..1
                float head = 0.25f + 0.6f * (float)rng.NextDouble();   // 0 = top of long image, 1 = bottom
                float width = 0.018f + 0.025f * (float)rng.NextDouble();
                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        float fu = (x + 0.5f) / Size, fv = (y + 0.5f) / Size;
                        // Flips the row order so that v runs 0 at the top of the image to 1 at the
                        // bottom, because texture row 0 is the bottom row.
                        float v = 1f - fv;                         // 0..1 top→bottom
                        float wander = (Mathf.PerlinNoise(v * 6f + noff + c, c * 3.1f) - 0.5f) * 0.03f;
                        float line = Mathf.Abs(fu - col - wander);
                        // widest at the top end, narrowing toward the head
                        float halfW = v < head ? width * (1f - 0.35f * v / head) : 0f;
                        bool inCore = line < halfW;
                        // droplet head: a round blob that the column trails from
                        bool inBlob = Vector2.Distance(new Vector2(fu, v), new Vector2(col + wander, head)) < width * 1.35f;
                        // noisy pool at the top end of the streams
                        float fx = (fu - 0.5f) / 0.36f, fy = (v - 0.06f) / 0.09f;
                        bool inSplat = fx * fx + fy * fy < 0.75f + 0.5f * Mathf.PerlinNoise(fu * 7f + noff, v * 7f);
                        if (inCore || inBlob || inSplat)
                        {
                            // Blood darkens toward the bottom and toward the stream's sides.
                            Color bc = Mix(BloodWet, BloodDark, Mathf.Clamp01(v * 0.9f + line / Mathf.Max(0.001f, width) * 0.3f));
                            px[y * Size + x] = new Color(bc.r, bc.g, bc.b, 1f);
                        }
                    }
                }
            }
            return px;
        }

        // --- ground splat: irregular spines, stray drops

        private static Color Splat(float u, float v, float sd, List<Vector3> drops)
        {
            float cx = u - 0.5f, cy = v - 0.5f;
            float r = Mathf.Sqrt(cx * cx + cy * cy) * 2f;
            float ang = Mathf.Atan2(cy, cx);
            // spiky perimeter: a few large lobes with sharper fingers on top
            float spines = Mathf.Pow(Mathf.Abs(Mathf.Sin(ang * 5f + sd)), 8f) * 0.35f
                         + Mathf.Pow(Mathf.Abs(Mathf.Sin(ang * 3f + sd * 2f)), 12f) * 0.25f;
            // The boundary spans about 0.45 to 1.23. The spines alone add up to 0.6.
            float boundary = 0.45f + 0.18f * Fbm(Mathf.Cos(ang) * 2f + 3f, Mathf.Sin(ang) * 2f + 3f, sd) + spines;

            if (r < boundary)
            {
                // dark red bed, brighter toward the centre, wet patches in the middle
                Color c = Mix(BloodDark, Blood, Mathf.Clamp01(1f - r / boundary) * 0.6f + (Fbm(u * 10f, v * 10f, sd) - 0.5f) * 0.3f);
                if (r < boundary * 0.35f && Fbm(u * 6f, v * 6f, sd + 1f) > 0.55f) { c = Mix(c, BloodWet, 0.5f); }
                return new Color(c.r, c.g, c.b, 1f);
            }
            foreach (var drop in drops)
            {
                Vector2 p = new Vector2(0.5f + (drop.x - 0.5f), 0.5f + (drop.y - 0.5f));
                // Unlike Stab, drop positions are used unscaled and 1.2× larger. Only drops more
                // than 0.3 from the centre are drawn, so they sit outside the main bed.
                if (Vector2.Distance(new Vector2(u, v), p) < drop.z * 1.2f && Vector2.Distance(p, new Vector2(0.5f, 0.5f)) > 0.30f)
                {
                    return BloodDark;
                }
            }
            return Clear;
        }

        // --- stump cap: the severed end of a lost limb

        private static Color Cap(float u, float v, float sd)
        {
            float cx = u - 0.5f, cy = v - 0.5f;
            float r = Mathf.Sqrt(cx * cx + cy * cy) * 2f;
            float ang = Mathf.Atan2(cy, cx);
            // This ring includes the square's corners, so the cap is opaque everywhere until edge
            // erosion trims its rim.
            if (r > 0.86f)
            {
                // ragged flesh ring where the severed skin sits
                float n = Fbm(ang * 3f, r * 10f, sd);
                return Mix(FleshDark, Flesh, n);
            }
            if (r < 0.07f)
            {
                // marrow showing at the centre
                return new Color(0.55f, 0.14f, 0.14f, 1f);
            }
            if (r < 0.22f)
            {
                // exposed bone ring
                Color c = Mix(BoneC, new Color(0.82f, 0.76f, 0.66f), r / 0.22f);
                return new Color(c.r, c.g, c.b, 1f);
            }
            // raw meat with radial striations and scattered wet spots
            float striate = Fbm(Mathf.Cos(ang) * 4f + r * 2f, Mathf.Sin(ang) * 4f, sd);
            Color m = Mix(new Color(0.55f, 0.06f, 0.08f), new Color(0.78f, 0.22f, 0.22f), striate);
            if (Fbm(u * 30f, v * 30f, sd + 4f) > 0.7f) { m = Mix(m, BloodWet, 0.6f); }
            return new Color(m.r, m.g, m.b, 1f);
        }

        // --- armour: four parallel gouges, no blood. The tell is contrast — a
        // bright burnished edge against a dark undercut, not red against pink.

        private static Color Scratch(float u, float v, float sd)
        {
            for (int i = 0; i < 4; i++)
            {
                // Four lanes sit at v ≈ 0.32, 0.43, 0.54 and 0.65, each ± 0.025.
                float lane = 0.32f + i * 0.11f + (Mathf.PerlinNoise(u * 3f + i, sd) - 0.5f) * 0.05f;
                float len = 0.08f + 0.12f * Mathf.PerlinNoise(i * 2.3f, sd);        // start along
                float end = 0.92f - 0.15f * Mathf.PerlinNoise(i * 5.1f, sd);       // finish along
                if (u < len || u > end) { continue; }
                // The taper is 0 at both ends and 1 midway.
                float taper = Mathf.Sin((u - len) / (end - len) * Mathf.PI);
                float width = (i == 1 ? 0.012f : 0.006f) * taper;
                float d = v - lane;
                if (Mathf.Abs(d) < width) { return new Color(0.96f, 0.93f, 0.84f, 1f); }   // burnished top
                // The undercut lies only on the lower-v side, up to 2.2 × width. Where lanes
                // overlap, the first lane in the loop wins.
                if (d < 0f && d > -width * 2.2f) { return new Color(0.28f, 0.22f, 0.16f, 1f); }   // dark undercut
            }
            return Clear;
        }

        // --- dent: a shallow bowl, shadowed on one side and highlighted on the other

        private static Color Dent(float u, float v, float sd)
        {
            float cx = (u - 0.5f) * 2f, cy = (v - 0.5f) * 2f;
            float r = Mathf.Sqrt(cx * cx + cy * cy);
            if (r > 0.95f) { return Clear; }
            float bowl = Mathf.SmoothStep(0.25f, 0.85f, r) * (1f - Mathf.SmoothStep(0.85f, 0.95f, r));
            // This is the vertical part of the radial direction, weighted by the bowl, which peaks
            // near r = 0.85 and fades to 0 at 0.95. Positive values fall on the lower-v half.
            float slope = -cy / Mathf.Max(0.001f, r) * bowl;
            if (slope > 0.28f) { return new Color(0.22f, 0.17f, 0.12f, 1f); }     // shadowed side
            if (slope < -0.32f) { return new Color(0.97f, 0.92f, 0.80f, 1f); }    // highlighted side
            // micro peening from the impact itself
            if (r < 0.20f && Fbm(u * 10f, v * 10f, sd) > 0.55f) { return new Color(0.35f, 0.28f, 0.20f, 1f); }
            return Clear;
        }

        // --- puncture: a torn hole through the armour

        private static Color Puncture(float u, float v, float sd)
        {
            float cx = u - 0.5f, cy = v - 0.5f;
            float r = Mathf.Sqrt(cx * cx + cy * cy) * 2f;
            float ang = Mathf.Atan2(cy, cx);
            // |sin(4a)| gives eight lobes, so the hole radius varies between 0.22 and 0.34.
            float hole = 0.22f + 0.12f * Mathf.Abs(Mathf.Sin(ang * 4f + sd));      // torn, not round
            if (r < hole) { return new Color(0.07f, 0.03f, 0.03f, 1f); }          // black through-hole
            if (r < hole + 0.08f) { return new Color(0.96f, 0.92f, 0.82f, 1f); }  // pushed-up edge
            // sin(9a) > 0 splits the 0.05-wide band into nine crack wedges.
            if (r < hole + 0.13f && Mathf.Sin(ang * 9f + sd) > 0f) { return new Color(0.30f, 0.24f, 0.17f, 1f); } // cracks
            return Clear;
        }

        private static Color Mix(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            // Alpha is always forced to 1, whatever the inputs carry. Callers that need a
            // transparent texel must build the Color themselves.
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, 1f);
        }
    }
}
