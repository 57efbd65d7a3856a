// Stand-in for the host game's scenes and start-up (Landfall.TABS.TABSSceneManager and the game's
// boot): the main menu with its buttons, and the maps with ground, main camera and the game's scene
// objects. GameStandIn.Boot.Start is what the host calls in place of launching the game.
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.Services;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Landfall.TABS
{
    /// <summary>
    /// Builds each scene in code and loads it by name. Boot.Start first registers the services and
    /// adds a per-frame tick for the time service. It then maps the main menu and every map name to
    /// a builder, and has each scene load tell the current game mode whether a map is active. Only
    /// after that does it load the main menu. The menu builder makes localized buttons and a
    /// camera. The map builder makes ground on the Map layer, columns on Ancient1 only, the game's
    /// scene objects, and a placement bar whose START and CLEAR buttons call the current game mode.
    /// </summary>
    public static class TABSSceneManager
    {
        public const string MainMenuScene = "MainMenu";
        public static void LoadMap(MapAsset map, bool additive) { SceneManager.LoadScene(map.name); }
        public static void LoadMainMenu() { SceneManager.LoadScene(MainMenuScene); }
        public static bool IsInGameScene() => ContentDatabase.MapNames.Contains(SceneManager.GetActiveScene().name);
        public static bool IsInMainMenuScene() => SceneManager.GetActiveScene().name == MainMenuScene;
    }
}

namespace GameStandIn
{
    public static class Boot
    {
        /// <summary>Registers the game's services and scenes and opens the main menu.</summary>
        public static void Start()
        {
            ServiceLocator.Register(new GameModeService());
            ServiceLocator.Register(new TimeService());
            ServiceLocator.Register(new CursorVisibilityController());
            ServiceLocator.Register(new GlobalSettingsHandler());
            UnityEngine.StandIn.Frame.BeforeUpdate += () => (ServiceLocator.GetService<ITimeService>() as TimeService)?.Tick();
            SceneManager.Builders[TABSSceneManager.MainMenuScene] = MainMenu;
            foreach (string map in ContentDatabase.MapNames) SceneManager.Builders[map] = s => Map(map);
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                var gm = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
                if (gm != null) gm.OnSceneLoaded(TABSSceneManager.IsInGameScene());
            };
            SceneManager.LoadNow(TABSSceneManager.MainMenuScene);
        }

        private static void MainMenu(Scene scene)
        {
            var canvas = new GameObject("MainMenuCanvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            var container = new GameObject("Buttons", typeof(RectTransform));
            container.transform.SetParent(canvas.transform, false);
            foreach (string label in new[] { "START", "SETTINGS", "QUIT" })
            {
                var button = Button(container.transform, label, label == "QUIT" ? Application.Quit : (System.Action)null);
                button.GetComponentInChildren<TextMeshProUGUI>().gameObject.AddComponent<LocalizeText>().key = "MAINMENU_" + label;
            }
            var menu = canvas.AddComponent<MainMenuButtons>();
            Priv.Set(menu, "m_ButtonsContainer", container.transform);
            canvas.AddComponent<CursorManager>();
            Camera();
        }

        /// <summary>A menu button with its label.</summary>
        internal static Button Button(Transform parent, string label, System.Action click)
        {
            var b = new GameObject(label, typeof(RectTransform));
            b.transform.SetParent(parent, false);
            b.AddComponent<Image>();
            var button = b.AddComponent<Button>();
            if (click != null) button.onClick.AddListener(() => click());
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(b.transform, false);
            text.AddComponent<TextMeshProUGUI>().text = label;
            return button;
        }

        private static void Camera()
        {
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<UnityEngine.Camera>();
            cam.transform.position = new Vector3(0f, 8f, -12f);
            cam.transform.LookAt(Vector3.zero);
        }

        private static void Map(string name)
        {
            // The map's geometry lies on the map layer, as the game has it.
            var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Map") };
            ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<MeshFilter>().sharedMesh = Placeholders.BoxMesh(new Vector3(400f, 1f, 400f));
            ground.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Ground" };
            // The sandbox's placement circle, drawn over every map.
            var circle = new GameObject("Circle");
            circle.AddComponent<MeshFilter>().sharedMesh = Placeholders.BoxMesh(new Vector3(30f, 0.02f, 30f));
            circle.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("TFBG/FillCircle")) { name = "Circle" };
            if (name == "Ancient1")
            {
                // The map's own scenery: broken columns round the middle, one south of the spot the camera looks at.
                var ruins = new GameObject("Ruins");
                foreach (var at in new[] { new Vector3(0f, 1.5f, -14.5f), new Vector3(6f, 1.5f, 4f), new Vector3(-7f, 1.5f, -3f) })
                    Placeholders.Box("Column", ruins.transform, at, new Vector3(1f, 3f, 1f), true).layer = ground.layer;
            }
            Camera();
            new GameObject("SceneSettings").AddComponent<SceneSettings>();
            new GameObject("GooglyEyes").AddComponent<GooglyEyes>();
            var ui = new GameObject("GameUI", typeof(RectTransform));
            ui.AddComponent<Canvas>();
            ui.AddComponent<EscapeMenuHandler>();
            ui.AddComponent<CursorManager>();
            ui.AddComponent<VerticalCurtainController>();
            var placement = new GameObject("PlacementUI", typeof(RectTransform));
            placement.transform.SetParent(ui.transform, false);
            placement.AddComponent<Image>();
            // The player's placement bar: start the battle, clear both teams.
            var gm = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
            Button(placement.transform, "START", () => gm.StartGame());
            Button(placement.transform, "CLEAR", () => { gm.OnClearedTeam(Team.Red); gm.OnClearedTeam(Team.Blue); });
            new GameObject("WinConditions").AddComponent<WinConObjectivesUI>().transform.SetParent(ui.transform, false);
            new GameObject("DisableUI").AddComponent<DisableUI>().transform.SetParent(ui.transform, false);
            new GameObject("CameraAbilities").AddComponent<CameraAbilityPossess>();
            if (gm != null) gm.SetPlacementUI(placement.GetComponent<Image>());
        }
    }
}
