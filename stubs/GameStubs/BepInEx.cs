/*
 * Stand-in for BepInEx 5, the plug-in loader that the game's host runs: the plug-in attributes,
 * BaseUnityPlugin with its Logger and Config, a log source that writes to the console, and the
 * plug-in's config file, named after its GUID in the folder that the host sets and read in the
 * plain [Section] / Key = value form. Only the members that the plug-in calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    /// <summary>
    /// The host sets the folder that holds the plug-ins' config files.
    /// </summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = ".";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected Logging.ManualLogSource Logger { get; }
        protected Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A missing file or key keeps the default that Bind is given.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;

            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#"))
                    _values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = _values.TryGetValue(section + "." + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return new ConfigEntry<T> { Value = value };
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
