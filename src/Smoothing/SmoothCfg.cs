/*
 * Binds the smoothing switches and the buffering delay range into the config file, and turns a
 * Safe.Disabled report for an area into that area's off flag. Bind also registers SmoothingSystem
 * with Runner; until Bind runs, DMin and DMax fall back to their defaults.
 */
using BepInEx.Configuration;
using NetworkSync.Core;
using UnityEngine;

namespace NetworkSync.Smoothing
{
    /// <summary>
    /// The "Smoothing" config section + per-area circuit-breaker reaction.
    /// </summary>
    internal static class SmoothCfg
    {
        public static ConfigEntry<bool> RemotePlayers, Enemies, GrabPullers;
        public static ConfigEntry<float> DelayMin, DelayMax;

        /// <summary>
        /// Set by OnAreaDisabled; RemotePlayerSmoothing stops smoothing while PlayersOff is true.
        /// </summary>
        internal static volatile bool PlayersOff, EnemiesOff, PullersOff;

        public static void Bind(ConfigFile f)
        {
            RemotePlayers = f.Bind("3. Smoothing", "Remote Players", true,
                "Buffered interpolation of other players' movement (body and visuals) instead of snapping to each packet.");
            Enemies = f.Bind("3. Smoothing", "Enemies", true,
                "Clients only: enemies' root and physical body are interpolated on one shared, buffered timeline (no stop-and-go, no body/root drift).");
            GrabPullers = f.Bind("3. Smoothing", "Grab Pullers", true,
                "Other players' grab-beam target point is interpolated. On the host this makes objects held by clients move smoothly for everyone.");
            DelayMin = f.Bind("3. Smoothing", "Delay Min", 0.06f,
                new ConfigDescription("Minimum buffering delay (seconds, on top of network latency) for players and enemies.",
                    new AcceptableValueRange<float>(0.02f, 0.3f)));
            DelayMax = f.Bind("3. Smoothing", "Delay Max", 0.2f,
                new ConfigDescription("Maximum buffering delay (seconds) used on bad connections.",
                    new AcceptableValueRange<float>(0.05f, 0.5f)));
            Safe.Disabled += OnAreaDisabled;
            Runner.Register(SmoothingSystem.Instance);
        }

        private static void OnAreaDisabled(string area)
        {
            // Only the three known area names set a flag; any other area is ignored.
            if (area == RemotePlayerSmoothing.Area) PlayersOff = true;
            else if (area == EnemySmoothing.Area) EnemiesOff = true;
            else if (area == GrabPullerSmoothing.Area) PullersOff = true;
        }

        /// <summary>
        /// Reads the config value on every call, so a changed setting takes effect on the next
        /// read.
        /// </summary>
        internal static float DMin { get { return DelayMin == null ? 0.06f : DelayMin.Value; } }
        /// <summary>
        /// DMax is never below DMin, so RenderTime's clamp stays ordered: Delay Min 0.3 with Delay
        /// Max 0.05 gives 0.3 for both.
        /// </summary>
        internal static float DMax { get { return DelayMax == null ? 0.2f : Mathf.Max(DelayMax.Value, DMin); } }
    }
}
