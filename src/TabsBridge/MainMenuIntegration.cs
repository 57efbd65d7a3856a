using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GladiatorManager.Core;
using GladiatorManager.City;
using GladiatorManager.UI;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// Main menu entry: duplicate the game's own START button (same style for free). Injected when the main
    /// menu exists and the button is missing; presence is checked on every tick rather than only at injection time.
    /// </summary>
    internal static class MainMenuIntegration
    {
        private const string ButtonObjectName = "GladiatorManagerButton";
        private static bool _warned;

        /// <summary>Game menu font, captured from the cloned START button's text.</summary>
        public static TMP_FontAsset MenuFont { get; private set; }
        /// <summary>True while our button exists in the menu right now.</summary>
        public static bool ButtonPresent { get; private set; }

        public static void Tick()
        {
            var menu = MainMenuButtons.Instance;
            if (menu == null) { ButtonPresent = false; return; }
            StoryMenu.TickPending();

            var container = Traverse.Create(menu).Field("m_ButtonsContainer").GetValue<Transform>();
            if (container == null)
            {
                // One flag covers both warnings, so at most one is logged per session.
                if (!_warned) { Log.Warn("Main menu: buttons container not found."); _warned = true; }
                return;
            }
            if (container.Find(ButtonObjectName) == null)
            {
                try { Inject(menu, container); }
                catch (Exception e) { Log.Error("Main menu injection failed", e); }
            }
            // Rechecked after injecting, so it stays false when injection returned early or threw.
            ButtonPresent = container.Find(ButtonObjectName) != null;
        }

        /// <summary>Opens the Gladiator Manager screen from the main menu (shared with the main UI).</summary>
        public static void OpenGame()
        {
            // A career in progress continues; otherwise a fresh start.
            if (Mod.EndlessCareer != null) StoryMenu.Open();
            else HubScreen.Open();
        }

        private static void Inject(MainMenuButtons menu, Transform container)
        {
            Transform anchor = null;
            foreach (Transform child in container)
            {
                // The first child holding any Button, inactive ones included, is taken as START.
                if (child.GetComponentInChildren<Button>(true) != null) { anchor = child; break; }
            }
            if (anchor == null)
            {
                if (!_warned) { Log.Warn("Main menu: no button to clone."); _warned = true; }
                return;
            }

            var go = UnityEngine.Object.Instantiate(anchor.gameObject, container);
            go.name = ButtonObjectName;
            go.transform.SetSiblingIndex(anchor.GetSiblingIndex() + 1);   // right below START

            // Strips the localization components copied from START before our own label is
            // written.
            foreach (var loc in go.GetComponentsInChildren<LocalizeText>(true)) UnityEngine.Object.DestroyImmediate(loc);
            var label = Loc.T("menu.button");
            foreach (var t in go.GetComponentsInChildren<TMP_Text>(true))
            {
                t.text = label;
                // Only the first TMP text's font is kept.
                if (MenuFont == null) MenuFont = t.font;
            }
            foreach (var t in go.GetComponentsInChildren<Text>(true)) t.text = label;

            var btn = go.GetComponentInChildren<Button>(true);
            if (btn != null)
            {
                // Replaced rather than added to, so listeners copied from START with the clone are
                // dropped and a click only opens our screen.
                btn.onClick = new Button.ButtonClickedEvent();
                btn.onClick.AddListener(OpenGame);
                btn.interactable = true;
            }

            Traverse.Create(menu).Method("RebuildNavigation").GetValue();
            Log.Info($"Main menu: Gladiator Manager button added after '{anchor.name}'.");

            // Coming back from a battle: continue the back navigation into the screen the player came from.
            if (CityController.ReturnToCityAfterBattle)
            {
                // Both return flags are cleared before entering the city, so a later re-injection
                // never replays this navigation and the hub does not open as well.
                CityController.ReturnToCityAfterBattle = false;
                ArenaController.ReopenHubOnMenu = false;
                CityController.Enter("arena");
            }
            else if (ArenaController.ReopenHubOnMenu)
            {
                ArenaController.ReopenHubOnMenu = false;
                HubScreen.Open();
            }
        }
    }
}
