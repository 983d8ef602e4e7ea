using System;

namespace NetworkSync.Smoothing
{
    /// <summary>
    /// Converts packets into a smooth remote timeline: estimates the send->arrival clock
    /// offset, tracks the receive interval and jitter, and produces a smoothed render
    /// time that moves at a limited rate instead of jumping.
    /// Equal or backwards send times are ignored; a backwards jump of 5 s or more resets.
    /// </summary>
    internal sealed class NetClock
    {
        /// <summary>
        /// Negative infinity means no packet yet, so any finite first send time passes the ordering
        /// check.
        /// </summary>
        private double lastSend = double.NegativeInfinity;
        private double offset;
        private bool hasOffset;
        private double interval = 1.0 / 30.0;
        private double jitter = 0.01;

        private double baseCur;
        private bool baseInit;
        private double lastNow;

        public double Interval { get { return interval; } }
        public bool HasData { get { return hasOffset; } }

        public void Reset()
        {
            hasOffset = false;
            baseInit = false;
            lastSend = double.NegativeInfinity;
            interval = 1.0 / 30.0;
            jitter = 0.01;
        }

        /// <param name="send">PhotonMessageInfo.SentServerTime.</param>
        /// <param name="arrival">Receiver's SmoothTime.Now.</param>
        public void Observe(double send, double arrival)
        {
            if (double.IsNaN(send) || double.IsInfinity(send)) return;
            if (send <= lastSend)
            {
                // Small backwards step: ignore. Large one: re-learn.
                if (lastSend - send < 5.0) return;
                Reset();
            }

            double diff = arrival - send;
            // If the offset jumps by more than 1 s, everything is re-learned from this packet
            // instead of drifting there slowly.
            if (!hasOffset || Math.Abs(diff - offset) > 1.0)
            {
                offset = diff;                              // first packet or offset jump of more than 1 s
                hasOffset = true;
                jitter = 0.01;
                baseInit = false;
            }
            else
            {
                double e = diff - offset;
                // Tracks the fastest transit seen. A packet 10 ms quicker lowers the offset by 2.5
                // ms; one 10 ms slower raises it by only 0.2 ms.
                offset += e < 0 ? e * 0.25 : e * 0.02;      // fast toward new minimum, slow back up
                double err = diff - offset;
                // Only delay above the floor counts as jitter. Jitter rises at rate 0.2 and decays
                // at 0.05.
                if (err < 0) err = 0;
                jitter += (err - jitter) * (err > jitter ? 0.2 : 0.05);
            }

            if (!double.IsNegativeInfinity(lastSend))
            {
                double d = send - lastSend;
                // Only gaps of 4 to 200 ms feed the interval average, so bursts and stalls don't
                // skew it.
                if (d > 0.004 && d < 0.2) interval += (d - interval) * 0.1;
            }
            lastSend = send;
        }

        /// <summary>Render time = now - smoothed offset. Negative infinity before the first packet.</summary>
        public double RenderTime(double now, double minDelay, double maxDelay)
        {
            if (!hasOffset) return double.NegativeInfinity;

            // With the defaults (1/30 s interval, 10 ms jitter) the delay is about 0.053 s, which
            // DMin then raises to 0.06 s.
            double delay = interval + 2.0 * jitter;
            if (delay < minDelay) delay = minDelay;
            if (delay > maxDelay) delay = maxDelay;

            double target = offset + delay;
            // A target more than 0.3 s away is snapped to instead of slewed.
            if (!baseInit || Math.Abs(target - baseCur) > 0.3)
            {
                baseCur = target;
                baseInit = true;
            }
            else
            {
                double dt = now - lastNow;
                if (dt < 0) dt = 0; else if (dt > 0.1) dt = 0.1;   // frame stutter doesn't warp the timeline
                // baseCur moves by at most 8% of elapsed time, so render time runs between 0.92x
                // and 1.08x real speed.
                double slew = dt * 0.08;
                double e = target - baseCur;
                baseCur += e > slew ? slew : (e < -slew ? -slew : e);
            }
            lastNow = now;
            // arrival minus offset maps back to sender time, so this is a send time lying delay
            // seconds behind.
            return now - baseCur;
        }
    }
}
