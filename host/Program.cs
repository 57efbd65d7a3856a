// The host's part (stands in for launching the game with its loader): lays out a game folder with the
// plug-in, starts the game stand-in on its main menu and the loader, then runs frames and takes the
// player's commands, typed or from a script.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;

internal static class Program
{
    /// <summary>
    /// Every frame advances game time by this fixed step, so timing is repeatable: "wait 1" runs
    /// exactly 60 frames whatever the machine's speed.
    /// </summary>
    private const float Step = 1f / 60f;

    private static int Main(string[] args)
    {
        string game = null, script = null, selftest = null, lang = null;
        // Flags are read in pairs, and the loop stops before a lone last argument; that argument
        // is then rejected by the odd-length check below, so "--game" with no folder prints the
        // usage.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--game": game = args[i + 1]; break;
                case "--script": script = args[i + 1]; break;
                case "--selftest": selftest = args[i + 1]; break;
                case "--lang": lang = args[i + 1]; break;
                // Any unknown flag ends the run at once with the usage exit code 2.
                default: return Usage();
            }
        }
        if (game == null || args.Length % 2 != 0) return Usage();
        game = Path.GetFullPath(game);
        LayOut(game);
        // The self-test marker is written into the config folder before the loader is started
        // below. The mode "gameplay" is written as an empty file, and any other mode as its own
        // name.
        if (selftest != null) File.WriteAllText(Path.Combine(game, "BepInEx", "config", "gladiatormanager.selftest"), selftest == "gameplay" ? "" : selftest);
        // This is set before the game boots, so anything saved under the persistent data path goes
        // to UserData inside the given game folder.
        Application.persistentDataPath = Path.Combine(game, "UserData");
        // The private static locale field is written by reflection. Only "ru" changes it; any
        // other --lang value is ignored.
        if (lang == "ru") typeof(Localizer).GetField("m_locale", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, "LANG_RU");

        GameStandIn.Boot.Start();
        BepInEx.Bootstrap.Chainloader.Start(game);
        // Runs 6 frames (t = 0 to 5/60) so the plug-ins' first updates happen before any command
        // is read.
        Run(0.1f);

        // The player's commands (a self-test may take some too, as a probe that waits for the player).
        TextReader input = script != null ? new StringReader(File.ReadAllText(script)) : selftest != null ? new StringReader("") : Console.In;
        string line;
        // The loop ends on a quit request, at the end of the input, or when Command returns false
        // for "quit".
        while (!Application.QuitRequested && (line = input.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // A failing command prints its message and the next line still runs, so one bad label
            // does not stop a script.
            try { if (!Command(line)) break; }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
        // Without a self-test the exit code is always 0, even if commands failed.
        if (selftest == null) return 0;

        // The mod's self-test plays on and quits when it is done.
        for (float t = 0f; t < 7200f && !Application.QuitRequested; t += Step) Frame.Step(Step);
        // By this point the frames have run until a quit or 7200 s of game time (432,000 steps).
        // The result is the last line of the plug-in's log that reports the suite finished.
        string log = Path.Combine(game, "BepInEx", "GladiatorManager", "selftest.log");
        string last = File.Exists(log) ? File.ReadAllLines(log).LastOrDefault(l => l.Contains("SelfTest finished")) : null;
        Console.WriteLine(last ?? "no self-test summary");
        // Match.Empty has Success false, so a missing log or summary line gives exit code 1. For
        // "... 0 failed" the group is "0".
        var m = last != null ? Regex.Match(last, @"(\d+) failed") : Match.Empty;
        // A suite that ran out of time did not finish its checks: that is no pass.
        return m.Success && m.Groups[1].Value == "0" && !last.Contains("timeout") ? 0 : 1;
    }

    private static int Usage()
    {
        Console.WriteLine("usage: Host.exe --game DIR [--script FILE] [--selftest MODE] [--lang ru]");
        // Exit code 2 marks bad arguments, apart from the 1 of a failed self-test.
        return 2;
    }

    /// <summary>A new folder gets the plug-in's dll under BepInEx/plugins/GladiatorManager/.</summary>
    private static void LayOut(string game)
    {
        string plugins = Path.Combine(game, "BepInEx", "plugins", "GladiatorManager");
        Directory.CreateDirectory(plugins);
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin", "GladiatorManager.dll");
        string target = Path.Combine(plugins, "GladiatorManager.dll");
        // The dll is copied only when the placed copy is missing or older than the built one. A
        // placed dll newer than the build is kept.
        if (!File.Exists(target) || File.GetLastWriteTimeUtc(target) < File.GetLastWriteTimeUtc(dll)) File.Copy(dll, target, true);
    }

    private static void Run(float seconds)
    {
        // The 1e-4 margin absorbs float drift. Sixty additions of 1/60 can land just under 1.0,
        // which would otherwise run a 61st frame for "wait 1".
        for (float t = 0f; t < seconds - 1e-4f && !Application.QuitRequested; t += Step) Frame.Step(Step);
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same on every system locale; "0,5" is not read as a
    /// half.
    /// </summary>
    private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static bool Command(string line)
    {
        // Only the first space splits, so a label with spaces reaches the command whole.
        string[] p = line.Split(new[] { ' ' }, 2);
        string arg = p.Length > 1 ? p[1].Trim() : "";
        switch (p[0])
        {
            case "wait": Run(Num(arg)); break;
            // One frame runs after the click so its handlers' effects show before the next
            // command.
            case "click": Click(arg); Run(Step); break;
            case "key":
                var k = Key(arg);
                // The key is down for one frame and up for the next, so both the press and the
                // release are seen by a frame.
                Frame.SetKey(k, true); Run(Step); Frame.SetKey(k, false); Run(Step);
                break;
            case "hold":
                // The form is "hold KEYS SECONDS" with keys joined by +, such as "hold W+LeftShift
                // 2". A missing time throws and is reported as an error.
                string[] h = arg.Split(' ');
                var hk = h[0].Split('+').Select(Key).ToList();
                hk.ForEach(x => Frame.SetKey(x, true)); Run(Num(h[1])); hk.ForEach(x => Frame.SetKey(x, false)); Run(Step);
                break;
            case "mouse":
                string[] d = arg.Split(' ');
                Frame.MoveMouse(Num(d[0]), Num(d[1])); Run(Step);
                break;
            case "scroll": Frame.ScrollMouse(Num(arg)); Run(Step); break;
            case "ui": foreach (string s in Ui()) Console.WriteLine(s); break;
            case "state": State(); break;
            case "quit": return false;
            default: Console.WriteLine("error: unknown command " + p[0]); break;
        }
        return true;
    }

    /// <summary>
    /// Names match KeyCode members in any case; an unknown name throws and the command loop prints
    /// it.
    /// </summary>
    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    /// <summary>
    /// Rich-text tags are stripped, so "&lt;b&gt;Play&lt;/b&gt; " becomes "Play"; null gives "".
    /// </summary>
    private static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "").Trim();

    /// <summary>
    /// The label comes from the first TMP text found, then from a legacy Text, and else falls back
    /// to the object's name.
    /// </summary>
    private static string Label(Button b)
    {
        var tmp = b.GetComponentInChildren<TMP_Text>();
        if (tmp != null) return Plain(tmp.text);
        var text = b.GetComponentInChildren<Text>();
        return text != null ? Plain(text.text) : b.name;
    }

    /// <summary>Open canvases front to back: the highest sorting order is on top.</summary>
    private static IEnumerable<Canvas> Canvases() =>
        UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.enabled && c.transform.parent == null && !Frame.IsBeingDestroyed(c.gameObject))
            .OrderBy(c => c.sortingOrder).ThenBy(c => c.GetInstanceID());

    /// <summary>
    /// Hidden means that the object or any ancestor is being destroyed, or that a CanvasGroup on
    /// the way up has alpha 0 or less.
    /// </summary>
    private static bool Visible(GameObject go)
    {
        if (Frame.IsBeingDestroyed(go)) return false;
        for (Transform t = go.transform; t != null; t = t.parent)
        {
            if (Frame.IsBeingDestroyed(t.gameObject)) return false;
            var g = t.GetComponent<CanvasGroup>();
            if (g != null && g.alpha <= 0f) return false;
        }
        return true;
    }

    private static void Click(string label)
    {
        // Buttons keep the canvas order of Canvases (back to front), so the last match is the one
        // drawn on top.
        var buttons = Canvases().SelectMany(c => c.GetComponentsInChildren<Button>()).Where(b => b.enabled && Visible(b.gameObject)).ToList();
        // "LABEL #N" picks the N-th button with that label in `ui` order, else the topmost
        // interactable one; "LABEL*" matches the start of a label.
        var nth = Regex.Match(label, @"^(.*\S) #(\d+)$");
        string name = nth.Success ? nth.Groups[1].Value : label;
        bool prefix = name.EndsWith("*");
        if (prefix) name = name.Substring(0, name.Length - 1);
        var same = buttons.Where(b => prefix ? Label(b).StartsWith(name, StringComparison.OrdinalIgnoreCase)
            : string.Equals(Label(b), name, StringComparison.OrdinalIgnoreCase)).ToList();
        // "OK #2" takes the second "OK" in that order even if it is off, and is then rejected
        // below. A plain "OK" takes the last interactable match.
        var hit = nth.Success ? same.ElementAtOrDefault(int.Parse(nth.Groups[2].Value) - 1) : same.LastOrDefault(b => b.interactable);
        // The error lists every visible button, with off ones marked, so a script author can see
        // what was there.
        if (hit == null || !hit.interactable)
            throw new Exception("no button '" + label + "'; visible: " + string.Join(", ", buttons.Select(b => "[" + Label(b) + (b.interactable ? "" : " (off)") + "]")));
        // The handlers are invoked directly, with no pointer event or raycast, so an overlapping
        // panel does not block the click.
        hit.onClick.Invoke();
    }

    private static IEnumerable<string> Ui()
    {
        foreach (var c in Canvases())
        {
            var lines = new List<string>();
            Walk(c.transform, lines);
            // Canvases with nothing visible are left out of the listing entirely.
            if (lines.Count == 0) continue;
            yield return "-- " + c.name;
            foreach (var l in lines) yield return l;
        }
    }

    private static void Walk(Transform t, List<string> lines)
    {
        // An inactive or hidden object hides its whole subtree.
        if (!t.gameObject.activeInHierarchy || !Visible(t.gameObject)) return;
        var b = t.GetComponent<Button>();
        // A button prints as one bracketed line, and its children are not walked, so its label
        // text is not printed twice.
        if (b != null && b.enabled) { lines.Add("[" + Label(b) + "]" + (b.interactable ? "" : " (off)")); return; }
        var tmp = t.GetComponent<TMP_Text>();
        // A TMP text on the object wins over a legacy Text; disabled text counts as empty.
        string s = tmp != null && tmp.enabled ? Plain(tmp.text) : (t.GetComponent<Text>() is Text tx && tx.enabled ? Plain(tx.text) : "");
        if (s.Length > 0) lines.Add(s);
        foreach (Transform child in t) Walk(child, lines);
    }

    private static void State()
    {
        // Without a game mode service or a current mode the state prints "-".
        var mode = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>()?.CurrentGameMode;
        Console.WriteLine("scene " + SceneManager.GetActiveScene().name + ", state " + (mode != null ? mode.GameStateManager.GameState.ToString() : "-")
            + ", time " + Time.time.ToString("F1", CultureInfo.InvariantCulture) + ", timeScale " + Time.timeScale.ToString("F2", CultureInfo.InvariantCulture)
            + ", cursor " + Cursor.lockState + (Cursor.visible ? "" : " hidden"));
        foreach (var u in UnityEngine.Object.FindObjectsOfType<Unit>())
            Console.WriteLine("unit " + u.name + " " + u.Team + " health " + (u.data != null ? u.data.health.ToString("F0", CultureInfo.InvariantCulture) : "?")
                + (u.dead ? " dead" : "") + " at " + u.transform.position.ToString("F1"));
        // Camera.main is null when no camera is tagged as main, so the line is then omitted.
        if (Camera.main != null) Console.WriteLine("camera at " + Camera.main.transform.position.ToString("F2"));
        // The player's body in a walkable scene: a character controller.
        foreach (var c in UnityEngine.Object.FindObjectsOfType<CharacterController>())
            Console.WriteLine("walker " + c.name + " at " + c.transform.position.ToString("F2") + " yaw " + c.transform.eulerAngles.y.ToString("F0", CultureInfo.InvariantCulture)
                + (c.isGrounded ? " grounded" : " airborne"));
    }
}
