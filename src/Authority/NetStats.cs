using System.Collections.Generic;
using System.Text;
using NetworkSync.Core;
using UnityEngine;

namespace NetworkSync.Authority
{
    /// <summary>
    /// Authority, stream and cart counters for the info panel's Network page and the Verbose log.
    /// Totals for the session: the log line shows them as they stand.
    /// </summary>
    internal static class NetStats
    {
        // ------------------------------------------------------------ claims and releases
        public static int ClaimsSent;
        public static int ClaimsGranted;
        public static int ClaimsDenied;
        public static int GrantsReceived;
        public static int ReleasesSent;
        public static int ReleasesApplied;
        public static int ReleasesRejected;
        public static int PendingTimeouts;
        public static int ForeignCartReleases;

        // ------------------------------------------------------------ carry and throws
        public static int CarryStarted;
        public static int CarryGranted;
        public static int CarryFallbacks;
        public static int CarryPlaced;
        public static int LocalThrows;
        public static int RemoteThrows;
        public static int HostThrowsSkipped;

        // ------------------------------------------------------------ state stream
        public static int StatePacketsOut;
        public static int StateObjsOut;
        public static int StatePacketsIn;
        public static int StateObjsIn;
        public static int StaleDropped;
        public static int BadPayloads;
        public static int VanillaPacketsIgnored;
        public static int InCartRpcSkipped;

        // ------------------------------------------------------------ riders and followers
        public static int RelOut;
        public static int RelIn;
        public static int RelHeld;
        public static int RelDrawn;
        public static int FollowExtrap;
        public static int Snaps;
        /// <summary>A gauge, not a counter: the largest render delay behind the owners, in ms.</summary>
        public static float RenderDelayMs;

        // ------------------------------------------------------------ carts
        public static int CartBlocked;
        public static int CargoGrants;
        public static int CcdFixed;
        public static int LerpSteps;
        // Per fixed step sums; divided by CartSteps (or CartSimSum for the speed) they give averages.
        public static int CartSteps;
        public static int CartSimSum;
        public static int CargoSum;
        public static int CargoInCartSum;
        public static float CartSpeedSum;

        // ------------------------------------------------------------ host reclaims
        public static int Reclaims;
        /// <summary>Reclaims per reason, so the panel and the log show why the host took objects back.</summary>
        public static readonly Dictionary<string, int> ReclaimsBy = new Dictionary<string, int>();

        const float LogSeconds = 10f;
        static float nextLog;
        static readonly StringBuilder Sb = new StringBuilder(512);

        public static void Reclaim(string why)
        {
            Reclaims++;
            why = why ?? "";
            int n;
            ReclaimsBy.TryGetValue(why, out n);
            ReclaimsBy[why] = n + 1;
        }

        /// <summary>
        /// Runs every frame, also while authority is off, so it only checks the clock unless Verbose
        /// Logging is on; then it writes one summary line every LogSeconds, with the impact line.
        /// </summary>
        public static void Tick(List<Entry> tracked)
        {
            if (Cfg.Verbose == null || !Cfg.Verbose.Value) return;
            float now = Time.unscaledTime;
            if (now < nextLog) return;
            nextLog = now + LogSeconds;
            int local = 0, follow = 0, host = 0;
            for (int i = 0; i < tracked.Count; i++)
            {
                Role r = tracked[i].Role;
                if (r == Role.LocalSim || r == Role.Carried) local++;
                else if (r == Role.Follow) follow++;
                else if (r == Role.HostSim) host++;
            }
            Sb.Clear();
            Sb.Append("[net] tracked=").Append(tracked.Count).Append(" local=").Append(local).Append(" follow=").Append(follow).Append(" host=").Append(host);
            Sb.Append(" | claims sent=").Append(ClaimsSent).Append(" granted=").Append(ClaimsGranted).Append(" denied=").Append(ClaimsDenied).Append(" rx=").Append(GrantsReceived).Append(" timeouts=").Append(PendingTimeouts);
            Sb.Append(" | releases sent=").Append(ReleasesSent).Append(" applied=").Append(ReleasesApplied).Append(" rejected=").Append(ReleasesRejected).Append(" foreignCart=").Append(ForeignCartReleases);
            Sb.Append(" | carry start=").Append(CarryStarted).Append(" granted=").Append(CarryGranted).Append(" fallback=").Append(CarryFallbacks).Append(" placed=").Append(CarryPlaced);
            Sb.Append(" | throws local=").Append(LocalThrows).Append(" remote=").Append(RemoteThrows).Append(" hostSkipped=").Append(HostThrowsSkipped);
            Sb.Append(" | state out=").Append(StatePacketsOut).Append('/').Append(StateObjsOut).Append(" in=").Append(StatePacketsIn).Append('/').Append(StateObjsIn);
            Sb.Append(" stale=").Append(StaleDropped).Append(" bad=").Append(BadPayloads).Append(" vanillaIgnored=").Append(VanillaPacketsIgnored).Append(" inCartRpc=").Append(InCartRpcSkipped);
            Sb.Append(" | rel out=").Append(RelOut).Append(" in=").Append(RelIn).Append(" held=").Append(RelHeld).Append(" drawn=").Append(RelDrawn);
            Sb.Append(" extrap=").Append(FollowExtrap).Append(" snaps=").Append(Snaps).Append(" delay=").Append(RenderDelayMs.ToString("0")).Append("ms");
            Sb.Append(" | carts blocked=").Append(CartBlocked).Append(" cargoGrants=").Append(CargoGrants).Append(" ccd=").Append(CcdFixed).Append(" lerp=").Append(LerpSteps);
            if (CartSteps > 0)
                Sb.Append(" avg carts=").Append(((float)CartSimSum / CartSteps).ToString("0.0"))
                  .Append(" cargo=").Append(((float)CargoSum / CartSteps).ToString("0.0"))
                  .Append(" inside=").Append(((float)CargoInCartSum / CartSteps).ToString("0.0"));
            if (CartSimSum > 0) Sb.Append(" speed=").Append((CartSpeedSum / CartSimSum).ToString("0.00"));
            Sb.Append(" | reclaims=").Append(Reclaims);
            foreach (var kv in ReclaimsBy) Sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value);
            Plugin.Log.LogInfo(Sb.ToString());
            // ImpactStats logs whenever it counted anything, so the Verbose gate sits here.
            ImpactStats.Log();
        }
    }
}
