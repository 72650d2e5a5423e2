// Stand-in for the BepInEx mod loader: not the loader, only the members that src/ calls. It gives a
// plugin its logger and a real settings file, as the loader does for each plugin it loads.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        // The settings folder; the host sets it before it loads a plugin.
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // What the file held when last read, so binding one entry does not lose the others'
        // values before they are bound.
        private Dictionary<(string, string), string> _fileValues;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            _fileValues = ReadFile();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_fileValues.TryGetValue((section, key), out string text))
                entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        // Reads the file again; each entry whose value changed raises its SettingChanged.
        public void Reload()
        {
            _fileValues = ReadFile();
            foreach (ConfigEntryBase entry in _entries)
                if (_fileValues.TryGetValue((entry.Section, entry.Key), out string text))
                    entry.SetSerializedValue(text);
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;

            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        /// <summary>
        /// Only the description lines go above each entry here, unlike BepInEx, which also writes
        /// each setting's type, default value and acceptable range as comment lines.
        /// </summary>
        private void Save()
        {
            var text = new StringBuilder();
            var sections = new List<string>();
            foreach (ConfigEntryBase entry in _entries)
                if (!sections.Contains(entry.Section)) sections.Add(entry.Section);

            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]");
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (entry.Section != section) continue;
                    text.AppendLine();
                    foreach (string line in entry.Description.Description.Split('\n'))
                        text.Append("## ").AppendLine(line);
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
                }
                text.AppendLine();
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal abstract string GetSerializedValue();

        internal abstract void SetSerializedValue(string text);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;

        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            _value = Held(defaultValue);
        }

        public T Value
        {
            get => _value;
            // Setting a value here raises SettingChanged but never writes the file, unlike
            // BepInEx, which saves the file on each change while SaveOnConfigSet is on, as it is
            // by default.
            set
            {
                T held = Held(value);
                if (EqualityComparer<T>.Default.Equals(held, _value)) return;
                _value = held;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Held(T value)
        {
            AcceptableValueBase range = Description?.AcceptableValues;
            return range == null ? value : (T)range.Clamp(value);
        }

        internal override string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture);

        // Text that does not parse leaves the entry as it was.
        internal override void SetSerializedValue(string text)
        {
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
            catch (OverflowException) { }
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Nothing checks that the minimum is below the maximum, unlike BepInEx, which throws
        /// ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }
}
