// Stand-in for the BepInEx mod loader: plug-in attributes and base class, the config file, the log
// source, and a Chainloader that loads plug-ins in the order given and unloads them, calling their
// Awake and OnDestroy as Unity does. The mod loader itself is not to be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // The log source is named after the plug-in and its settings live in
        // BepInEx/config/<GUID>.cfg under the working folder.
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        private static readonly List<BaseUnityPlugin> Loaded = new List<BaseUnityPlugin>();

        // Creates and registers every plug-in given, then calls their Awake in the order given.
        public static void Load(params Type[] pluginTypes)
        {
            int first = Loaded.Count;
            foreach (Type type in pluginTypes)
            {
                PluginInfo info = new PluginInfo();
                info.Instance = (BaseUnityPlugin)Activator.CreateInstance(type, true);
                PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = info;
                Loaded.Add(info.Instance);
            }
            for (int i = first; i < Loaded.Count; i++)
            {
                Call(Loaded[i], "Awake");
            }
        }

        // Calls OnDestroy on every loaded plug-in, the last loaded first, and forgets them.
        public static void Unload()
        {
            for (int i = Loaded.Count - 1; i >= 0; i--)
            {
                Call(Loaded[i], "OnDestroy");
            }
            Loaded.Clear();
            PluginInfos.Clear();
        }

        private static void Call(BaseUnityPlugin plugin, string name)
        {
            MethodInfo method = plugin.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(plugin, null);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigFile(string path)
        {
            this.path = path;
        }

        // The value comes from the file's "Key = Value" line under [section], else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            object bound;
            if (entries.TryGetValue(section + "." + key, out bound))
            {
                return (ConfigEntry<T>)bound;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue);
            string text = ReadValue(section, key);
            if (text != null)
            {
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            entries[section + "." + key] = entry;
            return entry;
        }

        private string ReadValue(string section, string key)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            string current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (current == section && equals > 0 && line.Substring(0, equals).Trim() == key)
                {
                    return line.Substring(equals + 1).Trim();
                }
            }
            return null;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T value;

        internal ConfigEntry(T value)
        {
            this.value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace BepInEx.Logging
{
    // Writes each line to the console with its level and source name.
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + sourceName + "] " + data);
        }
    }
}
