using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GladiatorManager.Core;
using GladiatorManager.Persistence;
using Ui = GladiatorManager.UI;

namespace GladiatorManager.UI
{
    /// <summary>Support URLs. DonationAlerts is built in; Boosty is configured through
    /// support.json — empty hides the Boosty button until a real link exists.</summary>
    internal class SupportConfig
    {
        /// <summary>
        /// Config restores the built-in address if the loaded value is empty or not https.
        /// </summary>
        public string DonationAlertsUrl = "https://www.donationalerts.com/r/dorberela";
        /// <summary>
        /// Empty by default, which keeps BoostyShown false.
        /// </summary>
        public string BoostyUrl = "";
    }

    /// <summary>Donate window: opens donation links in the browser. Only links that
    /// begin with https:// are used, and only from support.json / the built-in address.</summary>
    internal class SupportWindow : MonoBehaviour
    {
        public const string DonationAlerts = "https://www.donationalerts.com/r/dorberela";

        private static SupportWindow _instance;
        private static SupportConfig _cfg;
        /// <summary>
        /// Incremented on every successful Show and never reset here.
        /// </summary>
        public static int Opened;                       // test hook
        /// <summary>
        /// Set only after the opener returns without throwing.
        /// </summary>
        public static string SupportLastOpened;         // test hook: last opened URL

        public static bool IsShown => _instance != null;

        public static SupportConfig Config
        {
            get
            {
                // Loaded once and never cleared here, so edits to support.json apply on the next
                // process start.
                if (_cfg != null) return _cfg;
                try
                {
                    // Looks next to the plugin when PluginDir is set, otherwise under
                    // persistentDataPath; the lambda supplies defaults to ReadJson.
                    _cfg = SaveManager.ReadJson<SupportConfig>(
                        Path.Combine(GladiatorManager.Core.Mod.PluginDir ?? UnityEngine.Application.persistentDataPath, "support.json"),
                        () => new SupportConfig());
                }
                catch (Exception ex)
                {
                    Log.Warn("support.json unreadable: " + ex.Message);
                }
                // Covers both an exception and a null result from ReadJson.
                if (_cfg == null) _cfg = new SupportConfig();
                // The check ignores case: an uppercase HTTPS prefix is kept, while an http or
                // empty value is replaced by the built-in address.
                if (string.IsNullOrEmpty(_cfg.DonationAlertsUrl)
                    || !_cfg.DonationAlertsUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    _cfg.DonationAlertsUrl = DonationAlerts;
                return _cfg;
            }
        }

        /// <summary>
        /// Requires the secure boosty.to page prefix, ignoring case; an http link or one on another
        /// host hides the button and makes ClickBoosty do nothing.
        /// </summary>
        public static bool BoostyShown => !string.IsNullOrEmpty(Config.BoostyUrl)
                                          && Config.BoostyUrl.StartsWith("https://boosty.to/", StringComparison.OrdinalIgnoreCase);

        public static void Show()
        {
            // Same single-window rule as the invite: refuses while a window exists or the arena is
            // busy.
            if (_instance != null || TabsBridge.ArenaController.IsBusy) return;
            var canvas = UiFactory.CreateOverlayCanvas("GladiatorManager_Support");
            // 5025 is above the invite's 5020, so this window and its veil draw over the invite
            // card.
            canvas.sortingOrder = 5025;
            _instance = canvas.gameObject.AddComponent<SupportWindow>();
            _instance.Build(canvas.transform);
            Opened++;
            Log.Info("[Support] window opened");
        }

        public static void Close()
        {
            // Destroy is deferred to the end of the frame; nulling here lets IsShown drop and Show
            // reopen at once.
            if (_instance != null) UnityEngine.Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        public static void ClickDonationAlerts() { Open(Config.DonationAlertsUrl); }
        /// <summary>
        /// Rechecked at click time as well as at build time, so nothing opens unless the link still
        /// passes.
        /// </summary>
        public static void ClickBoosty() { if (BoostyShown) Open(Config.BoostyUrl); }

        private static void Open(string url)
        {
            try
            {
                // Test replacements of DiscordInvite.OpenUrl therefore also capture donation
                // links.
                DiscordInvite.OpenUrl(url);      // same opener as the Discord window
                SupportLastOpened = url;
            }
            catch (Exception ex)
            {
                Log.Error("Could not open " + url, ex);
            }
        }

        private void Build(Transform root)
        {
            // Veil blocks the menu behind; nothing changes while this is open.
            var veil = UiFactory.Panel(root, "Veil", new Color(0f, 0f, 0f, 0.55f), new Vector2(4000f, 4000f));
            // Centred on its anchor; at 4000x4000 it extends well past common screen sizes.
            veil.anchoredPosition = Vector2.zero;

            var card = UiFactory.Panel(root, "Card", new Color(0.08f, 0.065f, 0.05f, 0.98f),
                new Vector2(640f, 470f), Theme.Bronze);
            // Created after the veil, so as a later sibling it draws on top of it.
            card.anchoredPosition = Vector2.zero;
            var inner = UiFactory.Rect(card, "Inner");
            inner.anchorMin = Vector2.zero;
            inner.anchorMax = Vector2.one;
            inner.offsetMin = new Vector2(8f, 8f);
            inner.offsetMax = new Vector2(-8f, -8f);
            var innerFill = inner.gameObject.AddComponent<Image>();
            innerFill.color = new Color(0f, 0f, 0f, 0f);
            innerFill.raycastTarget = false;
            var innerBorder = inner.gameObject.AddComponent<Outline>();
            innerBorder.effectColor = Theme.BronzeDark;
            innerBorder.effectDistance = new Vector2(2f, -2f);

            Bar(card, new Vector2(0f, 180f), new Vector2(560f, 3f), Theme.Gold);
            Bar(card, new Vector2(0f, 112f), new Vector2(560f, 2f), Theme.BronzeDark);

            Label(card, Loc.T("support.title"), 32f, Theme.Gold, new Vector2(0f, 147f), new Vector2(600f, 56f), FontStyles.Bold);
            Label(card, Loc.T("support.text"), 23f, Theme.Parchment, new Vector2(0f, 52f), new Vector2(560f, 110f), FontStyles.Normal);
            Label(card, Loc.T("support.note"), 17f, new Color(0.75f, 0.69f, 0.58f), new Vector2(0f, -28f),
                new Vector2(560f, 44f), FontStyles.Italic);

            bool boosty = BoostyShown;
            var donate = UiFactory.Button(card, "DonationAlerts", ClickDonationAlerts, new Vector2(270f, 60f), true);
            // With Boosty shown, the two 270-wide buttons sit at x=-145 and x=145, spanning
            // -280..-10 and 10..280 with a 20-unit gap; otherwise the single button is centred.
            UiFactory.Place(donate.transform as RectTransform, new Vector2(boosty ? -145f : 0f, -100f), new Vector2(270f, 60f));
            (donate.targetGraphic as Image).color = new Color32(245, 125, 7, 255);   // DonationAlerts orange
            donate.GetComponentInChildren<TextMeshProUGUI>().color = Color.white;

            if (boosty)
            {
                var boost = UiFactory.Button(card, "Boosty", ClickBoosty, new Vector2(270f, 60f), true);
                UiFactory.Place(boost.transform as RectTransform, new Vector2(145f, -100f), new Vector2(270f, 60f));
                (boost.targetGraphic as Image).color = new Color32(241, 95, 44, 255);   // Boosty orange
                boost.GetComponentInChildren<TextMeshProUGUI>().color = Color.white;
            }

            // Reuses the invite window's close caption key.
            var close = UiFactory.Button(card, Loc.T("discord.close"), Close, new Vector2(220f, 46f), false);
            UiFactory.Place(close.transform as RectTransform, new Vector2(0f, -180f), new Vector2(220f, 46f));

            // Small credit text near the card's bottom-right edge.
            Label(card, "dorberel", 15f, Theme.BronzeDark, new Vector2(250f, -212f), new Vector2(120f, 24f), FontStyles.Normal);
        }

        private static void Bar(Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            // Decorative only; raycastTarget off so it never intercepts clicks.
            var rt = UiFactory.Rect(parent, "Bar");
            UiFactory.Place(rt, pos, size);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
        }

        private static void Label(Transform parent, string text, float size, Color color,
            Vector2 pos, Vector2 box, FontStyles style)
        {
            // Every label here is centre-aligned, unlike the invite's helper, which takes the
            // alignment as a parameter.
            var label = UiFactory.Label(parent, text, size, color, TextAlignmentOptions.Center, style);
            UiFactory.Place(label.rectTransform, pos, box);
        }

        private void Update()
        {
            // Escape is polled each frame while the window exists, and a busy arena also closes
            // it, matching the refusal in Show.
            if (TabsBridge.ArenaController.IsBusy || Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        private void OnDestroy()
        {
            // Clears the slot only if no newer window replaced it after Close.
            if (_instance == this) _instance = null;
        }
    }
}
