/*
 * Shows a heads-up overlay while walking the town, built once by Show on its own canvas and
 * removed by Hide. Show keeps a single static instance, and the static setters and Toast write
 * into that instance, doing nothing while none exists. Update runs on the overlay: it counts down
 * the toast and rebuilds the info text from the session every quarter second.
 */
using GladiatorManager.UI;
using UnityEngine;
using GMLoc = GladiatorManager.Core.Loc;

namespace GladiatorManager.City
{
    /// <summary>
    /// Screen overlay while walking: wallet and date top left, the place name top centre,
    /// and a prompt centred below.
    /// </summary>
    internal class CityHud : MonoBehaviour
    {
        /// <summary>
        /// The one live HUD; every static member reads or writes through it and is a no-op while it
        /// is null.
        /// </summary>
        static CityHud _instance;

        TMPro.TextMeshProUGUI _info;
        TMPro.TextMeshProUGUI _place;
        TMPro.TextMeshProUGUI _hint;
        TMPro.TextMeshProUGUI _toast;
        float _toastLeft;
        float _refresh;

        /// <summary>
        /// Empty string while the HUD is not shown.
        /// </summary>
        public static string Hint => _instance != null ? _instance._hint.text : "";

        public static void Show()
        {
            // A second Show keeps the existing HUD rather than stacking another canvas.
            if (_instance != null) return;
            var canvas = UiFactory.CreateOverlayCanvas("GladiatorManager_CityHud");
            canvas.sortingOrder = 4980;
            // Raycasting is off so the overlay never takes mouse input.
            canvas.GetComponent<UnityEngine.UI.GraphicRaycaster>().enabled = false;
            _instance = canvas.gameObject.AddComponent<CityHud>();

            var row = UiFactory.Panel(canvas.transform, "Info", new Color(0.09f, 0.075f, 0.06f, 0.82f),
                new Vector2(360, 108), Theme.BronzeDark);
            // Anchor and pivot at the top left, so the offset (24, -24) puts the panel 24 pixels
            // in from the top-left corner.
            row.anchorMin = row.anchorMax = row.pivot = new Vector2(0f, 1f);
            row.anchoredPosition = new Vector2(24f, -24f);
            _instance._info = UiFactory.Label(row, "", 24, Theme.Parchment, TMPro.TextAlignmentOptions.TopLeft);
            UiFactory.Place(_instance._info.rectTransform, new Vector2(0f, 0f), new Vector2(320f, 90f));

            _instance._place = UiFactory.Label(canvas.transform, "", 30, Theme.Gold, TMPro.TextAlignmentOptions.Center,
                TMPro.FontStyles.Bold);
            // Anchored at the top centre; the -50 offset drops it 50 pixels below the top edge.
            _instance._place.rectTransform.anchorMin = _instance._place.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            _instance._place.rectTransform.anchoredPosition = new Vector2(0f, -50f);
            _instance._place.rectTransform.sizeDelta = new Vector2(900f, 50f);

            _instance._hint = UiFactory.Label(canvas.transform, "", 28, Theme.Gold, TMPro.TextAlignmentOptions.Center,
                TMPro.FontStyles.Bold);
            UiFactory.Place(_instance._hint.rectTransform, new Vector2(0f, -140f), new Vector2(900f, 50f));
        }

        public static void Hide()
        {
            if (_instance != null) UnityEngine.Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        public static void Toast(string text)
        {
            if (_instance == null) return;
            // The toast label is created on the first toast and kept until the HUD is destroyed.
            if (_instance._toast == null)
            {
                _instance._toast = UiFactory.Label(_instance.transform, "", 26, Theme.Parchment,
                    TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold);
                UiFactory.Place(_instance._toast.rectTransform, new Vector2(0f, 360f), new Vector2(1200f, 50f));
            }
            _instance._toast.text = text ?? "";
            // Each new toast replaces any text still shown and restarts the 2.5-second countdown.
            _instance._toastLeft = 2.5f;
        }

        public static void SetHint(string text)
        {
            // Assigned only when the text differs, so calling it every frame with the same text
            // writes nothing.
            if (_instance != null && _instance._hint.text != (text ?? "")) _instance._hint.text = text ?? "";
        }

        public static void SetPlace(string text)
        {
            if (_instance != null && _instance._place.text != (text ?? "")) _instance._place.text = text ?? "";
        }

        void Update()
        {
            if (_toast != null && _toastLeft > 0)
            {
                // Unscaled time, so the toast clears even when game time is paused or slowed.
                _toastLeft -= Time.unscaledDeltaTime;
                if (_toastLeft <= 0) _toast.text = "";
            }

            // The wallet changes outside the town too (it is paid out in the arena),
            // so poll it instead of being handed every new value.
            _refresh -= Time.unscaledDeltaTime;
            if (_refresh > 0) return;
            // _refresh starts at 0, so the first Update fills the text at once; after that it
            // refreshes at most four times a second.
            _refresh = 0.25f;

            var session = Core.Mod.Session;
            // Without a session or state the text keeps its last value, and the check is retried
            // 0.25 seconds later.
            if (session?.State == null) return;
            string round = session.Career != null ? session.Career.Round.ToString() : "-";
            _info.text = GMLoc.T("city.hud", session.State.Gold, session.State.Day, round);
        }
    }
}
