// Stand-in for the BepInEx 5 loader, not BepInEx itself: the plug-in attributes and base class, log
// sources that write to the console, the loaded plug-ins, the config path, and the loader's part in
// loading one plug-in.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }

        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// The loader's part for one plug-in: it is recorded under its GUID, then added to a new
        /// GameObject, which runs its Awake and OnEnable.
        /// </summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin, new()
        {
            BepInPlugin metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            return new GameObject(metadata.GUID).AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
