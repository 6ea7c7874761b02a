// Stand-in for BepInEx 5: the plug-in attribute and base class, the chainloader that loads plug-in
// classes onto a manager object, the log source, and the config file in BepInEx's text format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false)[0];
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject ManagerObject;

        // Loads every plug-in class of the given assemblies onto one manager object, in the order
        // found, each with its config under configPath.
        public static void Start(string configPath, params Assembly[] assemblies)
        {
            Paths.ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            foreach (Assembly asm in assemblies)
                foreach (Type t in asm.GetTypes())
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(t);
                    PluginInfos[meta.GUID] = plugin.Info;
                }
        }

        // Destroys the manager object (each plug-in gets OnDestroy) and forgets the plug-ins.
        public static void Stop()
        {
            if (ManagerObject != null) UnityEngine.Object.Destroy(ManagerObject);
            ManagerObject = null;
            PluginInfos.Clear();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    // Every source writes here; each line carries its level and source, as BepInEx's console does.
    public static class Logger
    {
        public static readonly List<string> Lines = new List<string>();
        public static event Action<string> LineWritten;
        internal static void Write(string line)
        {
            lock (Lines) Lines.Add(line);
            var h = LineWritten;
            if (h != null) h(line);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) { Logger.Write("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }
}
