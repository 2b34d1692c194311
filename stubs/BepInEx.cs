// Stand-in for the plugin loader (BepInEx): the plugin attributes and base class, the config
// folder, the loaded-plugin list, a config file that writes <config>/<guid>.cfg and reads back the
// bool settings a user edits there, and a log source that prints.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute { public BepInDependency(string DependencyGUID, string MinimumVersion) { } }

    public static class Paths { public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config"); }

    public sealed class PluginInfo { public BepInPlugin Metadata { get; set; } public BaseUnityPlugin Instance { get; set; } }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader { public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>(); }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The acceptable values are dropped here, while BepInEx keeps them on the description and
        /// checks values against them.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; Tags = tags; }
        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        public ConfigDescription Description { get; internal set; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// This is a plain property here: setting Value neither raises SettingChanged nor saves the
        /// file, as BepInEx does.
        /// </summary>
        public T Value { get; set; }
        internal override string Text => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> saved = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>
        /// saveOnInit is ignored; the file is first written by Bind.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('=')) saved[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>A bool that the file already holds is read back; every entry is then written out.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            // Settings of other types keep their default here, whereas BepInEx reads back every
            // type it can convert.
            if (defaultValue is bool && saved.TryGetValue(section + "." + key, out string text) && bool.TryParse(text, out bool value)) entry.Value = (T)(object)value;
            entries.Add(entry);
            Save();
            return entry;
        }
        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase entry in group.OrderBy(e => e.Key, StringComparer.Ordinal))
                    lines.AddRange(new[] { "", "## " + entry.Description.Description, entry.Key + " = " + entry.Text });
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }

    public struct KeyboardShortcut
    {
        /// <summary>
        /// Only one key here; BepInEx shortcuts also take modifier keys that must be held.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;
        public KeyCode MainKey { get; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }
}
