using System;
using NetworkSync.Core;

namespace NetworkSync
{
    /// <summary>
    /// Public switches and read-only state for other tools. The forced-vanilla flag lives for the
    /// session only: while it is on, NetworkSync hands the object features back and keeps them paused.
    /// Setters are main-thread only, like the features they toggle.
    /// </summary>
    public static class LabApi
    {
        private const string Area = "api.lab";

        /// <summary>
        /// Session-only: nothing here persists it, and ClearOnLeave resets it whenever a room is
        /// left.
        /// </summary>
        private static bool forced;

        // -------- forced vanilla --------

        /// <summary>Hand the object features back and keep everything paused on this PC while true.</summary>
        public static bool ForceVanilla
        {
            get { return forced; }
            set { Set(value); }
        }

        /// <summary>Raised after the value really changed.</summary>
        public static event Action<bool> ForceVanillaChanged;

        // -------- read-only state --------

        /// <summary>Whether the networking session is active.</summary>
        public static bool SessionActive
        {
            get { return Net.Session.Active; }
        }

        /// <summary>NetworkSync's own version.</summary>
        public static string ModVersion
        {
            get { return Plugin.Version; }
        }

        // -------- object-feature states --------

        private static void Set(bool value)
        {
            // A no-op set raises no event and skips the refresh, so listeners only ever see real
            // changes.
            if (forced == value) return;
            if (!Bootstrap.PhotonReady)
            {
                // Photon is not hooked yet: there is nothing to hand back, only the flag is stored.
                forced = value;
                // This branch raises no ForceVanillaChanged, so a listener attached later has to
                // read ForceVanilla itself.
                return;
            }
            if (value)
            {
                // Hand back the object features before flipping the flag.
                Safe.Run(Area, delegate
                {
                    // Outside a room or an active session the reset is skipped, but the flag still
                    // flips below.
                    if (Net.Session.Active && Photon.Pun.PhotonNetwork.InRoom)
                        Authority.AuthorityCore.ResetAll("force vanilla", true);
                });
            }
            // Turning the flag off resets nothing; the features pick up again on their own.
            forced = value;
            // Runs after the flag flips, so the refresh reads the new value.
            Safe.Run(Area, Net.Session.RefreshAdvertised);
            Plugin.Log.LogInfo(value
                ? "Lab: forced vanilla - NetworkSync object features handed back and paused on this PC."
                : "Lab: forced vanilla off - NetworkSync object features resume.");
            RaiseSafe(ForceVanillaChanged, value);
        }

        private static void RaiseSafe(Action<bool> evt, bool value)
        {
            if (evt == null) return;
            foreach (Action<bool> h in evt.GetInvocationList())
            {
                // Each handler gets its own try, so one failing subscriber neither stops the rest
                // nor throws out of the setter.
                try
                {
                    h(value);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Lab: ForceVanillaChanged handler failed: " + e.Message);
                }
            }
        }

        /// <summary>Called once per leaving the room: forced vanilla is cleared
        /// so the next room starts with NetworkSync active again.</summary>
        internal static void ClearOnLeave()
        {
            // When the flag is already off, leaving a room raises no event.
            if (!forced) return;
            forced = false;
            Plugin.Log.LogInfo("Lab: left the room - forced vanilla cleared.");
            RaiseSafe(ForceVanillaChanged, false);
        }
    }
}
