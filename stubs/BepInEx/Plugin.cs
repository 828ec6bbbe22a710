// Stands in for the plug-in loader's core: BaseUnityPlugin, BepInPlugin/BepInDependency, PluginInfo, Paths, Chainloader and the HarmonyX UnpatchSelf.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    /// <summary>The loader's folders; the host sets GameRootPath (and any other it wants moved).</summary>
    public static class Paths
    {
        static string root, config, plugins;
        public static string GameRootPath { get => root ?? Directory.GetCurrentDirectory(); set => root = value; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath { get => config ?? Path.Combine(BepInExRootPath, "config"); set => config = value; }
        public static string PluginPath { get => plugins ?? Path.Combine(BepInExRootPath, "plugins"); set => plugins = value; }
    }

    /// <summary>A plug-in: its Info from the BepInPlugin attribute, its own config file and log source, made as the loader makes them.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                       ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            // The loader's own entry is reused when it already listed this plug-in.
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID; the host fills it.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The loader's part for one plug-in: lists it with its file, then adds it to the manager object so Awake runs.</summary>
        public static T Load<T>(UnityEngine.GameObject manager, string location) where T : BaseUnityPlugin
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(T), typeof(BepInPlugin));
            PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = location };
            return manager.AddComponent<T>();
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony has UnpatchSelf; this Harmony lacks it.</summary>
    public static class HarmonyCompat
    {
        public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id);
    }
}
