// Stand-in for the mod loader (BepInEx): the plug-in's base class with its log and settings, the
// plug-in attributes and the loader's folder. Settings live in memory at their defaults; the log
// prints to the console. Also the loader's UnpatchSelf, which Lib.Harmony itself lacks.
using System;
using System.Collections.Generic;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string Name => name;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess(string processName) : Attribute { }

    public static class Paths
    {
        /// <summary>The loader's folder; set by the start or a test.</summary>
        public static string BepInExRootPath { get; set; }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false)[0];
            Logger = new Logging.ManualLogSource(info.Name);
        }

        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable { }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { }

    public class ConfigEntry<T>(T defaultValue)
    {
        public T Value { get; set; } = defaultValue;
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = [];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The same section and key give the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (!entries.TryGetValue((section, key), out var entry)) entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue((section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>Removes only the patches made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
