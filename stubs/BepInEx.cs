// Stand-in for BepInEx, the mod loader that starts each mod inside the game; no registry serves it.
// Only the members that Belriro.Common calls, plus Chainloader.LoadPlugin, which the host part
// calls to load a plugin the way the loader does. Config files are kept beside the program, in
// BepInEx/config/<plugin GUID>.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        internal static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>() ??
                           throw new InvalidOperationException($"{GetType().Name} has no BepInPlugin attribute");
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info : new PluginInfo { Metadata = metadata };
            Config = new Configuration.ConfigFile(Path.Combine(ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject _managerObject;

        /// <summary>The loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Host side: records the plugin's info, then adds it to the loader's object, which runs its Awake.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            if (_managerObject == null) _managerObject = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)_managerObject.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public static class Logger
    {
        /// <summary>The registered sources; a source that is removed from here logs nothing more.</summary>
        public static ICollection<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // This stub writes straight to the console. BepInEx instead raises the source's log
            // event and lets its registered listeners write the line.
            if (Logger.Sources.Contains(this)) Console.WriteLine($"[{level}: {SourceName}] {data}");
        }

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>One plugin's settings: "[Section]" headers and "Key = value" lines; saved whenever an entry is bound or set.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _fromFile = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(_path))
            {
                var section = string.Empty;
                foreach (var line in File.ReadAllLines(_path).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                        _fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        /// <summary>Returns the entry already bound under this section and key, else binds one from the file or the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            ConfigEntry<T> entry;
            lock (_entries)
            {
                // If the existing entry has another type, "as" gives null here and a second entry
                // is bound under the same section and key. BepInEx instead casts the existing
                // entry and throws.
                entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key) as ConfigEntry<T>;
                if (entry != null) return entry;
                entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                if (_fromFile.TryGetValue((section, key), out var text) && ConfigEntry<T>.TryParse(text, out var value)) entry.SetSilently(value);
                _entries.Add(entry);
            }
            Save();
            return entry;
        }

        internal void Save()
        {
            lock (_entries)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var lines = new List<string>();
                // This stub writes only entries that have been bound, so keys read from the file
                // but never bound are dropped on save. BepInEx keeps such orphaned entries and
                // writes them back.
                foreach (var group in _entries.GroupBy(e => e.Section))
                {
                    lines.Add($"[{group.Key}]");
                    lines.Add(string.Empty);
                    foreach (var entry in group)
                    {
                        if (!string.IsNullOrEmpty(entry.Description)) lines.Add("## " + entry.Description);
                        lines.Add($"{entry.Key} = {entry.ValueText}");
                        lines.Add(string.Empty);
                    }
                }
                File.WriteAllLines(_path, lines);
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section { get; init; }
        internal string Key { get; init; }
        internal string Description { get; init; }
        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            _value = defaultValue;
            Section = section;
            Key = key;
            Description = description;
        }

        /// <summary>Setting the value saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override string ValueText => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);

        internal void SetSilently(T value) => _value = value;

        internal static bool TryParse(string text, out T value)
        {
            try
            {
                value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException or OverflowException)
            {
                value = default;
                return false;
            }
        }
    }
}
