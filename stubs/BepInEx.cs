// Stand-in for the BepInEx mod loader: plug-in attributes, BaseUnityPlugin, the config file, the
// log source and the chainloader. Only the members the plug-in and the host call.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped, so no dependency is recorded or checked; BepInEx keeps the
        /// GUID and flags, and its chainloader skips a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// A settable relative path in this stub, which the host points elsewhere; in BepInEx the
        /// config path is a read-only property under the game's folder.
        /// </summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; internal set; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        // Every [BepInPlugin] class of the assemblies is recorded first, then each is created on
        // its own GameObject (which runs its Awake).
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            PluginInfos.Clear();
            var types = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            foreach (var type in types)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
            }

            foreach (var type in types)
            {
                new GameObject(type.GetCustomAttribute<BepInPlugin>().Name).AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// A plain sequential enum here; BepInEx's LogLevel is a flags enum with None and All as well.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }

        // Every log line goes here; the host prints it.
        public static Action<string> Output = Console.WriteLine;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Output($"[{level,-7}:{SourceName}] {data}");
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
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
        /// There is no check here that the minimum lies below the maximum, where BepInEx throws an
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public string GetSerializedValue()
        {
            return BoxedValue switch
            {
                float f => f.ToString(CultureInfo.InvariantCulture),
                bool b => b ? "true" : "false",
                _ => BoxedValue?.ToString() ?? ""
            };
        }

        /// <summary>
        /// Bad text throws from here, as does any type not listed; BepInEx converts through its
        /// TOML converters and logs a warning instead of throwing.
        /// </summary>
        public void SetSerializedValue(string text)
        {
            text = text.Trim();
            var type = SettingType;
            if (type == typeof(string)) BoxedValue = text;
            else if (type == typeof(bool)) BoxedValue = bool.Parse(text);
            else if (type == typeof(float)) BoxedValue = float.Parse(text, CultureInfo.InvariantCulture);
            else if (type == typeof(int)) BoxedValue = int.Parse(text, CultureInfo.InvariantCulture);
            else if (type.IsEnum) BoxedValue = Enum.Parse(type, text, true);
            else if (type == typeof(KeyboardShortcut)) BoxedValue = KeyboardShortcut.Deserialize(text);
            else throw new NotSupportedException("No conversion for " + type);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                var clamped = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                // Saving is all that follows a change; BepInEx also raises SettingChanged on the
                // entry and on the file, an event this stub does not have.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    // A file of "[Section]" headers and "Key = value" lines, written back whenever a value changes.
    public class ConfigFile
    {
        // Both keyed by (section, key); entries keep the order they were bound in.
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    saved[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            entries[(section, key)] = entry;
            if (saved.TryGetValue((section, key), out var text))
            {
                try { entry.SetSerializedValue(text); }
                catch (Exception) { }
            }

            Save();
            return entry;
        }

        /// <summary>
        /// Writes only a description line and the value for each entry; BepInEx also writes the
        /// setting type, default value and acceptable range as comment lines.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            foreach (var group in entries.Values.GroupBy(e => e.Definition.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description?.Description?.Replace("\n", " "));
                    lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                }

                lines.Add("");
            }

            // Values read from the file that no entry has bound yet are kept.
            foreach (var pair in saved.Where(p => !entries.ContainsKey(p.Key)))
                lines.AddRange(new[] { "[" + pair.Key.Item1 + "]", pair.Key.Item2 + " = " + pair.Value, "" });

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        // True on the frame the main key went down while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        // True while the main key and every modifier are held.
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// A key name that is not a KeyCode throws here; BepInEx logs the error and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0 && k != "Not set")
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) =>
            obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
