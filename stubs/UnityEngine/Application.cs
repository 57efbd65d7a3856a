// Stand-in for UnityEngine.Application (the engine is not on this machine): the paths and the
// quit request that the host's frame loop reads.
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
    }
}
