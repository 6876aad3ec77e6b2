// Stand-in for the BepInEx mod loader, which can't be had here: only the members that the plug-in
// and the example use. The config file and the log do their real work on disk and on the console.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public static class Paths
    {
        /// <summary>
        /// The config folder; the host sets it before it creates a plug-in.
        /// </summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// An ini-style file: "[section]" lines, then "key = value" lines, "#" for comments.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        /// <summary>
        /// Values read from the file, by "section.key".
        /// </summary>
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        /// <summary>
        /// Bound entries in binding order: section, key, description and the value as text.
        /// </summary>
        readonly List<string[]> bound = new List<string[]>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq >= 0)
                    stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            string text;
            // Enum values go by name, everything else by the invariant culture.
            if (stored.TryGetValue(section + "." + key, out text))
                entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text)
                                               : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            bound.Add(new[] { section, key, description, Convert.ToString(entry.Value, CultureInfo.InvariantCulture) });
            Save();
            return entry;
        }

        void Save()
        {
            List<string> lines = new List<string>();
            foreach (IGrouping<string, string[]> section in bound.GroupBy(b => b[0]))
            {
                lines.Add("[" + section.Key + "]");
                foreach (string[] b in section)
                {
                    lines.Add("");
                    lines.Add("# " + b[2]);
                    lines.Add(b[1] + " = " + b[3]);
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info] " + SourceName + ": " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning] " + SourceName + ": " + data);
        }
    }
}
