// Stand-in for BepInEx: BaseUnityPlugin (Config, Logger), BepInPlugin, an in-memory ConfigFile
// whose entries raise SettingChanged when their Value is set, ManualLogSource printing to the
// console, LogLevel with BepInEx's flag values, and a Chainloader that loads plug-in types from
// an assembly onto a manager object and answers which plug-ins are loaded.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped in this stub, so no dependency is checked and load order
        /// ignores it, unlike BepInEx, whose chainloader loads a plug-in's dependencies first and
        /// skips a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
        public BepInDependency(string guid, string minimumVersion) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without BepInPlugin still gets "plugin.cfg" and its type name as log
            // source here, whereas BepInEx throws when the attribute is missing.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Config = new ConfigFile(meta != null ? meta.GUID + ".cfg" : "plugin.cfg");
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loads every plug-in class of the assembly at path, as the game starts.</summary>
        public static List<PluginInfo> LoadPlugins(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            List<PluginInfo> loaded = new List<PluginInfo>();
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract) continue;
                if (PluginInfos.ContainsKey(meta.GUID)) { loaded.Add(PluginInfos[meta.GUID]); continue; }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                BaseUnityPlugin plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                plugin.Info.Location = path;
                PluginInfos[meta.GUID] = plugin.Info;
                loaded.Add(plugin.Info);
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Stand-in only: every line logged, for tests to read.</summary>
        public static readonly List<string> Lines = new List<string>();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check that minValue is not above maxValue here, while BepInEx throws an
        /// ArgumentException for a range whose maximum is below its minimum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public Type SettingType { get; protected set; }
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;
        private readonly T defaultValue;
        public override object DefaultValue => defaultValue;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            Definition = definition; Description = description; SettingType = typeof(T); this.defaultValue = defaultValue;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                T next = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(this.value, next)) return;
                this.value = next;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    /// <summary>
    /// Entries live only in memory: the path is kept as a name but no file is ever read or written,
    /// unlike BepInEx, which loads the .cfg file if it exists and saves settings back to it.
    /// </summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        public ConfigFile(string path) { ConfigFilePath = path; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            ConfigEntry<T> entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription);
            entries[(section, key)] = entry;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public IEnumerable<ConfigEntryBase> Entries() => entries.Values;

        /// <summary>Stand-in only: finds an entry by "Section.Key" or by key alone.</summary>
        public ConfigEntryBase Find(string name)
        {
            foreach (var pair in entries)
                if (string.Equals(pair.Key.Item1 + "." + pair.Key.Item2, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(pair.Key.Item2, name, StringComparison.OrdinalIgnoreCase)) return pair.Value;
            return null;
        }
    }
}
