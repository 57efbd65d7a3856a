using System;
using System.Collections.Generic;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// A formless blood stain, generated from a seed per kind of mark. Formless by construction:
    /// the blotch is a radial noise function with no straight or circular primitive, a handful of
    /// droplets detach from it, and darker patches mottle the wet body.
    /// </summary>
    internal static class BloodArt
    {
        /// <summary>
        /// Four octaves, each at half the weight and twice the frequency of the last. The weights
        /// sum to 0.9375, so the result stays under about 0.94 when Perlin stays near [0, 1]. s
        /// shifts where each seed samples.
        /// </summary>
        private static float Noise(float x, float y, float s)
        {
            float v = 0f, a = 0.5f, f = 1f;
            for (int k = 0; k < 4; k++)
            {
                v += a * Mathf.PerlinNoise(x * f + s, y * f + s * 1.7f);
                a *= 0.5f;
                f *= 2f;
            }
            return v;
        }

        public static Texture2D Make(BloodMark kind, int seed)
        {
            // Every random draw comes from this one generator in a fixed order, so a kind and seed
            // always give the same stain. Adding or reordering a draw changes every stain made
            // with that seed.
            var rng = new System.Random(seed);
            float J() => (float)rng.NextDouble(); // a value in [0, 1)
            float seedS = J() * 100f;
            const int S = 128;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, true)
            {
                name = "GM_Blood_" + kind,
                wrapMode = TextureWrapMode.Clamp
            };
            var px = new Color[S * S];
            var droplets = new List<Vector3>();
            // A smear always gets 6 droplets, a drop 0 to 3, a splat 3 to 8, anything else 2 to 4.
            int dropCount = kind == BloodMark.Smear ? 6 : kind == BloodMark.Drop ? rng.Next(4) : kind == BloodMark.Splat ? 3 + rng.Next(6) : 2 + rng.Next(3);
            // Some blotches have a directional limb: the spreading a fluid does leaning somewhere.
            float lobe = rng.NextDouble() < 0.5 ? 0.12f + J() * 0.12f : 0f;
            float lean = J() * Mathf.PI * 2f;
            for (int d = 0; d < dropCount; d++)
            {
                float ang = J() * Mathf.PI * 2f;
                float dist = (kind == BloodMark.Drop ? 0.2f : 0.3f) + J() * 0.15f;
                // z holds the droplet radius, 0.015 to 0.045 in texture units.
                droplets.Add(new Vector3(0.5f + Mathf.Cos(ang) * dist, 0.5f + Mathf.Sin(ang) * dist * (kind == BloodMark.Smear ? 1.6f : 1f), 0.015f + J() * 0.03f));
            }
            var wet = new Color(0.22f, 0f, 0.02f);
            var mid = new Color(0.40f, 0.02f, 0.04f);
            var dark = new Color(0.55f, 0.05f, 0.06f);
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float u = x / (float)(S - 1), v = y / (float)(S - 1);
                    // Dividing the vertical offset by 1.7 stretches a smear's body into a vertical
                    // streak.
                    float cx = u - 0.5f, cy = (v - 0.5f) / (kind == BloodMark.Smear ? 1.7f : 1f);
                    float ang = Mathf.Atan2(cy, cx), r = Mathf.Sqrt(cx * cx + cy * cy);
                    // The boundary of the body is noise around the centre, differently per kind:
                    // a small round drop, a jagged fringed edge for a splat, a long streak for a
                    // smear, a broad wash for a pool.
                    float edge;
                    switch (kind)
                    {
                        case BloodMark.Drop: edge = 0.15f + 0.04f * Noise(Mathf.Cos(ang) * 1.5f, Mathf.Sin(ang) * 1.5f, seedS); break;
                        // Cosine to the 40th power keeps the lobe inside a narrow cone around
                        // lean; 30 degrees off, 0.866^40 is about 0.003.
                        case BloodMark.Splat: edge = 0.17f + 0.20f * (Noise(Mathf.Cos(ang) * 1.3f + seedS, Mathf.Sin(ang) * 1.3f, seedS) - 0.35f) + lobe * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(ang - lean)), 40f); break;
                        case BloodMark.Smear: edge = 0.16f + 0.10f * Noise(Mathf.Cos(ang) * 3f, Mathf.Sin(ang) * 3f, seedS); break;
                        default: edge = 0.33f + 0.12f * Noise(Mathf.Cos(ang) * 1.6f, Mathf.Sin(ang) * 1.6f, seedS); break;
                    }
                    // Opacity ramps from 0 to 1 over 0.025 inside the edge, a soft rim of about
                    // three pixels at 128 px.
                    float core = Mathf.Clamp01((edge - r) / 0.025f);
                    foreach (var dLet in droplets)
                    {
                        float dd = Vector2.Distance(new Vector2(u, v), new Vector2(dLet.x, dLet.y));
                        // Droplets merge with the body by maximum, so overlaps never add opacity.
                        core = Mathf.Max(core, Mathf.Clamp01((dLet.z - dd) / 0.008f));
                    }
                    float patch = Noise(u * 6f, v * 6f, seedS + 9f);
                    // The floor of 0.05 keeps the divisor away from zero when the noisy edge is
                    // small.
                    var c = Color.Lerp(mid, wet, Mathf.Clamp01(1f - r / Mathf.Max(0.05f, edge)) * (kind == BloodMark.Pool ? 0.8f : 0.4f) + 0.3f * patch);
                    if (patch > 0.62f) c = Color.Lerp(c, dark, 0.5f);
                    c.a = core * (kind == BloodMark.Pool ? 0.96f : 0.93f);
                    px[y * S + x] = c;
                }
            tex.SetPixels(px);
            // The texture was created with mipmaps, so Apply(true) rebuilds them from the new
            // pixels.
            tex.Apply(true);
            return tex;
        }
    }
}
