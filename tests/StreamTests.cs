/*
 * Tests how a follower takes in event 154 state packets and draws them through a timed snapshot
 * buffer. A packet is an object[] of a send stamp, view and epoch pairs, 13 floats per object
 * (position, rotation with w at index 6, velocity from index 7), per-object flags, and optionally
 * a carrier list. Scene tests grant a view to actor 2 on the host, so the host follows, then feed
 * packets and check refusals, resets and riders. The SnapshotBuffer tests check insertion order,
 * ring capacity, render delay and sampling by hand-worked numbers.
 */
using NetworkSync.Authority;
using NetworkSync.Core;
using NetworkSync.Sync;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NetworkSync.Tests
{
    public class StreamTests
    {
        /// <summary>
        /// Builds a packet for view 5 with y=1, an identity rotation (w in f[6]) and x velocity vx.
        /// </summary>
        private static object[] State(double stamp, float x, int epoch = 1, byte flag = 0, float vx = 10f)
        {
            var f = new float[13];
            f[0] = x; f[1] = 1; f[6] = 1; f[7] = vx;
            return new object[] { stamp, new[] { 5, epoch }, f, new[] { flag } };
        }

        // The owner streams at 30 Hz, moving 10 m/s; returns the newest x sent.
        private static float Feed(float seconds, int sender = 2)
        {
            float x = 0;
            double t0 = PhotonNetwork.Time;
            for (int i = 0; i * Engine.FrameSeconds < seconds; i++)
            {
                if (i % 2 == 0)
                {
                    x = (float)((PhotonNetwork.Time - t0) * 10.0);
                    Cloud.ReceiveEvent(sender, 154, State(PhotonNetwork.Time, x));
                }
                Engine.RunFrame();
            }
            return x;
        }

        /// <summary>
        /// Once the view is granted to actor 2, the host's body is kinematic. Smoothed, it is drawn
        /// 1 to 2.5 m behind the newest x, which is 0.1 to 0.25 s at 10 m/s. Unsmoothed, two more
        /// frames put it exactly at the newest x.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FollowerDrawsBufferedPose(bool smooth)
        {
            Host.Fresh();
            Host.HostRoom(2);
            PhysGrabObject pgo = AuthKit.HostGrant(5, 2);
            AuthKit.With(Cfg.InterpBackTimeMin, 0.2f, () => AuthKit.With(Cfg.SmoothRemote, smooth, () =>
            {
                float newest = Feed(2.5f);
                Assert.True(pgo.rb.isKinematic);
                if (smooth) Assert.InRange(pgo.rb.position.x, newest - 2.5f, newest - 1f);
                Host.Frames(2);
                if (!smooth) Assert.Equal(newest, pgo.rb.position.x, 3);
            }));
        }

        // Every row is a packet the receiver must refuse; the buffer keeps what it had.
        [Theory]
        [InlineData("epoch")]
        [InlineData("sender")]
        [InlineData("nan")]
        [InlineData("quat")]
        [InlineData("far")]
        [InlineData("speed")]
        [InlineData("count")]
        [InlineData("stamp")]
        [InlineData("carrier")]
        public void ReceiverRefusesBadState(string bad)
        {
            Host.Fresh();
            Host.HostRoom(2, 3);
            PhysGrabObject pgo = AuthKit.HostGrant(5, 2);
            Feed(0.5f);
            Entry e = AuthorityCore.Find(pgo);
            int count = e.Buffer.Count;
            object[] p = State(PhotonNetwork.Time, 100f);
            var f = (float[])p[2];
            int sender = 2;
            switch (bad)
            {
                case "epoch": p[1] = new[] { 5, 2 }; break;
                case "sender": sender = 3; break;
                case "nan": f[4] = float.NaN; break;
                case "quat": f[6] = 0.5f; break;
                case "far": f[0] = 2e4f; break;
                case "speed": f[7] = 2000f; break;
                case "count": p[2] = new float[12]; break;
                case "stamp": p[0] = "now"; break;
                case "carrier": p = new object[] { p[0], p[1], p[2], p[3], new[] { 5 } }; break;
            }
            Cloud.ReceiveEvent(sender, 154, p);
            Assert.Equal(count, e.Buffer.Count);
            // Frames run so that a wrongly accepted x of 100 would have been drawn.
            Host.Frames(3);
            Assert.True(pgo.rb.position.x < 20f);
        }

        // A snap flag or a timeline restarted more than 5 s back throws the old samples away.
        [Theory]
        [InlineData(2, 0.0)]
        [InlineData(0, -10.0)]
        public void BufferStartsOver(byte flag, double shift)
        {
            Host.Fresh();
            Host.HostRoom(2);
            PhysGrabObject pgo = AuthKit.HostGrant(5, 2);
            float newest = Feed(0.5f);
            Cloud.ReceiveEvent(2, 154, State(PhotonNetwork.Time + shift, newest + 3f, 1, flag, 0f));
            Assert.Equal(1, AuthorityCore.Find(pgo).Buffer.Count);
            Host.Frames(2);
            Assert.Equal(newest + 3f, pgo.rb.position.x, 3);
        }

        // A rider's state comes relative to its carrier and is drawn where the carrier is drawn.
        [Fact]
        public void RiderDrawnRelativeToCarrier()
        {
            Host.Fresh();
            Host.HostRoom(2);
            AuthKit.HostGrant(10, 2);
            PhysGrabObject rider = AuthKit.HostGrant(11, 2);
            for (int i = 0; i < 30; i++)
            {
                float x = i * 0.3f;
                var f = new float[26];
                f[0] = x; f[6] = 1; f[13] = 1; f[19] = 1;
                Cloud.ReceiveEvent(2, 154, new object[] { PhotonNetwork.Time, new[] { 10, 1, 11, 1 }, f, new byte[2], new[] { 0, 10 } });
                Host.Frames(2);
            }
            Host.Frames(20);
            Vector3 cart = PhotonView.Find(10).transform.position;
            Assert.Equal(8.7f, cart.x, 2);
            Assert.True((cart + Vector3.right - rider.rb.position).magnitude < 0.001f);
        }

        /// <summary>
        /// Snapshot with a default 30 m/s, matching 1 m per 1/30 s between steady snapshots.
        /// </summary>
        private static Snapshot S(double t, float x, float vx = 30f) =>
            new Snapshot { Time = t, Pos = new Vector3(x, 0, 0), Rot = Quaternion.identity, Vel = new Vector3(vx, 0, 0) };

        /// <summary>
        /// Three snapshots at x 0, 1, 2, 1/30 s apart, each arriving `transit` seconds after it is
        /// sent.
        /// </summary>
        private static SnapshotBuffer Steady(double transit = 0.08)
        {
            var b = new SnapshotBuffer();
            for (int i = 0; i < 3; i++) b.Add(S(i / 30.0, i), i / 30.0 + transit);
            return b;
        }

        /// <summary>
        /// At 0.05 s, halfway between the samples at x 1 and x 2, sampling gives 1.5 at 30 m/s.
        /// RenderDelay adds the 0.08 s transit floor to the 0.05 s minimum.
        /// </summary>
        [Fact]
        public void BufferInterpolatesAndSetsDelay()
        {
            SnapshotBuffer b = Steady();
            Assert.True(b.Sample(0.05, out Vector3 p, out _, out Vector3 v));
            Assert.Equal(1.5f, p.x, 2);
            Assert.Equal(30f, v.x, 3);
            Assert.Equal(0.05 + 0.08, b.RenderDelay(0.05, 0.25), 3);
        }

        // Where the render time falls decides hold, interpolation or capped extrapolation.
        [Theory]
        [InlineData(-1.0, 0f)]
        [InlineData(1 / 30.0, 1f)]
        [InlineData(1.0, 2f + 30f * 0.12f)]
        public void SampleAtEdges(double t, float x)
        {
            Steady().Sample(t, out Vector3 p, out _, out _);
            Assert.Equal(x, p.x, 3);
        }

        /// <summary>
        /// With one snapshot, sampling 5 s later still moves only 30 × 0.12 = 3.6.
        /// </summary>
        [Fact]
        public void SingleSnapshotGlidesAtMostCap()
        {
            var b = new SnapshotBuffer();
            b.Add(S(0, 0), 0);
            b.Sample(5, out Vector3 p, out _, out _);
            Assert.Equal(30f * 0.12f, p.x, 3);
        }

        // Late packets are slotted in order; duplicates and ones older than the oldest are dropped.
        [Theory]
        [InlineData(0.02, 4)]
        [InlineData(1 / 30.0, 3)]
        [InlineData(-0.5, 3)]
        public void LatePacketsInsertInOrder(double t, int count)
        {
            SnapshotBuffer b = Steady();
            b.Add(S(t, 9f, 0f), 1);
            Assert.Equal(count, b.Count);
            Assert.Equal(2 / 30.0, b.NewestTime, 6);
            b.Sample(t, out Vector3 p, out _, out _);
            Assert.Equal(count == 4 ? 9f : t < 0 ? 0f : 1f, p.x, 3);
        }

        /// <summary>
        /// The ring holds 32 samples, so 40 adds drop the first 8 and the oldest left is at 0.08.
        /// </summary>
        [Fact]
        public void FullRingDropsOldest()
        {
            var b = new SnapshotBuffer();
            for (int i = 0; i < 40; i++) b.Add(S(i * 0.01, i), i * 0.01);
            Assert.Equal(32, b.Count);
            Assert.Equal(0.08, b.OldestTime, 6);
        }

        // The cushion is clamped to [min, max]; a clock gap of a second or more adds no transit floor.
        [Theory]
        [InlineData(0.3, 0.0, 0.05, 0.1, 0.1)]
        [InlineData(0.0, 0.0, 0.2, 0.5, 0.2)]
        [InlineData(0.0, 5.0, 0.05, 0.25, 0.05)]
        public void RenderDelayClamps(double jitterEach, double transit, double min, double max, double want)
        {
            var b = new SnapshotBuffer();
            for (int i = 0; i < 60; i++) b.Add(S(i / 30.0, i), i / 30.0 + transit + (i % 2) * jitterEach);
            Assert.Equal(want, b.RenderDelay(min, max) - b.TransitFloor, 3);
            Assert.Equal(transit >= 1 ? 0.0 : transit, b.TransitFloor, 2);
        }

        /// <summary>
        /// Tangents of +500 and -500 over 0.1 s would make the raw Hermite midpoint 0.5 + 2 × 0.125
        /// × 50 = 13. The test expects 0.5, the straight-line midpoint.
        /// </summary>
        [Fact]
        public void HermiteOvershootIsClamped()
        {
            var b = new SnapshotBuffer();
            b.Add(S(0, 0, 500f), 0);
            b.Add(S(0.1, 1, -500f), 0.1);
            b.Sample(0.05, out Vector3 p, out _, out _);
            Assert.Equal(0.5f, p.x, 3);
        }

        // SampleHold holds the end snapshots (reporting it) and uses neighbour slopes inside.
        [Theory]
        [InlineData(-1.0, 0f, true)]
        [InlineData(0.0, 0f, false)]
        [InlineData(5.0, 2f, true)]
        [InlineData(0.05, 1.5f, false)]
        public void SampleHoldEnds(double t, float x, bool held)
        {
            var b = new SnapshotBuffer();
            for (int i = 0; i < 3; i++) b.Add(S(i / 30.0, i, 999f), i / 30.0);
            Assert.True(b.SampleHold(t, out Vector3 p, out _, out _, out bool h));
            Assert.Equal(x, p.x, 2);
            Assert.Equal(held, h);
        }
    }
}
