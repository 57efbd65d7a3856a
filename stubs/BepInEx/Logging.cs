// Stand-in for the BepInEx loader's logging (BepInEx.Logging): a named source whose lines go to the
// console and, when the loader sets one, to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>The loader's LogOutput.log; null writes to the console only.</summary>
        public static string LogFile;
        private static readonly object Gate = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }

        private void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            lock (Gate)
            {
                Console.WriteLine(line);
                if (LogFile != null) File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}
