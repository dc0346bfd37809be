// Stand-in for BepInEx 5, written for this project: plug-in attributes, BaseUnityPlugin with its Config
// and Logger, a ConfigFile that reads and writes a real <GUID>.cfg, and a log source that prints lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// Folder of the .cfg files; the host sets it (BepInEx/config under the game folder).
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;

        /// <summary>
        /// Throws when the class lacks BepInPlugin. Config and Logger here are created lazily on
        /// first use, whereas BepInEx creates both in the BaseUnityPlugin constructor.
        /// </summary>
        private BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");

        /// <summary>
        /// Passes true for saveOnInit, so a missing .cfg is written as soon as Config is first
        /// read. BepInEx passes false here.
        /// </summary>
        public ConfigFile Config => _config ?? (_config = new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), true, Metadata));
        protected ManualLogSource Logger => _logger ?? (_logger = new ManualLogSource(Metadata.Name));
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Writes every level straight to the console. BepInEx instead raises a log event that its
        /// registered listeners filter and write.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogFatal(object data) => Write("Fatal", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, string description, object defaultValue)
        {
            ConfigFile = file; Section = section; Key = key; Description = description; DefaultValue = defaultValue;
        }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }
        internal abstract Type SettingType { get; }
        internal abstract void SetSerializedValue(string text);

        internal static string Serialize(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description, defaultValue) { _value = defaultValue; }

        public T Value
        {
            get => _value;
            set
            {
                // No SettingChanged event exists or is raised here, unlike BepInEx. Only the save
                // on set is kept.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue => _value;
        internal override Type SettingType => typeof(T);

        internal override void SetSerializedValue(string text)
        {
            try
            {
                Type t = typeof(T);
                _value = t.IsEnum ? (T)Enum.Parse(t, text.Trim(), true) : (T)Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Console.WriteLine("[Warning:BepInEx] Config value of setting \"" + Section + "." + Key + "\" could not be parsed and will be ignored. Reason: bad value \"" + text + "\"");
            }
        }
    }

    /// A .cfg file of [Section] headers and "Key = Value" lines, with "##" descriptions.
    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            Reload();
            if (saveOnInit && !File.Exists(configPath)) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_orphans.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text);
                _orphans.Remove((section, key));
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null) entry.SetSerializedValue(value); else _orphans[(section, key)] = value;
            }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                sb.AppendLine();
            }
            var sections = _entries.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (ConfigEntryBase e in _entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(e.Description)) sb.AppendLine("## " + e.Description.Replace("\n", "\n## "));
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigEntryBase.Serialize(e.DefaultValue));
                    sb.AppendLine(e.Key + " = " + ConfigEntryBase.Serialize(e.BoxedValue));
                    sb.AppendLine();
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Item1 == section))
                {
                    sb.AppendLine(orphan.Key.Item2 + " = " + orphan.Value);
                    sb.AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
