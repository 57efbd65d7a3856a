using System;
using System.Collections.Generic;
using GladiatorManager.Core;
using GladiatorManager.TabsBridge;
using GladiatorManager.UI;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace GladiatorManager.City
{
    /// <summary>
    /// The walkable town.
    ///
    /// The town is built on the Ancient1 map, which is loaded through a sandbox
    /// round because the game does not load a map outside one. The placement UI
    /// and the placement line are kept hidden for as long as the town is loaded.
    ///
    /// <see cref="CityController.Tick"/> is driven from the mod's own update loop.
    /// </summary>
    internal static class CityController
    {
        public const string CityMap = "Ancient1";

        /// <summary>Whether something else holds the camera while in the town.
        /// Reset whenever the town is cleaned up.</summary>
        public static bool CameraOverride;

        /// <summary>Where the walk should start: an anchor of the town. Set by
        /// whoever called <see cref="Enter"/>.</summary>
        public static string ArriveAt;

        static float _timer;

        public static MerchantController Merchant { get; private set; }
        public static GameObject Root { get; private set; }
        public static Vector3 SpawnPoint { get; private set; }
        public static float SpawnYaw { get; private set; }

        public static bool IsActive => Phase == CityPhase.Walking;
        public static CityPhase Phase { get; private set; } = CityPhase.Off;
        public static int Loads { get; private set; }
        public static bool ReturnToCityAfterBattle;
        static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();

        public static bool Enter(string arriveAt = null)
        {
            // Refuses only while the town is loading or the arena is busy, and returns false so
            // the caller knows nothing started. A call while already walking is not refused.
            if (Phase == CityPhase.Loading || ArenaController.IsBusy) return false;
            // In the town no battle is pending a return, also when one did not start.
            ReturnToCityAfterBattle = false;

            var map = ContentLookup.Map(CityMap);
            if (map == null)
            {
                Log.Error("[City] map " + CityMap + " not found");
                return false;
            }

            // Build reads this to pick the spawn anchor. A null value falls back to "street".
            ArriveAt = arriveAt;
            HubScreen.Close();
            LoadingOverlay.Show();
            ArenaLock.Engage();
            Phase = CityPhase.Loading;
            // Loading deadline in seconds. Tick counts it down with dt and leaves the town when it
            // runs out.
            _timer = 60f;
            Log.Info("[City] loading " + CityMap);

            // No sandbox mode, no map: the scene is loaded through a sandbox round.
            var service = ServiceLocator.GetService<GameModeService>();
            // The mode is set before the map loads because Tick builds the town only once the
            // current mode is a SandboxGameMode.
            service.SetGameMode<SandboxGameMode>();
            TABSSceneManager.LoadMap(map, true);
            return true;
        }

        /// <summary>Driven from the mod's update loop. Waits for the town's map to
        /// load, builds the town, then keeps the world ticking while walking.</summary>
        public static void Tick(float dt)
        {
            if (Phase == CityPhase.Off) return;

            var mode = ArenaController.CurrentMode();
            // Re-hidden on every tick, in both Loading and Walking, rather than once.
            if (mode != null && Phase != CityPhase.Off) ArenaLock.HidePlacementUi(mode);
            if (Phase == CityPhase.Walking) NoPlacementLine();

            switch (Phase)
            {
                case CityPhase.Loading:
                    _timer -= dt;
                    // With no mode or no state manager, the state reads as MainMenu. The Starting
                    // check then fails and the deadline keeps running.
                    var state = mode != null && mode.GameStateManager != null ? mode.GameStateManager.GameState : Landfall.TABS.GameState.GameState.MainMenu;
                    if (mode is SandboxGameMode && TABSSceneManager.IsInGameScene() && state == Landfall.TABS.GameState.GameState.Starting)
                    {
                        // A throw from Build goes to Leave, which tears down whatever was half
                        // built and loads the main menu.
                        try { Build(); }
                        catch (Exception e)
                        {
                            Log.Error("[City] building the town failed", e);
                            Leave();
                            return;
                        }
                        // Walking is set only after a successful build, so IsActive stays false
                        // while Build runs.
                        Phase = CityPhase.Walking;
                        LoadingOverlay.FadeOut();
                        // Counts successful builds only; failed or timed-out loads are not
                        // counted.
                        Loads++;
                        Log.Info("[City] town ready (load #" + Loads + ")");
                    }
                    else if (_timer <= 0)
                    {
                        Log.Warn("[City] town did not load in time");
                        Leave();
                    }
                    break;
                case CityPhase.Walking:
                    CityWorld.Tick(dt);
                    break;
            }
        }

        /// <summary>Zeroes the SceneSettings fade so the placement line stays hidden.</summary>
        static void NoPlacementLine()
        {
            var settings = SceneSettings.Instance;
            if (settings == null) return;
            var traverse = HarmonyLib.Traverse.Create(settings);
            // Both the target and the current fade are zeroed, so the line is gone at once instead
            // of fading out.
            traverse.Field("fadeFactorTarget").SetValue(0f);
            traverse.Field("fadeFactor").SetValue(0f);
        }

        static void Build()
        {
            NoPlacementLine();
            var cam = ArenaLock.TakeCamera();
            if (cam == null) throw new InvalidOperationException("no main camera");
            cam.nearClipPlane = 0.1f;
            // The far plane is only ever raised to 900, never lowered.
            cam.farClipPlane = Mathf.Max(cam.farClipPlane, 900f);

            Root = new GameObject("GM_City");
            CityWorld.Build(Root.transform);

            SpawnPoint = CityWorld.Anchor(ArriveAt ?? "street", out var yaw);
            SpawnYaw = yaw;

            // Parented under Root, so destroying Root in Cleanup removes the figure too.
            var npc = TabsFigure.Build(new TabsFigure.Look
            {
                Name = "Merchant",
                Props = new List<string>
                {
                    "PROP_RENAISSANCE_SHIRT002",
                    "PROP_MEDIEVAL_PANTS001",
                    "PROP_MEDIEVAL_SHOES001",
                    "PROP_FARMER_BELT001",
                    "PROP_MEDIEVAL_HAT001",
                },
                Skin = new Color(0.93f, 0.75f, 0.6f),
            }, SpawnPoint, Quaternion.Euler(0, SpawnYaw, 0), Root.transform);
            // Thrown into Tick's catch, which leaves the town.
            if (npc == null) throw new InvalidOperationException("merchant figure not built");

            Merchant = npc.gameObject.AddComponent<MerchantController>();
            Merchant.Init(npc, cam);
            Merchant.Teleport(SpawnPoint, SpawnYaw);

            CityHud.Show();
        }

        // ----- leaving ---------------------------------------------------------
        public static void Cleanup()
        {
            CityHud.Hide();
            NPCDialogueSystem.Close();
            ScreenFade.Remove();
            MerchantController.Scripted = null;
            CityWorld.Clear();
            if (Root != null) UnityEngine.Object.Destroy(Root);
            Root = null;
            Merchant = null;
            CameraOverride = false;
            foreach (var extra in Owned) if (extra != null) UnityEngine.Object.Destroy(extra);
            Owned.Clear();
            TownCursor.Release();
            TownCursor.InjectedMouse = null;
            TownCursor.SimulateUnfocused = TownCursor.SimulateFocused = false;
            TownCursor.InjectedScroll = null;
            // Undoes the lock engaged in Enter.
            ArenaLock.Release("city");
        }

        public static void Leave()
        {
            // Cleanup does not change Phase or the scene; Leave and GoToArena do that themselves.
            Cleanup();
            Phase = CityPhase.Off;
            // Leave can come from Loading (timeout or failed build), when the overlay is still up.
            LoadingOverlay.HideNow();
            TABSSceneManager.LoadMainMenu();
        }

        /// <summary>Leaves the town for the arena and marks that the walk should
        /// resume at the arena after the battle.</summary>
        public static void GoToArena(Action startBattle)
        {
            Cleanup();
            Phase = CityPhase.Off;
            // Enter overwrites ArriveAt with its own argument, so this holds only until the next
            // Enter call.
            ArriveAt = "arena";
            ReturnToCityAfterBattle = true;
            startBattle();
        }

        /// <summary>Called with the target scene's name. Returning to the main
        /// menu from the town is a leave; anything else leaves the town as it is.</summary>
        public static void OnSceneLoaded(string sceneName)
        {
            // Only while Walking. Leave and GoToArena set Phase to Off before changing scene, so
            // their own loads do not clean up a second time.
            if (Phase == CityPhase.Walking
                && sceneName.IndexOf("MainMenu", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Cleanup();
                Phase = CityPhase.Off;
            }
        }
    }
}
