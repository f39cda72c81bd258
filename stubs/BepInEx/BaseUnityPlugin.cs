// Stand-in for the BepInEx mod loader (namespace BepInEx): the plug-in base class, its
// [BepInPlugin] attribute, the loaded-plug-in record and the config folder the start gives.
// Holds only what the plug-in uses plus what the start needs to load it; no loader logic.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Base of every plug-in: a component with its own config file and log source.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>(false);
            if (meta == null)
                throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }

        /// <summary>The plug-in's settings, kept in &lt;config folder&gt;/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }

        /// <summary>The plug-in's log source (writes to the console).</summary>
        protected ManualLogSource Logger { get; }
    }

    /// <summary>Marks a class as a plug-in and names it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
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

    /// <summary>Names a plug-in that the loader must start before this one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    /// <summary>A loaded plug-in, as listed in <see cref="Bootstrap.Chainloader.PluginInfos"/>.</summary>
    public class PluginInfo
    {
        /// <summary>The plug-in component; set by whoever loads it (the start).</summary>
        public BaseUnityPlugin Instance { get; set; }
    }

    /// <summary>Where the loader keeps its files. The start (or a test) sets the config folder
    /// before adding plug-ins; by default it is a fresh folder under the temp directory.</summary>
    public static class Paths
    {
        private static string configPath;

        public static string ConfigPath
        {
            get
            {
                if (configPath == null)
                {
                    configPath = Path.Combine(Path.GetTempPath(), "bepinex-config-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(configPath);
                }
                return configPath;
            }
            set { configPath = value; }
        }
    }
}
