/*
 * Tests contact and door authority from both sides of a room. As a client, a held object touching
 * another object, or the local body touching a door, sends a claim on 151 as [view, 3] and keeps
 * the target pending. As host, claims get a grant on 152 as [view, owner, epoch] or a refusal on
 * 151 naming the current owner and epoch. Door openings, closings and breaks on an owned door
 * travel as 159 payloads [view, epoch, kind, arg] in place of the game's impulse RPCs, and the
 * host replays only those that pass its checks.
 */
using System.Linq;
using NetworkSync.Authority;
using NetworkSync.Core;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NetworkSync.Tests
{
    public class ContactDoorTests
    {
        /// <summary>
        /// Makes the source's impact detector report a continuing contact with the target, at a
        /// relative velocity of speed along x. The default 1 counts as a push; the 0.2 used by the
        /// slow row does not.
        /// </summary>
        private static void Hit(PhysGrabObject source, PhysGrabObject target, float speed = 1f) =>
            source.impactDetector.OnCollisionStay(new Collision(target.gameObject, target.rb, null, new Vector3(speed, 0, 0)));

        [Fact]
        public void HeldObjectClaimsWhatItHits()
        {
            Host.Fresh();
            Host.ClientRoom(2);
            PhysGrabObject held = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            PhysGrabObject other = Host.Spawn(6, new Vector3(1, 0, 0), typeof(ValuableObject));
            // Object 5 becomes this client's through a grab. Object 6 starts kinematic so the test
            // can check that a claimed target is handed to local physics.
            other.rb.isKinematic = true;
            AuthKit.ClientOwn(held);
            // Clearing the log first leaves only the contact claim to check, not the grab claim
            // for object 5.
            Cloud.ClearSent();
            Hit(held, other);
            Host.Frames(2);
            // Reason 3 marks a contact claim: target view 6, then 3.
            Assert.Equal(new[] { 6, 3 }, AuthKit.Ints(151));
            // Until the host answers, the target is a pending local claim, and its kinematic flag
            // is cleared so it moves at once.
            Assert.True(AuthorityCore.Find(other).PendingLocal);
            Assert.False(other.rb.isKinematic);
        }

        // Each row breaks one condition a contact claim needs, so nothing is claimed.
        [Theory]
        [InlineData("slow")]
        [InlineData("inCart")]
        [InlineData("held")]
        [InlineData("cart")]
        [InlineData("letGoLong")]
        [InlineData("settingOff")]
        [InlineData("notMine")]
        public void NoContactClaim(string why)
        {
            Host.Fresh();
            // Actor 3 is in the room so the held row can put another player's grabber on the
            // target.
            Host.ClientRoom(2, 3);
            PhysGrabObject held = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            PhysGrabObject other = Host.Spawn(6, Vector3.one, why == "cart" ? typeof(PhysGrabCart) : typeof(ValuableObject));
            // In the notMine row g stays null: actor 2's grabber takes object 5, but the host
            // refuses it with [5, 1, 0], so the pushing object is never this client's.
            PhysGrabber g = why == "notMine" ? null : AuthKit.ClientOwn(held);
            if (why == "notMine") { held.GrabStarted(AuthKit.Grabber(2)); Cloud.ReceiveEvent(1, 151, new[] { 5, 1, 0 }); }
            if (why == "inCart") other.impactDetector.inCart = true;
            if (why == "held") other.playerGrabbing.Add(AuthKit.Grabber(3));
            // letGoLong ends the grab and waits 2.6 s, so the contact comes long after the object
            // was let go.
            if (why == "letGoLong") { held.GrabEnded(g); Host.Seconds(2.6f); }
            Cloud.ClearSent();
            // Only settingOff turns Cfg.ContactAuthority off, so each other row differs from a
            // claiming case by its own condition alone.
            AuthKit.With(Cfg.ContactAuthority, why != "settingOff", () =>
            {
                Hit(held, other, why == "slow" ? 0.2f : 1f);
                Host.Frames(2);
            });
            // A row fails only on a claim naming view 6; other 151 traffic is not checked.
            Assert.DoesNotContain(Cloud.Events, e => e.Code == 151 && ((int[])e.Content)[0] == 6);
        }

        // After a refusal new contact claims pause 3 s; after a steal-back by the host, 1.2 s.
        [Theory]
        [InlineData(true, 1.5f, 3.2f)]
        [InlineData(false, 1.0f, 1.4f)]
        public void ContactClaimPauses(bool denied, float quiet, float open)
        {
            Host.Fresh();
            Host.ClientRoom(2);
            PhysGrabObject held = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            PhysGrabObject other = Host.Spawn(6, Vector3.one, typeof(ValuableObject));
            AuthKit.ClientOwn(held);
            Hit(held, other);
            Host.Frames(2);
            // denied: the host refuses with [6, 1, 0]. Otherwise it grants [6, 2, 1] and, two
            // frames later, takes the object back with [6, 1, 2].
            if (denied) Cloud.ReceiveEvent(1, 151, new[] { 6, 1, 0 });
            else { Cloud.ReceiveEvent(1, 152, new[] { 6, 2, 1 }); Host.Frames(2); Cloud.ReceiveEvent(1, 152, new[] { 6, 1, 2 }); }
            // After a refusal, 1.5 s is still inside the 3 s pause, so the second hit sends
            // nothing. Another 1.7 s brings the total to 3.2 s, and the third hit claims again.
            // After a steal-back the split is 1.0 s then 1.4 s, against 1.2 s.
            Host.Seconds(quiet);
            Cloud.ClearSent();
            Hit(held, other);
            Host.Frames(2);
            Assert.Null(AuthKit.Last(151));
            Host.Seconds(open - quiet);
            Hit(held, other);
            Host.Frames(2);
            Assert.Equal(new[] { 6, 3 }, AuthKit.Ints(151));
        }

        [Fact]
        public void HostGrantsContactClaim()
        {
            Host.Fresh();
            Host.HostRoom(2);
            Host.Spawn(6, Vector3.zero, typeof(ValuableObject));
            // Actor 2 claims object 6 by contact; with nothing blocking it, the host answers owner
            // 2 at epoch 1.
            Cloud.ReceiveEvent(2, 151, new[] { 6, 3 });
            Host.Frames(1);
            Assert.Equal(new[] { 6, 2, 1 }, AuthKit.Ints(152));
        }

        // The host refuses contact claims on carts, on what it is pushing, on held objects and on other clients' objects.
        [Theory]
        [InlineData("cart", 1, 0)]
        [InlineData("hostPushing", 1, 0)]
        [InlineData("held", 1, 0)]
        [InlineData("otherClient", 3, 1)]
        public void HostRefusesContactClaim(string why, int owner, int epoch)
        {
            Host.Fresh();
            Host.HostRoom(2, 3);
            PhysGrabObject target = Host.Spawn(6, Vector3.one, why == "cart" ? typeof(PhysGrabCart) : typeof(ValuableObject));
            // otherClient: actor 3 already holds the object at epoch 1, so the refusal names 3 and
            // 1; every other row names the host (1) at epoch 0.
            if (why == "otherClient") AuthKit.HostGrant(6, 3);
            if (why == "held") target.playerGrabbing.Add(AuthKit.Grabber(3));
            // hostPushing: the host grabs its own object 5 and keeps it against the target before
            // actor 2's claim arrives.
            if (why == "hostPushing")
            {
                PhysGrabObject mine = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
                mine.GrabStarted(AuthKit.Grabber(1));
                Host.Frames(1);
                Hit(mine, target);
            }
            Cloud.ClearSent();
            Cloud.ReceiveEvent(2, 151, new[] { 6, 3 });
            Host.Frames(1);
            Assert.Equal(new[] { 6, owner, epoch }, AuthKit.Ints(151));
        }

        // The host's held object or its own body pushing a client-owned object takes it back.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HostPushReclaims(bool body)
        {
            Host.Fresh();
            Host.HostRoom(2);
            // Actor 2 owns object 6 at epoch 1. After 1.1 s the host receives a state packet (154)
            // from actor 2 at that epoch, so the object is moving under its client owner when the
            // push happens.
            PhysGrabObject target = AuthKit.HostGrant(6, 2);
            Host.Seconds(1.1f);
            Cloud.ReceiveEvent(2, 154, new object[] { PhotonNetwork.Time, new[] { 6, 1 }, new float[] { 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, new byte[] { 1 } });
            Cloud.ClearSent();
            // body: the contact comes from a PlayerController of the host's own; otherwise the
            // host grabs object 5 and keeps it against the target.
            if (body)
            {
                var me = Host.Keep(new GameObject("Me"));
                me.AddComponent<Rigidbody>();
                me.AddComponent<PlayerController>().OnCollisionEnter(new Collision(target.gameObject, target.rb, null, Vector3.one));
            }
            else
            {
                PhysGrabObject mine = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
                mine.GrabStarted(AuthKit.Grabber(1));
                Host.Frames(1);
                Hit(mine, target);
            }
            Host.Frames(2);
            // The host takes the object back at the next epoch, 2.
            Assert.Equal(new[] { 6, 1, 2 }, AuthKit.Ints(152));
        }

        /// <summary>A door as the level holds it: its hinge joint is set before the object wakes.</summary>
        private static PhysGrabHinge Door(int view)
        {
            // The view passed in becomes the door's PhotonView id, the first int of every door
            // payload below. The frame after activation lets the components' startup run before
            // the door is returned.
            var go = Host.Keep(new GameObject("Door" + view));
            go.SetActive(false);
            go.AddComponent<Rigidbody>();
            go.AddComponent<PhotonView>().ViewID = view;
            go.AddComponent<PhotonTransformView>();
            go.AddComponent<PhysGrabObjectImpactDetector>();
            PhysGrabHinge h = go.AddComponent<PhysGrabHinge>();
            h.joint = Host.Keep(new GameObject("Joint")).AddComponent<BoxCollider>();
            go.AddComponent<PhysGrabObject>();
            go.SetActive(true);
            Host.Frames(1);
            return h;
        }

        [Fact]
        public void OwnedDoorSwingsLocallyAndReportsToHost()
        {
            Host.Fresh();
            Host.ClientRoom(2);
            PhysGrabHinge h = Door(7);
            AuthKit.ClientOwn(h.physGrabObject);
            Cloud.ClearSent();
            // A 45 degree turn opens the door by movement alone. The owner marks it open and sends
            // [7, 1, 1, 0] (view, epoch 1, kind 1, arg 0) instead of OpenImpulseRPC.
            h.transform.localRotation = Quaternion.Euler(0, 45, 0);
            Host.Frames(2);
            Assert.False(h.closed);
            Assert.DoesNotContain(Cloud.Rpcs, r => r.Method == "OpenImpulseRPC");
            Assert.Equal(new[] { 7, 1, 1, 0 }, AuthKit.Ints(159));
        }

        // Close and break are intercepted on the owner too, with their arguments packed.
        [Theory]
        [InlineData("close", 2, 1)]
        [InlineData("break", 3, 0)]
        public void OwnedDoorForwardsImpulse(string what, int kind, int arg)
        {
            Host.Fresh();
            Host.ClientRoom(2);
            PhysGrabHinge h = Door(7);
            AuthKit.ClientOwn(h.physGrabObject);
            h.closed = false;
            Cloud.ClearSent();
            // CloseImpulse(true, false) packs as arg 1, and PendingDoorEventWaitsForGrant shows
            // CloseImpulse(false, true) packing as 2, so each flag has its own bit. A break has
            // kind 3 and arg 0 and removes the joint locally.
            if (what == "close") h.CloseImpulse(true, false);
            else h.HingeBreakImpulse();
            Host.Frames(1);
            Assert.Empty(Cloud.Rpcs);
            // Only the first four ints are compared; the payload may carry more.
            Assert.Equal(new[] { 7, 1, kind, arg }, AuthKit.Ints(159).Take(4));
            Assert.Equal(what == "break", h.joint == null);
        }

        [Fact]
        public void OwnerKeepsDoorStateOnHostEcho()
        {
            Host.Fresh();
            Host.ClientRoom(2);
            PhysGrabHinge h = Door(7);
            AuthKit.ClientOwn(h.physGrabObject);
            h.closed = false;
            // The host's CloseImpulseRPC echo reaches the owner, which ignores it, so the door
            // stays open.
            Cloud.ReceiveRpc(1, 7, "CloseImpulseRPC", true, true);
            Assert.False(h.closed);
        }

        // A door event made while the claim is pending waits for the grant, and dies with a denial.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PendingDoorEventWaitsForGrant(bool granted)
        {
            Host.Fresh();
            Host.ClientRoom(2);
            PhysGrabHinge h = Door(7);
            // A grab without a grant leaves the claim pending, so the close made next is held back
            // rather than sent.
            h.physGrabObject.GrabStarted(AuthKit.Grabber(2));
            Host.Frames(1);
            h.closed = false;
            h.CloseImpulse(false, true);
            Host.Frames(1);
            Assert.Null(AuthKit.Last(159));
            // The grant [7, 2, 1] releases the held close stamped with the new epoch: [7, 1, 2,
            // 2], kind 2 with arg 2. The refusal [7, 1, 0] drops it.
            if (granted) Cloud.ReceiveEvent(1, 152, new[] { 7, 2, 1 });
            else Cloud.ReceiveEvent(1, 151, new[] { 7, 1, 0 });
            Host.Frames(1);
            if (granted) Assert.Equal(new[] { 7, 1, 2, 2 }, AuthKit.Ints(159).Take(4));
            else Assert.Null(AuthKit.Last(159));
        }

        // Clients keep the joint only with Instant Doors on; without it the door is never claimed.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ClientJointFollowsInstantDoors(bool on)
        {
            Host.Fresh();
            Host.ClientRoom(2);
            AuthKit.With(Cfg.InstantDoors, on, () =>
            {
                PhysGrabHinge h = Door(7);
                // With Instant Doors off, the client has no joint, and a grab then sends no claim
                // for view 7.
                Assert.Equal(on, h.joint != null);
                h.physGrabObject.GrabStarted(AuthKit.Grabber(2));
                Host.Frames(1);
                Assert.Equal(on, AuthKit.Ints(151)?.SequenceEqual(new[] { 7, 1 }) == true);
            });
        }

        [Fact]
        public void BodyPushClaimsDoor()
        {
            Host.Fresh();
            Host.ClientRoom(2);
            PhysGrabHinge h = Door(7);
            // The Player tag and the PlayerController make the hinge treat the contact as the
            // local body pushing. The claim carries reason 3, like other contacts.
            var me = Host.Keep(new GameObject("Me") { tag = "Player" });
            Rigidbody rb = me.AddComponent<Rigidbody>();
            me.AddComponent<PlayerController>();
            h.OnCollisionStay(new Collision(me, rb, null, Vector3.one));
            Host.Frames(1);
            Assert.Equal(new[] { 7, 3 }, AuthKit.Ints(151));
            Assert.True(AuthorityCore.Find(h.physGrabObject).PendingLocal);
        }

        // The host applies a door event only from the owner (or the previous owner in its grace), on a whole door.
        [Theory]
        [InlineData("owner", true)]
        [InlineData("nonOwner", false)]
        [InlineData("oldEpoch", false)]
        [InlineData("prevOwnerGrace", true)]
        [InlineData("prevOwnerLate", false)]
        [InlineData("broken", false)]
        [InlineData("alreadyOpen", false)]
        [InlineData("short", false)]
        public void HostAppliesDoorEvent(string how, bool applied)
        {
            Host.Fresh();
            Host.HostRoom(2, 3);
            AuthKit.Verbose(() =>
            {
                PhysGrabHinge h = Door(7);
                AuthKit.HostGrant(7, 2);
                // Actor 2 owns door 7 at epoch 1. nonOwner sends from actor 3, oldEpoch stamps
                // epoch 0, and short sends only three ints.
                int sender = how == "nonOwner" ? 3 : 2, epoch = how == "oldEpoch" ? 0 : 1;
                // After the kinematic override, actor 2 is a former owner: its event is still
                // applied 0.1 s later, but not 0.6 s later.
                if (how.StartsWith("prevOwner"))
                {
                    h.physGrabObject.OverrideKinematic(0.01f);
                    Host.Seconds(how == "prevOwnerLate" ? 0.6f : 0.1f);
                }
                if (how == "broken") h.broken = true;
                // An open event for a door that is already open is dropped, as is any event for a
                // broken door.
                if (how == "alreadyOpen") h.closed = false;
                Cloud.ClearSent();
                Cloud.ReceiveEvent(sender, 159, how == "short" ? new[] { 7, 1, 1 } : new[] { 7, epoch, 1, 0 });
                Assert.Equal(applied, Cloud.Rpcs.Any(r => r.Method == "OpenImpulseRPC"));
                // An applied event goes out as OpenImpulseRPC and sets closeDisableTimer to 2 s on
                // the host's door.
                if (applied) Assert.Equal(2f, h.closeDisableTimer);
                // The drop log names the kind, the door's name and view, and the sender's actor
                // and epoch.
                if (how == "nonOwner") Assert.True(Host.Logged("[door] drop kind 1 for Door7 (7): sender 3 epoch 1 is not the owner"));
            });
        }
    }
}
