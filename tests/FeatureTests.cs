/*
 * Tests the adverts players publish as custom properties (ss.auth, ss.feat, ss.cart) and what they
 * gate. A client with authority off sends no claims. The host grants only to claimers whose advert
 * covers the item, and takes objects back when an owner's ss.auth drops to 0. Drone and orb
 * effects run only on the client that simulates the target.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using NetworkSync.Core;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NetworkSync.Tests
{
    public class FeatureTests
    {
        // Each player advertises what its own settings allow; the host advertises what it serves, whatever its own.
        [Theory]
        [InlineData(true, false, 1, 1023)]
        [InlineData(false, false, 0, 0)]
        [InlineData(false, true, 1, 467)]
        public void PlayersAdvertiseTheirCapabilities(bool host, bool handAuthority, int auth, int feat)
        {
            Host.Fresh();
            // Set restores Cfg.HandAuthority when the using block ends, so later tests see the old
            // value.
            using (ItemKit.Set(Cfg.HandAuthority, handAuthority))
            {
                if (host) Host.HostRoom(2);
                else Host.ClientRoom();
                var me = ItemKit.Avatar(host ? 1 : 2);
                Host.Seconds(1.1f);
                var props = PhotonNetwork.LocalPlayer.CustomProperties;
                // The host publishes 1 and 1023 even with HandAuthority off. A client with it off
                // publishes 0 and 0 and sends no claim on a grab; with it on, it publishes 1 and
                // 467 and does claim. Only the host sets ss.cart to 1.
                Assert.Equal(auth, props["ss.auth"]);
                Assert.Equal(feat, props["ss.feat"]);
                Assert.Equal(host ? 1 : 0, props["ss.cart"]);
                if (host) return;
                var pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
                Cloud.ClearSent();
                pgo.GrabStarted(me);
                Host.Frames(1);
                Assert.Equal(auth == 1, ItemKit.Ints(151).Any());
            }
        }

        // Host: a claim is granted only to a player advertising authority and that item's feature bit.
        [Theory]
        [InlineData(1, 1023, true)]
        [InlineData(0, 1023, false)]
        [InlineData(1, 1023 & ~2, false)]
        public void HostGrantsByTheClaimersAdvert(int auth, int feat, bool granted)
        {
            Host.Fresh();
            Host.HostRoom(2);
            // 1023 & ~2 clears the bit of value 2, which the host reads as this toggle-and-mine
            // item's feature, so the claim is refused with [50, 1, 0].
            Cloud.SetProperties(2, new Hashtable { { "ss.auth", auth }, { "ss.feat", feat } });
            var pgo = Host.Spawn(50, Vector3.zero, typeof(ItemToggle), typeof(ItemMine));
            Cloud.ClearSent();
            ItemKit.Claim(2, 50);
            Assert.Equal(granted, ItemKit.Ints(152).Any(a => a.SequenceEqual(new[] { 50, 2, 1 })));
            Assert.Equal(!granted, ItemKit.Ints(151).Any(a => a.SequenceEqual(new[] { 50, 1, 0 })));
        }

        [Fact]
        public void HostTakesObjectsBackWhenTheOwnerTurnsAuthorityOff()
        {
            Host.Fresh();
            Host.HostRoom(2);
            var pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            ItemKit.Claim(2, 5);
            Assert.Contains(ItemKit.Ints(152), a => a.SequenceEqual(new[] { 5, 2, 1 }));
            // Dropping ss.auth to 0 alone makes the host reclaim object 5 at epoch 2 on its next
            // frame.
            Cloud.SetProperties(2, new Hashtable { { "ss.auth", 0 } });
            Host.Frames(1);
            Assert.Contains(ItemKit.Ints(152), a => a.SequenceEqual(new[] { 5, 1, 2 }));
        }

        // Drone and orb effects run on the client that simulates their target, and only there.
        [Theory]
        [InlineData(typeof(ItemDrone), typeof(ItemDroneZeroGravity), true, "zero gravity")]
        [InlineData(typeof(ItemDrone), typeof(ItemDroneIndestructible), true, "indestructible")]
        [InlineData(typeof(ItemDrone), typeof(ItemDroneFeather), true, "feather")]
        [InlineData(typeof(ItemOrb), typeof(ItemOrbZeroGravity), true, "zero gravity")]
        [InlineData(typeof(ItemOrb), typeof(ItemOrbMagnet), true, "zero gravity")]
        [InlineData(typeof(ItemDrone), typeof(ItemDroneZeroGravity), false, "none")]
        public void EffectsActOnTargetsThisClientSimulates(Type item, Type effect, bool owned, string seen)
        {
            Host.Fresh();
            Host.ClientRoom();
            var me = ItemKit.Avatar(2);
            var target = Host.Spawn(5, new Vector3(0f, 10f, 0f), typeof(ValuableObject));
            // The toggle and target RPCs come from the master. The last row shows the same drone
            // leaving an object this client does not own untouched.
            if (owned) ItemKit.Own(target, me);
            var tool = Host.Spawn(41, new Vector3(0.5f, 10f, 0f), typeof(ItemToggle), item, effect);
            tool.rb.useGravity = false;
            Cloud.ReceiveRpc(Host.Master, 41, "ToggleItemRPC", true, 901);
            Host.Frames(1);
            if (item == typeof(ItemDrone)) Cloud.ReceiveRpc(Host.Master, 41, "MagnetTargetRPC", 5);
            Host.Frames(3);
            Assert.Equal(seen == "zero gravity", !target.rb.useGravity);
            Assert.Equal(seen == "indestructible", target.impactDetector.isIndestructible);
            Assert.Equal(seen == "feather", target.timerAlterAngularDrag > 0f && target.alterAngularDrag == 5f);
        }
    }
}
