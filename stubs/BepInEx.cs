// Stand-in for the BepInEx mod loader: the plug-in attributes, the plug-in base class with its config
// file, and the loader's Harmony member PatchAll(Type), handed on to the real Lib.Harmony.
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        public BepInDependency(string DependencyGUID) { }
    }

    public class BaseUnityPlugin : MonoBehaviour {
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Configuration {
    public class ConfigFile {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public class ConfigEntry<T> {
        public T Value { get; set; }
    }
}

namespace HarmonyLib {
    public static class LoaderHarmonyExtensions {
        // Applies just the patch methods that the given class declares.
        public static void PatchAll(this Harmony harmony, Type type) {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
