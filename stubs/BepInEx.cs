// Stand-in for the plug-in loader (BepInEx): the plug-in attribute, the plug-in base class with
// its config file and logger, and the loader's folders. The real loader sets the folders from
// the game's folder at start; here the host sets Paths.GameRootPath before it adds a plug-in.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string PluginPath { get { return Path.Combine(GameRootPath, "BepInEx", "plugins"); } }
        public static string ConfigPath { get { return Path.Combine(GameRootPath, "BepInEx", "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each message on its own line to standard output, with its level and source.
    /// </summary>
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogDebug(object data) { Write("Debug", data); }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }

        private void Write(string level, object data) { Console.WriteLine("[" + level + ":" + sourceName + "] " + data); }
    }
}
