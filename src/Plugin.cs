/*
 * Starts the mod when the plugin loads. It sets up logging and self-test, routes the formulas'
 * weapon DPS lookup to the content lookup, initialises the mod from the plugin's folder and
 * applies Harmony patches. It then forwards scene loads to the arena and city controllers and
 * creates a hidden, persistent object whose per-frame Update drives all the tick logic.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using GladiatorManager.Core;
using GladiatorManager.Services;
using GladiatorManager.TabsBridge;

namespace GladiatorManager
{
    [BepInPlugin(Guid, "Gladiator Manager", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "gladiatormanager.core";
        public const string Version = "0.2.0";

        private void Awake()
        {
            Log.Init(Logger);
            SelfTest.Init();
            Formulas.WeaponDpsProvider = ContentLookup.WeaponDps;
            // If initialisation throws, the error is logged and Awake returns, so patches, scene
            // hooks and the runner are never set up; a patching failure is only logged and loading
            // continues.
            try { Mod.Init(System.IO.Path.GetDirectoryName(Info.Location), SelfTest.Enabled); }
            catch (Exception e) { Log.Error("Gladiator Manager failed to initialise its school", e); return; }
            try { new Harmony(Guid).PatchAll(typeof(Plugin).Assembly); }
            catch (Exception e) { Log.Error("Harmony patching failed", e); }

            SceneManager.sceneLoaded += (scene, mode) =>
            {
                ArenaController.OnSceneLoaded(scene.name);
                City.CityController.OnSceneLoaded(scene.name);
            };

            var go = new GameObject("GladiatorManagerRunner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();
            Log.Info("Gladiator Manager " + Version + " loaded.");
        }

        private class Runner : MonoBehaviour
        {
            private void Update()
            {
                MainMenuIntegration.Tick();
                UI.DiscordInvite.Tick();
                // Unscaled delta time keeps these ticks advancing even when the game's time scale
                // is slowed or set to zero.
                ArenaController.Tick(Time.unscaledDeltaTime);
                City.CityController.Tick(Time.unscaledDeltaTime);
                SelfTest.Tick(Time.unscaledDeltaTime);
            }
        }
    }
}
