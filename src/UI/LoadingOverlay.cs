/*
 * Covers the whole screen with an opaque card and loading text, above the fight HUD, until asked
 * to fade. Show builds the overlay once and reuses it, snapping it back to opaque. FadeOut only
 * lowers the target, and Update fades the overlay and destroys it once it reaches zero. While it
 * is mostly opaque it swallows clicks.
 */
using GladiatorManager.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GladiatorManager.UI
{
    // An opaque overlay that hides a fight while it loads, then fades out.
    internal class LoadingOverlay : MonoBehaviour
    {
        private static LoadingOverlay _instance;
        private CanvasGroup _group;
        private float _target;

        public static bool Covering
        {
            // True only when the overlay is almost fully opaque, so not while it is fading in or
            // out.
            get { return _instance != null && _instance._group.alpha > 0.95f; }
        }

        public static bool Present
        {
            get { return _instance != null; }
        }

        public static void Show()
        {
            if (_instance == null)
            {
                var canvas = UiFactory.CreateOverlayCanvas("GladiatorManager_Loading");
                // Above the fight HUD's 4990.
                canvas.sortingOrder = 5100; // over every GM canvas
                DontDestroyOnLoad(canvas.gameObject);
                _instance = canvas.gameObject.AddComponent<LoadingOverlay>();
                var black = UiFactory.FullScreen(canvas.transform, "Black",
                    new Color(0.03f, 0.025f, 0.02f, 1f));
                black.GetComponent<Image>().raycastTarget = true;
                _instance._group = canvas.gameObject.AddComponent<CanvasGroup>();
                _instance._group.alpha = 1f;
                _instance._group.blocksRaycasts = true;
                var text = UiFactory.Label(canvas.transform, Loc.T("arena.loading"),
                    46f, Theme.Gold, TextAlignmentOptions.Center, FontStyles.Bold);
                UiFactory.Place(text.rectTransform, new Vector2(0f, 20f), new Vector2(1200f, 70f));
                var sub = UiFactory.Label(canvas.transform, Loc.T("arena.loadingSub"),
                    24f, Theme.Muted, TextAlignmentOptions.Center, FontStyles.Normal);
                UiFactory.Place(sub.rectTransform, new Vector2(0f, -40f), new Vector2(1200f, 40f));
            }
            // Resets any fade in progress, so Show during a fade-out makes the overlay opaque
            // again at once.
            _instance._target = 1f;
            _instance._group.alpha = 1f;
        }

        public static void FadeOut()
        {
            if (_instance != null) _instance._target = 0f;
        }

        public static void HideNow()
        {
            if (_instance != null) Destroy(_instance.gameObject);
            _instance = null;
        }

        private void Update()
        {
            // At 2.5 per second, a fade from opaque to clear takes 0.4 s.
            _group.alpha = Mathf.MoveTowards(_group.alpha, _target,
                Time.unscaledDeltaTime * 2.5f);
            // Clicks are blocked until the overlay is nearly clear.
            _group.blocksRaycasts = _group.alpha > 0.05f;
            // Once it is fully faded out the overlay destroys itself, and the next Show builds a
            // fresh one.
            if (_target <= 0f && _group.alpha <= 0f) HideNow();
        }

        private void OnDestroy()
        {
            // Guards against a destroyed overlay clearing a newer instance.
            if (_instance == this) _instance = null;
        }
    }
}
