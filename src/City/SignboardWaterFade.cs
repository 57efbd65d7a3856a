/*
 * Three unrelated town-scene helpers live here. A signboard component measures its TextMeshPro
 * text in world units against a board size. A builder makes a flat 12-segment disc mesh for a
 * water surface, preferring a specific loaded material and otherwise creating a Standard one. A
 * full-screen black overlay eases its CanvasGroup alpha toward a target every frame. WellWater
 * records its material choice in a static string. ScreenFade keeps one static instance, created by
 * the first To or Text call and cleared by Remove.
 */
using System.Linq;
using GladiatorManager.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace GladiatorManager.City
{
    // 張り出し看板。Board は板面の大きさ。Fits は文字の境界 × scale が
    // 余白を残して板面に収まるかを返す。
    internal class SignboardController : MonoBehaviour
    {
        /// <summary>
        /// World-space board size, compared against TextSize in Fits.
        /// </summary>
        public Vector2 Board;

        /// <summary>
        /// Fetched on every access; it is null when the object has no TextMeshPro, which TextSize
        /// and SetText both check.
        /// </summary>
        public TextMeshPro Text => GetComponent<TextMeshPro>();

        public Vector2 TextSize
        {
            get
            {
                var tmp = Text;
                if (tmp == null)
                {
                    return Vector2.zero;
                }
                // Rebuilds the mesh first so textBounds reflects the current text, not the
                // previous layout.
                tmp.ForceMeshUpdate();
                Bounds b = tmp.textBounds;
                // Local bounds times lossyScale give world size; bounds of 2×0.5 at scale 0.1 give
                // 0.2×0.05.
                return new Vector2(
                    b.size.x * transform.lossyScale.x,
                    b.size.y * transform.lossyScale.y);
            }
        }

        public bool Fits
        {
            get
            {
                Vector2 ts = TextSize;
                // Needs some text width and leaves 0.08 horizontal and 0.04 vertical margin; a
                // 1×0.3 board fits text up to 0.92×0.26. Empty text or a missing component gives
                // zero width, so false.
                return ts.x > 0.05f && ts.x <= Board.x - 0.08f && ts.y <= Board.y - 0.04f;
            }
        }

        public void SetText(string text)
        {
            var tmp = Text;
            if (tmp == null)
            {
                return;
            }
            tmp.text = text;
            tmp.ForceMeshUpdate();
        }
    }

    internal static class WellWater
    {
        /// <summary>
        /// Describes the material picked by the latest Build; empty until Build runs.
        /// </summary>
        public static string MaterialUsed = "";

        /// 井戸へ張る水面。ゲーム内のマテリアル M_Ancient_Water_lvl1
        /// （Landfall/TABS-Water）を読み込み済みの全マテリアルから探し、無いときは
        /// Standard の暗い青緑色へ退く。
        /// 円 = 中心 + 外周 12 頂点（三角 12）。
        public static GameObject Build(Vector3 centre, float radius, Transform parent)
        {
            var go = new GameObject("GM_WellWater");
            go.transform.SetParent(parent, false);
            // Set after parenting so centre is a world position.
            go.transform.position = centre;

            var vs = new Vector3[13];
            var uv = new Vector2[13];
            var tri = new int[12 * 3];
            var nm = new Vector3[13];
            vs[0] = Vector3.zero;
            uv[0] = new Vector2(0.5f, 0.5f);
            nm[0] = Vector3.up;
            // Rim vertex i+1 sits at i×30°; UVs map the circle into the unit square around (0.5,
            // 0.5).
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2f / 12f;
                vs[i + 1] = new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                uv[i + 1] = new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f);
                nm[i + 1] = Vector3.up;
                // Each triangle is centre, next rim vertex, current rim vertex, clockwise seen
                // from above so it faces up like the normals; (i+1)%12+1 wraps the last one to
                // 0,1,12.
                tri[i * 3] = 0;
                tri[i * 3 + 1] = (i + 1) % 12 + 1;
                tri[i * 3 + 2] = i + 1;
            }

            var mesh = new Mesh { name = "WellWater" };
            mesh.vertices = vs;
            mesh.uv = uv;
            mesh.triangles = tri;
            mesh.normals = nm;
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;

            // Scans every loaded material, including ones not in use, and takes the first whose
            // name and shader name both match.
            Material water = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(
                m => m != null && m.name == "M_Ancient_Water_lvl1" && m.shader != null
                     && m.shader.name == "Landfall/TABS-Water");
            if (water != null)
            {
                mr.sharedMaterial = water;
                MaterialUsed = water.name + " (" + water.shader.name + ")";
                // Returning here means the fallback material is only created when no match exists.
                return go;
            }

            // A new fallback material is made on each such call.
            var mat = new Material(Shader.Find("Standard")) { name = "GM_WellWaterFallback" };
            mat.color = new Color(0.12f, 0.28f, 0.33f);
            if (mat.HasProperty("_Glossiness"))
            {
                mat.SetFloat("_Glossiness", 0.9f);
            }
            mr.sharedMaterial = mat;
            MaterialUsed = "fallback (TABS water material not loaded in this scene)";
            Log.Warn("[Town] TABS water material not found: the well uses a plain dark-teal surface");
            return go;
        }
    }

    // 画面を段階的に黒く塗る／戻すレイヤー。CanvasGroup の alpha を動かす。
    // 初めて使うときに作り、Remove で片付ける。
    internal class ScreenFade : MonoBehaviour
    {
        private static ScreenFade _instance;
        private CanvasGroup _group;
        private TMPro.TextMeshProUGUI _text;
        private float _target;

        private static ScreenFade Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }
                // Raycaster off and blocksRaycasts false, so the overlay never takes input even
                // when fully black.
                Canvas canvas = GladiatorManager.UI.UiFactory.CreateOverlayCanvas("GladiatorManager_Fade");
                canvas.sortingOrder = 5050;
                canvas.GetComponent<UnityEngine.UI.GraphicRaycaster>().enabled = false;
                _instance = canvas.gameObject.AddComponent<ScreenFade>();
                var image = GladiatorManager.UI.UiFactory.FullScreen(canvas.transform, "Black", Color.black)
                    .GetComponent<UnityEngine.UI.Image>();
                image.raycastTarget = false;
                _instance._group = canvas.gameObject.AddComponent<CanvasGroup>();
                _instance._group.alpha = 0f;
                _instance._group.blocksRaycasts = false;
                // Centred caption set by Text; it shares the canvas, so it fades with the group
                // alpha.
                _instance._text = GladiatorManager.UI.UiFactory.Label(canvas.transform, "",
                    54f, GladiatorManager.UI.Theme.Gold,
                    TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold);
                GladiatorManager.UI.UiFactory.Place(_instance._text.rectTransform,
                    Vector2.zero, new Vector2(1400f, 90f));
                return _instance;
            }
        }

        /// <summary>
        /// Reading Alpha never creates the overlay; it is 0 when none exists.
        /// </summary>
        public static float Alpha => _instance != null ? _instance._group.alpha : 0f;

        /// <summary>
        /// その時点の濃さから <paramref name="alpha"/> へ滑らかに遷移する
        /// （<paramref name="seconds"/> は濃さ 0 から 1 まで動かし切る秒数）。
        /// </summary>
        public static void To(float alpha, float seconds)
        {
            var self = Instance;
            self._target = alpha;
            // Speed is alpha per second: seconds 0.5 gives 2, so 0.25 to 1 takes 0.375 s; anything
            // under 0.05 s clamps to 20.
            self._speed = 1f / Mathf.Max(0.05f, seconds);
        }

        public static void Text(string text)
        {
            // Creates the overlay if needed; null shows as empty.
            Instance._text.text = text ?? "";
        }

        public static void Remove()
        {
            if (_instance != null)
            {
                // Destroy waits for frame end, but _instance is cleared now, so the next call
                // builds a fresh overlay.
                Destroy(_instance.gameObject);
            }
            _instance = null;
        }

        /// <summary>
        /// Rate used until To sets one.
        /// </summary>
        private float _speed = 4f;

        private void Update()
        {
            // Unscaled time keeps fading while timeScale is 0; MoveTowards stops exactly on the
            // target.
            _group.alpha = Mathf.MoveTowards(_group.alpha, _target,
                Time.unscaledDeltaTime * _speed);
        }
    }
}
