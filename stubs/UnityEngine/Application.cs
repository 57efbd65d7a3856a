// Stand-in for UnityEngine.Application (the engine is not on this machine): the paths, focus, URLs
// and the quit request that the host's frame loop reads.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        private static string _persistent;

        /// <summary>The host points this inside the game folder; by default a folder under the working directory.</summary>
        public static string persistentDataPath
        {
            get { return _persistent ?? Path.Combine(Environment.CurrentDirectory, "UserData"); }
            set { _persistent = value; }
        }

        public static bool isFocused => true;
        public static bool isPlaying => true;

        /// <summary>Set by Quit; the host's loop ends at the end of that frame.</summary>
        public static bool QuitRequested { get; private set; }
        public static void Quit() { QuitRequested = true; }

        /// <summary>No browser here: the address is printed for the player.</summary>
        public static void OpenURL(string url) { Console.WriteLine("[Application.OpenURL] " + url); }
    }
}
