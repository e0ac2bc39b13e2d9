// Stand-in for the part of BepInEx, the plug-in loader, that the plug-in calls. BepInEx cannot be
// had here; this gives a plug-in its config file and its log as the loader does.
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
        /// <summary>
        /// Version is dropped in this stub, unlike BepInEx, where BepInPlugin parses it into a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; private set; }

        public string Name { get; private set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; private set; }

        public ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            // A missing file leaves every setting at its default.
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf('=');
                if (equals > 0) m_values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Section and description are ignored here, so equal keys in different sections collide.
        /// Nothing is written back, unlike BepInEx, which saves bound defaults to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            T value = m_values.TryGetValue(key, out text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            return new ConfigEntry<T>(value);
        }
    }

    public class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_name;

        public ManualLogSource(string sourceName)
        {
            m_name = sourceName;
        }

        public void LogInfo(object data) { Write("Info   ", data); }

        public void LogWarning(object data) { Write("Warning", data); }

        public void LogError(object data) { Write("Error  ", data); }

        private void Write(string level, object data)
        {
            System.Console.WriteLine("[" + level + ":" + m_name + "] " + data);
        }
    }
}
