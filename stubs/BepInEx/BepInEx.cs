// Stand-in for BepInEx, the plug-in loader the game runs under: the plug-in base class and
// its attributes, the log, the paths, the loaded plug-in list and .cfg config files. Only
// the members this plug-in calls; the host example plays BepInEx's part in starting it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is kept as the given string in this stub; BepInEx parses it into a
        /// System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>Where BepInEx keeps things; the host may point them elsewhere.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; set; } = Path.Combine(BepInExRootPath, "plugins");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>A plug-in: its config file and log are made as BepInEx makes them, from its BepInPlugin.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without BepInPlugin fails here with a null reference, where BepInEx
            // throws its own error naming the missing metadata.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            // This stub registers each plug-in in PluginInfos from its own constructor; in BepInEx
            // the chainloader fills that list as it loads plug-ins.
            Chainloader.PluginInfos[meta.GUID] = Info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string name) => SourceName = name;
        public string SourceName { get; }
        /// <summary>
        /// Lines go straight to Engine.Print here, while BepInEx's log source raises an event that
        /// its log listeners pick up.
        /// </summary>
        void Write(string level, object data) => Engine.Print($"[{level,-7}:{SourceName,10}] {data}");
        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts a minimum above the maximum; BepInEx's constructor throws for that.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are ignored in this stub, unlike BepInEx, which keeps them in Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;
        public KeyCode MainKey { get; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey == KeyCode.None ? "" : MainKey.ToString();
        /// <summary>
        /// Only a single key is read here, and case matters; BepInEx also reads modifier keys
        /// joined with "+", and IsDown checks that they are held.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text) =>
            new(Enum.TryParse(text.Trim(), out KeyCode k) ? k : KeyCode.None);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        public object DefaultValue { get; internal set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        public override Type SettingType => typeof(T);
        public T Value
        {
            get => value;
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                file.Save();
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
        internal void Load(T v) => value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    /// <summary>A .cfg file: [section] headers, "## description" comments and "Key = value" lines,
    /// read when opened, kept for keys not yet bound, and written again on each bind and change.</summary>
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line[..eq].Trim(), text = line[(eq + 1)..].Trim();
                var entry = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry == null) orphans[(section, key)] = text;
                else if (TryRead(text, entry.SettingType, out object v)) entry.BoxedValue = v;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A key already bound with another type gets a second entry in this stub, where
            // BepInEx's cast of the existing entry throws.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> had) return had;
            var entry = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.Load(defaultValue);
            if (orphans.Remove((section, key), out string text) && TryRead(text, typeof(T), out object v)) entry.Load((T)v);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object v) => v switch
        {
            bool b => b ? "true" : "false",
            IFormattable f when v is not Enum => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? "",
        };

        static bool TryRead(string text, Type kind, out object value)
        {
            value = null;
            try
            {
                if (kind == typeof(string)) value = text;
                else if (kind == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else if (kind.IsEnum) value = Enum.Parse(kind, text, true);
                else value = Convert.ChangeType(text, kind, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description))
                        foreach (string l in e.Description.Description.Split('\n')) sb.Append("## ").AppendLine(l);
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    sb.Append("# Default value: ").AppendLine(Write(e.DefaultValue));
                    if (e.Description?.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.Append(e.Key).Append(" = ").AppendLine(Write(e.BoxedValue)).AppendLine();
                }
            }
            foreach (var ((section, key), text) in orphans) sb.Append('[').Append(section).AppendLine("]").Append(key).Append(" = ").AppendLine(text).AppendLine();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
