/*
 * Tests tumble handling between a client and the host in simulated rooms. Each test builds a
 * player with Tumbler, feeds it RPCs and events through Cloud, advances time with Host, and checks
 * what was sent. Event 158 carries a hint: a view id plus fourteen floats, and the tests reuse the
 * last float as an int id. Event 168 carries object[] {kind, int[] body}, which Kind and Body
 * read: kind 1 rows are streamed states and kind 2 rows are ownership answers.
 */
using System.Linq;
using NetworkSync.Core;
using NetworkSync.Prediction;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NetworkSync.Tests
{
    public class TumbleTests
    {
        /// <summary>A player of that actor with its tumble body (view 90); the local one also gets a controller.</summary>
        private static PlayerTumble Tumbler(int actor, bool local)
        {
            var root = Host.Keep(new GameObject("Av" + actor));
            var pv = root.AddComponent<PhotonView>();
            // The root view is 900 plus the actor, e.g. 902 for actor 2, so it never equals the
            // body's view 90 that every RPC and event below targets.
            pv.ViewID = 900 + actor;
            pv.TransferOwnership(actor);
            root.AddComponent<PlayerAvatar>();
            root.AddComponent<PlayerHealth>();
            var body = new GameObject("Tumble");
            body.transform.SetParent(root.transform, false);
            body.AddComponent<Rigidbody>();
            var bv = body.AddComponent<PhotonView>();
            bv.ViewID = 90;
            bv.TransferOwnership(actor);
            body.AddComponent<PhotonTransformView>();
            var t = body.AddComponent<PlayerTumble>();
            body.AddComponent<PhysGrabObject>();
            // Only the local player gets a kinematic controller; the host test builds actor 2
            // without one.
            if (local)
            {
                var pc = Host.Keep(new GameObject("Controller"));
                pc.AddComponent<Rigidbody>().isKinematic = true;
                pc.AddComponent<PlayerController>();
            }
            Host.Frames(1);
            return t;
        }

        /// <summary>
        /// Returns the int[] at index 1, e.g. {2, {90, tid, 1, 0}} gives {90, tid, 1, 0}; any other
        /// shape throws InvalidCastException.
        /// </summary>
        private static int[] Body(object content) => (int[])((object[])content)[1];

        private static int Kind(object content) => (int)((object[])content)[0];

        [Fact]
        public void ClientTumblesAtOnceAndStreamsTheBodyItIsGiven()
        {
            Host.Fresh();
            Host.ClientRoom();
            var t = Tumbler(2, true);
            t.TumbleRequest(true, true);
            // Single fails the test unless the request sent exactly one hint.
            var hint = (object[])ItemKit.Sent(158).Single();
            Assert.Equal(90, hint[0]);
            float[] h = (float[])hint[1];
            Assert.Equal(14, h.Length);
            Assert.True(t.isTumbling);
            Assert.False(t.rb.isKinematic);
            // The master grants with the set RPC plus a kind 2 answer carrying the hint's id from
            // h[13] and third value 1.
            Cloud.ReceiveRpc(Host.Master, 90, "TumbleSetRPC", true, true, 1);
            Cloud.ReceiveEvent(Host.Master, 168, new object[] { 2, new[] { 90, (int)h[13], 1, 0 } });
            // Clears the log so only sends made after the grant are counted.
            Cloud.ClearSent();
            Host.Seconds(1f);
            var states = ItemKit.Sent(168).Where(c => Kind(c) == 1).ToList();
            // One second must yield 20 to 31 kind 1 states, each with a body of exactly {90, id}.
            Assert.InRange(states.Count, 20, 31);
            Assert.All(states, c => Assert.Equal(new[] { 90, (int)h[13] }, Body(c)));
            Assert.True(t.isTumbling);
        }

        // Client: what becomes of a predicted tumble when the host answers otherwise or not at all.
        [Theory]
        [InlineData("denied", true, false)]
        [InlineData("unconfirmed", false, false)]
        [InlineData("off", false, false)]
        public void ClientTumbleWithoutGrantStopsStreaming(string row, bool tumbling, bool streaming)
        {
            Host.Fresh();
            // InstantTumble is on for the denied and unconfirmed rows only; the using block
            // restores it afterwards.
            using (ItemKit.Set(Cfg.InstantTumble, row != "off"))
            {
                Host.ClientRoom();
                var t = Tumbler(2, true);
                t.TumbleRequest(true, true);
                Assert.Equal(row != "off", t.isTumbling);
                if (row == "denied")
                {
                    int tid = (int)((float[])((object[])ItemKit.Sent(158).Single())[1])[13];
                    Cloud.ReceiveRpc(Host.Master, 90, "TumbleSetRPC", true, true, 1);
                    // Same answer as the grant except for third value 0.
                    Cloud.ReceiveEvent(Host.Master, 168, new object[] { 2, new[] { 90, tid, 0, 0 } });
                }
                // The log is cleared after 3.2 seconds, so only the last half second decides
                // whether 168 events still flow.
                Host.Seconds(3.2f);
                Cloud.ClearSent();
                Host.Seconds(0.5f);
                Assert.Equal(tumbling, t.isTumbling);
                Assert.Equal(streaming, ItemKit.Sent(168).Any());
                if (row == "unconfirmed") Assert.Equal("start rolled back (host did not confirm)", TumblePrediction.LastEvent);
            }
        }

        private static void Hint(PlayerTumble t, int actor, Vector3 offset)
        {
            // Places the hinted body 0.3 above the avatar plus the offset; the last float, 7, is
            // the id the host must echo as the second body value.
            Vector3 p = t.playerAvatar.transform.position + Vector3.up * 0.3f + offset;
            Cloud.ReceiveEvent(actor, 158, new object[] { 90, new[] { p.x, p.y, p.z, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f, 1f, 7f } });
        }

        // Host: the tumbling body goes to the client that hinted its launch, and comes back when something acts on it.
        [Theory]
        [InlineData("ok", 1, "-")]
        [InlineData("far", 0, "-")]
        [InlineData("override", 0, "-")]
        [InlineData("force", 0, "force")]
        [InlineData("silent", 0, "silent")]
        public void HostLendsTheTumbleBodyAndTakesItBack(string row, int lastOn, string reclaim)
        {
            Host.Fresh();
            Host.HostRoom(2);
            var t = Tumbler(2, false);
            Hint(t, 2, row == "far" ? Vector3.right * 10f : Vector3.zero);
            if (row == "override") t.tumbleOverrideTimer = 5f;
            Cloud.ReceiveRpc(2, 90, "TumbleRequestRPC", true, true);
            Assert.True(t.isTumbling);
            if (row == "force") Cloud.ReceiveRpc(Host.Master, 90, "TumbleForceRPC", Vector3.up);
            if (row == "silent") Host.Seconds(1f);
            // Kind 2 answers go only to actor 2. The last one starts {90, 7, lastOn}, where lastOn
            // is 1 when the body is lent and 0 when it is refused or reclaimed. A reclaim adds a
            // second answer.
            var owner = Cloud.Events.Where(e => e.Code == 168 && Kind(e.Content) == 2).ToList();
            Assert.All(owner, e => Assert.Equal(new[] { 2 }, e.TargetActors));
            Assert.Equal(new[] { 90, 7, lastOn }, Body(owner.Last().Content).Take(3));
            Assert.Equal(reclaim == "-" ? 1 : 2, owner.Count);
            if (reclaim != "-") Assert.Equal(reclaim, TumblePrediction.LastHostReclaim);
        }
    }
}
