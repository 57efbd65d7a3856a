// Stand-in for the Unity engine's player loop (UnityEngine): virtual time, scriptable input, the
// cursor, coroutines and yield instructions, scenes, logging, and the frame that the host steps
// (UnityEngine.StandIn.Frame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Unity's realtimeSinceStartup is wall-clock time since startup and keeps running between
        /// frames; here it is the virtual unscaled time that the host's frame steps add up, so it
        /// only moves when a frame is stepped.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }

        internal static void Advance(float step)
        {
            unscaledDeltaTime = step;
            deltaTime = step * timeScale;
            unscaledTime += step;
            time += deltaTime;
            frameCount++;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        internal static Vector2 MouseDelta, Scroll;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static Vector3 mousePosition { get; internal set; } = new Vector3(960f, 540f, 0f);
        public static Vector2 mouseScrollDelta => Scroll;

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return MouseDelta.x;
                case "Mouse Y": return MouseDelta.y;
                case "Mouse ScrollWheel": return Scroll.y;
                // Only A and D drive Horizontal (and W and S drive Vertical) in this stub, whereas
                // Unity's default axes also take the arrow keys and joysticks, so arrow keys give
                // 0 here.
                case "Horizontal": return (GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.A) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.S) ? 1f : 0f);
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }
        /// <summary>
        /// Unity smooths GetAxis for keyboard input so it ramps toward 1 or -1 over several frames;
        /// here it returns the same value as GetAxisRaw and jumps at once.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            MouseDelta = Vector2.zero;
            Scroll = Vector2.zero;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, while Unity reports the actual size of the window or
        /// display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception e) { Console.WriteLine("Exception: " + e); }
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing is rendered here, so no picture is written.</summary>
        public static void CaptureScreenshot(string filename) { }
    }

    // ---- coroutines ----
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < _until - 1e-5f;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private float _waitUntil;
        private int _waitFrame;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }

        internal void Stop()
        {
            Done = true;
            Running.Remove(this);
            _owner.m_coroutines.Remove(this);
        }

        private bool Waiting()
        {
            if (Time.frameCount < _waitFrame) return true;
            switch (_wait)
            {
                case WaitForSeconds _: return Time.time < _waitUntil - 1e-5f;
                case Coroutine c: return !c.Done;
                case CustomYieldInstruction cy: return cy.keepWaiting;
                // WaitForFixedUpdate and WaitForEndOfFrame fall through to here, so they only hold
                // the routine until the next frame's coroutine pass, as a null yield does. Unity
                // instead resumes them after the physics step or at the end of the current frame.
                default: return false;
            }
        }

        /// <summary>Runs the routine up to its next yield, once what it waits for is over.</summary>
        internal void Step()
        {
            if (Done || Waiting()) return;
            while (!Done && _stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (Done) return;
                if (!more) { _stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { _stack.Push(nested); continue; }
                if (y is CustomYieldInstruction cy && !cy.keepWaiting) continue;
                _wait = y;
                _waitFrame = Time.frameCount + 1;
                if (y is WaitForSeconds ws) _waitUntil = Time.time + ws.m_Seconds;
                return;
            }
            if (_stack.Count == 0) Stop();
        }

        internal static void ResumeAll()
        {
            foreach (var c in Running.ToList()) c.Step();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int m_Handle;
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        public string name => Names.TryGetValue(m_Handle, out var n) ? n : null;
        public int handle => m_Handle;
        public bool IsValid() => m_Handle != 0;
        public bool isLoaded => IsValid();
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return Object.LiveOf<GameObject>().Where(g => g.transform.parent == null && g.m_scene.m_Handle == h).OrderBy(g => g.m_id).ToArray();
        }
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    }

    public static class SceneManager
    {
        private static int _nextHandle = 1;
        private static Scene _active;
        internal static Scene DontDestroyScene = Create("DontDestroyOnLoad");
        private static string _pending;

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>What a scene holds, built by the game when it loads (the stand-in has no scene files).</summary>
        public static readonly Dictionary<string, Action<Scene>> Builders = new Dictionary<string, Action<Scene>>();

        private static Scene Create(string name)
        {
            var s = new Scene { m_Handle = _nextHandle++ };
            Scene.Names[s.m_Handle] = name;
            return s;
        }

        public static Scene GetActiveScene()
        {
            if (!_active.IsValid()) _active = Create("Untitled");
            return _active;
        }

        /// <summary>The load happens at the end of the frame, as the engine's does.</summary>
        public static void LoadScene(string sceneName) { _pending = sceneName; }

        internal static void FlushLoad()
        {
            if (_pending == null) return;
            string name = _pending;
            _pending = null;
            LoadNow(name);
        }

        /// <summary>Unloads every root object that is not kept across loads, then builds and announces the scene.</summary>
        public static void LoadNow(string name)
        {
            Scene old = GetActiveScene();
            foreach (var g in old.GetRootGameObjects()) Object.DestroyImmediate(g);
            _active = Create(name);
            if (Builders.TryGetValue(name, out var build)) build(_active);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { _listeners.Add(call); }
        public void RemoveListener(UnityAction call) { _listeners.Remove(call); }
        public void RemoveAllListeners() { _listeners.Clear(); }
        public void Invoke() { foreach (var l in _listeners.ToList()) l(); }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The host's handle on the engine: steps frames and feeds the player's input.</summary>
    public static class Frame
    {
        /// <summary>Runs when a frame starts, before any script (the game's own systems hook in here).</summary>
        public static event Action BeforeUpdate;
        /// <summary>Runs after Update and the coroutines, before LateUpdate.</summary>
        public static event Action AfterUpdate;

        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            BeforeUpdate?.Invoke();
            var behaviours = Object.LiveOf<MonoBehaviour>().OrderBy(b => b.m_id).ToList();
            foreach (var b in behaviours)
                if (!b.m_destroyed && !b.m_started && b.isActiveAndEnabled && b.m_awoken) { b.m_started = true; Messages.Send(b, "Start"); }
            foreach (var b in behaviours)
                if (!b.m_destroyed && b.m_started && b.isActiveAndEnabled) Messages.Send(b, "Update");
            Coroutine.ResumeAll();
            AfterUpdate?.Invoke();
            foreach (var b in behaviours)
                if (!b.m_destroyed && b.m_started && b.isActiveAndEnabled) Messages.Send(b, "LateUpdate");
            Object.FlushDestroyed();
            SceneManager.FlushLoad();
            Input.EndFrame();
        }

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && Input.Held.Add(key)) Input.Down.Add(key);
            if (!pressed && Input.Held.Remove(key)) Input.Up.Add(key);
        }
        public static void MoveMouse(float dx, float dy)
        {
            Input.MouseDelta += new Vector2(dx, dy);
            Input.mousePosition += new Vector3(dx, dy, 0f);
        }
        public static void ScrollMouse(float dy) { Input.Scroll += new Vector2(0f, dy); }

        /// <summary>True when the object is waiting to be destroyed at the end of this frame.</summary>
        public static bool IsBeingDestroyed(Object o) => Object.PendingDestroy(o);

        /// <summary>Sends a message with one argument (OnCollisionEnter, OnControllerColliderHit ...) to the scripts on an object.</summary>
        public static void Send(GameObject go, string message, object arg) { Messages.SendTo(go, message, arg); }
    }
}
