/*
 * Shows the post-match result panel on its own overlay canvas, which survives scene loads, and
 * tracks it through one static instance. Show closes any earlier screen, builds the canvas,
 * attaches this component and lets Build lay out the labels and the back button. The button and
 * ClickBackToSchool both lead to BackToSchool, which closes the screen before asking the arena
 * controller to return to school. Build also sets EndlessText for other code to read.
 */
using System;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Services;
using TMPro;
using UnityEngine;

namespace GladiatorManager.UI
{
    /// <summary>Win/loss screen with the reward, shown after a match. Built from plain uGUI.</summary>
    internal class BattleResultScreen : MonoBehaviour
    {
        /// <summary>
        /// The single live screen; null whenever none is shown.
        /// </summary>
        private static BattleResultScreen _instance;
        public static bool IsShown { get { return _instance != null; } }

        /// <summary>Activate the back button (gamepad A).</summary>
        public static void ClickBackToSchool() { if (_instance != null) _instance.BackToSchool(); }

        public static void Close()
        {
            if (_instance != null) Destroy(_instance.gameObject);
            // Cleared at once because Destroy only takes effect later in the frame, so IsShown
            // turns false straight away and a following Show can set a new instance.
            _instance = null;
        }

        public static void Show(DuelResult result, float battleTime, RewardSummary reward, string redName, string blueName,
            string combatLine = null, string versus = null)
        {
            // Only one result screen can exist, so any previous one is removed first.
            Close();
            var canvas = UiFactory.CreateOverlayCanvas("GladiatorManager_Result");
            UnityEngine.Object.DontDestroyOnLoad(canvas.gameObject);
            _instance = canvas.gameObject.AddComponent<BattleResultScreen>();
            _instance.Build(canvas.transform, result, battleTime, reward, redName, blueName, combatLine, versus);
        }

        public static string EndlessText { get; private set; }

        private void Build(Transform root, DuelResult result, float battleTime, RewardSummary reward,
            string redName, string blueName, string combatLine, string versus)
        {
            // Reset on every build, so a non-endless result leaves it null rather than keeping the
            // last endless summary.
            EndlessText = null;
            bool died = reward != null && reward.Died;
            // Injuries are only listed when the gladiator survived; a death hides them.
            bool injured = !died && reward != null && reward.Injuries != null && reward.Injuries.Count > 0;
            var panel = UiFactory.Panel(root, "Panel", Theme.Stone, new Vector2(760, 460),
                died ? Theme.Loss : (Color?)Theme.Bronze);
            // Anchored to bottom centre and lifted 300 units, so the panel sits in the lower part
            // of the screen.
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0f);
            panel.anchoredPosition = new Vector2(0f, 300f);

            // Any result other than Win or Loss, such as a draw, uses the draw text and gold
            // colour.
            string key = result == DuelResult.Win ? "result.win" : (result == DuelResult.Loss ? "result.loss" : "result.draw");
            var color = result == DuelResult.Win ? Theme.Win : (result == DuelResult.Loss ? Theme.Loss : Theme.Gold);
            // Rows are placed by fixed offsets from this base: title at 170, versus at 112, reward
            // at 68, death or survival line at 24 and injuries at -20.
            float y = 170f;
            if (died)
            {
                Label(panel, Loc.T("result.diedCause", redName, Loc.T(reward.CauseKey ?? "cause.defeat")),
                    24f, Theme.Loss, y - 146f, 40f, FontStyles.Bold);
            }
            else if (result == DuelResult.Loss)
            {
                Label(panel, Loc.T("result.survived", redName), 24f, Theme.Parchment, y - 146f, 40f);
            }
            if (injured)
            {
                string names = string.Join(", ", reward.Injuries.Select(i => Loc.T("region." + i.Region) + " — " + Loc.T("inj." + i.State)).ToArray());
                Label(panel, Loc.T("inj.carried", names), 20f, new Color(0.95f, 0.6f, 0.5f), y - 190f, 56f, FontStyles.Normal);
            }
            Label(panel, Loc.T(key), 62f, color, y, 86f, FontStyles.Bold);
            Label(panel, versus ?? Loc.T("result.versus", redName, blueName), 24f, Theme.Parchment, y - 58f, 36f);
            // A null reward, or one with zero gold and zero xp, shows the no-reward text.
            string rewardLine = reward != null && (reward.Gold > 0 || reward.Xp > 0)
                ? Loc.T("result.reward", reward.Gold, reward.Xp)
                : Loc.T("result.noReward");
            if (reward != null && reward.LevelsGained > 0) rewardLine += "  ·  " + Loc.T("result.levelUp");
            Label(panel, rewardLine, 28f, Theme.Gold, y - 102f, 44f, FontStyles.Bold);
            // A positive Round switches to the endless-mode summary in place of the battle-time
            // line.
            if (reward != null && reward.Round > 0)
            {
                string text = Loc.T("endless.result", reward.Round, reward.NextRound, Mod.Session.State.Gold);
                if (reward.Bankrupt) text += "\n<color=#D9534F>" + Loc.T("endless.bankruptNote") + "</color>";
                // The exposed text joins the combat line with a newline, while on screen it is
                // drawn as its own smaller label below.
                EndlessText = text + (combatLine != null ? "\n" + combatLine : "");
                Label(panel, text, 21f, Theme.Parchment, -60f, 56f, FontStyles.Normal);
                if (combatLine != null) Label(panel, combatLine, 18f, Theme.Muted, -108f, 30f, FontStyles.Normal);
            }
            else
            {
                Label(panel, Loc.T("result.time", battleTime), 20f, Theme.Muted, -90f, 30f);
            }

            // The wide button at -165 calls BackToSchool when pressed.
            UiFactory.Place((RectTransform)UiFactory.Button(panel, Loc.T("result.toSchool"), BackToSchool, new Vector2(420f, 64f), true).transform, new Vector2(0f, -165f), new Vector2(420f, 64f));
            Label(panel, Loc.T("hint.toSchool"), 18f, Theme.Muted, -212f, 26f, FontStyles.Normal);
        }

        private static void Label(Transform parent, string text, float size, Color color, float y, float h, FontStyles style = FontStyles.Normal)
        {
            var t = UiFactory.Label(parent, text, size, color, TextAlignmentOptions.Center, style);
            UiFactory.Place(t.rectTransform, new Vector2(0f, y), new Vector2(660f, h));
        }

        private void BackToSchool()
        {
            Close();
            TabsBridge.ArenaController.ReturnToSchool();
        }

        private void OnDestroy()
        {
            // A replaced screen is destroyed only after Show has set the new instance, so this
            // check keeps the new one from being cleared.
            if (_instance == this) _instance = null;
        }
    }
}
