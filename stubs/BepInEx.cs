// Stand-in for the BepInEx plug-in loader: the plug-in base class with its logger, config file and
// plug-in info, the attributes a plug-in carries, and the config folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }
    /// <summary>
    /// The minimum version given here is dropped in this stub; BepInEx keeps it on the attribute
    /// and checks it when loading plug-ins.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute { public string DependencyGUID { get; } public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; } }

    public static class Paths { public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
    public sealed class PluginInfo { public BepInPlugin Metadata { get; internal set; } public string Location { get; internal set; } }

    /// <summary>What the loader gives a plug-in when it adds it: its logger, its config file and its info.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// This stub writes each line straight to the console; BepInEx hands log events to its
        /// registered listeners instead.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file: "[Section]" headers and "Key = value" lines, the default written where none is set.</summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> m_values = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq && eq > 0) m_values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (m_values.TryGetValue(section + "." + key, out var text)) return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) };
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.AppendAllText(ConfigFilePath, $"[{section}]\n\n## {description}\n{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}\n\n");
            m_values[section + "." + key] = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
    /// <summary>
    /// Setting Value here changes only this object: the stub neither saves the file nor raises a
    /// change event, as the BepInEx entry does.
    /// </summary>
    public sealed class ConfigEntry<T> { public T Value { get; set; } }
}
