using UnityEngine;

namespace NetworkSync.Sync
{
    /// <summary>
    /// Fixed ring of timestamped remote snapshots plus adaptive render delay and jitter tracking.
    /// Sample interpolates with the sender-reported velocities as Hermite slopes; SampleHold uses
    /// finite-difference slopes from the neighbouring snapshots and holds at the ends.
    /// </summary>
    internal sealed class SnapshotBuffer
    {
        private const int Capacity = 32;
        /// <summary>
        /// Seconds. A render time 0.3 s past the newest snapshot still moves only 0.12 s along its
        /// velocity.
        /// </summary>
        private const double MaxExtrapolation = 0.12;

        /// <summary>
        /// Kept sorted by Time, with the oldest at 0 and the newest at count-1. Entries are shifted
        /// with Array.Copy, not wrapped.
        /// </summary>
        private readonly Snapshot[] ring = new Snapshot[Capacity];
        private int count;

        private double lastArrival = -1d;
        private double lastSendTime = -1d;
        /// <summary>
        /// Assumed to be 30 per second until in-order packets refine it; Clear keeps the learned
        /// value.
        /// </summary>
        private double sendInterval = 1d / 30d;
        private double jitter;

        /// <summary>Filtered minimum of (arrival - sendTime): fixed travel time plus the two clocks'
        /// constant offset. NaN until the first valid packet.</summary>
        private double transitFloor = double.NaN;

        public int Count { get { return count; } }
        public double NewestTime { get { return count > 0 ? ring[count - 1].Time : double.NegativeInfinity; } }
        public double OldestTime { get { return count > 0 ? ring[0].Time : double.PositiveInfinity; } }
        /// <summary>
        /// Requires Count &gt; 0; an empty buffer would index -1 and throw.
        /// </summary>
        public Snapshot Newest { get { return ring[count - 1]; } }

        public void Clear()
        {
            // Old entries stay in the array; count alone marks them as gone.
            count = 0;
            lastArrival = lastSendTime = -1d;
            jitter = 0d;
            transitFloor = double.NaN;
        }

        /// <summary>
        /// Inserts a snapshot at its sorted position. A packet that arrives after a newer one is
        /// inserted in order (and gives no jitter sample); one at or before the oldest, or a duplicate
        /// time, is dropped.
        /// </summary>
        public void Add(in Snapshot s, double arrivalTime)
        {
            // Transit floor filter: drops at once, rises only slowly.
            double transit = arrivalTime - s.Time;
            // Only transits within ±1 s count. A clock offset of a second or more leaves the floor
            // NaN, so RenderDelay adds nothing. Rise example: floor 0.050 with transit 0.100 gives
            // 0.0501.
            if (transit > -1d && transit < 1d)
            {
                if (double.IsNaN(transitFloor) || transit < transitFloor) transitFloor = transit;
                else transitFloor += (transit - transitFloor) * 0.002;
            }

            // Out-of-order packets skip the jitter update and leave lastArrival and lastSendTime
            // on the newest packet.
            if (count > 0 && s.Time <= ring[count - 1].Time)
            {
                if (s.Time <= ring[0].Time)
                    return;

                int i = count - 1;
                while (i > 0 && ring[i - 1].Time >= s.Time) i--;
                if (ring[i].Time == s.Time)
                    return;

                // When full, the oldest entry is dropped first, and the insert index moves down
                // with the shift.
                if (count == Capacity)
                {
                    System.Array.Copy(ring, 1, ring, 0, Capacity - 1);
                    count--;
                    i--;
                    if (i < 0) return;
                }

                // Moves entries i..count-1 one step right to open slot i.
                System.Array.Copy(ring, i, ring, i + 1, count - i);
                ring[i] = s;
                count++;
                return;
            }

            // The first packet after Clear only sets the baselines.
            if (lastArrival >= 0d)
            {
                double dt = s.Time - lastSendTime;
                double da = arrivalTime - lastArrival;
                // Gaps of 1 s or more are left out of both averages.
                if (dt > 0d && dt < 1d)
                {
                    // Exponential averages of the send interval and the arrival jitter.
                    sendInterval += (dt - sendInterval) * 0.1;
                    // Packets sent 0.033 s apart but arriving 0.050 s apart give a deviation of
                    // 0.017.
                    double dev = System.Math.Abs(da - dt);
                    jitter += (dev - jitter) * 0.1;
                }
            }
            lastArrival = arrivalTime;
            lastSendTime = s.Time;

            if (count == Capacity)
            {
                System.Array.Copy(ring, 1, ring, 0, Capacity - 1);
                count--;
            }
            ring[count++] = s;
        }

        /// <summary>Render delay in seconds: 1.5 send intervals plus 2.5 times jitter, clamped to
        /// [min, max], plus the transit floor once known.</summary>
        public double RenderDelay(double min, double max)
        {
            // Interval 0.0333 and jitter 0.004 give 0.05 + 0.01 = 0.06. With min 0.05 and max 0.2
            // that stays 0.06, and a floor of 0.08 then makes 0.14.
            double d = sendInterval * 1.5 + jitter * 2.5;
            d = d < min ? min : (d > max ? max : d);
            // The floor sits outside the clamp, so local arrival time minus RenderDelay lands on
            // the sender's clock, one cushion behind the newest expected packet.
            return d + (double.IsNaN(transitFloor) ? 0d : transitFloor);
        }

        /// <summary>Queue headroom alone: what RenderDelay wraps with the transit floor.</summary>
        public double Cushion(double min, double max)
        {
            double d = sendInterval * 1.5 + jitter * 2.5;
            return d < min ? min : (d > max ? max : d);
        }

        /// <summary>Current transit floor, 0 until the first valid packet.</summary>
        public double TransitFloor
        {
            get { return double.IsNaN(transitFloor) ? 0d : transitFloor; }
        }

        public bool Sample(double renderTime, out Vector3 pos, out Quaternion rot, out Vector3 vel)
        {
            return Sample(renderTime, out pos, out rot, out vel, out _);
        }

        /// <summary>
        /// Hermite interpolation with the stored velocities as slopes; past the newest snapshot it
        /// extrapolates for at most MaxExtrapolation seconds.
        /// </summary>
        public bool Sample(double renderTime, out Vector3 pos, out Quaternion rot, out Vector3 vel,
            out Vector3 angVel)
        {
            pos = default; rot = Quaternion.identity; vel = default; angVel = default;
            if (count == 0) return false;

            // At or before the oldest snapshot, or with only one, there is no segment to
            // interpolate.
            if (renderTime <= ring[0].Time || count == 1)
            {
                Snapshot s0 = ring[0];
                if (count == 1 && renderTime > s0.Time)
                {
                    // Only one snapshot: glide on its velocity.
                    double dt = System.Math.Min(renderTime - s0.Time, MaxExtrapolation);
                    // Only the position glides; the rotation holds the snapshot's.
                    pos = s0.Pos + s0.Vel * (float)dt;
                }
                else
                {
                    pos = s0.Pos;
                }
                rot = s0.Rot; vel = s0.Vel; angVel = s0.AngVel;
                return true;
            }

            Snapshot last = ring[count - 1];
            if (renderTime >= last.Time)
            {
                double dt = System.Math.Min(renderTime - last.Time, MaxExtrapolation);
                pos = last.Pos + last.Vel * (float)dt;
                // Turn on along the last angular velocity for the same capped time.
                float extrapAngleDeg = last.AngVel.magnitude * (float)dt * Mathf.Rad2Deg;
                // Below 0.01 degrees, the axis would come from a near-zero vector, so the rotation
                // is held.
                rot = extrapAngleDeg > 0.01f
                    ? Quaternion.AngleAxis(extrapAngleDeg, last.AngVel.normalized) * last.Rot
                    : last.Rot;
                vel = last.Vel; angVel = last.AngVel;
                return true;
            }

            int i = 1;
            while (i < count && ring[i].Time < renderTime) i++;
            Snapshot a = ring[i - 1];
            Snapshot b = ring[i];

            double span = b.Time - a.Time;
            // A near-zero span takes b outright; exact duplicate times never get in through Add.
            float t = span > 1e-6d ? (float)((renderTime - a.Time) / span) : 1f;
            // Velocities are per second while t runs from 0 to 1, so the slopes are scaled by the
            // span in seconds.
            float du = (float)span;

            float t2 = t * t;
            float t3 = t2 * t;
            // Cubic Hermite basis: t=0 yields a.Pos and t=1 yields b.Pos.
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;

            pos = h00 * a.Pos + h10 * du * a.Vel + h01 * b.Pos + h11 * du * b.Vel;

            // Clamp overshoot to the segment hull so late packets cannot fling anything.
            Vector3 onLine = Vector3.Lerp(a.Pos, b.Pos, t);
            // Compared squared. With a and b 1 unit apart, the limit is sqrt(1.25) ≈ 1.12 units
            // off the line, and 0.5 units when they coincide.
            if ((pos - onLine).sqrMagnitude > (b.Pos - a.Pos).sqrMagnitude + 0.25f)
                pos = Vector3.Lerp(a.Pos, b.Pos, t);

            rot = Quaternion.Slerp(a.Rot, b.Rot, t);
            // Velocities are blended linearly, not taken from the curve's derivative.
            vel = Vector3.Lerp(a.Vel, b.Vel, t);
            angVel = Vector3.Lerp(a.AngVel, b.AngVel, t);
            return true;
        }

        /// <summary>
        /// Finite-difference variant of Sample for the position channel: evaluates the Hermite curve
        /// with slopes taken across the neighbouring snapshots instead of the sender-reported velocity.
        /// Outside the buffered range it holds the nearest snapshot and reports that through held.
        /// </summary>
        public bool SampleHold(double renderTime,
            out Vector3 pos, out Quaternion rot, out Vector3 vel, out bool held)
        {
            pos = default; rot = Quaternion.identity; vel = default; held = false;
            if (count == 0) return false;

            if (renderTime <= ring[0].Time || count == 1)
            {
                Snapshot s0 = ring[0];
                pos = s0.Pos; rot = s0.Rot;
                // held is false only on an exact hit of the oldest time. A single snapshot is held
                // in place without gliding.
                held = renderTime != s0.Time;
                return true;
            }

            Snapshot last = ring[count - 1];
            if (renderTime >= last.Time)
            {
                pos = last.Pos; rot = last.Rot;
                // No extrapolation here, unlike Sample.
                held = renderTime > last.Time;
                return true;
            }

            int i = 1;
            while (i < count && ring[i].Time < renderTime) i++;
            Snapshot a = ring[i - 1];
            Snapshot b = ring[i];

            double span = b.Time - a.Time;
            if (span <= 1e-6d)
            {
                // vel stays default on a near-zero span.
                pos = b.Pos; rot = b.Rot;
                return true;
            }

            float t = (float)((renderTime - a.Time) / span);
            float du = (float)span;

            Vector3 slope = (b.Pos - a.Pos) / du;
            // The slope at a spans ring[i-2] to b, and the slope at b spans a to ring[i+1]. At
            // either end of the buffer, the segment's own slope stands in.
            Vector3 inSlope = i >= 2 ? SlopeBetween(ring[i - 2], b, slope) : slope;
            Vector3 outSlope = i + 1 < count ? SlopeBetween(a, ring[i + 1], slope) : slope;

            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;

            pos = h00 * a.Pos + h10 * du * inSlope + h01 * b.Pos + h11 * du * outSlope;

            // Clamp overshoot beyond a quarter of the segment length back onto the straight line.
            Vector3 deviation = pos - Vector3.Lerp(a.Pos, b.Pos, t);
            // For a 2-unit segment, deviation up to 0.5 is kept. The 1e-8 stops float noise on a
            // zero-length segment from forcing a clamp.
            if (deviation.sqrMagnitude > 0.0625f * (b.Pos - a.Pos).sqrMagnitude + 1e-8f)
                pos = Vector3.Lerp(a.Pos, b.Pos, t);

            rot = Quaternion.Slerp(a.Rot, b.Rot, t);
            // The chord slope across the segment; no angular velocity is reported here.
            vel = slope;
            return true;
        }

        private static Vector3 SlopeBetween(in Snapshot p, in Snapshot q, Vector3 fallback)
        {
            double gap = q.Time - p.Time;
            // Used when the two neighbours share a time.
            if (gap <= 1e-6d) return fallback;
            return (q.Pos - p.Pos) / (float)gap;
        }
    }
}
