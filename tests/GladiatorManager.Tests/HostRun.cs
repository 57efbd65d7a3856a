using System;
using System.Diagnostics;
using System.IO;

namespace GladiatorManager.Tests
{
    /// <summary>Runs Host.exe in a child process on a temp game folder, as a player would start the game.</summary>
    public sealed class HostRun : IDisposable
    {
        public readonly string Game = Path.Combine(Path.GetTempPath(), "gm_game_" + Guid.NewGuid().ToString("N"));

        private static string HostExe
        {
            get
            {
                for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                {
                    string p = Path.Combine(d.FullName, "host", "bin", "Debug", "net472", "Host.exe");
                    if (File.Exists(p)) return p;
                }
                throw new FileNotFoundException("Host.exe not built");
            }
        }

        /// <summary>
        /// Long enough for any fight to reach its result screen: the battle's time-out (180 s) ends the
        /// longest in a draw, after the intro (6 s) and before the finish (a few seconds).
        /// </summary>
        public const string WaitForTheResult = "wait 195";

        public string PluginDir => Path.Combine(Game, "BepInEx", "plugins", "GladiatorManager");
        public string DataDir => Path.Combine(Game, "UserData", "GladiatorManager");

        /// <summary>Runs the commands (one a line) and returns everything the host printed.</summary>
        public string Run(string script, string args = "", int timeoutSeconds = 300)
        {
            string file = Path.Combine(Path.GetTempPath(), "gm_script_" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, script.Replace("; ", "\n") + "\nquit\n");
            var psi = new ProcessStartInfo("mono", $"\"{HostExe}\" --game \"{Game}\" --script \"{file}\" {args}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(timeoutSeconds * 1000)) { p.Kill(); throw new TimeoutException(output); }
                File.Delete(file);
                return output + err.Result;
            }
        }

        /// <summary>
        /// A game folder whose story index cannot be read: the endless career fails to load and the
        /// menu button opens the free school's hub ("the free school still works").
        /// </summary>
        public HostRun FreeSchool()
        {
            Directory.CreateDirectory(Path.Combine(DataDir, "careers"));
            File.WriteAllText(Path.Combine(DataDir, "careers", "index.json"), "{unreadable");
            return this;
        }

        public void Dispose() { try { Directory.Delete(Game, true); } catch (IOException) { } }
    }
}
