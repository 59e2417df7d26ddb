// Stand-in for BepInEx, the plug-in loader: the plug-in attribute and base class, in-memory
// config entries and a log written to the console.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = [];

        /// <summary>The entry under section and key, made with the default on first bind.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Entries live only in memory and the description is ignored, unlike BepInEx, which
            // loads saved values from a .cfg file and writes entries there with their
            // descriptions.
            if (!_entries.TryGetValue((section, key), out var entry))
                _entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
