using System.Collections.Generic;
using System.IO;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Persistence;
using UnityEngine;

namespace GladiatorManager.City
{
    /// <summary>
    /// Render-to-texture portraits for the roster cards. The actual figure (the same kit, colours,
    /// armour and props) is built on a throwaway stage, photographed onto a vignetted calling card,
    /// and saved as a PNG per gladiator per savegame under the save's "portraits" folder.
    ///
    /// The photograph is rendered to a temporary RenderTexture, read into a real (256x320)
    /// Texture2D, vignette-multiplied in a pixel loop, and only then PNG-encoded.
    /// </summary>
    internal static class PortraitStudio
    {
        /// <summary>
        /// Portrait size in pixels; the render target, the read-back texture and the vignette loop
        /// all depend on it.
        /// </summary>
        public const int W = 256, H = 320;
        public static int Painted, Loaded;

        /// <summary>The stage layer nothing else in the world uses, so the studio figure never
        /// shares a culling mask with the rest of the scene.</summary>
        private const int StudioLayer = 31;

        /// <summary>
        /// Keyed by the same signature as the PNG file name, so a change of kit misses both the
        /// memory and the disk copy.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();

        public static TabsFigure.Look LookOf(GladiatorData g, bool dead)
        {
            // A dead gladiator is drawn without the session, from the kit recorded in its Bio.
            var l = CityWorld.GladiatorLook(g, dead ? null : Core.Mod.Session);
            // With no Bio, a dead gladiator keeps the look built without the session.
            if (dead && g.Bio != null)
            {
                l.Props.AddRange(g.Bio.LastLook ?? new List<string>());
                l.RightWeapon = g.Bio.LastRightWeapon;
                l.LeftWeapon = g.Bio.LastLeftWeapon;
            }
            return l;
        }

        /// <summary>Hash of the kit, so the cache invalidates when equipment changes.</summary>
        private static string Signature(TabsFigure.Look l)
        {
            return (l.Size.ToString("F2") + "|" + string.Join(",", l.Props.ToArray()) + "|"
                    + l.RightWeapon + "|" + l.LeftWeapon).GetHashCode().ToString("x8");
        }

        private static string Dir { get { return CareerSaveManager.ActiveDir("portraits"); } }

        public static Texture2D Portrait(GladiatorData g, bool dead)
        {
            var l = LookOf(g, dead);
            // The "_d" suffix keeps the dead card, with its other background and kit, apart from
            // the living one.
            string sig = g.Id + "_" + Signature(l) + (dead ? "_d" : "");
            Texture2D t;
            if (Cache.TryGetValue(sig, out t) && t != null) return t;

            // Disk first. The render is expensive; the PNG in the saves folder is instant.
            string path = Path.Combine(Dir, sig + ".png");
            if (File.Exists(path))
            {
                var tex = new Texture2D(W, H, TextureFormat.RGB24, false) { name = "GM_Portrait_" + g.Id };
                // If the file fails to decode, this falls through to a fresh paint that overwrites
                // it.
                if (ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
                {
                    Cache[sig] = tex;
                    Loaded++;
                    return tex;
                }
            }

            t = Paint(l, dead);
            try
            {
                Directory.CreateDirectory(Dir);
                // A failed save is only logged; the painted texture is still cached and returned.
                File.WriteAllBytes(path, ImageConversion.EncodeToPNG(t));
            }
            catch (System.Exception e) { Log.Warn("[Portrait] not saved: " + e.Message); }
            Cache[sig] = t;
            return t;
        }

        private static Texture2D Paint(TabsFigure.Look look, bool dead)
        {
            // Down in the void, well clear of the town.
            Vector3 stage = CityWorld.Centre + new Vector3(0, -400f, 0);

            var host = new GameObject("GM_PortraitStudio");
            host.transform.position = stage;
            var fig = TabsFigure.Build(look, stage, Quaternion.Euler(0, 180, 0), host.transform);

            var camGo = new GameObject("GM_PortraitCam");
            camGo.transform.SetParent(host.transform, false);
            var cam = camGo.AddComponent<Camera>();
            // Disabled so it draws only on the explicit Render call below, never alongside the
            // scene cameras.
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = dead ? new Color(0.22f, 0.20f, 0.24f) : new Color(0.42f, 0.30f, 0.20f);
            cam.cullingMask = 1 << StudioLayer; // the studio layer only
            cam.fieldOfView = 26f;

            // Frame the head and the shoulders - a card, not the parade.
            float s = Mathf.Max(0.6f, look.Size);
            var head = fig != null ? fig.Bone("M_Head") : null;
            Vector3 focus = head != null
                ? head.position + Vector3.down * 0.12f * s
                : stage + Vector3.up * 1.6f * s;
            cam.transform.position = focus + new Vector3(0.3f, 0.05f, -1.9f) * s;
            cam.transform.LookAt(focus);

            // A warm key light of its own, from above-left.
            var lgo = new GameObject("GM_PortraitLight");
            lgo.transform.SetParent(host.transform, false);
            var light = lgo.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.1f;
            light.color = new Color(1f, 0.93f, 0.82f);
            light.cullingMask = 1 << StudioLayer;
            light.transform.rotation = Quaternion.Euler(30f, 150f, 0f);

            // Runs after the camera, light and figure exist, so all of them land on the studio
            // layer before the render.
            foreach (var xf in host.GetComponentsInChildren<Transform>(true))
                xf.gameObject.layer = StudioLayer;

            if (fig != null)
            {
                fig.Pose = FigurePose.Idle;
                fig.LookAt = camGo.transform;
                foreach (var eye in fig.GetComponentsInChildren<GooglyEye>(true))
                    eye.enabled = false;
            }

            var rt = RenderTexture.GetTemporary(W, H, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            cam.Render();

            var prev = RenderTexture.active;
            // ReadPixels copies from the active render texture, so it must be set first and
            // restored afterwards.
            RenderTexture.active = rt;
            var tex = new Texture2D(W, H, TextureFormat.RGB24, false) { name = "GM_Portrait" };
            tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);

            // Vignette: darken the corners by multiplying over the read-back texture, pixel by pixel.
            var px = tex.GetPixels();
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    float dx = (x - W * 0.5f) / (W * 0.5f);
                    float dy = (y - H * 0.5f) / (H * 0.5f);
                    // The centre stays at 1 (clamped from 1.15), an edge midpoint gets 0.6 and a
                    // corner 0.05.
                    float sh = Mathf.Clamp01(1.15f - 0.55f * (dx * dx + dy * dy));
                    px[y * W + x] = px[y * W + x] * sh;
                }
            }
            tex.SetPixels(px);
            // Apply uploads the edited pixels; without it, the encoded PNG and the card would lack
            // the vignette.
            tex.Apply();

            RenderTexture.active = prev;
            cam.targetTexture = null;
            RenderTexture.ReleaseTemporary(rt);
            // Destroyed at once, so a later portrait in the same frame starts on an empty stage.
            Object.DestroyImmediate(host);
            Painted++;
            return tex;
        }
    }
}
