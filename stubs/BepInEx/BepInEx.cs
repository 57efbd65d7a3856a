// Stand-in for the BepInEx loader (namespaces BepInEx, BepInEx.Bootstrap): the plugin attribute and
// base class, the loader's paths, and a chainloader that loads every plugin dll under
// <game>/BepInEx/plugins and adds each plugin as a component of one kept manager object.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Set by the chainloader before the plugin's Awake, as the loader does.</summary>
        internal static PluginInfo Loading;
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // With no plug-in being loaded, Info and Logger stay null in this stub. In BepInEx,
            // the constructor reads the class's own BepInPlugin attribute and always creates a log
            // source.
            Info = Loading;
            if (Info == null) return;
            Info.Instance = this;
            Logger = new ManualLogSource(Info.Metadata.Name);
        }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        internal static void SetGameRoot(string dir) { GameRootPath = dir; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plugin under the game's BepInEx/plugins folder.</summary>
        public static void Start(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            ManualLogSource.LogFile = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            var log = new ManualLogSource("BepInEx");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            // Plug-ins are added in path order, with no dependency sorting and no skipping of
            // duplicate GUIDs, unlike the BepInEx chainloader.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception e) { log.LogError("Could not load " + dll + ": " + e.Message); continue; }
                foreach (Type t in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    BaseUnityPlugin.Loading = new PluginInfo { Metadata = meta, Location = dll };
                    try { ManagerObject.AddComponent(t); }
                    finally { BaseUnityPlugin.Loading = null; }
                }
            }
            log.LogInfo("Chainloader startup complete");
        }
    }
}
