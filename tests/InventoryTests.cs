/*
 * Tests predicted inventory actions on a client and the host rules behind them. An equipped item
 * changes state at once and goes back to the host frozen (153), and the host's state RPC confirms
 * the prediction, overrides it, or leaves it to be undone. Taking an item out is simulated at once
 * under a reason 4 claim, and the host grants reason 4 only to the player who just unequipped it
 * or whose Strongman cargo it dropped. Strongman stows and take-outs follow the same show-at-once,
 * confirm-later pattern and roll back when the host stays silent.
 */
using System.Linq;
using NetworkSync.Authority;
using NetworkSync.Core;
using NuageRoles;
using NuageRoles.Roles;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NetworkSync.Tests
{
    public class InventoryTests
    {
        /// <summary>
        /// Three InventorySpot children under one Inventory give spot indices 0 to 2. SetParent
        /// with false keeps each spot's local transform.
        /// </summary>
        private static Inventory Bag()
        {
            var go = Host.Keep(new GameObject("Inventory"));
            var inv = go.AddComponent<Inventory>();
            for (int i = 0; i < 3; i++) new GameObject("Spot" + i).AddComponent<InventorySpot>().transform.SetParent(go.transform, false);
            return inv;
        }

        /// <summary>Client 2 holds and owns item view 80; its bag has three slots.</summary>
        private static ItemEquippable HeldItem(out Inventory inv, out PhysGrabber me)
        {
            // Actor 2's avatar gets view 902, the player id passed to RequestEquip below. Gravity
            // is off so the item stays where it was spawned between frames.
            Host.ClientRoom();
            me = ItemKit.Avatar(2);
            inv = Bag();
            var pgo = Host.Spawn(80, Vector3.zero, typeof(ItemEquippable));
            pgo.rb.useGravity = false;
            ItemKit.Own(pgo, me);
            Cloud.ClearSent();
            return pgo.GetComponent<ItemEquippable>();
        }

        [Fact]
        public void EquipHappensAtOnceAndHandsTheItemBackFrozen()
        {
            Host.Fresh();
            var item = HeldItem(out Inventory inv, out _);
            // The item moves at 3 m/s when it is equipped, yet the handback carries zeros after
            // the pose, so the host gets it at rest.
            item.physGrabObject.rb.linearVelocity = new Vector3(3f, 0f, 0f);
            var at = item.transform.position;
            item.RequestEquip(0, 902);
            Assert.Equal(ItemEquippable.ItemState.Equipped, item.currentState);
            Assert.Same(item, inv.GetSpotByIndex(0).CurrentItem);
            Host.Frames(1);
            var rel = (object[])ItemKit.Sent(153).Single();
            // First [view 80, epoch 1], then position, identity rotation (w = 1 at index 6) and
            // six zeros, then a single byte 0.
            Assert.Equal(new[] { 80, 1 }, (int[])rel[0]);
            Assert.Equal(new[] { at.x, at.y, at.z, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f, 0f }, (float[])rel[1]);
            Assert.Equal(new byte[] { 0 }, (byte[])rel[2]);
        }

        // The host's answer to a predicted equip: its echo is swallowed, another state wins, silence undoes it.
        [Theory]
        [InlineData("echo", ItemEquippable.ItemState.Equipped, true)]
        [InlineData("refused", ItemEquippable.ItemState.Idle, false)]
        [InlineData("silence", ItemEquippable.ItemState.Unequipping, false)]
        public void PredictedEquipSettlesOnTheHostsAnswer(string answer, ItemEquippable.ItemState state, bool inSlot)
        {
            Host.Fresh();
            var item = HeldItem(out Inventory inv, out _);
            // EchoesSwallowed keeps counting across tests, so only its change during this test is
            // checked.
            int swallowed = InstantInventory.EchoesSwallowed;
            item.RequestEquip(0, 902);
            // echo repeats the predicted state for spot 0 and player 902 and is swallowed. refused
            // carries another state and spot -1, which leaves the item Idle and out of the slot.
            // silence waits 10.2 s until the prediction is undone, leaving it Unequipping.
            if (answer == "echo") Cloud.ReceiveRpc(Host.Master, 80, "RPC_UpdateItemState", 2, 0, 902);
            if (answer == "refused") Cloud.ReceiveRpc(Host.Master, 80, "RPC_UpdateItemState", 0, -1, 902);
            Host.Seconds(answer == "silence" ? 10.2f : 0.1f);
            Assert.Equal(state, item.currentState);
            Assert.Equal(inSlot, inv.GetSpotByIndex(0).CurrentItem == item);
            Assert.Equal(answer == "echo" ? 1 : 0, InstantInventory.EchoesSwallowed - swallowed);
            Assert.Equal(answer == "silence", Host.Logged("[inventory] no answer from the host for Equip of Prop80 - undoing the prediction"));
        }

        [Fact]
        public void TakeOutIsSimulatedAtOnceAndClaimed()
        {
            Host.Fresh();
            var item = HeldItem(out _, out PhysGrabber me);
            item.RequestEquip(0, 902);
            // The host confirms the equip and then takes the item back at epoch 2; two frames let
            // both apply before the take-out.
            Cloud.ReceiveRpc(Host.Master, 80, "RPC_UpdateItemState", 2, 0, 902);
            Cloud.ReceiveEvent(Host.Master, 152, new[] { 80, 1, 2 });
            Host.Frames(2);
            Cloud.ClearSent();
            // Unequipping sends a reason 4 claim and puts the item one unit in front of and one
            // above the avatar, with physics on, simulated here before any answer.
            item.PerformUnequip(902);
            Host.Frames(1);
            Assert.Contains(ItemKit.Ints(151), a => a.SequenceEqual(new[] { 80, 4 }));
            var pgo = item.physGrabObject;
            Assert.False(pgo.rb.isKinematic);
            Assert.Equal(me.transform.position + me.transform.forward + Vector3.up, pgo.transform.position);
            Assert.Equal(Role.LocalSim, AuthorityCore.Find(pgo).Role);
        }

        // Host: a take-out claim (reason 4) is granted only to the player who just handed the item in.
        [Theory]
        [InlineData(2, true)]
        [InlineData(3, false)]
        [InlineData(0, false)]
        public void HostGrantsTakeOutOnlyToWhoUnequipped(int unequippedBy, bool granted)
        {
            Host.Fresh();
            Host.HostRoom(2, 3);
            ItemKit.Avatar(2);
            ItemKit.Avatar(3);
            var pgo = Host.Spawn(80, Vector3.zero, typeof(ItemEquippable));
            // Actor 2 equips item 80 on the host; then, unless unequippedBy is 0, that actor
            // completes an unequip. Only when actor 2 did both is the claim granted as [80, 2, 1];
            // otherwise the host refuses with [80, 1, 0].
            Cloud.ReceiveRpc(2, 80, "RPC_RequestEquip", 0, 902);
            Host.Frames(1);
            if (unequippedBy != 0) Cloud.ReceiveRpc(unequippedBy, 80, "RPC_CompleteUnequip", false);
            Cloud.ClearSent();
            ItemKit.Claim(2, 80, 4);
            Assert.Equal(granted, ItemKit.Ints(152).Any(a => a.SequenceEqual(new[] { 80, 2, 1 })));
            Assert.Equal(!granted, ItemKit.Ints(151).Any(a => a.SequenceEqual(new[] { 80, 1, 0 })));
        }

        // NajRoles Strongman: a stow shows at once; with no answer from the host it is undone.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StrongmanStowIsPredictedAndRolledBackWithoutAnswer(bool hostAgrees)
        {
            Host.Fresh();
            // The Strongman cargo hook reports "hooked" through its state text, and the rest of
            // the test depends on it.
            Assert.Equal("hooked", NajRolesCargo.StateText);
            Host.ClientRoom();
            var me = ItemKit.Avatar(2);
            var relay = me.GetComponent<RoleGameplayRelay>();
            RoleUpgradeSettings.SetLevel(me.playerAvatar, RoleGameplayRelay.LoaderUpgrade, 1);
            var held = Host.Spawn(85, Vector3.zero, typeof(ValuableObject));
            held.rb.useGravity = false;
            ItemKit.Own(held, me);
            Cloud.ClearSent();
            // The stow shows at once: slot 0 records view 85 and the object is hidden. The next
            // frame hands it back with [85, 1].
            relay.RequestCargoSlot(0, held);
            Assert.Equal(85, relay.cargoSlots[0].ViewId);
            Assert.False(held.gameObject.activeSelf);
            Host.Frames(1);
            Assert.Equal(new[] { 85, 1 }, (int[])((object[])ItemKit.Sent(153).Single())[0]);
            // The host's state RPC for slot 0 and view 85 confirms the stow. Without it, 2 s later
            // the slot is cleared, the object is shown again and the undo is logged.
            if (hostAgrees)
                Cloud.ReceiveRpc(Host.Master, 902, "NajCargoStateRPC", 0, 85, true, 1f, 100, Quaternion.identity, Vector3.zero, true);
            Host.Seconds(2f);
            Assert.Equal(hostAgrees, relay.cargoSlots[0] != null);
            Assert.Equal(!hostAgrees, held.gameObject.activeSelf);
            Assert.Equal(!hostAgrees, Host.Logged("[najcargo] no answer from the host for the Stow of Prop85 - undoing it"));
        }

        [Fact]
        public void StrongmanTakeOutIsInHandAtOnceAndTheHostsAgreementKeepsIt()
        {
            Host.Fresh();
            Host.ClientRoom();
            var me = ItemKit.Avatar(2);
            var relay = me.GetComponent<RoleGameplayRelay>();
            var held = Host.Spawn(85, Vector3.zero, typeof(ValuableObject));
            held.rb.useGravity = false;
            // Slot 0 is filled directly and the object stored as cargo; 0.5 s then passes before
            // the take-out.
            relay.cargoSlots[0] = new RoleGameplayRelay.Cargo(held, 85, 1f, 100, Quaternion.identity);
            held.gameObject.AddComponent<StowedCargo>().Store(held);
            Host.Seconds(0.5f);
            // A take-out with a null object empties slot 0 and at once shows the object in the
            // avatar's grab at (0, 0, 0.6); the next frame claims it.
            relay.RequestCargoSlot(0, null);
            Assert.Null(relay.cargoSlots[0]);
            Assert.True(held.gameObject.activeSelf && me.grabbed);
            Assert.Equal(new Vector3(0f, 0f, 0.6f), held.transform.position);
            Host.Frames(1);
            Assert.Contains(ItemKit.Ints(151), a => a[0] == 85);
            // The host's agreement carries position (9, 9, 9); the client keeps its own placement
            // and its grab.
            Cloud.ReceiveRpc(Host.Master, 902, "NajCargoStateRPC", 0, 85, false, 1f, 100, Quaternion.identity, new Vector3(9f, 9f, 9f), true);
            Host.Seconds(2f);
            Assert.Equal(new Vector3(0f, 0f, 0.6f), held.transform.position);
            Assert.True(me.grabbed);
        }

        // Host: cargo the host dropped (its Strongman died) may be taken out by that player at once.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HostGrantsTakeOutOfCargoItDropped(bool dropped)
        {
            Host.Fresh();
            Host.HostRoom(2);
            var g2 = ItemKit.Avatar(2);
            // Actor 2 stows view 85 on the host, which hides it. deadSet then marks that player
            // dead, and the frame after, the dropped cargo becomes open to that player's reason 4
            // claim.
            RoleUpgradeSettings.SetLevel(g2.playerAvatar, RoleGameplayRelay.LoaderUpgrade, 1);
            var pgo = Host.Spawn(85, Vector3.zero, typeof(ValuableObject));
            Host.Frames(1);
            Cloud.ReceiveRpc(2, 902, "NajCargoRequestRPC", 0, 85);
            Assert.False(pgo.gameObject.activeSelf);
            if (dropped) g2.playerAvatar.deadSet = true;
            Host.Frames(1);
            Cloud.ClearSent();
            ItemKit.Claim(2, 85, 4);
            Assert.Equal(dropped, ItemKit.Ints(152).Any(a => a.SequenceEqual(new[] { 85, 2, 1 })));
        }

        // An object the game hides while a client simulates it goes back to the host frozen where it was hidden.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HiddenObjectIsHandedBackFrozen(bool instantInventory)
        {
            Host.Fresh();
            using (ItemKit.Set(Cfg.InstantInventory, instantInventory))
            {
                Host.ClientRoom();
                var me = ItemKit.Avatar(2);
                var pgo = Host.Spawn(5, new Vector3(4f, 5f, 6f), typeof(ValuableObject));
                pgo.rb.useGravity = false;
                ItemKit.Own(pgo, me);
                Cloud.ClearSent();
                pgo.rb.linearVelocity = new Vector3(0f, 2f, 0f);
                var at = pgo.transform.position;
                // The object is hidden while moving up at 2 m/s. With InstantInventory on, one
                // handback carries the pose it was hidden at with zero velocity; with it off,
                // nothing is sent.
                pgo.OverrideDeactivate();
                Host.Frames(1);
                var rel = ItemKit.Sent(153).Cast<object[]>().ToList();
                Assert.Equal(instantInventory ? 1 : 0, rel.Count);
                if (!instantInventory) return;
                Assert.Equal(new[] { 5, 1 }, (int[])rel[0][0]);
                Assert.Equal(new[] { at.x, at.y, at.z, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f, 0f }, (float[])rel[0][1]);
                Assert.Equal(new byte[] { 0 }, (byte[])rel[0][2]);
            }
        }

        [Fact]
        public void HostReactivationLiftsTheDeactivateLock()
        {
            Host.Fresh();
            Host.HostRoom(2);
            var g2 = ItemKit.Avatar(2);
            var pgo = Host.Spawn(5, Vector3.zero, typeof(ValuableObject));
            pgo.rb.useGravity = false;
            // Actor 2's claim is granted at epoch 1; hiding the object makes the host take it back
            // at epoch 2.
            ItemKit.Claim(2, 5);
            pgo.OverrideDeactivate();
            Host.Frames(1);
            Assert.Contains(ItemKit.Ints(152), a => a.SequenceEqual(new[] { 5, 1, 2 }));
            // Resetting the deactivate lock lets the same claim succeed again, now at epoch 3.
            pgo.OverrideDeactivateReset();
            ItemKit.Claim(2, 5);
            Assert.Contains(ItemKit.Ints(152), a => a.SequenceEqual(new[] { 5, 2, 3 }));
        }
    }
}
