// Stand-in for BepInEx: the plugin attribute, the plugin base class, the config file, the log source and a loader.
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

    /// <summary>Folders the host sets before loading plugins.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    /// <summary>Like BepInEx, a plugin's log source and config file exist before its Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Info here is the BepInPlugin attribute itself, whereas in BepInEx it is a PluginInfo
        /// that carries that attribute as its Metadata.
        /// </summary>
        public BepInPlugin Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), Info);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Adds every [BepInPlugin] class of an assembly to one kept GameObject, as BepInEx's chainloader does.</summary>
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        public static void LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static TextWriter Output = Console.Out;
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            // Unlike BepInEx, whose log sources pass messages to registered log listeners, this
            // one writes directly to the static Output writer as "[Level  :Source] message".
            Output.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract Type SettingType { get; }
        internal object DefaultValue;

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value)
        {
            // Convert.ChangeType handles only IConvertible targets, so enum settings, which
            // BepInEx parses, fail here. Text that does not convert leaves the value unchanged
            // with no message, where BepInEx logs a warning.
            try { BoxedValue = Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal override Type SettingType => typeof(T);
    }

    /// <summary>
    /// A BepInEx-style .cfg: "[Section]", "## description", "key = value". A value already in the
    /// file wins over the default; entries in the file that nothing bound are kept on save.
    /// </summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> orphans = new Dictionary<string, string>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            this.owner = owner;
            Reload();
        }

        public ConfigEntryBase this[string section, string key] => entries.Find(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (this[section, key] is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(entry);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (orphans.TryGetValue(section + "\n" + key, out string text))
            {
                orphans.Remove(section + "\n" + key);
                entry.SetSerializedValue(text);
            }
            SaveOnConfigSet = save;
            Save();
            return entry;
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = this[section, key];
                if (entry != null) entry.SetSerializedValue(value); else orphans[section + "\n" + key] = value;
            }
        }

        public void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (ConfigEntryBase entry in entries)
            {
                string text = "## " + entry.Description + Environment.NewLine
                    + "# Setting type: " + entry.SettingType.Name + Environment.NewLine
                    + "# Default value: " + Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture) + Environment.NewLine
                    + entry.Key + " = " + entry.GetSerializedValue() + Environment.NewLine;
                Lines(sections, entry.Section).Add(text);
            }
            foreach (KeyValuePair<string, string> orphan in orphans)
            {
                string[] parts = orphan.Key.Split('\n');
                Lines(sections, parts[0]).Add(parts[1] + " = " + orphan.Value + Environment.NewLine);
            }
            var builder = new StringBuilder();
            builder.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
            builder.AppendLine("## Plugin GUID: " + owner.GUID);
            foreach (KeyValuePair<string, List<string>> section in sections)
            {
                builder.AppendLine().AppendLine("[" + section.Key + "]");
                foreach (string text in section.Value) builder.AppendLine().Append(text);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, builder.ToString());
        }

        private static List<string> Lines(SortedDictionary<string, List<string>> sections, string section)
        {
            if (!sections.TryGetValue(section, out List<string> lines)) sections[section] = lines = new List<string>();
            return lines;
        }
    }
}
