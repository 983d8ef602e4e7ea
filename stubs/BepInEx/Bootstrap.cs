// Stand-in for BepInEx's chainloader: the list of loaded plug-ins, filled by the host's part (HostLoader).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }

    /// <summary>
    /// STAND-IN ONLY, not part of BepInEx: the host's part that the real chainloader does by itself.
    /// Load adds the plug-in as a component (Unity's stand-in runs its Awake right then; Config, Logger
    /// and Info are already set by BaseUnityPlugin's constructor) and then lists it in
    /// Chainloader.PluginInfos under its [BepInPlugin] GUID. Register lists an instance made otherwise.
    /// Console output is the host's choice too: Logger.Listeners.Add(new ConsoleLogListener()).
    /// </summary>
    public static class HostLoader
    {
        public static T Load<T>(GameObject host) where T : BaseUnityPlugin => (T)Load(typeof(T), host);

        public static BaseUnityPlugin Load(Type pluginType, GameObject host)
        {
            var plugin = (BaseUnityPlugin)host.AddComponent(pluginType);
            Register(plugin);
            return plugin;
        }

        public static PluginInfo Register(BaseUnityPlugin plugin)
        {
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin.Info;
        }
    }
}
