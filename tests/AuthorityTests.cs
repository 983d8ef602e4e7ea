/*
 * xUnit tests for ownership of physics objects as seen from both sides, the host (HostRoom) and a
 * client (ClientRoom). Each test starts with Host.Fresh, spawns objects by view id and then drives
 * the code from outside. Cloud.ReceiveEvent and ReceiveRpc inject network traffic, and Host.Frames
 * and Host.Seconds advance time. The outcome is read back from the events Cloud recorded as sent,
 * from Auth and AuthorityCore state, and from the rigidbody. AuthKit at the end holds the shared
 * setup steps.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using NetworkSync.Authority;
using NetworkSync.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace NetworkSync.Tests
{
    public class AuthorityTests
    {
        [Fact]
        public void ClientClaimGrantStreamRelease()
        {
            Host.Fresh();
            Host.ClientRoom(2);
            PhysGrabObject pgo = Host.Spawn(5, new Vector3(0, 1, 0), typeof(ValuableObject));
            PhysGrabber g = AuthKit.Grabber(2);
            pgo.GrabStarted(g);
            Host.Frames(1);
            // The claim goes to the master client only and carries the view id first. The body is
            // not made kinematic while the client waits for the answer.
            Assert.Equal(new[] { 5, 1 }, AuthKit.Ints(151));
            Assert.Equal(ReceiverGroup.MasterClient, AuthKit.Last(151).Receivers);
            Assert.False(pgo.rb.isKinematic);
            // The host answers on 152 with [view, owner, epoch]. Here actor 2 gets view 5 at epoch
            // 1.
            Cloud.ReceiveEvent(1, 152, new[] { 5, 2, 1 });
            Assert.Equal(2, Auth.OwnerOf(pgo));
            Cloud.ClearSent();
            Host.Frames(3);
            // Owner streaming is checked on the newest 154 event. Slot 1 of its object[] holds
            // [view, epoch], and the event is sent unreliably.
            var st = (object[])AuthKit.Last(154).Content;
            Assert.Equal(new[] { 5, 1 }, (int[])st[1]);
            Assert.False(AuthKit.Last(154).Reliable);
            pgo.GrabEnded(g);
            // The release is read only after the body is put to sleep and 0.4 seconds have passed.
            pgo.rb.Sleep();
            Host.Seconds(0.4f);
            var rel = (object[])AuthKit.Last(153).Content;
            // The release payload is [view, epoch], then 13 floats, then a one-byte array.
            Assert.Equal(new[] { 5, 1 }, (int[])rel[0]);
            Assert.Equal(13, ((float[])rel[1]).Length);
            Assert.Equal(new byte[] { 1 }, (byte[])rel[2]);
        }

        [Fact]
        public void HostGrantsClaimAndTakesRelease()
        {
            Host.Fresh();
            Host.HostRoom(2);
            PhysGrabObject pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            Cloud.ReceiveEvent(2, 151, new[] { 5, 1 });
            Host.Frames(1);
            // The host grants actor 2's claim to everyone else with epoch 1. It makes its own copy
            // kinematic, since it now only follows.
            Assert.Equal(new[] { 5, 2, 1 }, AuthKit.Ints(152));
            Assert.Equal(ReceiverGroup.Others, AuthKit.Last(152).Receivers);
            Assert.True(pgo.rb.isKinematic);
            Cloud.ClearSent();
            // The asserts below trace these slots. f[0..2] = 3,4,5 become the position, giving x ≈
            // 3. f[7] = 1 becomes linear velocity x. f[3..6] = 0,0,0,1 fill the rotation slots.
            float[] f = { 3, 4, 5, 0, 0, 0, 1, 1, 0, 0, 0, 0, 0 };
            Cloud.ReceiveEvent(2, 153, new object[] { new[] { 5, 1 }, f, new byte[] { 0 } });
            Host.Frames(1);
            // On the owner's release the host takes the object back as actor 1 and bumps the epoch
            // from 1 to 2.
            Assert.Equal(new[] { 5, 1, 2 }, AuthKit.Ints(152));
            Assert.False(pgo.rb.isKinematic);
            Assert.InRange(pgo.transform.position.x, 3f, 3.1f);
            Assert.Equal(1f, pgo.rb.linearVelocity.x, 3);
        }

        // Each row is a claim the host must deny, answered to the claimer with the current owner and epoch.
        [Theory]
        [InlineData("unmodded", 5, 1, 0)]
        [InlineData("authOff", 5, 1, 0)]
        [InlineData("unknownView", 99, 1, 0)]
        [InlineData("ownerHolds", 5, 2, 1)]
        [InlineData("recentlyReclaimed", 5, 1, 2)]
        [InlineData("kinematic", 5, 1, 0)]
        public void HostDeniesClaim(string why, int view, int owner, int epoch)
        {
            Host.Fresh();
            Host.HostRoom(2, 3);
            PhysGrabObject pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            // Removing actor 3's "ss.v" property makes the claimer look unmodded. Setting
            // "ss.auth" to 0 turns its authority off.
            if (why == "unmodded") Cloud.SetProperties(3, new Hashtable { { "ss.v", null } });
            if (why == "authOff") Cloud.SetProperties(3, new Hashtable { { "ss.auth", 0 } });
            if (why == "kinematic") pgo.rb.isKinematic = true;
            if (why == "ownerHolds" || why == "recentlyReclaimed")
            {
                // Actor 2 is granted the object and is linked as grabbing it through the RPC from
                // its view 202. This is why the ownerHolds row expects owner 2 at epoch 1.
                AuthKit.HostGrant(5, 2);
                AuthKit.Grabber(2);
                Cloud.ReceiveRpc(2, 5, "GrabLinkRPC", 202, Vector3.zero, 1);
                // Forcing kinematic makes the host reclaim the object, which moves the epoch to 2.
                // The row expects a fresh claim right after that to be refused too.
                if (why == "recentlyReclaimed") pgo.OverrideKinematic(0.01f);
                Host.Frames(2);
            }
            Cloud.ClearSent();
            Cloud.ReceiveEvent(3, 151, new[] { view, 1 });
            Host.Frames(1);
            // A denial reuses code 151 but carries three ints [view, owner, epoch]. It goes only
            // to the claimer, and no grant is sent.
            Assert.Equal(new[] { view, owner, epoch }, AuthKit.Ints(151));
            Assert.Equal(new[] { 3 }, AuthKit.Last(151).TargetActors);
            Assert.Null(AuthKit.Last(152));
        }

        // A release counts only from the owner with its epoch and a well-formed payload.
        [Theory]
        [InlineData(3, 1, 13)]
        [InlineData(2, 0, 13)]
        [InlineData(2, 1, 12)]
        public void HostRejectsRelease(int sender, int epoch, int floats)
        {
            Host.Fresh();
            Host.HostRoom(2, 3);
            PhysGrabObject pgo = AuthKit.HostGrant(5, 2);
            Cloud.ClearSent();
            var f = new float[floats];
            // Each row breaks exactly one rule: the wrong sender (3 instead of owner 2), a stale
            // epoch of 0, or 12 floats instead of 13. f[6] = 1 keeps the rest of the payload like
            // a valid one.
            f[6] = 1;
            Cloud.ReceiveEvent(sender, 153, new object[] { new[] { 5, epoch }, f });
            Host.Frames(1);
            Assert.Equal(2, Auth.OwnerOf(pgo));
            Assert.Null(AuthKit.Last(152));
        }

        [Fact]
        public void HostReleaseWithNaNPoseKeepsBodyWhereItIs()
        {
            Host.Fresh();
            Host.HostRoom(2);
            PhysGrabObject pgo = AuthKit.HostGrant(5, 2);
            Vector3 at = pgo.transform.position;
            float[] f = { float.NaN, 4, 5, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            // No frame is run, so the release is handled as it arrives. The owner returns to the
            // host even though the NaN pose is not applied.
            Cloud.ReceiveEvent(2, 153, new object[] { new[] { 5, 1 }, f });
            Assert.Equal(1, Auth.OwnerOf(pgo));
            Assert.Equal(at, pgo.transform.position);
        }

        [Fact]
        public void LateJoinerGetsOwnerTable()
        {
            Host.Fresh();
            Host.HostRoom(2);
            AuthKit.HostGrant(5, 2);
            Cloud.ClearSent();
            // The joiner is described as modded before it enters. The owner table (code 155) is
            // then sent to it alone at once.
            Cloud.Describe(3, "P3", Host.Modded());
            Cloud.PlayerEnters(3);
            Assert.Equal(new[] { 5, 2, 1 }, (int[])AuthKit.Last(155).Content);
            Assert.Equal(new[] { 3 }, AuthKit.Last(155).TargetActors);
        }

        // Client side: the host's answers and silence decide what the claimer simulates.
        [Theory]
        [InlineData("denied")]
        [InlineData("timeout")]
        [InlineData("otherWins")]
        public void ClientDropsPendingClaim(string how)
        {
            Host.Fresh();
            Host.ClientRoom(2, 3);
            PhysGrabObject pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            // The body starts kinematic. Each way out must leave it so, with no pending claim and
            // no local simulation.
            pgo.rb.isKinematic = true;
            pgo.GrabStarted(AuthKit.Grabber(2));
            Host.Frames(1);
            Assert.True(AuthorityCore.Find(pgo).PendingLocal);
            // denied is the host's three-int 151 reply. otherWins is a grant to actor 3. timeout
            // is 1.6 seconds with no answer at all.
            if (how == "denied") Cloud.ReceiveEvent(1, 151, new[] { 5, 1, 0 });
            if (how == "otherWins") Cloud.ReceiveEvent(1, 152, new[] { 5, 3, 1 });
            Host.Seconds(how == "timeout" ? 1.6f : 0.05f);
            Entry e = AuthorityCore.Find(pgo);
            Assert.False(e.PendingLocal);
            Assert.NotEqual(Role.LocalSim, e.Role);
            Assert.True(pgo.rb.isKinematic);
        }

        // Owner tables only come from the host and only move epochs forward.
        [Theory]
        [InlineData(3, 5)]
        [InlineData(1, 0)]
        public void ClientIgnoresForeignOrStaleOwnerTable(int sender, int epoch)
        {
            Host.Fresh();
            Host.ClientRoom(2, 3);
            PhysGrabObject pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            Cloud.ReceiveEvent(1, 152, new[] { 5, 3, 1 });
            // Row (3, 5) comes from a player who is not the host. Row (1, 0) comes from the host
            // but with an epoch older than 1, so owner 3 stays.
            Cloud.ReceiveEvent(sender, 152, new[] { 5, 2, epoch });
            Assert.Equal(3, Auth.OwnerOf(pgo));
        }

        [Fact]
        public void ClientClaimsNothingWhileHostAuthorityOff()
        {
            Host.Fresh();
            Host.ClientRoom(2);
            // The host's own "ss.auth" is 0, so the client never sends a claim. A missing entry
            // counts as Vanilla.
            Cloud.SetProperties(1, new Hashtable { { "ss.auth", 0 } });
            PhysGrabObject pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            pgo.GrabStarted(AuthKit.Grabber(2));
            Host.Frames(2);
            Assert.Null(AuthKit.Last(151));
            Assert.NotEqual(Role.LocalSim, AuthorityCore.Find(pgo)?.Role ?? Role.Vanilla);
        }

        // An owner state for a view not yet spawned is parked and applied when the object starts.
        [Fact]
        public void ParkedOwnerAppliesOnSpawn()
        {
            Host.Fresh();
            Host.ClientRoom(2, 3);
            // Owner 3 at epoch 4 arrives for view 7 before any object has that view.
            Cloud.ReceiveEvent(1, 155, new[] { 7, 3, 4 });
            PhysGrabObject pgo = Host.Spawn(7, Vector3.zero, typeof(ValuableObject));
            Assert.Equal(3, Auth.OwnerOf(pgo));
            Assert.Equal(4, Auth.EpochOf(pgo));
            Assert.Equal(Role.Follow, AuthorityCore.Find(pgo).Role);
        }

        // A grant that lands after the player let go still gets the throw.
        [Fact]
        public void LateGrantAppliesThrow()
        {
            Host.Fresh();
            Host.ClientRoom(2, 3);
            PhysGrabObject pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            Cloud.ReceiveEvent(1, 152, new[] { 5, 3, 1 });
            PhysGrabber other = AuthKit.Grabber(3);
            // Actor 3 owns the object and is still grabbing it, so actor 2's grab does not leave a
            // pending claim.
            pgo.playerGrabbing.Add(other);
            PhysGrabber g = AuthKit.Grabber(2);
            pgo.GrabStarted(g);
            Host.Frames(1);
            Assert.False(AuthorityCore.Find(pgo).PendingLocal);
            // Pulling the grab point 2 units along x before letting go gives the throw. The
            // asserts expect it to show as velocity x above 0.5 once the epoch 2 grant arrives.
            g.physGrabPointPullerPosition = g.physGrabPoint.position + new Vector3(2, 0, 0);
            pgo.GrabEnded(g);
            pgo.playerGrabbing.Remove(other);
            Cloud.ReceiveEvent(1, 152, new[] { 5, 2, 2 });
            Assert.Equal(Role.LocalSim, AuthorityCore.Find(pgo).Role);
            Assert.True(pgo.rb.linearVelocity.x > 0.5f);
        }

        [Fact]
        public void HostReclaimsFromPlayerWhoLeft()
        {
            Host.Fresh();
            Host.HostRoom(2);
            AuthKit.Verbose(() =>
            {
                PhysGrabObject pgo = AuthKit.HostGrant(5, 2);
                Cloud.ClearSent();
                Cloud.PlayerLeaves(2);
                // When the owner leaves, the host grants the object to itself at epoch 2. It logs
                // the reason "left".
                Assert.Equal(new[] { 5, 1, 2 }, AuthKit.Ints(152));
                Assert.False(pgo.rb.isKinematic);
                Assert.True(Host.Logged("[auth] host reclaimed Prop5 (5): left"));
            });
        }

        // Every abnormal event on a client-owned object sends it back to the host at once.
        [Theory]
        [InlineData("silent")]
        [InlineData("deathpit")]
        [InlineData("deactivate")]
        [InlineData("kinematic")]
        [InlineData("teleport")]
        [InlineData("hurt")]
        [InlineData("enemy")]
        [InlineData("destroy")]
        [InlineData("owner authority off")]
        [InlineData("inactive")]
        public void HostReclaims(string why)
        {
            Host.Fresh();
            Host.HostRoom(2);
            AuthKit.Verbose(() =>
            {
                PhysGrabObject pgo = AuthKit.HostGrant(5, 2);
                Cloud.ClearSent();
                switch (why)
                {
                    case "silent": Host.Seconds(1.6f); break;
                    // Each case must make the host reclaim at epoch 2. The reason it logs must end
                    // in "(5): " followed by the row string itself. silent is 1.6 seconds with
                    // nothing from the owner, and deathpit drops the body to y = -60.
                    case "deathpit": pgo.transform.position = new Vector3(0, -60, 0); break;
                    case "deactivate": pgo.OverrideDeactivate(); break;
                    case "kinematic": pgo.OverrideKinematic(1f); break;
                    case "teleport": pgo.photonTransformView.Teleport(Vector3.one, Quaternion.identity); break;
                    case "hurt": Host.Keep(new GameObject("H").AddComponent<HurtCollider>()).PhysObjectHurt(pgo, 1f); break;
                    case "enemy": pgo.EnemyInteractTimeSet(); break;
                    case "destroy": pgo.DestroyPhysGrabObject(); break;
                    case "owner authority off": Cloud.SetProperties(2, new Hashtable { { "ss.auth", 0 } }); break;
                    case "inactive": pgo.gameObject.SetActive(false); break;
                }
                Host.Frames(2);
                Assert.Equal(new[] { 5, 1, 2 }, AuthKit.Ints(152));
                Assert.True(Host.Logged("(5): " + why), why);
            });
        }

        [Fact]
        public void FollowerShowsHostViewWhenOwnerGoesSilent()
        {
            Host.Fresh();
            Host.ClientRoom(2, 3);
            PhysGrabObject pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            Cloud.ReceiveEvent(1, 152, new[] { 5, 3, 1 });
            Assert.Equal(Role.Follow, AuthorityCore.Find(pgo).Role);
            // After 3.1 seconds with nothing from owner 3, the follower marks the entry stale and
            // falls back to Vanilla.
            Host.Seconds(3.1f);
            Assert.True(AuthorityCore.Find(pgo).StaleFollow);
            Assert.Equal(Role.Vanilla, AuthorityCore.Find(pgo).Role);
        }
    }

    internal static class AuthKit
    {
        public static PhysGrabber Grabber(int actor, int viewId = 0)
        {
            var go = new GameObject("Player" + actor);
            PhotonView v = go.AddComponent<PhotonView>();
            // The default view id is 200 plus the actor, so actor 2's grabber is view 202, the
            // view the GrabLinkRPC test sends from.
            v.ViewID = viewId != 0 ? viewId : 200 + actor;
            v.TransferOwnership(actor);
            go.AddComponent<PlayerVisionTarget>();
            go.AddComponent<PlayerAvatar>();
            PhysGrabber g = go.AddComponent<PhysGrabber>();
            Host.Keep(go);
            // One frame is run before returning, so callers get a grabber that has already been
            // through an update.
            Host.Frames(1);
            return g;
        }

        /// <summary>
        /// This returns the newest sent event with that code, or null. Ints is also null when the
        /// content is not an int[].
        /// </summary>
        public static Cloud.SentEvent Last(byte code) => Cloud.Events.LastOrDefault(e => e.Code == code);

        public static int[] Ints(byte code) => Last(code)?.Content as int[];

        /// <summary>Host side: a spawned valuable granted to the actor by its claim (epoch 1).</summary>
        public static PhysGrabObject HostGrant(int view, int actor, params Type[] scripts)
        {
            // An object already spawned under the view is reused. Otherwise a valuable (or the
            // given scripts) is spawned at the origin.
            PhysGrabObject pgo = PhotonView.Find(view)?.GetComponent<PhysGrabObject>()
                ?? Host.Spawn(view, Vector3.zero, scripts.Length > 0 ? scripts : new[] { typeof(ValuableObject) });
            Cloud.ReceiveEvent(actor, 151, new[] { view, 1 });
            Host.Frames(1);
            Assert.Equal(actor, Auth.OwnerOf(pgo));
            return pgo;
        }

        /// <summary>Client side: grabbed by the local grabber and granted by the host.</summary>
        public static PhysGrabber ClientOwn(PhysGrabObject pgo, int epoch = 1)
        {
            // The existing PhysGrabber.instance is reused if there is one. Otherwise actor 2's
            // grabber is made, matching the owner 2 granted below.
            PhysGrabber g = PhysGrabber.instance ? PhysGrabber.instance : Grabber(2);
            pgo.GrabStarted(g);
            Host.Frames(1);
            Cloud.ReceiveEvent(1, 152, new[] { pgo.photonView.ViewID, 2, epoch });
            Assert.Equal(2, Auth.OwnerOf(pgo));
            return g;
        }

        public static void Verbose(Action a) => With(Cfg.Verbose, true, a);

        public static void With<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value, Action a)
        {
            // The result of ItemKit.Set is disposed after a runs, even when a throws.
            using (ItemKit.Set(entry, value)) a();
        }
    }
}
