/*
 * Tests remote smoothing, meaning whether remote bodies and the host-side grab beam are drawn from
 * a time-delayed buffer or by vanilla easing. They also check the two building blocks: NetClock,
 * which picks a render time behind the sender's clock, and PoseBuffer, which accepts, resets and
 * samples timed poses. Scene tests feed stream updates stamped 50 ms in the past through
 * Cloud.ReceiveStream and check the drawn position after a few frames. Pure tests drive NetClock
 * and PoseBuffer with hand-made times and check the arithmetic.
 */
using System;
using NetworkSync.Smoothing;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NetworkSync.Tests
{
    public class SmoothingTests
    {
        /// <summary>A loaded multiplayer level (game mode 1, level generated).</summary>
        private static void Level()
        {
            Host.Keep(new GameObject("GameManager")).AddComponent<GameManager>().gameMode = 1;
            Host.Keep(new GameObject("Level")).AddComponent<LevelGenerator>();
            Host.Frames(1);
        }

        /// <summary>A view update sent 50 ms ago by that actor.</summary>
        private static void Stream(params object[] data) =>
            Cloud.ReceiveStream(2, 902, PhotonNetwork.ServerTimestamp - 50, data);

        /// <summary>
        /// Stream data in the shape these tests send for a player avatar: position, rotation, a
        /// zero vector and -1.
        /// </summary>
        private static object[] Pose(float x) => new object[] { new Vector3(x, 0f, 0f), Quaternion.identity, Vector3.zero, -1 };

        // A remote player or enemy that steps 1 m is drawn from the buffer (still at the old spot), not eased toward the newest packet.
        [Theory]
        [InlineData("player", "on", 0f)]
        [InlineData("player", "config off", 0.25f)]
        [InlineData("player", "forced vanilla", 0.25f)]
        [InlineData("enemy", "on", 0f)]
        [InlineData("enemy", "config off", 0.167f)]
        public void RemoteBodiesAreDrawnFromTheBuffer(string who, string row, float shownX)
        {
            Host.Fresh();
            bool player = who == "player";
            // The config row switches the option off; the forced-vanilla row keeps it on, so only
            // LabApi.ForceVanilla turns smoothing off there.
            using (ItemKit.Set(player ? SmoothCfg.RemotePlayers : SmoothCfg.Enemies, row != "config off"))
            {
                Host.ClientRoom(2, 3);
                Level();
                var go = Host.Keep(new GameObject(who));
                var pv = go.AddComponent<PhotonView>();
                pv.ViewID = player ? 903 : 500;
                // The player view is owned and streamed by actor 3, while the enemy view 500 is
                // streamed by actor 1.
                if (player) pv.TransferOwnership(3);
                var av = player ? go.AddComponent<PlayerAvatar>() : null;
                if (!player) go.AddComponent<Enemy>();
                Host.Frames(1);
                Func<float> shown = () => player ? av.clientPositionCurrent.x : go.transform.position.x;
                Action<float> send = x => Cloud.ReceiveStream(player ? 3 : 1, pv.ViewID, PhotonNetwork.ServerTimestamp - 50,
                    player ? Pose(x) : new object[] { new Vector3(x, 0f, 0f) });
                try
                {
                    LabApi.ForceVanilla = row == "forced vanilla";
                    // Twenty packets at rest, one every two frames, give the buffer and clock a
                    // steady history before the step.
                    for (int i = 0; i < 20; i++) { send(0f); Host.Frames(2); }
                    send(1f);
                    Host.Frames(1);
                    Assert.Equal(shownX, shown(), 2);
                    for (int i = 0; i < 15; i++) { send(1f); Host.Frames(2); }
                    Assert.Equal(1f, shown(), 1);
                }
                finally { LabApi.ForceVanilla = false; }
            }
        }

        /// <summary>
        /// On the host, the fifth stream value is the remote grabber's pull point. Right after a
        /// packet moves it to x=1, the drawn puller is still at 0. After ten more packets it
        /// reaches 1.
        /// </summary>
        [Fact]
        public void HostDrawsRemoteGrabBeamFromTheBuffer()
        {
            Host.Fresh();
            Host.HostRoom(2);
            Level();
            var g2 = ItemKit.Avatar(2);
            var pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            ItemKit.Hold(pgo, g2);
            Assert.True(g2.grabbed);
            for (int i = 0; i < 20; i++) { Stream(Vector3.zero, Quaternion.identity, Vector3.zero, -1, Vector3.zero); Host.Frames(2); }
            Stream(Vector3.zero, Quaternion.identity, Vector3.zero, -1, new Vector3(1f, 0f, 0f));
            Assert.Equal(0f, g2.physGrabPointPullerPosition.x, 2);
            for (int i = 0; i < 10; i++) { Stream(Vector3.zero, Quaternion.identity, Vector3.zero, -1, new Vector3(1f, 0f, 0f)); Host.Frames(2); }
            Assert.Equal(1f, g2.physGrabPointPuller.position.x, 2);
        }

        // NetClock renders behind the fastest transit by the send interval plus jitter, clamped to the delay range.
        [Theory]
        [InlineData(0.0, 0.06, 0.2, 0.16)]
        [InlineData(0.0, 0.15, 0.2, 0.25)]
        [InlineData(0.1, 0.06, 0.12, 0.228)]
        public void NetClockRendersBehindByTransitAndDelay(double jitterEvery2nd, double min, double max, double behind)
        {
            var c = new NetClock();
            // Before any observation, RenderTime returns negative infinity.
            Assert.True(double.IsNegativeInfinity(c.RenderTime(0, min, max)));
            double send = 0, arrive = 0;
            for (int i = 0; i < 60; i++)
            {
                send = i / 30.0;
                arrive = send + 0.1 + (i % 2 == 1 ? jitterEvery2nd : 0);
                c.Observe(send, arrive);
            }
            double now = arrive;
            Assert.Equal(now - behind, c.RenderTime(now, min, max), 2);
        }

        /// <summary>
        /// Thirty samples teach a 0.1 s transit. A send stamp a little behind the last one,
        /// arriving 100 s late, leaves the result at 0.16 s behind. A send stamp of 1 is a restart:
        /// the clock relearns transit 200 and renders 0.06 s behind.
        /// </summary>
        [Fact]
        public void NetClockRelearnsAfterTheSenderClockRestarts()
        {
            var c = new NetClock();
            for (int i = 0; i < 30; i++) c.Observe(100 + i / 30.0, 100.1 + i / 30.0);
            c.Observe(99.99, 200);
            Assert.Equal(101.07 - 0.16, c.RenderTime(101.07, 0.06, 0.2), 3);
            c.Observe(1, 201);
            Assert.Equal(201 - 200 - 0.06, c.RenderTime(201, 0.06, 0.2), 3);
        }

        // PoseBuffer.Add: bad or stale samples are refused, a jump beyond the teleport distance cuts the history.
        [Theory]
        [InlineData(1.1, 0.5f, "Added", 3)]
        [InlineData(1.1, float.NaN, "Rejected", 2)]
        [InlineData(0.9, 0.5f, "Rejected", 2)]
        [InlineData(-5.0, 0.5f, "Added", 1)]
        [InlineData(1.1, 6f, "Teleported", 1)]
        [InlineData(1.8, 0.5f, "Added", 4)]
        public void PoseBufferAddRules(double t, float x, string result, int count)
        {
            var b = new PoseBuffer(false, 5f);
            b.Add(0.9, Vector3.zero, Quaternion.identity, Vector3.zero, Vector3.zero, 1 / 30.0);
            b.Add(1.0, new Vector3(0.1f, 0f, 0f), Quaternion.identity, Vector3.zero, Vector3.zero, 1 / 30.0);
            Assert.Equal(result, b.Add(t, new Vector3(x, 0f, 0f), Quaternion.identity, Vector3.zero, Vector3.zero, 1 / 30.0).ToString());
            Assert.Equal(count, b.Count);
        }

        // Sampling: the oldest pose before the buffer, Hermite between samples, extrapolation capped past the newest,
        // and across a pause of a resting sender the old pose held until just before the next packet.
        [Theory]
        [InlineData(-1.0, 0f, false)]
        [InlineData(0.05, 1.5f, false)]
        [InlineData(1.0, 5f, false)]
        [InlineData(0.3, 0f, true)]
        public void PoseBufferSamples(double rt, float x, bool pause)
        {
            var b = new PoseBuffer(false, 5f);
            var v = pause ? Vector3.zero : new Vector3(30f, 0f, 0f);
            for (int i = 0; i < 3; i++) b.Add(i * (pause ? 0.6 : 1 / 30.0), new Vector3(i, 0f, 0f), Quaternion.identity, v, Vector3.zero, 1 / 30.0);
            Assert.True(b.Sample(rt, 0.1f, out Vector3 pos, out _, out _, out _));
            Assert.Equal(x, pos.x, 2);
        }
    }
}
