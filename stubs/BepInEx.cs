// Stand-in for BepInEx 6 (IL2CPP): plugin attribute, base plugin, config file and console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped; BepInEx keeps it in the attribute's Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = Logger.CreateLogSource(meta.Name);
            // The path is relative to the current directory, not to BepInEx's config folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, string> _file = new Dictionary<ConfigDefinition, string>();
        private readonly HashSet<ConfigDefinition> _bound = new HashSet<ConfigDefinition>();

        public event EventHandler SettingChanged;

        public ConfigFile(string path)
        {
            string section = "";
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (eq > 0 && !line.StartsWith("#"))
                {
                    _file[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            _bound.Add(definition);
            // Each call makes a new entry and never writes the file; BepInEx returns the existing
            // entry for a bound key and by default saves the file.
            return new ConfigEntry<T>(this, defaultValue, _file.TryGetValue(definition, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue);
        }

        public bool ContainsKey(ConfigDefinition key) => _bound.Contains(key);

        internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, T value)
        {
            _file = file;
            DefaultValue = defaultValue;
            _value = value;
        }

        public T DefaultValue { get; }

        public T Value
        {
            get => _value;
            // SettingChanged fires even when the value is unchanged; BepInEx skips equal values.
            set
            {
                _value = value;
                _file.OnSettingChanged();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }

    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) => _name = name;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_name,10}] {data}");
    }
}
