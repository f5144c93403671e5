// Stand-in for BepInEx, the plug-in loader: the plug-in's attributes, its base class and its config file.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
    }

    public class BepInDependency(string dependencyGuid) : Attribute;

    public class BaseUnityPlugin : MonoBehaviour
    {
        // The plug-in's own file, BepInEx/config/<GUID>.cfg, in the game's folder.
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Config = new ConfigFile(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>()?.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile(string path)
    {
        // The value of the line "Key = Value" in the file, or else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string line = File.Exists(path) ? File.ReadLines(path).FirstOrDefault(text => text.Split('=')[0].Trim() == key) : null;
            T value = line == null ? defaultValue : (T)Convert.ChangeType(line.Split('=')[1].Trim(), typeof(T), CultureInfo.InvariantCulture);
            return new ConfigEntry<T> { Value = value };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
