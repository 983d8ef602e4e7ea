// Stand-in for BepInEx's plug-in base and metadata (BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo, Paths).
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Where the loader keeps its files. Settable so a host can point it elsewhere (e.g. a temp folder).</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version System.Version can't read stays null, as the loader leaves it.
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>A loaded plug-in as the loader lists it in Chainloader.PluginInfos.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }

        public override string ToString() => Metadata?.Name + " " + Metadata?.Version;
    }

    /// <summary>
    /// Every plug-in's base. Config, Logger and Info come from the class's [BepInPlugin] in the constructor, so
    /// they exist before Awake runs; the config file is &lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin), false);
            if (meta == null)
                throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
