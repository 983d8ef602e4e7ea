/*
 * Drives a host and a client through cart and impact authority. Clients claim carts, and the host
 * grants or refuses them together with the objects riding inside and takes them back. The host
 * also checks impact reports that an owning client forwards. Each test starts with Host.Fresh,
 * joins a room as host or client, spawns objects by view ID and feeds Photon events and RPCs in
 * through Cloud. It then asserts on the events sent, the impact detector's state, and object value
 * or player health. Cart, Stay, Owners and SentOwner are the shared helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using NetworkSync.Authority;
using NetworkSync.Core;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NetworkSync.Tests
{
    public class CartImpactTests
    {
        /// <summary>
        /// Spawns a cart on the given view ID and adds a child with a BoxCollider and a
        /// PhysGrabInCart. Both physGrabInCart and inCart point at that child, so the cart's volume
        /// is found through either field.
        /// </summary>
        private static PhysGrabCart Cart(int view)
        {
            PhysGrabObject pgo = Host.Spawn(view, Vector3.zero, typeof(PhysGrabCart));
            var cart = pgo.GetComponent<PhysGrabCart>();
            var mouth = new GameObject("InCart");
            mouth.transform.SetParent(pgo.transform, false);
            mouth.AddComponent<BoxCollider>();
            cart.physGrabInCart = mouth.AddComponent<PhysGrabInCart>();
            cart.inCart = mouth.transform;
            return cart;
        }

        // Runs frames while the riders stay in the cart's volume, as its trigger reports them.
        private static void Stay(PhysGrabCart cart, float seconds, params PhysGrabObject[] riders)
        {
            // Steps one engine frame per FrameSeconds until the time is used up. Because t starts
            // at 0, even a very short duration runs at least one frame.
            for (float t = 0; t < seconds; t += Engine.FrameSeconds)
            {
                // The trigger stay is reported before each frame, so the riders count as inside
                // during every frame that is stepped.
                foreach (PhysGrabObject r in riders) r.impactDetector.OnTriggerStay(cart.inCart.GetComponent<BoxCollider>());
                Engine.RunFrame();
            }
        }

        /// <summary>
        /// Collects the int-array content of every sent event with code 152.
        /// </summary>
        private static List<int[]> Owners() => Cloud.Events.Where(e => e.Code == 152).Select(e => (int[])e.Content).ToList();

        /// <summary>
        /// Reads each 152 payload as consecutive triples of view, owner and epoch. For
        /// {10,2,1,11,2,1}, SentOwner(11, 2, 1) matches the second triple.
        /// </summary>
        private static bool SentOwner(int view, int owner, int epoch) =>
            Owners().Any(a => Enumerable.Range(0, a.Length / 3).Any(i => a[3 * i] == view && a[3 * i + 1] == owner && a[3 * i + 2] == epoch));

        [Fact]
        public void HostGrantsCartWithItsCargo()
        {
            Host.Fresh();
            Host.HostRoom(2);
            PhysGrabCart cart = Cart(10);
            PhysGrabObject rider = Host.Spawn(11, Vector3.zero, typeof(ValuableObject));
            Stay(cart, 0.05f, rider);
            // Player 2 sends 151 with {10, 1} after the rider has been seen inside. The first 152
            // must start with cart 10 given to player 2 at epoch 1, and rider 11 must be granted
            // the same way.
            Cloud.ReceiveEvent(2, 151, new[] { 10, 1 });
            Stay(cart, 0.05f, rider);
            Assert.Equal(new[] { 10, 2, 1 }, Owners()[0].Take(3));
            Assert.True(SentOwner(11, 2, 1));
        }

        // The cart is refused while that player's cart switch is off or it carries something only the host may simulate.
        [Theory]
        [InlineData("cartOff")]
        [InlineData("blocker")]
        public void HostRefusesCart(string why)
        {
            Host.Fresh();
            Host.HostRoom(2);
            PhysGrabCart cart = Cart(10);
            // In "blocker" the rider has no ValuableObject, which the test expects to keep the
            // cart with the host.
            PhysGrabObject rider = Host.Spawn(11, Vector3.zero, why == "blocker" ? new Type[0] : new[] { typeof(ValuableObject) });
            if (why == "cartOff") Cloud.SetProperties(2, new Hashtable { { "ss.cart", 0 } });
            Stay(cart, 0.05f, rider);
            // Earlier sends are cleared so only the answer to this claim is checked.
            Cloud.ClearSent();
            Cloud.ReceiveEvent(2, 151, new[] { 10, 1 });
            Stay(cart, 0.05f, rider);
            // The refusal echoes view 10 and epoch 1 with a trailing 0, and no 152 goes out.
            Assert.Equal(new[] { 10, 1, 0 }, AuthKit.Ints(151));
            Assert.Empty(Owners());
        }

        // However the cart comes back to the host, its cargo comes back with it.
        [Theory]
        [InlineData("release")]
        [InlineData("ownerCartOff")]
        [InlineData("blockerEnters")]
        public void HostTakesCartBackWithCargo(string how)
        {
            Host.Fresh();
            Host.HostRoom(2);
            PhysGrabCart cart = Cart(10);
            PhysGrabObject rider = Host.Spawn(11, Vector3.zero, typeof(ValuableObject));
            PhysGrabObject blocker = Host.Spawn(12, Vector3.zero);
            Stay(cart, 0.05f, rider);
            Cloud.ReceiveEvent(2, 151, new[] { 10, 1 });
            Stay(cart, 0.05f, rider);
            Cloud.ClearSent();
            var f = new float[13];
            f[6] = 1;
            if (how == "release") Cloud.ReceiveEvent(2, 153, new object[] { new[] { 10, 1 }, f });
            if (how == "ownerCartOff") Cloud.SetProperties(2, new Hashtable { { "ss.cart", 0 } });
            // 0.7 s is stepped after the trigger. In "blockerEnters" the plain object joins the
            // rider in the volume. Both the cart and the rider must come back to player 1 at epoch
            // 2, one above the grant's epoch.
            Stay(cart, 0.7f, how == "blockerEnters" ? new[] { rider, blocker } : new[] { rider });
            Assert.True(SentOwner(10, 1, 2));
            Assert.True(SentOwner(11, 1, 2));
        }

        // The loot lying in the cart's inCart box rides with the cart at once, before the host answers.
        [Fact]
        public void ClientClaimsAndSteersCart()
        {
            Host.Fresh();
            Host.ClientRoom(2);
            AuthKit.With(Cfg.CartAuthority, true, () =>
            {
                PhysGrabCart cart = Cart(10);
                // The cart starts kinematic. After the claim the client must have made it dynamic
                // and set cartActive.
                cart.rb.isKinematic = true;
                PhysGrabObject loot = Host.Spawn(11, new Vector3(0f, 0.2f, 0f), typeof(ValuableObject));
                // The loot sits 0.2 m up on the PhysGrabObject layer with a 0.3 m collider, inside
                // the cart's box. After the cart moves 1 m on x, the loot must be kinematic with x
                // at 1 to two places, before any host answer.
                loot.gameObject.layer = LayerMask.NameToLayer("PhysGrabObject");
                loot.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
                int started = NetStats.CarryStarted;
                cart.physGrabObject.GrabStarted(AuthKit.Grabber(2));
                Host.Frames(5);
                cart.rb.position += Vector3.right;
                Host.Frames(2);
                Assert.Equal(new[] { 10, 1 }, AuthKit.Ints(151));
                Assert.False(cart.rb.isKinematic);
                Assert.True(cart.cartActive);
                Assert.Equal(started + 1, NetStats.CarryStarted);
                Assert.True(loot.rb.isKinematic);
                Assert.Equal(1f, loot.transform.position.x, 2);
            });
        }

        // A cart is claimed only when both this player's switch and the host's are on.
        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 0)]
        public void ClientLeavesCartToHost(bool mine, int host)
        {
            Host.Fresh();
            Host.ClientRoom(2);
            // Player 1's ss.cart and the local switch are set per row. With either one off, no 151
            // claim may be sent.
            Cloud.SetProperties(1, new Hashtable { { "ss.cart", host } });
            AuthKit.With(Cfg.CartAuthority, mine, () =>
            {
                PhysGrabCart cart = Cart(10);
                cart.physGrabObject.GrabStarted(AuthKit.Grabber(2));
                Host.Frames(2);
                Assert.Null(AuthKit.Last(151));
            });
        }

        // A let-go cart that still rolls is kept past the 8 s hard cap, until 10 s after letting go.
        [Fact]
        public void RollingCartReleaseWaitsForVetoCap()
        {
            Host.Fresh();
            Host.ClientRoom(2);
            AuthKit.With(Cfg.CartAuthority, true, () =>
            {
                PhysGrabCart cart = Cart(10);
                PhysGrabber g = AuthKit.ClientOwn(cart.physGrabObject);
                cart.physGrabObject.GrabEnded(g);
                cart.rb.useGravity = false;
                // With gravity off, the 1 m/s velocity holds, so the cart is still rolling past
                // the 8 s cap. No 153 has gone out by 9 s, and one has by 10.5 s.
                cart.rb.linearVelocity = new Vector3(1, 0, 0);
                Host.Seconds(9f);
                Assert.Null(AuthKit.Last(153));
                Host.Seconds(1.5f);
                Assert.NotNull(AuthKit.Last(153));
            });
        }

        // The owner records the host's in-cart flag instead of applying it, and takes it when the object goes back.
        [Fact]
        public void OwnerDefersHostInCart()
        {
            Host.Fresh();
            Host.ClientRoom(2);
            PhysGrabObject pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            AuthKit.ClientOwn(pgo);
            // The host's InCartRPC with true arrives while this client owns view 5, so inCart
            // stays false. The 152 {5, 1, 2} then gives view 5 to player 1 at epoch 2, and the
            // recorded flag is applied.
            Cloud.ReceiveRpc(1, 5, "InCartRPC", true);
            Assert.False(pgo.impactDetector.inCart);
            Cloud.ReceiveEvent(1, 152, new[] { 5, 1, 2 });
            Assert.True(pgo.impactDetector.inCart);
        }

        [Fact]
        public void HostResendsInCartWhenObjectReturns()
        {
            Host.Fresh();
            Host.HostRoom(2);
            AuthKit.HostGrant(5, 2);
            var f = new float[13];
            f[6] = 1;
            Cloud.ReceiveEvent(2, 153, new object[] { new[] { 5, 1 }, f });
            // No InCartRPC is sent by 0.15 s after the release, but one with false to Others is
            // sent by 0.3 s.
            Host.Seconds(0.15f);
            Assert.DoesNotContain(Cloud.Rpcs, r => r.Method == "InCartRPC");
            Host.Seconds(0.15f);
            Assert.Contains(Cloud.Rpcs, r => r.Method == "InCartRPC" && r.Target == RpcTarget.Others && (bool)r.Args[0] == false);
        }

        // Switching the cart area off after errors hands client carts back to the host.
        [Fact]
        public void CartAreaOffHandsCartsBack()
        {
            Host.Fresh();
            Host.HostRoom(2);
            Host.Spawn(10, Vector3.zero, typeof(PhysGrabCart));
            Cloud.ReceiveEvent(2, 151, new[] { 10, 1 });
            Host.Frames(1);
            try
            {
                // Twenty reports against the "cart" area switch it off. The finally block resets
                // Safe and CartGates.AreaOff because both are static and would otherwise carry
                // into later tests.
                for (int i = 0; i < 20; i++) Safe.Report("cart", new Exception("x"));
                Host.Frames(3);
                Assert.Equal(new[] { 10, 1, 2 }, AuthKit.Ints(152));
                Assert.True(Host.Logged("[cart] cart authority switched off"));
            }
            finally
            {
                Safe.ResetAll();
                NetworkSync.Patches.CartGates.AreaOff = false;
            }
        }

        /// <summary>
        /// Ints are view, epoch, kind and three zeros. Floats are force, the object's position with
        /// dx added to x, and a trailing 0.
        /// </summary>
        private static object[] Impact(PhysGrabObject pgo, int kind, int epoch = 1, float force = 200f, float dx = 0f) =>
            new object[] { new[] { pgo.photonView.ViewID, epoch, kind, 0, 0, 0 }, new[] { force, pgo.transform.position.x + dx, pgo.transform.position.y, pgo.transform.position.z, 0f } };

        [Fact]
        public void HostAppliesOwnersImpact()
        {
            Host.Fresh();
            Host.HostRoom(2, 3);
            PhysGrabObject pgo = AuthKit.HostGrant(5, 2);
            PhysGrabObjectImpactDetector d = pgo.impactDetector;
            // Player 3 does not own view 5, so its report leaves the cooldown unset. The owner's
            // report sets impactHeavyCooldown to 0.5 and impactHeavyTimer to 0.1.
            Cloud.ReceiveEvent(3, 157, Impact(pgo, 3));
            Assert.True(d.impactHeavyCooldown <= 0f);
            Cloud.ReceiveEvent(2, 157, Impact(pgo, 3));
            Assert.Equal(0.5f, d.impactHeavyCooldown);
            Assert.Equal(0.1f, pgo.impactHeavyTimer);
        }

        // Impact reports are checked for owner, epoch, distance, cooldown, shape and finite values.
        [Theory]
        [InlineData("far", false)]
        [InlineData("cooldown", false)]
        [InlineData("cooldownSkew", true)]
        [InlineData("nan", false)]
        [InlineData("shape", false)]
        [InlineData("oldEpoch", false)]
        [InlineData("prevOwnerGrace", true)]
        [InlineData("prevOwnerLate", false)]
        public void HostImpactRules(string how, bool applied)
        {
            Host.Fresh();
            Host.HostRoom(2);
            PhysGrabObject pgo = AuthKit.HostGrant(5, 2);
            PhysGrabObjectImpactDetector d = pgo.impactDetector;
            // Each row breaks one check: "far" moves the point 25 m, "nan" sends a NaN force,
            // "oldEpoch" sends epoch 0, and "shape" uses a four-float array. A 0.4 s cooldown
            // blocks the report, while 0.2 s lets it through. After OverrideKinematic(0.01f), the
            // sender is accepted 0.1 s later but not 0.4 s later.
            object[] msg = Impact(pgo, 3, how == "oldEpoch" ? 0 : 1, how == "nan" ? float.NaN : 200f, how == "far" ? 25f : 0f);
            if (how == "cooldown") d.impactHeavyCooldown = 0.4f;
            if (how == "cooldownSkew") d.impactHeavyCooldown = 0.2f;
            if (how == "shape") msg[1] = new float[4];
            if (how.StartsWith("prevOwner"))
            {
                pgo.OverrideKinematic(0.01f);
                Host.Seconds(how == "prevOwnerLate" ? 0.4f : 0.1f);
            }
            Cloud.ReceiveEvent(2, 157, msg);
            // Applied is judged by the cooldown being exactly 0.5, the value a heavy impact sets.
            Assert.Equal(applied, d.impactHeavyCooldown == 0.5f);
        }

        // A forwarded heavy break costs value only outside a cart and after the spawn grace.
        [Theory]
        [InlineData("plain", 70f)]
        [InlineData("inCart", 100f)]
        [InlineData("spawnGrace", 100f)]
        [InlineData("breakFx", 100f)]
        public void HostBreakRules(string how, float value)
        {
            Host.Fresh();
            Host.HostRoom(2);
            PhysGrabObject pgo = AuthKit.HostGrant(5, 2);
            // Waiting 1.1 s passes the spawn grace. In "spawnGrace" the break arrives at once and
            // the value stays 100. A plain kind-6 break lowers the value from 100 to 70.
            if (how != "spawnGrace") Host.Seconds(1.1f);
            Cloud.ReceiveEvent(2, 154, new object[] { PhotonNetwork.Time, new[] { 5, 1 }, new float[] { 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, new byte[] { 1 } });
            if (how == "inCart") pgo.impactDetector.inCart = true;
            if (how == "breakFx") pgo.overrideDisableBreakEffectsTimer = 1f;
            Cloud.ReceiveEvent(2, 157, Impact(pgo, 6));
            Assert.Equal(value, pgo.GetComponent<ValuableObject>().dollarValueCurrent);
        }

        // A forwarded player hit is clamped by the object's mass (mass 1: at most 16) and must land within 6 m.
        [Theory]
        [InlineData(10, 0f, 90)]
        [InlineData(100, 0f, 84)]
        [InlineData(10, 10f, 100)]
        public void HostAppliesPlayerHit(int damage, float away, int health)
        {
            Host.Fresh();
            Host.HostRoom(2, 3);
            PhysGrabObject pgo = AuthKit.HostGrant(5, 2);
            PhysGrabber victim = AuthKit.Grabber(3);
            PlayerHealth ph = victim.playerAvatar.playerHealth = victim.gameObject.AddComponent<PlayerHealth>();
            Vector3 p = pgo.transform.position;
            victim.transform.position = p + new Vector3(away, 0, 0);
            // Ints are view 5, epoch 1, kind 8, 203, the damage and 1, and the hit point is the
            // object's position. Damage 10 takes health from 100 to 90. Damage 100 is clamped to
            // 16, leaving 84. A victim 10 m away, beyond 6 m, keeps 100.
            Cloud.ReceiveEvent(2, 157, new object[] { new[] { 5, 1, 8, 203, damage, 1 }, new[] { 0f, p.x, p.y, p.z, 0.1f } });
            Assert.Equal(health, ph.health);
        }

        // Impacts made while the claim is still pending go out once the host grants it.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OwnerForwardsItsImpactsToHost(bool pending)
        {
            Host.Fresh();
            Host.ClientRoom(2);
            PhysGrabObject pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            // When pending, the grab sends a claim the host has not answered yet. Otherwise the
            // client already owns the object.
            if (pending) pgo.GrabStarted(AuthKit.Grabber(2));
            else AuthKit.ClientOwn(pgo);
            Host.Seconds(1.1f);
            Cloud.ClearSent();
            PhysGrabObjectImpactDetector d = pgo.impactDetector;
            // Velocity flips between +20 and -20 m/s each frame until the detector reports an
            // impact, for at most ten frames.
            for (int i = 0; i < 10 && !d.impactHappened; i++)
            {
                pgo.rb.linearVelocity = new Vector3(i % 2 == 0 ? 20 : -20, 0, 0);
                Engine.RunFrame();
            }
            // A stay against a wall contact at the object's position adds a further collision.
            d.OnCollisionStay(new Collision(Host.Keep(new GameObject("Wall")), null, null, Vector3.one, new ContactPoint(pgo.transform.position, Vector3.up)));
            Host.Frames(1);
            // In the pending case the grant arrives only now, so the impacts held back until then
            // go out after it.
            if (pending) Cloud.ReceiveEvent(1, 152, new[] { 5, 2, 1 });
            Host.Frames(1);
            // Each report is six ints with the kind at offset 2. Kinds 3, 6 and 7 must go out
            // under view 5 and epoch 1, while the local value stays 100 and no ImpactEffectRPC is
            // called.
            int[] ints = (int[])((object[])AuthKit.Last(157).Content)[0];
            var kinds = Enumerable.Range(0, ints.Length / 6).Select(i => ints[6 * i + 2]).ToArray();
            Assert.Equal(new[] { 3, 6, 7 }, kinds);
            Assert.Equal(new[] { 5, 1 }, ints.Take(2));
            Assert.Equal(100f, pgo.GetComponent<ValuableObject>().dollarValueCurrent);
            Assert.DoesNotContain(Cloud.Rpcs, r => r.Method == "ImpactEffectRPC");
        }

        // With impact forwarding switched off, the host takes everything back and grants nothing.
        [Fact]
        public void ImpactAreaOffHandsEverythingBack()
        {
            Host.Fresh();
            Host.HostRoom(2);
            AuthKit.HostGrant(5, 2);
            Cloud.ClearSent();
            try
            {
                // Switching the "impact" area off returns view 5 to the host at epoch 2. A new
                // claim 1.1 s later is answered on 151 with {5, 1, 2} rather than a grant.
                for (int i = 0; i < 20; i++) Safe.Report("impact", new Exception("x"));
                Host.Frames(2);
                Assert.Equal(new[] { 5, 1, 2 }, AuthKit.Ints(152));
                Host.Seconds(1.1f);
                Cloud.ReceiveEvent(2, 151, new[] { 5, 1 });
                Host.Frames(1);
                Assert.Equal(new[] { 5, 1, 2 }, AuthKit.Ints(151));
            }
            finally
            {
                // AreaOff is static, so it is reset here along with Safe to keep later tests
                // unaffected.
                Safe.ResetAll();
                NetworkSync.Patches.ImpactGates.AreaOff = false;
            }
        }
    }
}
