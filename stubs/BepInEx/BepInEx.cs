/*
 * Stand-in for BepInEx 5, the plugin loader, written from this plugin's calls: BaseUnityPlugin
 * with its Logger, the plugin attributes, Chainloader.PluginInfos, Paths.ConfigPath and a loader
 * that does BepInEx's part, adding each plugin's component to one manager object and registering
 * its PluginInfo from the attribute. Dependencies are not enforced: a plugin checks its own. It
 * also carries HarmonyX's UnpatchSelf, which BepInEx ships and the served Lib.Harmony lacks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { MinimumVersion = new System.Version(MinimumDependencyVersion); }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public System.Version MinimumVersion { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx's config folder; the host points it at a folder of its own.
        /// </summary>
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata == null ? GetType().Name : metadata.Name);
        }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads one plugin type as BepInEx does: its PluginInfo is registered from the attribute,
        /// then its component is added to the manager object, which runs Awake; the instance is
        /// recorded afterwards.
        /// </summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            if (metadata == null) throw new ArgumentException(pluginType + " has no BepInPlugin attribute");
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            return info.Instance;
        }

        /// <summary>
        /// Forgets every plugin and the manager object, for a host booting again.
        /// </summary>
        public static void Reset() { PluginInfos.Clear(); ManagerObject = null; ManualLogSource.Entries.Clear(); }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>
        /// Every line logged by any source, as printed.
        /// </summary>
        public static readonly List<string> Entries = new List<string>();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }
        private void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            lock (Entries) Entries.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace HarmonyLib
{
    public static class UnpatchSelfExtension
    {
        /// <summary>
        /// HarmonyX's UnpatchSelf: undoes every patch made under this instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
