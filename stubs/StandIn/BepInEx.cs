// Stands in for the BepInEx mod loader: BaseUnityPlugin, BepInPlugin, PluginInfo, Paths (BepInEx), the .cfg
// settings file (BepInEx.Configuration), log sources (BepInEx.Logging) and the plug-in list (BepInEx.Bootstrap).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub drops the version argument, where BepInEx keeps it as a Version property of
        /// the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        static string _root;
        // The folder standing for the game's BepInEx folder; config/ and cache/ are made under it.
        public static void SetRoot(string folder)
        {
            _root = Path.GetFullPath(folder);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(CachePath);
        }
        static string Root
        {
            // When no root was set, this stub falls back to a folder under the system temp path,
            // where BepInEx takes these paths from the game's install folder.
            get { if (_root == null) SetRoot(Path.Combine(Path.GetTempPath(), "StandIn", "BepInEx")); return _root; }
        }
        public static string ConfigPath => Path.Combine(Root, "config");
        public static string CachePath => Path.Combine(Root, "cache");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without BepInPlugin fails here with a null reference on meta, where
            // BepInEx throws an error naming the missing attribute.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            // Not written until a setting is bound, so a first start finds no settings file yet.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Starts empty in this stub, where the BepInEx chainloader fills it with each loaded
        /// plug-in.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        // Every log line goes through here; the host may replace it to redirect or capture the lines.
        public static Action<string> Write = Console.WriteLine;
        static readonly object Gate = new object();
        internal static void Line(string level, string source, object data) { lock (Gate) Write("[" + level + ": " + source + "] " + data); }
    }

    public class ManualLogSource
    {
        readonly string SourceName;
        internal ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Logger.Line("Info", SourceName, data);
        public void LogWarning(object data) => Logger.Line("Warning", SourceName, data);
        public void LogError(object data) => Logger.Line("Error", SourceName, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other is object && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 397 ^ (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must be at least minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        T MinValue { get; }
        T MaxValue { get; }
        internal override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        internal override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description;
        }
        internal ConfigFile ConfigFile { get; }
        internal ConfigDefinition Definition { get; }
        internal ConfigDescription Description { get; }
        internal Type SettingType { get; }
        internal abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => ToText(BoxedValue);
        internal void SetSerializedValue(string value)
        {
            try { BoxedValue = FromText(value, SettingType); }
            catch (Exception e) { ConfigFile.Log("setting " + Definition + " keeps its value, \"" + value + "\" is not a " + SettingType.Name + ": " + e.Message); }
        }
        protected internal object ClampValue(object value) =>
            Description.AcceptableValues != null && !Description.AcceptableValues.IsValid(value) ? Description.AcceptableValues.Clamp(value) : value;

        internal static string ToText(object value) =>
            value is bool b ? (b ? "true" : "false") : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            // Conversion goes through Convert.ChangeType, not BepInEx's TOML type converter, so
            // types that converter knows, such as Vector3 or colours, fail here and the setting
            // keeps its value.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), description)
        {
            _value = (T)ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }
        internal override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly object _ioLock = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        bool _loading;

        // Reads the file if it exists.
        internal ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        // Values in the file whose setting is not bound (yet); written back on Save.
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));
        /// <summary>
        /// No check is made that T can be turned into text, where BepInEx throws ArgumentException
        /// for a type its converter doesn't know.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var configDefinition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    _loading = true;
                    try { entry.SetSerializedValue(text); }
                    finally { _loading = false; }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                _loading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (_entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[def] = value;
                    }
                }
                finally { _loading = false; }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                var values = new SortedDictionary<string, List<(string Key, string Text)>>(StringComparer.Ordinal);
                void Add(ConfigDefinition d, string text)
                {
                    if (!values.TryGetValue(d.Section, out var list)) values[d.Section] = list = new List<(string, string)>();
                    list.Add((d.Key, text));
                }
                foreach (var e in _entries.Values)
                {
                    var sb = new StringBuilder();
                    // This stub writes only the description as comment lines, where BepInEx also
                    // writes a header naming the plug-in and, per setting, its type, default value
                    // and acceptable range.
                    foreach (string l in e.Description.Description.Split('\n')) if (l.Trim().Length > 0) sb.Append("# ").Append(l.Trim()).Append('\n');
                    Add(e.Definition, sb + e.Definition.Key + " = " + e.GetSerializedValue());
                }
                foreach (var o in OrphanedEntries) Add(o.Key, o.Key.Key + " = " + o.Value);
                var text = new StringBuilder();
                foreach (var s in values)
                {
                    text.Append('[').Append(s.Key).Append("]\n\n");
                    foreach (var e in s.Value.OrderBy(v => v.Key, StringComparer.Ordinal)) text.Append(e.Text).Append("\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet && !_loading) Save(); }
        internal void Log(string message) => Logger.Line("Warning", "BepInEx", message);
    }
}
