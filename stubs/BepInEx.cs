// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class and its config
// file, BepInEx/config/<guid>.cfg under the current folder, read for real. A key that the file lacks
// is written to it with its default value, as the loader does.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        /// <summary>
        /// The name and version are dropped here, unlike BepInEx's attribute, which keeps them as
        /// Name and Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        public ConfigFile(string path) { _path = path; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null;
            if (File.Exists(_path))
                foreach (string raw in File.ReadAllLines(_path))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2).Trim();
                    else if (current == section && equals > 0 && !line.StartsWith("#") && line.Substring(0, equals).Trim() == key)
                        return new ConfigEntry<T>((T)Convert.ChangeType(line.Substring(equals + 1).Trim(), typeof(T), CultureInfo.InvariantCulture));
                }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            // Each new key is appended with its own section header, unlike BepInEx, which rewrites
            // the whole file grouped by section.
            File.AppendAllText(_path, string.Format(CultureInfo.InvariantCulture, "[{0}]\n\n## {1}\n# Default value: {2}\n{3} = {2}\n\n", section, description, defaultValue, key));
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Value is read-only here, unlike BepInEx, where setting it saves and raises
        /// SettingChanged.
        /// </summary>
        public T Value { get; }
        internal ConfigEntry(T value) { Value = value; }
    }
}
