/*
 * Shows a one-time Discord invitation card in the bottom-right corner of the main menu and keeps a
 * per-user "don't show again" choice in a small JSON preferences file. Tick is polled repeatedly.
 * Once the menu is ready and the arena is idle, it marks the session as decided and, unless the
 * saved choice forbids it, calls Show, which builds the card and bumps the shown counter. All
 * state is static: the cached prefs, the single live window and the per-session flag. The card
 * closes itself when the arena becomes busy, and its buttons route through ClickJoin,
 * ClickDontShow and Close.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GladiatorManager.Core;
using GladiatorManager.Persistence;
using Ui = GladiatorManager.UI;

namespace GladiatorManager.UI
{
    /// <summary>User preferences (not save data).</summary>
    internal class UiPrefs
    {
        /// <summary>
        /// Set by ClickDontShow and read once per session in Tick; it persists across runs through
        /// the prefs file.
        /// </summary>
        public bool DiscordDontShow;
        /// <summary>
        /// Counts the windows Show has built; it is incremented and saved on each successful Show.
        /// </summary>
        public int DiscordShown;
    }

    /// <summary>One-time Discord invitation window, shown once per session on the main
    /// menu. Includes a "Don't show this again" option stored per user.</summary>
    internal class DiscordInvite : MonoBehaviour
    {
        public const string Url = "https://discord.gg/example";

        /// <summary>Replaceable for tests; defaults to opening the browser.</summary>
        public static Action<string> OpenUrl = Application.OpenURL;

        /// <summary>
        /// The one live window, or null. Close clears it at once, and OnDestroy clears it only when
        /// it still points at the destroyed component.
        /// </summary>
        private static DiscordInvite _instance;
        /// <summary>
        /// Lives for the process only, so the invite is considered again on the next run.
        /// </summary>
        private static bool _shownThisRun;
        /// <summary>
        /// Cached prefs; null means not loaded yet, and the next Prefs access then reads the file.
        /// </summary>
        private static UiPrefs _prefs;

        public static string LastOpened { get; private set; }

        public static bool IsShown => _instance != null;

        public static bool DontShow => Prefs.DiscordDontShow;

        /// <summary>
        /// Recomputed on each access, so self-test mode uses a separate file and test runs leave
        /// the player's real choice alone.
        /// </summary>
        private static string PrefsPath => Path.Combine(
            Path.Combine(UnityEngine.Application.persistentDataPath, "GladiatorManager"),
            TabsBridge.SelfTest.Enabled ? "ui_prefs_selftest.json" : "ui_prefs.json");

        private static UiPrefs Prefs
        {
            get
            {
                // The file is read at most once, until ReloadPrefs or ResetForTest clears or
                // replaces the cache.
                if (_prefs != null) return _prefs;
                try
                {
                    // A missing file yields null, and so does a file holding the JSON literal
                    // null; both fall through to defaults below.
                    _prefs = File.Exists(PrefsPath)
                        ? JsonConvert.DeserializeObject<UiPrefs>(File.ReadAllText(PrefsPath, System.Text.Encoding.UTF8))
                        : null;
                }
                catch (Exception ex)
                {
                    // A failed read is not retried: the defaults created below are cached, and the
                    // bad file is only overwritten on the next save.
                    Log.Warn("UI prefs unreadable, using defaults: " + ex.Message);
                }
                // Never returns null; the default instance is cached as well.
                return _prefs ?? (_prefs = new UiPrefs());
            }
        }

        private static void SavePrefs()
        {
            try
            {
                // Creates the GladiatorManager folder under persistentDataPath on the first save;
                // nothing happens if it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath));
                // Writes UTF-8 without a byte-order mark; Prefs is loaded first if it was not
                // cached yet.
                File.WriteAllText(PrefsPath, JsonConvert.SerializeObject(Prefs, Formatting.Indented),
                    new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // Failures are logged, not thrown, so an unwritable folder never breaks the menu;
                // the in-memory choice still applies for this run.
                Log.Warn("UI prefs not saved: " + ex.Message);
            }
        }

        /// <summary>
        /// Drops the cache so the next Prefs access rereads the file, for example after switching
        /// self-test mode.
        /// </summary>
        public static void ReloadPrefs() { _prefs = null; }
        public static void ResetRunForTest() { _shownThisRun = false; }

        /// <summary>Test-only: forget any window, saved choice and cached prefs.</summary>
        public static void ResetForTest()
        {
            // Close runs first so no window survives the reset; fresh prefs are then cached, so a
            // failed delete only matters after ReloadPrefs.
            Close();
            _prefs = new UiPrefs();
            _shownThisRun = false;
            try { if (File.Exists(PrefsPath)) File.Delete(PrefsPath); } catch { /* ignore */ }
        }

        /// <summary>Shows the one-time invitation when eligible. Cheap until the
        /// conditions are met.</summary>
        public static void Tick()
        {
            // Already decided this session, or a window is already up.
            if (_shownThisRun || _instance != null) return;
            if (MainMenuButtons.Instance == null || !TabsBridge.MainMenuIntegration.ButtonPresent) return;
            if (TabsBridge.ArenaController.IsBusy) return;
            if (TabsBridge.SelfTest.Enabled && !TabsBridge.SelfTest.AllowDiscordPopup) return;
            // The flag is set only after every readiness check passes, so a tick while the menu is
            // missing or the arena is busy simply retries later.
            _shownThisRun = true;            // decided per session — only the "don't show" choice persists
            if (Prefs.DiscordDontShow) return;
            Show();
        }

        /// <summary>
        /// Skips both the session flag and the saved choice; it refuses only when a window exists
        /// or the arena is busy, and each build is counted and saved.
        /// </summary>
        public static void Show()
        {
            if (_instance != null || TabsBridge.ArenaController.IsBusy) return;
            var canvas = UiFactory.CreateOverlayCanvas("GladiatorManager_Discord");
            // SupportWindow uses 5025, so the donate window draws above this card when both are
            // open.
            canvas.sortingOrder = 5020;
            _instance = canvas.gameObject.AddComponent<DiscordInvite>();
            _instance.Build(canvas.transform);
            Prefs.DiscordShown++;
            SavePrefs();
        }

        public static void Close()
        {
            // Destroy is deferred to the end of the frame, so _instance is nulled here to make
            // IsShown false and let Show rebuild at once.
            if (_instance != null) UnityEngine.Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        public static void ClickJoin()
        {
            // Recorded before the call, so LastOpened holds the link even when the opener throws;
            // the window stays open after joining.
            LastOpened = Url;
            try { OpenUrl(Url); }
            catch (Exception ex) { Log.Error("Could not open the Discord link", ex); }
        }

        public static void ClickDontShow()
        {
            // Saved before closing, so the choice persists even though Close destroys the window.
            Prefs.DiscordDontShow = true;
            SavePrefs();
            Close();
        }

        private void Build(Transform root)
        {
            var card = UiFactory.Panel(root, "Card", new Color(0.09f, 0.075f, 0.06f, 0.97f), new Vector2(560f, 470f), Theme.Bronze);
            // Anchor and pivot sit at the bottom-right corner, so the 560x470 card stays 40 units
            // left of and above that corner at any screen size.
            card.anchorMin = card.anchorMax = new Vector2(1f, 0f);
            card.pivot = new Vector2(1f, 0f);
            card.anchoredPosition = new Vector2(-40f, 40f);
            var inner = UiFactory.Rect(card, "Inner");
            inner.anchorMin = Vector2.zero;
            inner.anchorMax = Vector2.one;
            // Insets the inner frame by 8 units from every card edge.
            inner.offsetMin = new Vector2(8f, 8f);
            inner.offsetMax = new Vector2(-8f, -8f);
            // Outline draws from a Graphic's mesh, so a fully transparent Image gives the border
            // something to trace; raycastTarget off keeps it from swallowing button clicks.
            var innerFill = inner.gameObject.AddComponent<Image>();
            innerFill.color = new Color(0f, 0f, 0f, 0f);
            innerFill.raycastTarget = false;
            var innerBorder = inner.gameObject.AddComponent<Outline>();
            innerBorder.effectColor = Theme.BronzeDark;
            innerBorder.effectDistance = new Vector2(2f, -2f);

            // Positions are offsets from the card centre: the gold rule at y=178 sits above the
            // title (148), and the thinner one at y=118 sits between the title and the lead text
            // (86).
            Bar(card, new Vector2(0f, 178f), new Vector2(480f, 3f), Theme.Gold);
            Bar(card, new Vector2(0f, 118f), new Vector2(480f, 2f), Theme.BronzeDark);

            Label(card, Loc.T("discord.title"), 34f, Theme.Gold, new Vector2(0f, 148f), new Vector2(520f, 50f),
                FontStyles.Bold, TextAlignmentOptions.Center);
            Label(card, Loc.T("discord.lead"), 21f, Theme.Parchment, new Vector2(0f, 86f), new Vector2(500f, 56f),
                FontStyles.Normal, TextAlignmentOptions.Center);
            Label(card, Loc.T("discord.points"), 20f, new Color(0.86f, 0.80f, 0.68f), new Vector2(10f, -20f),
                new Vector2(470f, 160f), FontStyles.Normal, TextAlignmentOptions.TopLeft);

            var join = UiFactory.Button(card, Loc.T("discord.join"), ClickJoin, new Vector2(320f, 58f), true);
            UiFactory.Place(join.transform as RectTransform, new Vector2(0f, -132f), new Vector2(320f, 58f));
            (join.targetGraphic as Image).color = new Color32(88, 101, 242, 255);   // Discord blurple
            join.GetComponentInChildren<TextMeshProUGUI>().color = Color.white;

            var never = UiFactory.Button(card, Loc.T("discord.never"), ClickDontShow, new Vector2(250f, 44f), false);
            // The never and close buttons share a row at y=-196: widths 250 at x=-128 and 200 at
            // x=148 span -253..-3 and 48..248.
            UiFactory.Place(never.transform as RectTransform, new Vector2(-128f, -196f), new Vector2(250f, 44f));
            never.GetComponentInChildren<TextMeshProUGUI>().fontSize = 18f;

            var close = UiFactory.Button(card, Loc.T("discord.close"), Close, new Vector2(200f, 44f), false);
            UiFactory.Place(close.transform as RectTransform, new Vector2(148f, -196f), new Vector2(200f, 44f));
            close.GetComponentInChildren<TextMeshProUGUI>().fontSize = 18f;

            // Small X close in the corner.
            var x = UiFactory.Button(card, "X", Close, new Vector2(40f, 40f), false);
            var xr = x.GetComponent<RectTransform>();
            // Anchored to the card's top-right corner, so the offset (-28,-28) places the X 28
            // units in from both edges.
            xr.anchorMin = xr.anchorMax = new Vector2(1f, 1f);
            x.GetComponent<RectTransform>().anchoredPosition = new Vector2(-28f, -28f);
            x.GetComponentInChildren<TextMeshProUGUI>().fontSize = 22f;
        }

        private static void Bar(Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            // Decorative rule; raycastTarget off so it never intercepts clicks.
            var rt = UiFactory.Rect(parent, "Bar");
            UiFactory.Place(rt, pos, size);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
        }

        private static void Label(Transform parent, string text, float size, Color color,
            Vector2 pos, Vector2 box, FontStyles style, TextAlignmentOptions align)
        {
            var label = UiFactory.Label(parent, text, size, color, align, style);
            UiFactory.Place(label.rectTransform, pos, box);
        }

        private void Update()
        {
            // Closes the card as soon as the arena becomes busy, the same condition that makes
            // Show and Tick refuse to open it.
            if (TabsBridge.ArenaController.IsBusy) Close();
        }

        private void OnDestroy()
        {
            // Guards against a late destroy clearing a newer window created after Close.
            if (_instance == this) _instance = null;
        }
    }
}
