/*
 * Stand-in for BepInEx, the plug-in loader around the game: the plug-in attribute and base class,
 * the config path, a console log source, and the loader that loads every DLL in
 * <game>/BepInEx/plugins and adds each [BepInPlugin] class to a host object.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// A plug-in: a behaviour on the loader's host object, with a log source named after it.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; }
        public static string PluginPath { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes "[Level  :Source] message" lines to the console.
    /// </summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Points Paths at the game folder, loads every DLL in its BepInEx/plugins, then adds each
        /// [BepInPlugin] class found in them to a new host object, which it returns.
        /// </summary>
        public static GameObject Start(string gameFolder)
        {
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Paths.PluginPath = Path.Combine(gameFolder, "BepInEx", "plugins");
            Directory.CreateDirectory(Paths.PluginPath);
            Assembly[] assemblies = Directory.GetFiles(Paths.PluginPath, "*.dll")
                .OrderBy(path => path, StringComparer.Ordinal)
                .Select(Assembly.LoadFrom)
                .ToArray();

            GameObject host = new GameObject("BepInEx_Manager");
            foreach (Type type in assemblies.SelectMany(assembly => assembly.GetTypes()))
            {
                BepInPlugin plugin = type.GetCustomAttribute<BepInPlugin>();
                if (plugin != null && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    Console.WriteLine($"[Info   :BepInEx] Loading [{plugin.Name} {plugin.Version}]");
                    host.AddComponent(type);
                }
            }
            return host;
        }
    }
}
