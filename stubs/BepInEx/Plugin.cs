// Stand-in for the mod loader's plugin model: plugin base class, plugin metadata attributes, paths and log sources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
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
            this.GUID = GUID; this.Name = Name;
            // A version string that does not parse becomes 0.0.0 here, while BepInEx leaves
            // Version null.
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID) : this(DependencyGUID, DependencyFlags.HardDependency) { }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; MinimumVersion = new Version(0, 0); }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID, DependencyFlags.HardDependency)
        {
            MinimumVersion = Version.TryParse(MinimumDependencyVersion, out var v) ? v : new Version(0, 0);
        }
        public bool Hard => (Flags & DependencyFlags.HardDependency) != 0;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = Array.Empty<BepInDependency>();
        public string Location { get; set; }
        public string TypeName { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = AppContext.BaseDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static void SetGameRoot(string directory) => GameRootPath = Path.GetFullPath(directory);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            // A type without BepInPlugin gets metadata made from its own name, while BepInEx
            // throws InvalidOperationException for such a plugin.
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var known) && known.Instance == null ? known
                : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, TypeName = GetType().FullName };
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only four levels exist here, while BepInEx also has Fatal, Message and Debug, and its log
    /// sources send messages to listeners rather than straight to the console.
    /// </summary>
    public enum LogLevel { None = 0, Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
