// Stand-in for the BepInEx loader's classes that the plug-in uses: BaseUnityPlugin (Logger, Config),
// the plug-in attributes, a ConfigFile that reads and writes a real .cfg file, and a log source
// that writes to standard error.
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
    public sealed class BepInPlugin : Attribute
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
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>The loader's folders; the loader's host sets them before it creates plug-ins.</summary>
    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without a BepInPlugin attribute fails here with a
            // NullReferenceException, since info is null; BepInEx instead refuses such a class
            // with an InvalidOperationException.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// In this stub, every level goes only to standard error; BepInEx instead hands messages to
        /// its log listeners, such as its console and log file.
        /// </summary>
        private void Write(string level, object data) => Console.Error.WriteLine($"[{level,-7}:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; set; }
        internal abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            _file = file;
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                // This stub saves on every set, even when the value is unchanged; BepInEx skips an
                // unchanged value and raises SettingChanged on a real change, an event this stub
                // does not have.
                if (_file.SaveOnConfigSet)
                    _file.Save();
            }
        }

        internal override string Text
        {
            get => Convert.ToString(_value, CultureInfo.InvariantCulture);
            set => _value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        internal override string DefaultText => Convert.ToString(DefaultValue, CultureInfo.InvariantCulture);
    }

    /// <summary>A .cfg file of [Section] headers and "Key = value" lines, with each entry's
    /// description and default written above it. Values for entries not bound yet are kept.</summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line.Substring(1, line.Length - 2);
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                    {
                        int split = line.IndexOf('=');
                        _read[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                    }
                }
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue)
            {
                Section = section,
                Key = key,
                Description = description
            };
            if (_read.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    entry.Text = text;
                }
                catch (FormatException)
                {
                }
            }
            // Binding the same section and key twice adds a second entry in this stub; BepInEx
            // returns the entry that is already bound.
            _entries.Add(entry);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in _entries)
                _read[entry.Section + "\n" + entry.Key] = entry.Text;

            List<string> lines = new List<string>();
            foreach (IGrouping<string, KeyValuePair<string, string>> section in _read.GroupBy(p => p.Key.Split('\n')[0]).OrderBy(g => g.Key))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add(string.Empty);
                foreach (KeyValuePair<string, string> pair in section)
                {
                    string key = pair.Key.Split('\n')[1];
                    ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Section == section.Key && e.Key == key);
                    if (entry != null)
                    {
                        lines.Add("## " + entry.Description);
                        lines.Add("# Default value: " + entry.DefaultText);
                    }
                    lines.Add(key + " = " + pair.Value);
                    lines.Add(string.Empty);
                }
            }

            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
