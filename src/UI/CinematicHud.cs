/*
 * Draws a letterboxed fight overlay on its own screen canvas, held as a single static instance
 * that Show builds and Hide destroys. Callers drive it through static methods that mostly just set
 * target values, and Update eases each group's alpha or size toward its target every frame. Health
 * and blood bars read the units' live data each frame rather than being pushed values. SetRoster
 * and IntroCaption must be set before Show, because Build reads them once. With more than two
 * roster entries it builds a per-gladiator roster panel, otherwise two large bars.
 */
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.Injury;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GladiatorManager.UI
{
    // The viewer's overlay during a fight.
    // Letterbox bars, an intro card, name-over-health bars, a banner, a hint
    // line, and the X-ray veil with its caption.
    internal class CinematicHud : MonoBehaviour
    {
        /// <summary>
        /// The only live HUD. Show replaces it, and Hide or OnDestroy clears it, so every static
        /// entry point checks it for null and does nothing without a HUD.
        /// </summary>
        private static CinematicHud _instance;

        public static bool Visible { get { return _instance != null; } }

        // ---- the roster panel: every gladiator's name + health ----
        // Used instead of the two big bars when more than two gladiators fight.
        public class RosterEntry
        {
            public Unit Unit;
            public string Name;
            public bool Red;
            public RectTransform Fill;
            public RectTransform Blood;
            public UnityEngine.UI.Image FillImage;
            public TextMeshProUGUI Label;
            public float Max = 1f;
        }

        /// <summary>
        /// Static input list filled by SetRoster and read by Build. Build never draws these
        /// entries; it copies each into a row of its own.
        /// </summary>
        public static readonly List<RosterEntry> Roster = new List<RosterEntry>();

        /// <summary>
        /// Rows built for this HUD, holding the widgets Update refreshes; empty in two-bar mode.
        /// </summary>
        private readonly List<RosterEntry> _rows = new List<RosterEntry>();

        /// <summary>
        /// Hide runs first so a second Show replaces the HUD rather than stacking another canvas.
        /// </summary>
        public static void Show(Unit red, Unit blue, string redName, string blueName)
        {
            Hide();
            var canvas = UiFactory.CreateOverlayCanvas("GladiatorManager_CinematicHud");
            // Sits just under the loading overlay's 5100, so that overlay covers the HUD while a
            // fight loads.
            canvas.sortingOrder = 4990;
            // With the raycaster off the HUD never catches clicks meant for the game beneath it.
            canvas.GetComponent<GraphicRaycaster>().enabled = false;
            // Keeps the HUD across scene loads until Hide destroys it.
            DontDestroyOnLoad(canvas.gameObject);
            _instance = canvas.gameObject.AddComponent<CinematicHud>();
            _instance.Build(canvas.transform, red, blue, redName, blueName);
        }

        public static void Hide()
        {
            // Destroying the canvas object also destroys this component. Nulling here makes
            // Visible false at once, since Destroy takes effect only at the end of the frame.
            if (_instance != null) Destroy(_instance.gameObject);
            _instance = null;
        }

        private RectTransform _top, _bottom;
        private CanvasGroup _intro, _bars, _banner, _dip;
        private TextMeshProUGUI _bannerText, _bannerSub;
        private RectTransform _redFill, _blueFill;
        private Unit _red, _blue;
        private float _redMax = 1f, _blueMax = 1f;

        private float _letterbox, _letterboxTarget;
        private float _introAlpha, _introTarget;
        private float _barsAlpha, _barsTarget;
        private float _bannerAlpha, _bannerTarget;

        public static string IntroCaption; // shown under the names on the intro card

        public static void IntroTitles(bool on)
        {
            // Update fades toward this at 2 per second, so a full fade in or out takes 0.5 s.
            if (_instance != null) _instance._introTarget = on ? 1f : 0f;
        }

        // A black flash over the whole screen that then fades out.
        public static void Dip()
        {
            // Snaps the veil opaque; Update then fades it back to clear at 4 per second, about
            // 0.25 s.
            if (_instance != null && _instance._dip != null) _instance._dip.alpha = 1f;
        }

        public static void HealthBars(bool on)
        {
            if (_instance != null) _instance._barsTarget = on ? 1f : 0f;
        }

        // A line of hint text near the bottom of the screen.
        private TextMeshProUGUI _hint;

        public static void Hint(string text)
        {
            if (_instance == null || _instance._hint == null) return;
            // A null is shown as empty, and the text is assigned only when it differs, so calling
            // this every frame with the same hint does nothing.
            if (_instance._hint.text != (text ?? "")) _instance._hint.text = text ?? "";
        }

        // The hint text currently shown.
        public static string CurrentHint
        {
            // Reads empty when no HUD exists.
            get { return _instance != null && _instance._hint != null ? _instance._hint.text : ""; }
        }

        public static void Banner(string title, string subtitle)
        {
            if (_instance == null) return;
            // The subtitle may be null and becomes empty; the title is used as passed.
            _instance._bannerText.text = title;
            _instance._bannerSub.text = subtitle ?? "";
            // Fades in at 1.5 per second, about 0.67 s. Only a new Show resets it to hidden.
            _instance._bannerTarget = 1f;
        }

        private void Build(Transform root, Unit red, Unit blue, string redName, string blueName)
        {
            _red = red; _blue = blue;
            // The divisor for the bar is the largest of 1, max health and current health, so the
            // ratio never exceeds 1 or divides by zero. For example, with max 100 and current 150
            // the bar starts full at 150/150.
            if (red != null && red.data != null) _redMax = Mathf.Max(1f, red.data.maxHealth, red.data.health);
            if (blue != null && blue.data != null) _blueMax = Mathf.Max(1f, blue.data.maxHealth, blue.data.health);

            // The dip-to-black cut: a full-screen black veil that snaps on
            // and fades.
            _dip = Group(root, "Dip");
            // Children draw in sibling order, later over earlier, so the order of the steps below
            // sets the layering.
            UiFactory.FullScreen(_dip.transform, "Black", Color.black).GetComponent<Image>().raycastTarget = false;

            _top = Bar(root, "LetterboxTop", new Vector2(0f, 1f));
            _bottom = Bar(root, "LetterboxBottom", new Vector2(0f, 0f));
            // The bars start at zero height and Update slides them in over about 0.6 s.
            _letterboxTarget = 1f;

            // The intro card: both names, a VS, and the optional caption.
            _intro = Group(root, "Intro");
            var ta = _intro.transform;
            UiFactory.Place(UiFactory.Label(ta, redName, 54f, new Color(0.93f, 0.43f, 0.40f),
                TextAlignmentOptions.Right, FontStyles.Bold).rectTransform, new Vector2(-400f, -300f), new Vector2(560f, 80f));
            UiFactory.Place(UiFactory.Label(ta, "VS", 64f, Theme.Gold, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform,
                new Vector2(0f, -300f), new Vector2(160f, 90f));
            UiFactory.Place(UiFactory.Label(ta, blueName, 54f, new Color(0.45f, 0.62f, 0.95f),
                TextAlignmentOptions.Left, FontStyles.Bold).rectTransform, new Vector2(400f, -300f), new Vector2(560f, 80f));
            // Read once here, so a caption set after Show won't appear until the next Show.
            if (!string.IsNullOrEmpty(IntroCaption))
                UiFactory.Place(UiFactory.Label(ta, IntroCaption, 34f, Theme.Gold,
                    TextAlignmentOptions.Center, FontStyles.Bold).rectTransform, new Vector2(0f, -220f), new Vector2(1500f, 60f));

            // Names over health, held top corners.
            _bars = Group(root, "Bars");
            // Exactly two entries, or none, fall back to the two large bars built from the red and
            // blue arguments.
            if (Roster.Count > 2) BuildRoster(_bars.transform);
            else
            {
                _redFill = HealthBar(_bars.transform, -500f, redName, new Color(0.85f, 0.32f, 0.28f), TextAlignmentOptions.Left);
                _blueFill = HealthBar(_bars.transform, 500f, blueName, new Color(0.33f, 0.52f, 0.90f), TextAlignmentOptions.Right);
                _redBlood = BloodBar(_bars.transform, -500f);
                _blueBlood = BloodBar(_bars.transform, 500f);
            }

            // X-ray mode: a tinted veil with a caption, sent behind the rest
            // of the overlay.
            _xray = Group(root, "XRay");
            var tint = UiFactory.FullScreen(_xray.transform, "Tint", new Color(0.02f, 0.06f, 0.16f, 0.45f));
            tint.GetComponent<Image>().raycastTarget = false;
            _xrayText = UiFactory.Label(_xray.transform, "", 44f, new Color(0.85f, 0.95f, 1f), TextAlignmentOptions.Center, FontStyles.Bold);
            UiFactory.Place(_xrayText.rectTransform, new Vector2(0f, -330f), new Vector2(1400f, 70f));
            // Moved to first sibling so the veil draws under every other element, the dip
            // included.
            _xray.transform.SetAsFirstSibling();

            // The hint line near the bottom of the screen, empty when there's
            // nothing to show.
            _hint = UiFactory.Label(root, "", 28f, Theme.Gold, TextAlignmentOptions.Center, FontStyles.Bold);
            UiFactory.Place(_hint.rectTransform, new Vector2(0f, -490f), new Vector2(1400f, 50f));

            // The live commentary banner.
            _banner = Group(root, "Banner");
            _bannerText = UiFactory.Label(_banner.transform, "", 60f, Theme.Gold, TextAlignmentOptions.Center, FontStyles.Bold);
            UiFactory.Place(_bannerText.rectTransform, new Vector2(0f, 380f), new Vector2(1400f, 90f));
            _bannerSub = UiFactory.Label(_banner.transform, "", 30f, Theme.Parchment, TextAlignmentOptions.Center, FontStyles.Normal);
            UiFactory.Place(_bannerSub.rectTransform, new Vector2(0f, 320f), new Vector2(1400f, 50f));
        }

        /// <summary>
        /// Only anchorY.y is used. The strip stretches across the full width on that edge with its
        /// pivot on the edge, so Update grows it inward by setting only its height.
        /// </summary>
        private static RectTransform Bar(Transform root, string name, Vector2 anchorY)
        {
            var rt = UiFactory.Rect(root, name);
            rt.anchorMin = new Vector2(0f, anchorY.y); rt.anchorMax = new Vector2(1f, anchorY.y);
            rt.pivot = new Vector2(0.5f, anchorY.y); rt.sizeDelta = new Vector2(0f, 0f);
            rt.gameObject.AddComponent<Image>().color = Color.black;
            return rt;
        }

        /// <summary>
        /// Every group starts invisible and click-through; Update raises its alpha once a target is
        /// set.
        /// </summary>
        private static CanvasGroup Group(Transform root, string name)
        {
            var rt = UiFactory.Rect(root, name);
            UiFactory.Stretch(rt);
            var group = rt.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            return group;
        }

        /// <summary>
        /// Label at y 455 over a 560 by 16 track at y 425. The returned fill stretches over the
        /// track, and SetFill narrows it through anchorMax.x.
        /// </summary>
        private RectTransform HealthBar(Transform parent, float x, string name, Color color, TextAlignmentOptions align)
        {
            var label = UiFactory.Label(parent, name, 26f, Theme.Parchment, align, FontStyles.Bold);
            UiFactory.Place(label.rectTransform, new Vector2(x, 455f), new Vector2(560f, 40f));

            var back = UiFactory.Rect(parent, "HpBack");
            UiFactory.Place(back, new Vector2(x, 425f), new Vector2(560f, 16f));
            back.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            var fill = UiFactory.Rect(back, "HpFill");
            fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one;
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            fill.gameObject.AddComponent<Image>().color = color;
            return fill;
        }

        // A thin blood bar under each health bar, shrinking as the gladiator
        // loses blood.
        private RectTransform _redBlood, _blueBlood;

        // The number of roster rows built.
        public static int RosterBars { get { return _instance != null ? _instance._rows.Count : 0; } }

        // Sets the gladiators listed on each side of the roster panel.
        public static void SetRoster(IEnumerable<KeyValuePair<Unit, string>> red,
            IEnumerable<KeyValuePair<Unit, string>> blue)
        {
            Roster.Clear();
            foreach (var k in red) Roster.Add(new RosterEntry { Unit = k.Key, Name = k.Value, Red = true });
            foreach (var k in blue) Roster.Add(new RosterEntry { Unit = k.Key, Name = k.Value, Red = false });
        }

        private void BuildRoster(Transform parent)
        {
            _rows.Clear();
            // One plate per side that has any gladiators, sized to that side's rows.
            for (int side = 0; side < 2; side++)
            {
                bool red = side == 0;
                int n = Roster.Count(r => r.Red == red);
                if (n == 0) continue;
                // A translucent plate behind each column so the names stay
                // readable over whatever part of the arena is on screen.
                var plate = UiFactory.Rect(parent, "RosterPlate");
                // Each row takes 44 units plus 14 of padding, and the plate is centred so its top
                // edge stays at y 500. For 3 rows that gives a height of 146, centred at 427,
                // spanning 500 down to 354.
                float plateH = n * 44f + 14f;
                UiFactory.Place(plate, new Vector2(red ? -640f : 640f,
                    500f - plateH / 2f), new Vector2(404f, plateH));
                plate.gameObject.AddComponent<Image>().color = new Color(0.05f, 0.04f, 0.03f, 0.62f);
            }
            int i = 0, j = 0;
            foreach (var e in Roster)
            {
                // Separate counters per side, so rows stack from the top of their column whatever
                // order the sides come in.
                int slot = e.Red ? i++ : j++;
                float x = e.Red ? -640f : 640f;
                // Row slots at 470, 426, 382 and so on. Within a row the name sits 12 above, the
                // health track 6 below and the blood track 14 below.
                float y = 470f - slot * 44f;
                var row = new RosterEntry { Unit = e.Unit, Name = e.Name, Red = e.Red };
                // Same divisor rule as the two-bar mode. Without data, Max stays 1.
                if (row.Unit != null && row.Unit.data != null) row.Max = Mathf.Max(1f, row.Unit.data.maxHealth, row.Unit.data.health);
                row.Label = UiFactory.Label(parent, row.Name, 19f, Theme.Parchment,
                    e.Red ? TextAlignmentOptions.Left : TextAlignmentOptions.Right, FontStyles.Bold);
                UiFactory.Place(row.Label.rectTransform, new Vector2(x, y + 12f), new Vector2(380f, 24f));
                var back = UiFactory.Rect(parent, "HpBack");
                UiFactory.Place(back, new Vector2(x, y - 6f), new Vector2(380f, 10f));
                back.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
                row.Fill = UiFactory.Rect(back, "HpFill");
                row.Fill.anchorMin = Vector2.zero; row.Fill.anchorMax = Vector2.one;
                row.Fill.offsetMin = row.Fill.offsetMax = Vector2.zero;
                row.FillImage = row.Fill.gameObject.AddComponent<Image>();
                row.FillImage.color = e.Red ? new Color(0.85f, 0.32f, 0.28f) : new Color(0.33f, 0.52f, 0.90f);
                var bloodBack = UiFactory.Rect(parent, "BloodBack");
                UiFactory.Place(bloodBack, new Vector2(x, y - 14f), new Vector2(380f, 4f));
                bloodBack.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
                row.Blood = UiFactory.Rect(bloodBack, "BloodFill");
                row.Blood.anchorMin = Vector2.zero; row.Blood.anchorMax = Vector2.one;
                row.Blood.offsetMin = row.Blood.offsetMax = Vector2.zero;
                row.Blood.gameObject.AddComponent<Image>().color = new Color(0.55f, 0.03f, 0.05f);
                _rows.Add(row);
            }
        }

        /// <summary>
        /// A missing unit or missing data also counts as out.
        /// </summary>
        private static bool OutOfFight(Unit u)
        {
            // Dead, at zero health, unconscious or fatally hurt.
            if (u == null || u.data == null || u.data.Dead || u.data.health <= 0f) return true;
            var anatomy = u.GetComponent<GladiatorAnatomy>();
            return anatomy != null && (anatomy.Unconscious || anatomy.FatalCause != null);
        }

        /// <summary>
        /// A 6-unit track at y 410, just under the 16-unit health track centred at 425.
        /// </summary>
        private RectTransform BloodBar(Transform parent, float x)
        {
            var back = UiFactory.Rect(parent, "BloodBack");
            UiFactory.Place(back, new Vector2(x, 410f), new Vector2(560f, 6f));
            back.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            var fill = UiFactory.Rect(back, "BloodFill");
            fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one;
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            fill.gameObject.AddComponent<Image>().color = new Color(0.55f, 0.03f, 0.05f);
            return fill;
        }

        // X-ray mode: a tinted veil over the arena with a caption.
        private CanvasGroup _xray;
        private TextMeshProUGUI _xrayText;
        private float _xrayTarget;

        // Shows or hides the X-ray veil; showing it sets its caption.
        public static void XRay(bool on, string caption)
        {
            if (_instance == null) return;
            _instance._xrayTarget = on ? 1f : 0f;
            if (on)
            {
                // Fading out leaves alpha and caption as they are, so the old caption stays
                // visible while the veil fades at 5 per second, about 0.2 s.
                _instance._xray.alpha = 1f; // a fresh caption appears at once
                _instance._xrayText.text = caption ?? "";
            }
        }

        public static bool XRayVisible
        {
            // Still true for the first half of a fade-out.
            get { return _instance != null && _instance._xray.alpha > 0.5f; }
        }

        private static void SetBlood(RectTransform fill, Unit u)
        {
            var anatomy = u != null ? u.GetComponent<GladiatorAnatomy>() : null;
            // Width is the anatomy's Blood value clamped to 0 to 1. A unit without anatomy shows a
            // full bar.
            fill.anchorMax = new Vector2(anatomy != null ? Mathf.Clamp01(anatomy.Blood) : 1f, 1f);
        }

        private void Update()
        {
            // Unscaled time keeps the fades running at the same pace when the game's time scale is
            // slowed or paused.
            float dt = Time.unscaledDeltaTime;
            _xray.alpha = Mathf.MoveTowards(_xray.alpha, _xrayTarget, dt * 5f);
            // The two-bar blood fills exist only when the roster panel wasn't built.
            if (_redBlood != null)
            {
                SetBlood(_redBlood, _red);
                SetBlood(_blueBlood, _blue);
            }
            if (_dip.alpha > 0f) _dip.alpha = Mathf.MoveTowards(_dip.alpha, 0f, dt * 4f);
            _letterbox = Mathf.MoveTowards(_letterbox, _letterboxTarget, dt * 1.6f);
            // SmoothStep eases the slide, and the height tops out at 110.
            float h = Mathf.SmoothStep(0f, 1f, _letterbox) * 110f;
            _top.sizeDelta = new Vector2(0f, h);
            _bottom.sizeDelta = new Vector2(0f, h);

            _introAlpha = Mathf.MoveTowards(_introAlpha, _introTarget, dt * 2f);
            _intro.alpha = _introAlpha;
            _barsAlpha = Mathf.MoveTowards(_barsAlpha, _barsTarget, dt * 2f);
            _bars.alpha = _barsAlpha;
            _bannerAlpha = Mathf.MoveTowards(_bannerAlpha, _bannerTarget, dt * 1.5f);
            _banner.alpha = _bannerAlpha;

            if (_redFill != null)
            {
                SetFill(_redFill, _red, _redMax);
                SetFill(_blueFill, _blue, _blueMax);
            }
            // Roster rows: bars fill and drain live; gladiators who are out
            // show a grey bar and a grey name, in place.
            foreach (var row in _rows)
            {
                SetFill(row.Fill, row.Unit, row.Max);
                SetBlood(row.Blood, row.Unit);
                bool out_ = OutOfFight(row.Unit);
                row.Label.color = out_ ? new Color(0.5f, 0.5f, 0.5f) : Theme.Parchment;
                // Once a fill turns grey nothing in this code sets its colour back.
                if (out_) row.FillImage.color = new Color(0.35f, 0.35f, 0.35f);
            }
        }

        private static void SetFill(RectTransform fill, Unit u, float max)
        {
            // Negative health clamps to 0, and a missing unit shows an empty bar. For example, 40
            // health over a divisor of 150 fills 0.27 of the track.
            float hp = u != null && u.data != null ? Mathf.Max(0f, u.data.health) : 0f;
            fill.anchorMax = new Vector2(Mathf.Clamp01(hp / max), 1f);
        }

        /// <summary>
        /// Because Destroy is deferred, a replaced HUD's OnDestroy can run after Show has set a new
        /// instance; the check keeps it from clearing that one.
        /// </summary>
        private void OnDestroy() { if (_instance == this) _instance = null; }
    }
}
