// Stand-in for the modding loader: the plug-in attribute and base class, a settings file that
// keeps each bound entry with its default and description and reads back edited values, and a
// log source that writes its lines to the console.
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
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    public static class Paths
    {
        /// <summary>Folder of the settings files; the loader sets it before it loads plug-ins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object DefaultValue;
        internal abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it: no SettingChanged event is raised and the file is not
        /// saved, unlike BepInEx, whose ConfigEntry raises SettingChanged on a set and whose
        /// ConfigFile then saves while SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
        internal override object Boxed => Value;
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) { if (saveOnInit) Save(); return; }
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>Returns the entry already bound under section and key, or binds a new one with
        /// the value from the file when it reads as a T, else the default; then saves the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var old = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (read.TryGetValue(section + "." + key, out string s))
                try { entry.Value = (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        private static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using (var w = new StreamWriter(ConfigFilePath))
                foreach (var group in entries.GroupBy(e => e.Section))
                {
                    w.WriteLine("[" + group.Key + "]");
                    foreach (var e in group)
                    {
                        w.WriteLine();
                        w.WriteLine("## " + e.Description);
                        w.WriteLine("# Setting type: " + e.DefaultValue.GetType().Name);
                        w.WriteLine("# Default value: " + Text(e.DefaultValue));
                        w.WriteLine(e.Key + " = " + Text(e.Boxed));
                    }
                    w.WriteLine();
                }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
    }
}
