// Stand-in for the BepInEx plugin loader: the plugin attribute, the config folder, and the base
// plugin class that makes the plugin's Logger and Config.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here; BepInEx's attribute keeps it as its Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            // Prints straight to the console; BepInEx instead passes log events to its registered
            // listeners.
            Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data);
        }
    }
}
