/*
 * A thin static wrapper over a BepInEx ManualLogSource that silently drops messages until Init
 * supplies a source.
 */
using System;
using BepInEx.Logging;

namespace GladiatorManager.Core
{
    internal static class Log
    {
        private static ManualLogSource _source;

        public static void Init(ManualLogSource source) { _source = source; }

        public static void Info(string message) => _source?.LogInfo(message);
        public static void Warn(string message) => _source?.LogWarning(message);
        public static void Error(string message) => _source?.LogError(message);
        /// <summary>
        /// The exception is appended through its ToString, which includes its type, message and
        /// stack trace.
        /// </summary>
        public static void Error(string context, Exception ex) => _source?.LogError(context + ": " + ex);
    }
}
