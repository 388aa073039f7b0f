// Stand-in for BepInEx (the plug-in loader), written for this project: only what the plug-in uses.
// Logs go to standard output; Config.Bind reads and writes BepInEx/config/<GUID>.cfg under the current directory.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without a BepInPlugin attribute gets metadata built from its type
            // names in this stub, unlike BepInEx, which throws InvalidOperationException for such
            // a class.
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"), false, meta);
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Nothing in this stub adds to this dictionary, unlike BepInEx, whose chainloader puts an
        /// entry here for each loaded plug-in.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, string description, object defaultValue)
        { ConfigFile = file; Section = section; Key = key; Description = description; DefaultValue = defaultValue; }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }
        public abstract Type SettingType { get; }
        internal string Serialized() => TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(BoxedValue);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description, defaultValue) { value = defaultValue; }
        public T Value
        {
            get => value;
            // Every assignment saves the whole file in this stub, even when the value is
            // unchanged, and no SettingChanged event is raised, unlike BepInEx, which returns
            // early on an equal value and raises SettingChanged.
            set { this.value = value; ConfigFile.Save(); }
        }
        internal void Load(T v) => value = v;
        public override object BoxedValue => value;
        public override Type SettingType => typeof(T);
    }

    // An INI-like file: "[Section]" lines, then "Key = Value" lines; "#" starts a comment.
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            Reload();
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(entry);
            if (fileValues.TryGetValue((section, key), out var text))
            {
                try { entry.Load((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)); }
                catch (Exception) { }
            }
            else Save();
            return entry;
        }

        /// <summary>
        /// Only the raw text is reread in this stub, so entries already bound keep their values,
        /// unlike BepInEx, whose Reload writes the reread values into them.
        /// </summary>
        public void Reload()
        {
            fileValues.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            foreach (var e in entries) fileValues[(e.Section, e.Key)] = e.Serialized();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            if (owner != null) w.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}");
            foreach (var group in fileValues.GroupBy(kv => kv.Key.Item1))
            {
                w.WriteLine();
                w.WriteLine($"[{group.Key}]");
                foreach (var kv in group)
                {
                    var e = entries.FirstOrDefault(x => x.Section == kv.Key.Item1 && x.Key == kv.Key.Item2);
                    w.WriteLine();
                    if (!string.IsNullOrEmpty(e?.Description)) w.WriteLine("## " + e.Description.Replace("\n", "\n## "));
                    if (e != null) w.WriteLine($"# Setting type: {e.SettingType.Name}\n# Default value: {TypeDescriptor.GetConverter(e.SettingType).ConvertToInvariantString(e.DefaultValue)}");
                    w.WriteLine($"{kv.Key.Item2} = {kv.Value}");
                }
            }
        }
    }
}
