// Stand-in for the host game's services, game modes, placement, scene manager and menus
// (Landfall.TABS.*, TFBGames, Landfall.TABS_Input and the global namespace): what the mod reads,
// calls and patches, with plain working bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;

/// <summary>Hands out the game's services by type.</summary>
public static class ServiceLocator
{
    /// <summary>
    /// Imitates the host game's services, match flow and menus with small working bodies that
    /// mostly just keep state in fields. ServiceLocator keeps one instance per exact type, and the
    /// escape menu reaches TimeService and GameModeService through it: opening the menu pauses by
    /// setting Time.timeScale to zero, and resuming restores the target scale. GameModeService
    /// keeps one persistent mode object. BaseGameMode moves from Starting to placement at least two
    /// frames after OnSceneLoaded reports a map, moves to battle on StartGame, and goes back to
    /// placement on Backspace, on the escape menu's end-battle button or on RestartMatch. During
    /// battle it sets Winner once TeamSystem holds units of at least two teams and only one of
    /// those teams still has living units; the placement brush adds spawned units to TeamSystem
    /// when asked to register them, and it tells the mode about each one. Most hook methods are
    /// empty or only record a value, a flag or a counter.
    /// </summary>
    private static readonly List<object> Services = new List<object>();
    public static T GetService<T>() where T : class => Services.OfType<T>().FirstOrDefault();
    public static void Register(object service) { Services.RemoveAll(s => s.GetType() == service.GetType()); Services.Add(service); }
}

public class SceneSettings : MonoBehaviour
{
    public static SceneSettings Instance { get; private set; }
    private float fadeFactorTarget = 1f;
    private float fadeFactor = 1f;
    private void Awake() { Instance = this; }
    private void Update() { fadeFactor = Mathf.MoveTowards(fadeFactor, fadeFactorTarget, Time.unscaledDeltaTime); }
}

public class CursorVisibilityController
{
    public void SetLockStateAndVisibility(CursorLockMode state, bool visible)
    {
        Cursor.lockState = state;
        Cursor.visible = visible;
    }
}

public class SettingsInstance
{
    public string Key;
    public float NormalizedSliderValue = 0.5f;
}

public class GlobalSettingsHandler
{
    private readonly Dictionary<string, SettingsInstance> _settings = new Dictionary<string, SettingsInstance>();
    public SettingsInstance GetSettingsInstance(string key)
    {
        if (!_settings.TryGetValue(key, out var s)) _settings[key] = s = new SettingsInstance { Key = key };
        return s;
    }
}

public enum InputType { Mouse, Controller }

public enum FontUsage { Regular, Bold, Title }

public class LocalizeText : MonoBehaviour { public string key; }

public class MainMenuButtons : MonoBehaviour
{
    public static MainMenuButtons Instance { get; private set; }
    [SerializeField] private Transform m_ButtonsContainer;
    [NonSerialized] public int NavigationBuilds;
    private void Awake() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }
    /// <summary>Lists the container's buttons in order for keyboard navigation.</summary>
    private void RebuildNavigation() { NavigationBuilds++; }
}

namespace TFBGames
{
    public class InputAxis { public float X, Y; }
}

namespace Landfall.TABS_Input
{
    public class PlayerActions
    {
        public static PlayerActions Instance { get; } = new PlayerActions();
        public TFBGames.InputAxis m_aim = new TFBGames.InputAxis();
        public InputType InputType = InputType.Mouse;
    }
}

namespace Landfall.TABS.Services
{
    public interface ITimeService
    {
        void Unlock();
        void UnPause();
        void SetState(float timeScale, float transitionTime, bool force);
    }

    /// <summary>Owns Time.timeScale: pauses, locks and blends toward a target scale.</summary>
    public class TimeService : ITimeService
    {
        private bool _locked, _paused;
        private float _blend;
        public float CurrentTargetTimeScale { get; private set; } = 1f;
        public bool IsLocked() => _locked;
        public bool IsPaused() => _paused;
        public void Lock() { _locked = true; }
        public void Unlock() { _locked = false; }
        public void Pause() { _paused = true; Time.timeScale = 0f; }
        public void UnPause() { _paused = false; Time.timeScale = CurrentTargetTimeScale; }
        public void SetState(float timeScale, float transitionTime, bool force)
        {
            if (_locked && !force) return;
            CurrentTargetTimeScale = timeScale;
            _blend = transitionTime;
            if (transitionTime <= 0f && !_paused) Time.timeScale = timeScale;
        }
        /// <summary>Blends the scale toward the target each frame.</summary>
        public void Tick()
        {
            if (_paused || Time.timeScale == CurrentTargetTimeScale) return;
            float step = _blend > 0f ? Time.unscaledDeltaTime / _blend : 1f;
            Time.timeScale = Mathf.MoveTowards(Time.timeScale, CurrentTargetTimeScale, Mathf.Max(step, 0.001f) * Mathf.Abs(CurrentTargetTimeScale - Time.timeScale) + step * 0.01f);
        }
    }
}

namespace Landfall.TABS.GameState
{
    /// <summary>The match's states in order; the other names are the same states.</summary>
    public enum GameState
    {
        MainMenuState, Starting, PlacementState, BattleState,
        MainMenu = MainMenuState, Menu = MainMenuState, Battle = BattleState
    }
}

namespace Landfall.TABS.GameMode
{
    public class GameStateManager
    {
        public GameState.GameState GameState { get; internal set; } = Landfall.TABS.GameState.GameState.MainMenuState;
    }

    public class Sequencer { public bool IsRunning { get; internal set; } }

    public class GameModeService
    {
        public BaseGameMode CurrentGameMode { get; private set; }
        /// <summary>The next map to load runs under this mode.</summary>
        public void SetGameMode<T>() where T : BaseGameMode
        {
            if (CurrentGameMode != null && CurrentGameMode is T && CurrentGameMode) return;
            var go = new GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            if (CurrentGameMode) UnityEngine.Object.Destroy(CurrentGameMode.gameObject);
            CurrentGameMode = go.AddComponent<T>();
        }
    }

    public class BaseGameMode : MonoBehaviour
    {
        public GameStateManager GameStateManager { get; } = new GameStateManager();
        public Landfall.TABS.UnitPlacement.UnitPlacementBrush Brush { get; private set; }
        public Sequencer EnterPlacementStateSequencer { get; } = new Sequencer();
        [NonSerialized] private Component m_placementUI;
        [NonSerialized] public Team? Winner;

        [NonSerialized] private int _startedFrame;

        protected virtual void Awake() { Brush = new Landfall.TABS.UnitPlacement.UnitPlacementBrush(this); }

        /// <summary>A map starts the match (Starting, then placement on the next frame); the menu ends it.</summary>
        internal void OnSceneLoaded(bool map)
        {
            Winner = null;
            _startedFrame = Time.frameCount;
            GameStateManager.GameState = map ? Landfall.TABS.GameState.GameState.Starting : Landfall.TABS.GameState.GameState.MainMenuState;
        }

        private void Update()
        {
            var state = GameStateManager.GameState;
            if (state == Landfall.TABS.GameState.GameState.Starting && Time.frameCount > _startedFrame + 1)
                GameStateManager.GameState = Landfall.TABS.GameState.GameState.PlacementState;
            else if (state == Landfall.TABS.GameState.GameState.PlacementState) { PlacementStateUpdate(); Brush.Update(); }
            else if (state == Landfall.TABS.GameState.GameState.BattleState)
            {
                BattleStateUpdate();
                DecideWinner();
                // The player's key to end the battle and go back to placement.
                if (Input.GetKeyDown(KeyCode.Backspace) && CanPressButtonToEndBattle()) EnterPlacementMode();
            }
        }

        /// <summary>The battle is won when only one team has living units.</summary>
        private void DecideWinner()
        {
            if (Winner != null) return;
            var units = Unity.Entities.World.Active.GetOrCreateManager<Landfall.TABS.AI.Systems.TeamSystem>().GetAllUnits();
            if (units.Select(u => u.Team).Distinct().Count() < 2) return;
            var alive = units.Where(u => u.data != null && !u.data.Dead).Select(u => u.Team).Distinct().ToList();
            if (alive.Count == 1) OnWinnerDecided(alive[0]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void StartGame()
        {
            if (GameStateManager.GameState != Landfall.TABS.GameState.GameState.PlacementState) return;
            Winner = null;
            GameStateManager.GameState = Landfall.TABS.GameState.GameState.BattleState;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlacementStateUpdate() { if (m_placementUI != null && !m_placementUI.gameObject.activeSelf) m_placementUI.gameObject.SetActive(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BattleStateUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnWinnerDecided(Team winningTeam) { Winner = winningTeam; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnitSpawned(Unit unit) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPressButtonToEndBattle() => GameStateManager.GameState == Landfall.TABS.GameState.GameState.BattleState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestartMatch() { ClearUnits(); GameStateManager.GameState = Landfall.TABS.GameState.GameState.PlacementState; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterPlacementMode() { GameStateManager.GameState = Landfall.TABS.GameState.GameState.PlacementState; }

        public virtual void OnClearedTeam(Team team) { }

        internal void ClearUnits()
        {
            foreach (var u in UnityEngine.Object.FindObjectsOfType<Unit>()) u.DestroyUnit();
        }

        internal void SetPlacementUI(Component ui) { m_placementUI = ui; }
    }

    public class SandboxGameMode : BaseGameMode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnClearedTeam(Team team)
        {
            foreach (var u in UnityEngine.Object.FindObjectsOfType<Unit>()) if (u.Team == team) u.DestroyUnit();
        }
    }
}

namespace Landfall.TABS.UnitPlacement
{
    public class UnitPlacementBrush
    {
        private readonly BaseGameMode _mode;
        public UnitPlacementBrush(BaseGameMode mode) { _mode = mode; }
        public bool IsRunningPlacementRoutine { get; private set; }

        /// <summary>The player's brush: places a unit where the mouse points (here: on the player's command).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }

        /// <summary>Builds the unit from this very blueprint, registers it, then tells the mode.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit PlaceUnitInternal(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation, bool register,
            object placer, bool fromNetwork, bool isPreview, bool freeze, int index)
        {
            if (blueprint == null) return null;
            IsRunningPlacementRoutine = true;
            blueprint.Spawn(position, rotation, team, out Unit unit);
            IsRunningPlacementRoutine = false;
            if (unit != null && register) Unity.Entities.World.Active.GetOrCreateManager<Landfall.TABS.AI.Systems.TeamSystem>().Add(unit);
            if (unit != null) _mode.OnUnitSpawned(unit);
            return unit;
        }
    }
}

namespace Landfall.TABS.AI.Systems
{
    public class TeamSystem
    {
        private readonly List<Unit> _units = new List<Unit>();
        internal void Add(Unit unit) { _units.Add(unit); }
        public List<Unit> GetAllUnits() { _units.RemoveAll(u => u == null); return _units.ToList(); }
    }
}

namespace Landfall.TABS.RuntimeCleanup
{
    public class RuntimeGarbageCollector : MonoBehaviour
    {
        public static readonly List<GameObject> Tracked = new List<GameObject>();
        /// <summary>Keeps spawned objects so the game can clean them up after the battle.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddGameObjects(GameObject[] objects) { if (objects != null) Tracked.AddRange(objects); }
    }
}

namespace Landfall.TABS
{
    public static class CampaignPlayerDataHolder
    {
        public static bool PlayingSandbox { get; private set; }
        public static void StartedPlayingSandbox() { PlayingSandbox = true; }
    }

    public class WinConObjectivesUI : MonoBehaviour { }
    public class DisableUI : MonoBehaviour { }

    public class VerticalCurtainController : MonoBehaviour
    {
        public bool AreCurtainsClosed { get; private set; }
        /// <summary>The victory curtains with their two lines.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PeekCurtains(string title, string subtitle) { AreCurtainsClosed = true; }
    }

    public class CameraAbilityPossess : MonoBehaviour
    {
        public Unit currentUnit;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterUnit(Unit unit) { currentUnit = unit; }
    }

    public class CursorManager : MonoBehaviour
    {
        [NonSerialized] public int Updates;
        /// <summary>Shows and frees the cursor in menus and placement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            Updates++;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    /// <summary>The game's escape menu: Esc opens it and pauses; its buttons resume, end the battle or leave.</summary>
    public class EscapeMenuHandler : MonoBehaviour
    {
        private static Services.TimeService TimeSvc => ServiceLocator.GetService<Services.ITimeService>() as Services.TimeService;
        private GameObject _menu;
        public bool IsOpen => _menu != null && _menu.activeSelf;

        private void Update()
        {
            if (!Input.GetKeyDown(KeyCode.Escape)) return;
            if (IsOpen) Resume(); else GoToEscapeMenu();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GoToEscapeMenu()
        {
            if (_menu == null) _menu = Menu();
            _menu.SetActive(true);
            TimeSvc?.Pause();
        }

        private void Resume()
        {
            if (_menu != null) _menu.SetActive(false);
            TimeSvc?.UnPause();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndBattle()
        {
            Resume();
            var mode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
            if (mode != null) mode.EnterPlacementMode();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GoToMainMenu() { Resume(); TABSSceneManager.LoadMainMenu(); }

        private GameObject Menu()
        {
            var menu = new GameObject("EscapeMenu", typeof(RectTransform));
            menu.transform.SetParent(transform, false);
            GameStandIn.Boot.Button(menu.transform, "RESUME", Resume);
            GameStandIn.Boot.Button(menu.transform, "END BATTLE", EndBattle);
            GameStandIn.Boot.Button(menu.transform, "MAIN MENU", GoToMainMenu);
            return menu;
        }
    }
}
