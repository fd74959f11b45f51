// Stand-in for BepInEx 6 (IL2CPP): the plug-in attributes, BasePlugin, the config file, the log and
// IL2CPPChainloader.Instance.Plugins. Whoever loads plug-ins (the host's part) fills Plugins and
// calls Load(); the config is read from BepInEx/config/<GUID>.cfg under the current directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            // Unlike BepInEx, this stub's ConfigFile only reads the file and never writes defaults
            // back to it.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>
        ///  注册类型后新建一个行为；它从下一帧起每帧收到 Update。
        /// </summary>
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour, new()
        {
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<T>())
                ClassInjector.RegisterTypeInIl2Cpp<T>();
            return new T();
        }
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        /// <summary>
        ///  已加载的插件，按 GUID。
        /// </summary>
        public Dictionary<string, BasePlugin> Plugins { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        // "section\nkey" -> text from the file, and the entries bound so far.
        private readonly Dictionary<string, string> m_values = new();
        private readonly Dictionary<string, object> m_entries = new();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    m_values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        ///  同一个 section/key 再次绑定时返回已有的那一项。
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "\n" + key;
            if (m_entries.TryGetValue(id, out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (m_values.TryGetValue(id, out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            m_entries[id] = entry;
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Messages go straight to the console here, rather than through BepInEx's log listeners
        /// and log file.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}
