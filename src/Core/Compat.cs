/*
 * Holds a table of known third-party mods with a status for each, looked up by plugin GUID or by
 * name without regard to case. Conflicts checks the installed BepInEx plugins against that table
 * once. Any installed Conflict entry blocks hand and cart authority and is named in BlockedBy;
 * installed Warning entries are only logged. Safe runs the mod's code inside game code under a
 * named area and counts exceptions per area in fixed 10-second windows. It switches an area off
 * for the session after 20 exceptions in one window and raises Disabled once for it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace NetworkSync.Core
{
    // Known mods that change how R.E.P.O. objects are simulated.
    internal static class Compat
    {
        /// <summary>
        /// An immutable record. All fields are set once by the constructor.
        /// </summary>
        internal sealed class Known
        {
            public readonly string Guid;
            public readonly string Name;
            public readonly CompatStatus Status;
            public readonly string Note; // short reason, shown with the status
            /// <summary>
            /// Hidden entries are left out of the Mods page's "known, not installed" list. They
            /// still get a status when installed, and Conflicts.Check still acts on them.
            /// </summary>
            public readonly bool Hidden;

            public Known(string guid, string name, CompatStatus status, string note, bool hidden = false)
            {
                Guid = guid;
                Name = name;
                Status = status;
                Note = note;
                Hidden = hidden;
            }
        }

        /// <summary>
        /// Order matters: for a name listed twice, ByName keeps the first entry, and BlockedBy
        /// joins conflict names in this order.
        /// </summary>
        public static readonly Known[] Table = new[]
        {
            new Known("com.najvlad.najroles", "NajRoles", CompatStatus.Supported, null),
            new Known("Vippy.REPOFidelity", "R.E.P.O. Fidelity", CompatStatus.Supported, null),
            new Known("MapValueTracker", "MapValueTracker", CompatStatus.Supported, null),
            new Known("local.repoversteam.transport", "REPO_Steam_P2P", CompatStatus.Warning, "its custom server kicks players after 10 s of silence and breaks buffered messages"),
            new Known("com.Revival.revivalsync", "RevivalSync", CompatStatus.Conflict, "own physics sync"),
            new Known("net.ovchinikov.nwrework", "NetworkingReworked", CompatStatus.Conflict, "own physics sync", true),
            new Known("com.Revival.networkingrevived", "NetworkingRevived", CompatStatus.Conflict, "own physics sync", true),
            new Known("com.Revival.networktweaksrevived", "NetworkTweaksRevived", CompatStatus.Conflict, "own physics sync", true),
            new Known("BlueAmulet.REPONetworkTweaks", "REPONetworkTweaks", CompatStatus.Warning, "may cause disconnects", true),
        };

        static readonly Dictionary<string, Known> ByGuid;
        static readonly Dictionary<string, Known> ByName;

        static Compat()
        {
            // OrdinalIgnoreCase makes "vippy.repofidelity" find the same entry as
            // "Vippy.REPOFidelity".
            ByGuid = new Dictionary<string, Known>(StringComparer.OrdinalIgnoreCase);
            ByName = new Dictionary<string, Known>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in Table)
            {
                // A GUID listed twice ends up mapped to its last entry, while ContainsKey on the
                // next line keeps the first entry for a repeated name.
                ByGuid[c.Guid] = c;
                if (!ByName.ContainsKey(c.Name)) ByName[c.Name] = c;
            }
        }

        // By plugin guid, else by name; null for unknown mods.
        public static Known Find(string guid, string name)
        {
            Known c;
            if (guid != null && ByGuid.TryGetValue(guid, out c)) return c;
            if (name != null && ByName.TryGetValue(name, out c)) return c;
            return null;
        }

        /// <summary>
        /// Every status other than Supported and Warning falls through to "CONFLICT", including any
        /// value added to CompatStatus later.
        /// </summary>
        public static string Label(CompatStatus s)
        {
            switch (s)
            {
                case CompatStatus.Supported: return "supported";
                case CompatStatus.Warning: return "not recommended";
                default: return "CONFLICT";
            }
        }

    }

    // Conflict mods patch the same physics sync as hand/cart authority: with one installed, authority is
    // blocked to avoid desync. Mods with a warning are only reported in the log.
    internal static class Conflicts
    {
        /// <summary>
        /// After the first call, later calls return at once, so BlockAuthority and BlockedBy keep
        /// the result of that first scan.
        /// </summary>
        static bool checkedOnce;

        public static bool BlockAuthority { get; private set; }
        public static string BlockedBy { get; private set; }

        public static void Check()
        {
            if (checkedOnce) return;
            checkedOnce = true;
            foreach (var c in Compat.Table)
            {
                // Check matches installed plugins by GUID only, unlike Find, which also tries the
                // name. Supported entries are skipped whether installed or not.
                if (c.Status == CompatStatus.Supported || !Chainloader.PluginInfos.ContainsKey(c.Guid))
                    continue;
                if (c.Status == CompatStatus.Conflict)
                {
                    BlockAuthority = true;
                    // With RevivalSync and NetworkingRevived both installed, BlockedBy becomes
                    // "RevivalSync, NetworkingRevived".
                    BlockedBy = BlockedBy == null ? c.Name : BlockedBy + ", " + c.Name;
                    Plugin.Log.LogError("'" + c.Name + "' is installed. It patches the same physics sync as NetworkSync, so NetworkSync hand/cart authority is OFF to avoid desync. Disable '" + c.Name + "' to use NetworkSync fully.");
                }
                else
                    Plugin.Log.LogWarning("'" + c.Name + "' is installed. It is known to cause disconnects or lobby problems in this setup; NetworkSync keeps working, but if players drop, try without it.");
            }
        }
    }

    // Contains exceptions in the mod's own code paths: our patches run inside game code, where an uncaught
    // exception breaks the game's own logic. An area gets switched off for the session after too many
    // exceptions in 10 seconds, so the game falls back to vanilla behaviour instead of retrying the same
    // broken thing every frame.
    internal static class Safe
    {
        /// <summary>
        /// An area switches off at its 20th exception inside one 10-second window.
        /// </summary>
        const int MaxErrorsPerWindow = 20;
        const float WindowSeconds = 10f;

        sealed class AreaState
        {
            public int Errors;
            public float WindowStart;
            public bool Disabled;
            public int TotalErrors;
        }

        /// <summary>
        /// Keyed by area name. Entries are created on the first exception and removed only by
        /// ResetAll.
        /// </summary>
        static readonly Dictionary<string, AreaState> Areas = new Dictionary<string, AreaState>();

        public static bool IsDisabled(string area)
        {
            AreaState a;
            return Areas.TryGetValue(area, out a) && a.Disabled;
        }

        /// <summary>
        /// The " [OFF]" suffix is part of the returned key. The Network page of the info panel
        /// looks for it with EndsWith to colour switched-off areas red.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, int>> ErrorCounts()
        {
            foreach (var kv in Areas)
                yield return new KeyValuePair<string, int>(kv.Key + (kv.Value.Disabled ? " [OFF]" : ""), kv.Value.TotalErrors);
        }

        public static void Run(string area, Action action)
        {
            // For a switched-off area the action is never called, so the caller gets the game's
            // own behaviour without the mod's step.
            if (IsDisabled(area)) return;
            try { action(); }
            catch (Exception e) { Report(area, e); }
        }

        public static T Run<T>(string area, Func<T> func, T fallback)
        {
            // A switched-off or failing function returns the caller's fallback instead of a
            // result.
            if (IsDisabled(area)) return fallback;
            try { return func(); }
            catch (Exception e) { Report(area, e); return fallback; }
        }

        // Raised with the area's name when an area is switched off.
        public static event Action<string> Disabled;

        public static void Report(string area, Exception e)
        {
            AreaState a;
            // The first exception of an area starts its window at the current unscaled time.
            if (!Areas.TryGetValue(area, out a)) Areas[area] = a = new AreaState { WindowStart = Time.unscaledTime };
            var now = Time.unscaledTime;
            // The window is fixed, not sliding: it restarts once more than 10 s have passed since
            // it began. For example, 19 errors between t=0 and t=9 followed by one at t=10.5 leave
            // Errors at 1, so the area stays on.
            if (now - a.WindowStart > WindowSeconds) { a.WindowStart = now; a.Errors = 0; }
            a.Errors++;
            a.TotalErrors++;
            // The first five exceptions of each area are always logged. Cfg.Verbose is checked for
            // null because Report can run before Cfg.Bind.
            if (a.TotalErrors <= 5 || (Cfg.Verbose != null && Cfg.Verbose.Value))
                Plugin.Log.LogWarning("[" + area + "] " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
            // The !a.Disabled check raises the switch-off once, even if Report is called again for
            // an area that is already off.
            if (!a.Disabled && a.Errors >= MaxErrorsPerWindow)
            {
                a.Disabled = true;
                Plugin.Log.LogError(string.Format("[{0}] threw {1} times in {2}s - switched OFF for this session (game falls back to vanilla behaviour).", area, a.Errors, WindowSeconds));
                // The delegate is copied to a local and each handler is called on its own. A
                // handler that throws is logged and does not stop the handlers after it.
                var d = Disabled;
                if (d != null)
                    foreach (Action<string> h in d.GetInvocationList())
                        try { h(area); }
                        catch (Exception he) { Plugin.Log.LogError("[" + area + "] switch-off handler failed: " + he.GetType().Name + ": " + he.Message); }
            }
        }

        /// <summary>
        /// Clears every count and switches every area back on, because IsDisabled is false for an
        /// area it has no entry for.
        /// </summary>
        public static void ResetAll()
        {
            Areas.Clear();
        }
    }
}
