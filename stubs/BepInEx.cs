// Stand-in for BepInEx, the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): a plain stand-in with
// the members RidingCrop calls. The host adds the plugin class to a GameObject, as BepInEx's loader does; the
// plugin then finds its metadata, its DLL's location, its logger and its config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        // BepInEx/config beside the running program, unless the host sets another folder.
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without [BepInPlugin] fails here with a NullReferenceException on
            // metadata.Name, while BepInEx throws an InvalidOperationException that names the
            // missing attribute.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    // Writes each line with its level to standard output.
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // The settings file: read when it is there, and written with every bound setting and its description, so
    // a user finds them to edit. Values the file holds for settings not bound in this run are kept.
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) _fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The file's value, else the default; binding the same setting again gives the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Only an entry of the same T is found, so binding a key again with another type adds
            // a second entry; BepInEx finds the key's entry whatever its type and casts it, and
            // that cast fails.
            ConfigEntry<T> entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;

            entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (_fileValues.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// The written file has no header naming the plugin and no "# Setting type" line for each
        /// setting; BepInEx writes both.
        /// </summary>
        public void Save()
        {
            List<string> lines = new List<string>();
            foreach (string section in _entries.Select(e => e.Section).Concat(_fileValues.Keys.Select(k => k.Section)).Distinct())
            {
                lines.Add($"[{section}]");
                lines.Add("");
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Section == section))
                {
                    lines.Add("## " + entry.Description.Description);
                    lines.Add("# Default value: " + ConfigEntryBase.Format(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) lines.Add("# " + entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add($"{entry.Key} = {ConfigEntryBase.Format(entry.BoxedValue)}");
                    lines.Add("");
                }
                foreach (KeyValuePair<(string Section, string Key), string> kept in _fileValues)
                {
                    if (kept.Key.Section == section && !_entries.Any(e => e.Section == section && e.Key == kept.Key.Key))
                        lines.Add($"{kept.Key.Key} = {kept.Value}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum that is not below the maximum is accepted here, while BepInEx throws an
        /// ArgumentException for it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            $"Acceptable value range: From {ConfigEntryBase.Format(MinValue)} to {ConfigEntryBase.Format(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        /// <summary>
        /// Every value is lowercased, strings included, so a string setting "Hello" is written as
        /// "hello"; BepInEx lowercases booleans but writes strings as they are, escaped.
        /// </summary>
        internal static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            Value = defaultValue;
        }

        // Held in range by the description's acceptable values.
        public T Value
        {
            get => _value;
            // Setting Value here only clamps it; BepInEx also raises SettingChanged and, by
            // default, saves the file.
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public override object BoxedValue => Value;
    }
}
