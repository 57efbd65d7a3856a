/*
 * Builds uGUI objects in code with no prefabs. CreateOverlayCanvas makes a screen-space canvas and
 * first makes sure an EventSystem exists so buttons get input. The other helpers create a child
 * RectTransform through Rect and add Image, Outline or TextMeshPro components colored from Theme.
 * Text fonts come from the main menu font, otherwise from the localizer, otherwise from
 * TextMeshPro's default.
 */
using UnityEngine;
using UnityEngine.UI;
using GladiatorManager.Core;
using GladiatorManager.Persistence;
using TMPro;
using Outline = UnityEngine.UI.Outline;

namespace GladiatorManager.UI
{
    internal static class UiFactory
    {
        public static Canvas CreateOverlayCanvas(string name)
        {
            EnsureEventSystem();
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = Theme.SortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Match 0.5 blends width and height scale in log space: at 3840x1080 the width factor
            // 2 and height factor 1 give a scale of about 1.41.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        public static RectTransform Panel(Transform parent, string name, Color color, Vector2 size, Color? border = null)
        {
            var rt = Rect(parent, name);
            // With both anchors at the center, sizeDelta is the panel's real size.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.gameObject.AddComponent<Image>().color = color;
            if (border.HasValue)
            {
                var outline = rt.gameObject.AddComponent<Outline>();
                outline.effectColor = border.Value;
                // Outline draws offset copies in all four diagonal directions, so this gives an
                // even 3-unit border.
                outline.effectDistance = new Vector2(3f, -3f);
            }
            return rt;
        }

        public static RectTransform FullScreen(Transform parent, string name, Color color)
        {
            var rt = Rect(parent, name);
            Stretch(rt);
            rt.gameObject.AddComponent<Image>().color = color;
            return rt;
        }

        public static TextMeshProUGUI Label(Transform parent, string text, float size, Color color,
            TextAlignmentOptions align = TextAlignmentOptions.Center, FontStyles style = FontStyles.Normal)
        {
            var t = Rect(parent, "Label").gameObject.AddComponent<TextMeshProUGUI>();
            var font = Font();
            // With no font found, TextMeshPro's default font stays in place.
            if (font != null)
            {
                t.font = font;
            }
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.fontStyle = style;
            t.enableWordWrapping = true;
            // Off so labels, including button captions, do not catch clicks meant for the button
            // under them.
            t.raycastTarget = false;
            return t;
        }

        public static Button Button(Transform parent, string text, System.Action onClick, Vector2 size, bool primary = true)
        {
            var rt = Rect(parent, "Button");
            rt.sizeDelta = size;
            var bg = rt.gameObject.AddComponent<Image>();
            bg.color = primary ? Theme.Leather : Theme.StoneLight;
            var outline = rt.gameObject.AddComponent<Outline>();
            outline.effectColor = primary ? Theme.Bronze : Theme.BronzeDark;
            outline.effectDistance = new Vector2(2f, -2f);

            var btn = rt.gameObject.AddComponent<Button>();
            // ColorBlock is a struct: it is edited as a copy and assigned back, otherwise the
            // changes are lost.
            var colors = btn.colors;
            colors.normalColor = Color.white;
            // These tints multiply the Image color, so values above 1 brighten the leather on
            // hover.
            colors.highlightedColor = new Color(1.25f, 1.15f, 1.0f);
            colors.pressedColor = new Color(0.8f, 0.75f, 0.7f);
            colors.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.8f);
            btn.colors = colors;
            btn.targetGraphic = bg;
            if (onClick != null)
            {
                // Wrapped because onClick takes a UnityAction, not a System.Action.
                btn.onClick.AddListener(delegate { onClick(); });
            }

            var label = Label(rt, text, 26f, primary ? Theme.Gold : Theme.Parchment, style: FontStyles.Bold);
            // The caption is stretched over the whole button, and its alignment centers the text.
            Stretch(label.rectTransform);
            return btn;
        }

        public static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps the new object's local layout relative to its parent.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // With full anchors, zero offsets make the rect match its parent exactly.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        public static void Place(RectTransform rt, Vector2 anchoredPos, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = size;
        }

        public static TMP_FontAsset FontAsset() { return Font(); }

        private static TMP_FontAsset Font()
        {
            if (TabsBridge.MainMenuIntegration.MenuFont != null)
            {
                return TabsBridge.MainMenuIntegration.MenuFont;
            }
            // Exceptions from the localizer become null, which Label treats as no font.
            try { return Localizer.GetCurrentFont(FontUsage.Regular); }
            catch (System.Exception) { return null; }
        }

        private static void EnsureEventSystem()
        {
            // An existing EventSystem is reused, so repeated canvases do not add more.
            if (UnityEngine.EventSystems.EventSystem.current != null)
            {
                return;
            }
            var go = new GameObject("GM_EventSystem");
            go.AddComponent<UnityEngine.EventSystems.EventSystem>();
            go.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
        }
    }
}
