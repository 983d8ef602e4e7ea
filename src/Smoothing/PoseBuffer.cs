using UnityEngine;

namespace NetworkSync.Smoothing
{
    /// <summary>
    /// Ring buffer of received pose samples with a sampler that is safe under
    /// extrapolation and over teleports.
    /// </summary>
    internal sealed class PoseBuffer
    {
        /// <summary>
        /// At 30 packets per second, 20 samples hold about 0.67 s of history.
        /// </summary>
        private const int Cap = 20;

        private readonly PoseSample[] s = new PoseSample[Cap];
        private int n;
        private readonly bool derivedVel;
        private readonly float teleportDistSq;

        // derivedVel: derive vel from consecutive positions instead of trusting the
        // packet velocity. teleportDist: a jump larger than this between two samples
        // is treated as a hard cut.
        public PoseBuffer(bool derivedVel, float teleportDist)
        {
            this.derivedVel = derivedVel;
            // Squared once so Add can compare against sqrMagnitude. For example, 5 m becomes 25.
            this.teleportDistSq = teleportDist * teleportDist;
        }

        public int Count { get { return n; } }
        public double NewestTime { get { return n > 0 ? s[n - 1].T : double.NegativeInfinity; } }

        public void Clear() { n = 0; }

        public void Seed(double t, Vector3 pos, Quaternion rot)
        {
            n = 0;
            Push(t, pos, rot, Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Adds a received sample. interval = the estimate of the sender's
        /// send interval (NetClock.Interval; only influences gap filling).
        /// </summary>
        public AddResult Add(double t, Vector3 pos, Quaternion rot, Vector3 vel, Vector3 angVel, double interval)
        {
            if (double.IsNaN(t) || double.IsInfinity(t) || !Finite(pos) || !Finite(vel) || !Finite(angVel))
                return AddResult.Rejected;
            // A bad rotation alone doesn't discard the position; it becomes identity instead.
            if (!Finite(rot)) rot = Quaternion.identity;

            AddResult result = AddResult.Added;
            if (n > 0)
            {
                PoseSample prev = s[n - 1];
                if (t <= prev.T)
                {
                    // Small backwards step: reject. Large one: re-learn.
                    if (prev.T - t < 5.0) return AddResult.Rejected;
                    // The result still reads Added, not Teleported.
                    n = 0;
                }
                else if ((pos - prev.Pos).sqrMagnitude > teleportDistSq)
                {
                    n = 0;                                  // teleport: the old path never happened
                    result = AddResult.Teleported;
                }
                else
                {
                    double gap = t - prev.T;
                    double nominal = interval > 0.005 && interval < 0.2 ? interval : 1.0 / 30.0;
                    // With nominal 1/30 s the threshold is max(0.25, 0.133) = 0.25 s; with 0.1 s
                    // it is 0.4 s.
                    if (gap > System.Math.Max(0.25, nominal * 4.0))
                    {
                        // A sample moving faster than 0.5 m/s (0.25 squared) keeps its velocity
                        // across gaps of 1 s or less.
                        if (gap > 1.0 || prev.Vel.sqrMagnitude < 0.25f)
                        {
                            // Long hole: hold the last pose flat up to just before the
                            // new packet. >1 s: keep only the last sample.
                            if (gap > 1.0) { s[0] = prev; n = 1; }
                            PoseSample hold = prev;
                            // Taking the smaller of nominal and half the gap keeps the hold after
                            // prev.T. For example, gap 0.5 s and nominal 1/30 s put the hold 0.033
                            // s before t.
                            hold.T = t - System.Math.Min(nominal, gap * 0.5);
                            hold.Vel = hold.AngVel = Vector3.zero;
                            PushSample(in hold);
                        }
                    }
                }
            }

            if (derivedVel)
            {
                vel = Vector3.zero;                         // unknown without a previous sample
                if (n > 0)
                {
                    PoseSample p = s[n - 1];
                    double dt = t - p.T;
                    // Spacing of 1 ms or less would blow up the quotient; the result is capped at
                    // 60 m/s.
                    if (dt > 0.001)
                        vel = Vector3.ClampMagnitude((pos - p.Pos) / (float)dt, 60f);
                }
                angVel = Vector3.zero;
            }

            Push(t, pos, rot, vel, angVel);
            return result;
        }

        private void Push(double t, Vector3 pos, Quaternion rot, Vector3 vel, Vector3 angVel)
        {
            PoseSample x;
            x.T = t; x.Pos = pos; x.Rot = rot; x.Vel = vel; x.AngVel = angVel;
            PushSample(in x);
        }

        private void PushSample(in PoseSample x)
        {
            if (n == Cap)
            {
                // Full: drop the oldest sample.
                System.Array.Copy(s, 1, s, 0, Cap - 1);
                n--;
            }
            s[n++] = x;
        }

        /// <summary>
        /// Samples at render time rt. Before the oldest sample: the oldest pose.
        /// Beyond the newest sample: linear extrapolation capped at maxExtrap.
        /// Inside the buffer: cubic Hermite between the bracketing samples, falling back
        /// to linear interpolation for long spans or when the curve strays too far.
        /// </summary>
        public bool Sample(double rt, float maxExtrap,
            out Vector3 pos, out Quaternion rot, out Vector3 vel, out Vector3 angVel)
        {
            if (n == 0)
            {
                pos = default(Vector3); rot = Quaternion.identity;
                vel = default(Vector3); angVel = default(Vector3);
                return false;
            }

            if (rt <= s[0].T)
            {
                pos = s[0].Pos; rot = s[0].Rot;
                // A single sample gives no motion to report.
                vel = n == 1 ? Vector3.zero : s[0].Vel;
                angVel = n == 1 ? Vector3.zero : s[0].AngVel;
                return true;
            }

            PoseSample a = s[n - 1];
            if (rt >= a.T)
            {
                double age = rt - a.T;
                // Past maxExtrap the pose freezes at the capped prediction instead of drifting.
                float dt = (float)(age < maxExtrap ? age : maxExtrap);
                pos = a.Pos + a.Vel * dt;
                rot = a.Rot;
                // Spins of 360 degrees or more are ignored, and the rotation is capped at 30
                // degrees.
                float deg = a.AngVel.magnitude * dt * Mathf.Rad2Deg;
                if (deg > 0.01f && deg < 360f)
                {
                    if (deg > 30f) deg = 30f;
                    rot = Quaternion.AngleAxis(deg, a.AngVel.normalized) * a.Rot;
                }
                // Once frozen, velocities read zero to match the still pose.
                bool stale = age > maxExtrap;
                vel = stale ? Vector3.zero : a.Vel;
                angVel = stale ? Vector3.zero : a.AngVel;
                return true;
            }

            // Here rt lies strictly between the oldest and newest times, so the scan always ends
            // on a bracket with s[i].T >= rt.
            int i = 1;
            while (i < n - 1 && s[i].T < rt) i++;
            PoseSample p0 = s[i - 1], p1 = s[i];
            double span = p1.T - p0.T;
            // A near-zero span jumps straight to the newer sample.
            float u = span > 1e-6 ? (float)((rt - p0.T) / span) : 1f;
            if (u < 0f) u = 0f; else if (u > 1f) u = 1f;

            Vector3 lerp = Vector3.LerpUnclamped(p0.Pos, p1.Pos, u);
            Vector3 tv = span > 1e-6 ? (p1.Pos - p0.Pos) / (float)span : Vector3.zero;

            // Long span: linear only.
            if (span > 0.3)
            {
                pos = lerp;
                vel = tv;
            }
            else
            {
                Vector3 m0, m1;
                if (derivedVel)
                {
                    // Tangents from positions: central difference where neighbours exist,
                    // the bracket's own slope at the buffer edges.
                    m0 = tv; m1 = tv;
                    if (i >= 2)
                    {
                        double span0 = p1.T - s[i - 2].T;
                        // Neighbours more than 0.6 s apart, such as across a hold gap, fall back
                        // to the bracket slope.
                        if (span0 > 1e-4 && span0 < 0.6)
                            m0 = (p1.Pos - s[i - 2].Pos) / (float)span0;
                    }
                    if (i + 1 < n)
                    {
                        double span1 = s[i + 1].T - p0.T;
                        if (span1 > 1e-4 && span1 < 0.6)
                            m1 = (s[i + 1].Pos - p0.Pos) / (float)span1;
                    }
                }
                else
                {
                    m0 = p0.Vel; m1 = p1.Vel;
                }

                // Tangents are per second while the basis runs over u in 0..1, so they are scaled
                // by the span.
                float dt = (float)span;
                float u2 = u * u, u3 = u2 * u;
                float h00 = 2f * u3 - 3f * u2 + 1f;
                float h10 = u3 - 2f * u2 + u;
                float h01 = -2f * u3 + 3f * u2;
                float h11 = u3 - u2;
                pos = h00 * p0.Pos + h10 * dt * m0 + h01 * p1.Pos + h11 * dt * m1;

                // Gate: the curve may stray from the straight line by at most half the
                // bracket distance plus 5 cm, otherwise the linear pose is used.
                float maxError = 0.5f * (p1.Pos - p0.Pos).magnitude + 0.05f;
                // For example, samples 1 m apart allow the curve at most 0.55 m from the straight
                // line.
                if ((pos - lerp).sqrMagnitude > maxError * maxError || !Finite(pos)) pos = lerp;

                vel = Vector3.LerpUnclamped(m0, m1, u);
            }

            // The rotation always uses slerp, whichever position branch ran.
            rot = Quaternion.Slerp(p0.Rot, p1.Rot, u);
            angVel = Vector3.LerpUnclamped(p0.AngVel, p1.AngVel, u);
            return true;
        }

        internal static bool Finite(Vector3 v)
        {
            return !(float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) ||
                     float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z));
        }

        private static bool Finite(Quaternion q)
        {
            if (float.IsNaN(q.x) || float.IsNaN(q.y) || float.IsNaN(q.z) || float.IsNaN(q.w)) return false;
            float m = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            // The squared norm must be between 0.5 and 1.5, so a zero or badly denormalised
            // quaternion is rejected.
            return m > 0.5f && m < 1.5f;
        }
    }
}
