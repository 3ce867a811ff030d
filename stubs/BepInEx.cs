// Stand-in for the mod loader (BepInEx), not the real one: the plugin attribute, the plugin base
// class with its logger and its config file. Settings are read from BepInEx/config/<Guid>.cfg
// under the working folder ("[Section]" lines, then "Key = value"; bool, int, float, and Color as
// RRGGBBAA hex); a setting the file does not set keeps its default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        /// <summary>
        /// Only reads the file. BepInEx also writes every bound setting, with its default and
        /// description, back to the file, but nothing here creates or saves it.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#"))
                    m_values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call makes a new entry. BepInEx instead returns the entry already bound under the
        /// same section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(description, defaultValue);
            if (m_values.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    entry.Value = (T)Parse(text, typeof(T));
                }
                catch (FormatException)
                {
                    // An unreadable value keeps the default.
                }
            }
            return entry;
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(Color))
            {
                uint rgba = uint.Parse(text.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return new Color((rgba >> 24) / 255f, ((rgba >> 16) & 0xFF) / 255f, ((rgba >> 8) & 0xFF) / 255f, (rgba & 0xFF) / 255f);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check on the two bounds, whereas BepInEx's range throws when the minimum is
        /// above the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public class ConfigEntry<T>
    {
        private T m_value;

        public ConfigEntry(ConfigDescription description, T defaultValue)
        {
            Description = description;
            Value = defaultValue;
        }

        public ConfigDescription Description { get; }

        // A ranged setting is limited to its range.
        public T Value
        {
            get => m_value;
            // Setting a value raises no SettingChanged event here, unlike BepInEx.
            set => m_value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }
}
