// Stand-in for the BepInEx 5 loader (assembly BepInEx): the plugin base class, its attributes, the
// loader's paths, configuration files and log sources. The host sets Paths before any plugin starts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string PluginPath { get; set; }

        public static string ManagedPath { get; set; }

        public static string BepInExAssemblyDirectory { get; set; }

        public static string ConfigPath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// This stub drops the Flags argument, unlike BepInEx, which keeps it in a Flags property
        /// of the attribute.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    // A .cfg file: [Section] headers, "Key = value" lines and "#" comments. A setting the file lacks
    // is written to it with its default.
    public class ConfigFile
    {
        private readonly FileIniDataParser _parser = new FileIniDataParser();
        private readonly string _path;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            _parser.Parser.Configuration.CommentString = "#";
            if (saveOnInit && !File.Exists(configPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                File.WriteAllText(configPath, string.Empty);
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            IniData data = File.Exists(_path) ? _parser.ReadFile(_path) : new IniData();
            string stored = data[section][key];
            if (stored != null)
                return new ConfigEntry<T>((T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture));

            data.Sections.AddSection(section);
            string text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            if (defaultValue is bool) text = text.ToLowerInvariant();
            data[section].AddKey(key, text);
            data[section].GetKeyData(key).Comments = new List<string> { " " + description, " Default value: " + text };
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            _parser.WriteFile(_path, data);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Setting Value here only changes this object, unlike BepInEx, whose setter raises
        /// SettingChanged and saves the file when SaveOnConfigSet is on. Each Bind call here also
        /// creates a new entry, where BepInEx returns the same one.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    // One line per message on the console: "[Level:Source] message".
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + _sourceName + "] " + data);
    }
}
