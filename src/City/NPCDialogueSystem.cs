using System;
using System.Collections.Generic;
using GladiatorManager.UI;
using UnityEngine;

namespace GladiatorManager.City
{
    /// <summary>
    /// The one dialogue box every talkable thing in the town uses: who is speaking,
    /// what they say, what the player can say back.
    ///
    /// The choices are all the answer there is; the only key the box reads is
    /// Escape, which closes it.
    /// </summary>
    internal class NPCDialogueSystem : MonoBehaviour
    {
        static NPCDialogueSystem _instance;

        RectTransform _panel;

        /// <summary>Optional extra content drawn between the line and the choices.
        /// Applied again on <see cref="Replace"/>.</summary>
        public static Action<RectTransform> Content;

        public static bool IsOpen => _instance != null;
        public static string Speaker { get; private set; }
        public static string Line { get; private set; }
        public static List<Choice> Choices { get; private set; } = new List<Choice>();
        public static int Opened { get; private set; }

        public static bool Open(string speaker, string line, List<Choice> choices,
            Action<RectTransform> content = null)
        {
            // Opening while open is a Replace: Opened is not counted again, and the input lock and
            // cursor are left as they are.
            if (_instance != null)
            {
                Replace(speaker, line, choices, content);
                return true;
            }

            Speaker = speaker;
            Line = line;
            // Null becomes an empty list, so Pick, Find and BuildUi never see null.
            Choices = choices ?? new List<Choice>();
            Content = content;

            var canvas = UiFactory.CreateOverlayCanvas("GladiatorManager_Dialogue");
            canvas.sortingOrder = 5005;
            _instance = canvas.gameObject.AddComponent<NPCDialogueSystem>();
            _instance.BuildUi();
            Opened++;
            // Lifted again in Close.
            if (CityController.Merchant != null) CityController.Merchant.InputLocked = true;

            // The box is on top of the town, so give the mouse back to the UI.
            TownCursor.Release();
            return true;
        }

        /// <summary>New words, same box. Used when the answer to a question is to
        /// ask another one, which should not close and reopen anything.</summary>
        public static void Replace(string speaker, string line, List<Choice> choices,
            Action<RectTransform> content = null)
        {
            // Replace with no box open opens one.
            if (_instance == null) { Open(speaker, line, choices, content); return; }
            Speaker = speaker;
            Line = line;
            Choices = choices ?? new List<Choice>();
            Content = content;
            _instance.BuildUi();
        }

        public static void Close()
        {
            if (_instance == null) return;
            // Destroy takes effect at the end of the frame. _instance is cleared now so IsOpen
            // turns false straight away.
            UnityEngine.Object.Destroy(_instance.gameObject);
            _instance = null;
            Content = null;
            if (CityController.Merchant != null) CityController.Merchant.InputLocked = false;
        }

        /// <summary>Runs the chosen reply -- the same path the buttons take, so a
        /// test does not have to know where a button is on screen.</summary>
        public static bool Pick(int index)
        {
            // Disabled choices are refused here too, so a test cannot run a reply the player could
            // not click. A choice whose Run is null still returns true.
            if (_instance == null || index < 0 || index >= Choices.Count || !Choices[index].Enabled) return false;
            Choices[index].Run?.Invoke();
            return true;
        }

        /// <summary>Index of the choice that reads <paramref name="text"/>, -1 if none.</summary>
        public static int Find(string text)
        {
            // Exact match; the first one wins.
            for (int i = 0; i < Choices.Count; i++) if (Choices[i].Text == text) return i;
            return -1;
        }

        // ----- building the box ---------------------------------------------
        void BuildUi()
        {
            // Rebuilding replaces the whole panel. The old one lingers until the end of the frame.
            if (_panel != null) Destroy(_panel.gameObject);
            bool content = Content != null;

            _panel = UiFactory.Panel(transform, "Dialogue", new Color(0.09f, 0.075f, 0.06f, 0.95f),
                new Vector2(1100, content ? 820 : 380), Theme.Bronze);
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0f);
            _panel.pivot = new Vector2(0.5f, 0f);
            _panel.anchoredPosition = new Vector2(0f, 30f);

            // Half the panel height: 190 without content, 410 with.
            float top = (content ? 820 : 380) / 2f;
            var name = UiFactory.Label(_panel, Speaker, 30, Theme.Gold, TMPro.TextAlignmentOptions.Left, TMPro.FontStyles.Bold);
            UiFactory.Place(name.rectTransform, new Vector2(0f, top - 34), new Vector2(1020, 44));
            var line = UiFactory.Label(_panel, Line, 26, Theme.Parchment, TMPro.TextAlignmentOptions.TopLeft);
            UiFactory.Place(line.rectTransform, new Vector2(0f, top - 100), new Vector2(1020, 80));

            if (content)
            {
                // Below the words, above the replies. A fixed band, so the content
                // does not push the choices down the screen.
                var body = UiFactory.Rect(_panel, "Content");
                // Band centred 390 below top, 500 tall. With top at 410 it spans 270 down to -230,
                // clear of the buttons at -364.
                UiFactory.Place(body, new Vector2(0f, top - 140 - 250), new Vector2(1040, 500));
                // A failing Content is only logged, so the words and choices still show.
                try { Content(body); }
                catch (Exception error) { Core.Log.Error("[Dialogue] content failed", error); }
            }

            float rowY = -(content ? 820 : 380) / 2f + 46;
            // Three choices: 1040/3 - 12 = 334.7, capped to 320. Five: 196. Max(1, ...) keeps zero
            // choices from dividing by zero.
            float width = Mathf.Min(320f, 1040f / Mathf.Max(1, Choices.Count) - 12f);
            for (int i = 0; i < Choices.Count; i++)
            {
                var choice = Choices[i];
                // Copied so each button's lambda keeps its own index rather than the loop
                // variable's final value.
                int index = i;
                var button = UiFactory.Button(_panel, choice.Text, () => Pick(index), new Vector2(width, 56), i == 0);
                // Centres the row. Two choices at width 320 sit at x = -166 and +166.
                float x = (i - (Choices.Count - 1) / 2f) * (width + 12f);
                UiFactory.Place((RectTransform)button.transform, new Vector2(x, rowY), new Vector2(width, 56));
                button.interactable = choice.Enabled;
                button.GetComponentInChildren<TMPro.TextMeshProUGUI>().fontSize = 22;
            }
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        void OnDestroy()
        {
            // A box closed and reopened within one frame is destroyed after the new one exists.
            // This check keeps it from clearing the new instance.
            if (_instance == this) _instance = null;
        }

        /// <summary>One reply.</summary>
        public class Choice
        {
            public string Text;
            public Action Run;
            public bool Enabled = true;

            public Choice(string text, Action run, bool enabled = true)
            {
                Text = text;
                Run = run;
                Enabled = enabled;
            }
        }
    }
}
