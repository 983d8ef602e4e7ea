using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyX = HarmonyLib.Harmony;
using AT = HarmonyLib.AccessTools;
using Photon.Pun;
using NetworkSync.Core;

namespace NetworkSync
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.example.teammod", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "networksync.repo";
        public const string Name = "NetworkSync";
        public const string Version = "0.4.3";

        internal static ManualLogSource Log;
        internal static HarmonyX Harmony;

        private void Awake()
        {
            // Set first so the config and patch steps below can log their failures.
            Log = Logger;
            NetworkSync.Diag.RecentErrors.Init();
            Cfg.Bind(Config);
            BindModuleConfigs();
            // Must follow every Bind call: a carried value only lands on a key that is already
            // bound.
            DropOldConfigEntries();
            // The instance must exist before ApplyPatches, which patches through this static.
            Harmony = new HarmonyX(Guid);
            ApplyPatches();
            Log.LogInfo(Name + " " + Version + " loaded (protocol " + Net.Proto.Version +
                        "). Waiting for Photon.");
            CheckEarlyPhoton();
        }

        /// <summary>If a plugin that loads ahead of us already started Photon, the bootstrap hook never runs;
        /// its FixedUpdate/LateUpdate hooks then drive us instead (see Bootstrap.TryLate).</summary>
        private static void CheckEarlyPhoton()
        {
            try
            {
                Bootstrap.HandlerExistedAtLoad =
                    UnityEngine.Object.FindFirstObjectByType<PhotonHandler>() != null;
                if (Bootstrap.HandlerExistedAtLoad)
                    Log.LogWarning("Photon was already started by another mod while it loaded - " +
                                   Name + " will hook in on the first Photon frame instead.");
            }
            catch (Exception e)
            {
                Log.LogWarning("Early Photon check failed (harmless): " + e.Message);
            }
        }

        /// <summary>
        /// Auto-discovers every Cfg class in this assembly (any type whose name ends in "Cfg") and
        /// calls its static "Bind" method. A new module just adds its Cfg class; no central list to edit.
        /// </summary>
        private void BindModuleConfigs()
        {
            foreach (Type t in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (t == typeof(Cfg)) continue;                                  // already bound above
                if (!t.Name.EndsWith("Cfg", StringComparison.Ordinal)) continue; // module Cfg classes only
                // Only a static Bind taking exactly one ConfigFile qualifies, public or not; any
                // other shape is skipped silently.
                MethodInfo m = t.GetMethod("Bind", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                                           new Type[] { typeof(ConfigFile) }, null);
                if (m == null) continue;
                // Invoke wraps the thrown error in a TargetInvocationException, hence the
                // InnerException message. One failing module does not stop the others.
                try { m.Invoke(null, new object[] { Config }); }
                catch (Exception e) { Log.LogError("Config " + t.Name + " failed: " + (e.InnerException != null ? e.InnerException.Message : e.Message)); }
            }
        }

        /// <summary>Setting names and sections have been renamed between versions. Without this, the old
        /// entries just sit orphaned in the file forever - drop them, but carry the value over so nobody
        /// loses a tweak. Mapping: old key/section -> new key/section (null = drop quietly).</summary>
        private void DropOldConfigEntries()
        {
            try
            {
                // Read by reflection; if the property is absent, ?. yields null and the method
                // returns without rewriting the file.
                System.Collections.IDictionary orphans =
                    AT.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config) as System.Collections.IDictionary;
                // With nothing orphaned, the file is not saved.
                if (orphans == null || orphans.Count == 0) return;
                int carried = 0;
                foreach (System.Collections.DictionaryEntry de in orphans)
                {
                    ConfigDefinition old = de.Key as ConfigDefinition;
                    if (old == null) continue;
                    string serialized = de.Value as string;
                    if (serialized == null) continue;
                    ConfigDefinition nw = MapOldSetting(old.Section, old.Key);
                    // The target must already be bound. Unmapped entries, and ones whose target is
                    // unbound, are still removed by the Clear below, and their value is lost.
                    if (nw == null || !Config.ContainsKey(nw)) continue;
                    // A value the new entry cannot parse is logged and skipped; the rest still
                    // carry over.
                    try { Config[nw].SetSerializedValue(serialized); carried++; }
                    catch (Exception e) { Log.LogWarning("Old setting [" + old.Section + "] " + old.Key + " not carried over: " + e.Message); }
                }
                // Cleared after the loop, because clearing inside it would break the enumeration.
                // Clearing also stops the Save below from writing the old keys back.
                orphans.Clear();
                Config.Save();
                if (carried > 0) Log.LogInfo("Config: carried " + carried + " setting(s) over to the new layout.");
            }
            catch (Exception e) { Log.LogWarning("Could not clean old config entries: " + e.Message); }
        }

        /// <summary>
        /// Null means drop. Examples: [1. Main] X becomes [2. Main] X, and [3. Debug] Overlay
        /// becomes [4. Debug] Show Overlay On Start. An orphan under "2. Main" is dropped, since
        /// that is a current section name. Unknown sections are also dropped.
        /// </summary>
        private static ConfigDefinition MapOldSetting(string section, string key)
        {
            switch (section)
            {
                case "1. Carts":
                    return key == "Cart Authority (Experimental)"
                        ? new ConfigDefinition("1. Experimental", key)
                        : null;
                case "2. Main":
                    return null;
                case "1. Main":
                    if (key == "Cart Authority") return null;
                    return new ConfigDefinition("2. Main", key);
                case "2. Network":                                // renamed to the advanced group
                    return new ConfigDefinition("5. Network (Advanced)", key);
                case "3. Debug":                                  // overlay toggle renamed
                    return key == "Overlay" ? new ConfigDefinition("4. Debug", "Show Overlay On Start")
                                            : new ConfigDefinition("4. Debug", key);
                case "4. Smoothing":
                    return new ConfigDefinition("3. Smoothing", key);
            }
            return null;
        }

        private static void ApplyPatches()
        {
            int ok = 0, fail = 0;
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                // Only types that carry HarmonyPatch themselves are processed (inherit false).
                // Their method-level targets come in through the class processor.
                object[] marks = type.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false);
                if (marks.Length == 0) continue;
                try
                {
                    // One class at a time, so a failing patch only turns off its own feature.
                    Harmony.CreateClassProcessor(type).Patch();
                    ok++;
                }
                catch (Exception e) { fail++; Log.LogError("Patch " + type.Name + " failed (that feature is off): " + e.Message); }
            }
            Log.LogInfo("Patches applied: " + ok + " ok, " + fail + " failed.");
        }
    }
}
