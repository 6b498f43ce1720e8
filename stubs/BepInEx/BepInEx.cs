// Stand-in for BepInEx 5: the plugin attribute and base class, configuration files and entries, log sources,
// and the chainloader that puts every plugin of the plugins folder on one GameObject.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "BepInEx/config";
        public static string PluginPath { get; set; } = "BepInEx/plugins";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }

    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds every BepInPlugin class of the folder's assemblies to the manager GameObject.</summary>
        public static void Start(string pluginPath)
        {
            var log = new ManualLogSource("BepInEx");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            foreach (string file in Directory.GetFiles(pluginPath, "*.dll", SearchOption.AllDirectories))
            {
                // Plugins are added in the order their files and types are found, one component
                // per class. BepInEx's chainloader sorts plugins by dependency and skips duplicate
                // GUIDs; this stub does neither.
                foreach (Type type in Assembly.LoadFrom(file).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    ManagerObject.AddComponent(type);
                }
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file of [Section] headers and "Key = value" lines; values are read at Bind and written on change.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
            {
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        _saved[section + "." + line.Substring(0, eq).Trim()] = Unescape(line.Substring(eq + 1).Trim());
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            // Binding a key a second time creates a new entry that replaces the first one in
            // _entries. BepInEx instead returns the entry that is already bound.
            if (_saved.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    entry.SetSilently((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text));
                }
                catch (Exception)
                {
                }
            }
            _entries[section + "." + key] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (var group in _entries.Values.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    lines.Add("");
                    if (e.Description != null) lines.Add("## " + e.Description);
                    lines.Add(e.Key + " = " + Escape(e.BoxedValue));
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private static string Escape(object value)
            => (value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture))
                .Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string text) => text.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _value = defaultValue;
        }

        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            set
            {
                // A changed value only triggers a save here. BepInEx's ConfigEntry also raises
                // SettingChanged, which this stub never does.
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                _file.Save();
            }
        }

        internal void SetSilently(T value) => _value = value;
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// These values run in plain sequence. BepInEx's LogLevel is a flags enum that also has None
    /// and All.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    /// <summary>Writes each line to the console with its level and source, as BepInEx's console does.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Writes each line straight to the console. BepInEx's ManualLogSource instead raises
        /// LogEvent and leaves the writing to the registered listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
