/*
 * Gathers impact-event tallies in public static counters that other code increments directly; Log
 * turns them into one timestamped line and then zeroes them through Reset. The producer half and
 * the host-receiver half are each printed only when their own trigger sum is above zero, and are
 * joined by " ||" when both appear. KindName gives readable labels for the impact kind constants
 * defined on ImpactForward.
 */
using System;
using System.Text;

namespace NetworkSync.Authority
{
    /// <summary>
    /// Impact event counters for the owner (producer) side and the host (receiver) side,
    /// written as one log line and reset each time. Nothing is written when the span was idle.
    /// </summary>
    internal static class ImpactStats
    {
        // ----------------------------------------------------------------- producer
        public static int Detected;
        public static int RepImpact;
        public static int RepBreak;
        public static int RepPlayer;
        public static int RepEnemy;
        public static int RepEffect;
        public static int LocalCartSkip;
        public static int FxCleared;
        public static int DropPending;
        public static int DropFull;
        public static int Sent;
        /// <summary>
        /// Packets is left out of the producer trigger sum in Log, so packets counted on their own
        /// never cause a line, though the value is printed and reset with the rest.
        /// </summary>
        public static int Packets;

        // ----------------------------------------------------------------- host receiver
        public static int Rx;
        public static int AppImpact;
        public static int AppBreak;
        public static int AppPlayer;
        public static int AppEnemy;
        public static int AppEffect;

        // the receiver verdicts (host-side)
        public static int DropOwner;
        public static int DropFar;
        public static int DropCooldown;
        public static int DropCart;
        public static int DropSpawn;
        public static int DropFx;
        public static int DropRule;
        public static int DropGone;
        public static int DropBad;

        /// <summary>
        /// A single builder is reused by every Log call and cleared before each line, so no new
        /// builder is allocated per line; 256 is only the starting capacity.
        /// </summary>
        static readonly StringBuilder Sb = new StringBuilder(256);

        // ---------------------------------------------------------------- the counting display label
        /// <summary>A printable name for one impact kind.</summary>
        public static string KindName(int kind)
        {
            switch (kind)
            {
                case ImpactForward.KImpactLight: return "ImpactLight";
                case ImpactForward.KImpactMedium: return "ImpactMedium";
                case ImpactForward.KImpactHeavy: return "ImpactHeavy";
                case ImpactForward.KBreakLight: return "BreakLight";
                case ImpactForward.KBreakMedium: return "BreakMedium";
                case ImpactForward.KBreakHeavy: return "BreakHeavy";
                case ImpactForward.KImpactEffect: return "ImpactEffect";
                case ImpactForward.KPlayerHit: return "PlayerHit";
                case ImpactForward.KEnemyHit: return "EnemyHit";
                // Kinds not listed still get a label built from the number, so a kind of 12 is
                // shown as "kind12".
                default: return "kind" + kind;
            }
        }

        // ------------------------------------------------------------------------- the one log line
        /// <summary>Writes the line when anything was counted; counters reset each time.</summary>
        public static void Log()
        {
            bool producer = Detected + RepImpact + RepBreak + RepPlayer + RepEnemy + RepEffect + LocalCartSkip + FxCleared + DropPending + DropFull + Sent > 0;
            // Applied counts and the other drop verdicts do not make receiver true; a span with
            // AppImpact=3 and Rx=0 prints no host section.
            bool receiver = Rx + DropBad > 0;
            if (producer | receiver)
            {
                Sb.Clear();
                // Uses the local clock with hours, minutes and seconds only, so two lines within
                // the same second carry the same stamp.
                Sb.Append('[').Append(DateTime.Now.ToString("HH:mm:ss")).Append("] [impact]");
                if (producer)
                {
                    Sb.Append(" owner det=").Append(Detected);
                    Sb.Append(" rep imp=").Append(RepImpact).Append(" brk=").Append(RepBreak).Append(" ply=").Append(RepPlayer).Append(" enm=").Append(RepEnemy).Append(" fx=").Append(RepEffect);
                    Sb.Append(" localCart=").Append(LocalCartSkip).Append(" fxCleared=").Append(FxCleared);
                    Sb.Append(" | drop pending=").Append(DropPending).Append(" full=").Append(DropFull);
                    Sb.Append(" | sent=").Append(Sent).Append(" pkts=").Append(Packets);
                }
                if (receiver)
                {
                    // The separator is added only when the producer half was written, so a
                    // receiver-only line starts directly with " host".
                    if (producer) Sb.Append(" ||");
                    Sb.Append(" host rx=").Append(Rx);
                    Sb.Append(" applied imp=").Append(AppImpact).Append(" brk=").Append(AppBreak).Append(" ply=").Append(AppPlayer).Append(" enm=").Append(AppEnemy).Append(" fx=").Append(AppEffect);
                    Sb.Append(" | drop owner=").Append(DropOwner).Append(" far=").Append(DropFar).Append(" cd=").Append(DropCooldown).Append(" cart=").Append(DropCart);
                    Sb.Append(" spawn=").Append(DropSpawn).Append(" fx=").Append(DropFx).Append(" rule=").Append(DropRule).Append(" gone=").Append(DropGone).Append(" bad=").Append(DropBad);
                }
                Plugin.Log.LogInfo(Sb.ToString());
            }
            // Reset sits outside the if, so spans that wrote nothing are zeroed as well and never
            // build up across calls.
            Reset();
        }

        /// <summary>
        /// Sets every counter in both halves to zero, Packets included; each chained assignment
        /// gives all of its targets the same zero.
        /// </summary>
        public static void Reset()
        {
            Detected = RepImpact = RepBreak = RepPlayer = RepEnemy = RepEffect = LocalCartSkip = FxCleared = DropPending = DropFull = Sent = Packets = 0;
            Rx = AppImpact = AppBreak = AppPlayer = AppEnemy = AppEffect = 0;
            DropBad = DropGone = DropRule = DropFx = DropSpawn = DropCart = DropCooldown = DropFar = DropOwner = 0;
        }
    }
}
