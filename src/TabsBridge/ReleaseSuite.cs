using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using GladiatorManager.Core;
using GladiatorManager.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// Release-hardening tests: the Discord invitation (appearance rules and persistence), the
    /// permanent community button, and version consistency.
    ///
    /// The card must appear once on its own in the main menu for a clean install, must NOT
    /// appear during a battle, must remember "don't show again", and Join Discord must open the
    /// system browser with the invite URL (the URL-opening call is replaced in the test and the
    /// real "OpenURL" callee is checked to be Unity's own).
    /// </summary>
    internal static class ReleaseSuite
    {
        /// <summary>
        /// _step selects the next stage, 0 to 6. Stage 6 has no case, so Tick does nothing once the
        /// suite has finished.
        /// </summary>
        private static int _step;
        private static float _timer;

        public static void Tick(float dt)
        {
            // Each stage sets _timer to the delay before the next one. Stages that return early
            // leave it at zero or below, so they are polled again on every tick.
            _timer -= dt;
            if (_timer > 0f)
            {
                return;
            }
            switch (_step)
            {
                case 0:
                    // Wait until the main-menu button is in place before resetting, so the card's
                    // automatic appearance is measured in the menu.
                    if (MainMenuButtons.Instance == null || !MainMenuIntegration.ButtonPresent)
                    {
                        return;
                    }
                    // ResetForTest clears the stored choice so that DontShow starts false. The
                    // next line checks that it did.
                    DiscordInvite.ResetForTest();
                    SelfTest.Expect(!DiscordInvite.DontShow, "fresh preferences: the invitation may appear");
                    SelfTest.AllowDiscordPopup = true;
                    _step = 1;
                    _timer = 0.5f;
                    break;
                case 1:
                    SelfTest.Expect(DiscordInvite.IsShown, "Discord card appears on its own in the main menu (first launch)");
                    SelfTest.Expect(!ArenaController.IsBusy, "it appeared outside a battle");
                    Loc.Override = false;              // English capture first
                    // Close and then Show redraws the card in the language just forced. The 0.6 s
                    // delay lets it render before the screenshot.
                    DiscordInvite.Close();
                    DiscordInvite.Show();
                    _step = 2;
                    _timer = 0.6f;
                    break;
                case 2:
                    SelfTest.ShotNow("discord_card_en");
                    Loc.Override = true;               // then the Russian capture
                    DiscordInvite.Close();
                    DiscordInvite.Show();
                    _step = 3;
                    _timer = 0.6f;
                    break;
                case 3:
                    SelfTest.ShotNow("discord_card_ru");
                    SelfTest.Expect(Loc.T("discord.title") == "ПРИСОЕДИНЯЙСЯ К НАШЕМУ DISCORD!"
                        && Loc.T("discord.join") == "Перейти в Discord", "Russian card text");
                    Loc.Override = false;
                    SelfTest.Expect(Loc.T("discord.title") == "JOIN OUR DISCORD!"
                        && Loc.T("discord.join") == "Join Discord", "English card text");
                    // Clearing the override hands the language choice back to Loc.
                    Loc.Override = null;

                    // Join Discord: the URL-opening call is replaced, expecting the invite URL;
                    // the real call is confirmed to be Unity's own opener.
                    string opened = null;
                    // Keep the real opener so it can be put back straight after the click. Its
                    // identity is also checked below.
                    Action<string> originalOpen = DiscordInvite.OpenUrl;
                    DiscordInvite.OpenUrl = url => opened = url;
                    DiscordInvite.ClickJoin();
                    DiscordInvite.OpenUrl = originalOpen;
                    SelfTest.Expect(opened == "https://discord.gg/INVITE_CODE", "Join Discord opens " + opened);
                    // Inspecting the delegate's method and declaring type proves it targets
                    // Application.OpenURL without opening a browser.
                    SelfTest.Expect(originalOpen != null && originalOpen.Method.Name == "OpenURL"
                        && originalOpen.Method.DeclaringType == typeof(Application),
                        "the real opener is Unity's Application.OpenURL (system browser)");

                    DiscordInvite.ClickDontShow();
                    SelfTest.Expect(!DiscordInvite.IsShown && DiscordInvite.DontShow,
                        "\"Don't show again\" closes the card and stores the choice");

                    // "Don't show" survives a restart: the saved choice is re-read and the
                    // per-session state is reset, like a restart.
                    DiscordInvite.ReloadPrefs();
                    DiscordInvite.ResetRunForTest();
                    _step = 4;
                    _timer = 0.6f;
                    break;
                case 4:
                    SelfTest.Expect(DiscordInvite.DontShow && !DiscordInvite.IsShown,
                        "after a restart (prefs re-read from disk) the card stays hidden");

                    // Permanent community button: the hub's School tab holds the DISCORD button.
                    HubScreen.Open(HubScreen.Tab.School);
                    _step = 5;
                    _timer = 1f;
                    break;
                case 5:
                    SelfTest.ShotNow("hub_discord_button_version");
                    string opened2 = null;
                    Action<string> originalOpen2 = DiscordInvite.OpenUrl;
                    DiscordInvite.OpenUrl = url => opened2 = url;
                    // The button is found only by its exact label "DISCORD". Changing that text or
                    // its case leaves discordButton null and the check fails.
                    Button discordButton = UnityEngine.Object.FindObjectsOfType<Button>()
                        .FirstOrDefault(b => b.GetComponentInChildren<TextMeshProUGUI>() != null
                            && b.GetComponentInChildren<TextMeshProUGUI>().text == "DISCORD");
                    if (discordButton != null)
                    {
                        discordButton.onClick.Invoke();
                    }
                    DiscordInvite.OpenUrl = originalOpen2;
                    SelfTest.Expect(discordButton != null && opened2 == "https://discord.gg/INVITE_CODE",
                        "permanent DISCORD button in the school screen opens the invite");

                    // Version label and version consistency.
                    SelfTest.Expect(UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>()
                        .Select(t => t.text).ToList().Any(t => t.Contains("Gladiator Manager — v0.2.0")),
                        "school screen shows \"Gladiator Manager — v0.2.0\"");
                    Assembly asm = typeof(Plugin).Assembly;
                    var infoAttr = asm.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                        .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault();
                    var meta = typeof(Plugin).GetCustomAttributes(typeof(BepInPlugin), false)
                        .OfType<BepInPlugin>().FirstOrDefault();
                    SelfTest.Expect(meta != null && meta.Version.ToString() == "0.2.0"
                        && asm.GetName().Version.ToString() == "0.2.0.0"
                        && infoAttr != null && infoAttr.InformationalVersion.StartsWith("0.2.0"),
                        "one version everywhere: BepInPlugin " + (meta != null ? meta.Version.ToString() : "-")
                        + ", assembly " + asm.GetName().Version
                        + ", informational " + (infoAttr != null ? infoAttr.InformationalVersion : "-"));

                    // Counts types in this namespace whose names end with "Suite". The count is
                    // only logged, never checked.
                    int suites = asm.GetTypes().Count(t => t.Namespace == "GladiatorManager.TabsBridge" && t.Name.EndsWith("Suite"));
                    SelfTest.Write($"   self-test suites in the build: {suites} (inactive unless BepInEx\\config\\gladiatormanager.selftest exists)");

                    HubScreen.Close();
                    // Clear the "don't show again" choice stored during the test, so the install
                    // is left with fresh preferences.
                    DiscordInvite.ResetForTest();
                    SelfTest.Finish("release suite completed");
                    _step = 6;
                    break;
            }
        }
    }
}
