// Stand-in for BepInEx (plugin loader): BaseUnityPlugin, BepInPlugin, Paths, Logging.ManualLogSource and
// Configuration.ConfigFile/ConfigEntry (in memory). The host loads a plugin by adding it to a
// GameObject: new GameObject("BepInEx").AddComponent<SomePlugin>().
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; protected set; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The log source is named after the plugin's [BepInPlugin] Name.
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
        }
    }

    public static class Paths
    {
        // <app folder>/BepInEx/plugins (BepInEx sets it at start-up).
        public static string PluginPath { get; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        // Stand-in only: every line logged by any source (level, source name, text), for tests.
        public static event Action<LogLevel, string, string> Logged;

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        // Prints "[Level:SourceName] text" to the console.
        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            Console.Out.WriteLine($"[{level}:{SourceName}] {text}");
            Logged?.Invoke(level, SourceName, text);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    // A plugin's settings, kept in memory (nothing is read from or written to a .cfg file).
    public class ConfigFile
    {
        readonly Dictionary<(string, string), object> u_entries = new Dictionary<(string, string), object>();
        internal ConfigFile() { }

        // The same section and key give the same entry; a new one starts at defaultValue.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            if (!u_entries.TryGetValue((section, key), out object e)) u_entries[(section, key)] = e = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)e;
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T defaultValue) { Value = defaultValue; }
        public T Value { get; set; }
    }
}
