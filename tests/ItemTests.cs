/*
 * Holds the shared test helpers in ItemKit and the item-level authority tests. On the owning
 * client these cover predicted gun shots, melee swings and upgrade presses. On the host they cover
 * the checks on what owners forward (shots on 164, laser aim on 165, tool actions on 167), which
 * items a client may claim, and when the host takes a client-held item back. The helpers build
 * payloads in the shapes the host reads, so a change to a payload layout must be made here as
 * well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using NetworkSync.Authority;
using NetworkSync.Core;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NetworkSync.Tests
{
    /// <summary>Helpers shared by ItemTests, InventoryTests, TumbleTests, SmoothingTests and FeatureTests.</summary>
    internal static class ItemKit
    {
        /// <summary>
        /// Runs its action on Dispose, so a using block around Set puts a config entry back even
        /// when an assertion throws inside it.
        /// </summary>
        private sealed class Undo : IDisposable
        {
            private readonly Action a;
            public Undo(Action a) { this.a = a; }
            public void Dispose() => a();
        }

        /// <summary>A player avatar with its grabber, owned by that actor (view 900+actor).</summary>
        public static PhysGrabber Avatar(int actor) => AuthKit.Grabber(actor, 900 + actor);

        /// <summary>Client: grab the object and let the master grant it (epoch 1).</summary>
        public static void Own(PhysGrabObject pgo, PhysGrabber me)
        {
            // The grab sends a claim on the first frame. The master's grant [view, actor, 1] then
            // makes this client the owner at epoch 1 after one more frame.
            pgo.GrabStarted(me);
            Host.Frames(1);
            Cloud.ReceiveEvent(Host.Master, 152, new[] { pgo.photonView.ViewID, me.photonView.OwnerActorNr, 1 });
            Host.Frames(1);
        }

        /// <summary>Host: a remote player's grabber links to the object (the host lists it as holding).</summary>
        public static void Hold(PhysGrabObject pgo, PhysGrabber g) =>
            Cloud.ReceiveRpc(g.photonView.OwnerActorNr, pgo.photonView.ViewID, "GrabLinkRPC", g.photonView.ViewID, pgo.transform.position, 1);

        /// <summary>Host: that actor claims the object (reason 1), one frame.</summary>
        public static void Claim(int actor, int view, int reason = 1)
        {
            // The payload is [view, reason]. The frame lets the host answer, so the grant or
            // refusal is already in the sent log when this returns.
            Cloud.ReceiveEvent(actor, 151, new[] { view, reason });
            Host.Frames(1);
        }

        /// <summary>
        /// Returns every payload of the code in send order. Ints keeps only the plain int[]
        /// payloads and skips object[] ones such as shots and handbacks.
        /// </summary>
        public static List<object> Sent(byte code) => Cloud.Events.Where(e => e.Code == code).Select(e => e.Content).ToList();

        public static List<int[]> Ints(byte code) => Sent(code).OfType<int[]>().ToList();

        public static List<object[]> Rpcs(string method) => Cloud.Rpcs.Where(r => r.Method == method).Select(r => r.Args).ToList();

        /// <summary>
        /// The old value is read before the change, so the handle puts back exactly what the entry
        /// held before.
        /// </summary>
        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        public static IDisposable Verbose() => Set(Cfg.Verbose, true);
    }

    public class ItemTests
    {
        private static ItemGun Gun(int view)
        {
            // A bullet prefab is supplied so a shot can complete, and gravity is off so the gun
            // and its muzzle stay put.
            var pgo = Host.Spawn(view, Vector3.zero, typeof(ItemBattery), typeof(ItemToggle), typeof(ItemGun));
            pgo.rb.useGravity = false;
            var gun = pgo.GetComponent<ItemGun>();
            gun.bulletPrefab = Host.Keep(new GameObject("Bullet"));
            return gun;
        }

        [Fact]
        public void ClientPredictsShotAndEatsTheHostEcho()
        {
            Host.Fresh();
            using (ItemKit.Set(Cfg.InstantGuns, true))
            {
                Host.ClientRoom();
                var me = ItemKit.Avatar(2);
                var gun = Gun(20);
                ItemKit.Own(gun.physGrabObject, me);
                Cloud.ClearSent();
                // The toggle fires at once: a 164 shot record starting [20, 1, 1, 1, 0] goes out
                // and the battery is at 4 before the host answers.
                gun.itemToggle.ToggleItem(true, me.photonView.ViewID);
                var shot = (object[])ItemKit.Sent(164).Single();
                Assert.Equal(new[] { 20, 1, 1, 1, 0 }, (int[])shot[0]);
                Assert.Equal(4, gun.itemBattery.batteryLifeInt);
                Vector3 kicked = gun.physGrabObject.rb.linearVelocity;
                // The host's ShootRPC echo is swallowed: the battery and the kicked velocity stay
                // as the prediction left them.
                Cloud.ReceiveRpc(Host.Master, 20, "ShootRPC");
                Assert.Equal(4, gun.itemBattery.batteryLifeInt);
                Assert.Equal(kicked, gun.physGrabObject.rb.linearVelocity);
            }
        }

        // The host replays the shooter's end point in place of its own trace, unless the shot breaks a rule.
        [Theory]
        [InlineData("ok", true)]
        [InlineData("epoch", false)]
        [InlineData("range", false)]
        [InlineData("spread", false)]
        [InlineData("nan", false)]
        [InlineData("origin", false)]
        public void HostAppliesOnlyValidShots(string change, bool applied)
        {
            Host.Fresh();
            Host.HostRoom(2);
            var g2 = ItemKit.Avatar(2);
            var gun = Gun(20);
            ItemKit.Hold(gun.physGrabObject, g2);
            ItemKit.Claim(2, 20);
            // The record gives origin, forward and end, then three zeros. The ok end lies 10 m
            // along the muzzle. range puts it at 60 m, spread puts it 10 m along a direction 45
            // degrees to the right, origin reports a muzzle 5 m above the real one, and nan breaks
            // the end's y.
            Vector3 o = gun.gunMuzzle.position, f = gun.gunMuzzle.forward;
            Vector3 end = change == "range" ? o + f * 60f : change == "spread" ? o + (f + Vector3.right).normalized * 10f : o + f * 10f;
            if (change == "origin") o += Vector3.up * 5f;
            var ff = new[] { o.x, o.y, o.z, f.x, f.y, f.z, end.x, end.y, end.z, 0f, 0f, 0f };
            if (change == "nan") ff[7] = float.NaN;
            Cloud.ReceiveEvent(2, 164, new object[] { new[] { 20, change == "epoch" ? 0 : 1, 1, 3, 0 }, ff });
            // The shot record arrives before the ToggleItemRPC that fires. If the record is
            // rejected, the host falls back to its own trace to gunRange.
            Cloud.ReceiveRpc(2, 20, "ToggleItemRPC", true, g2.photonView.ViewID);
            Host.Frames(1);
            var bullet = ItemKit.Rpcs("ShootBulletRPC").Single();
            // ShootBulletRPC's first argument is the end point; hostOwn is where the host's trace
            // ends with no hit.
            Vector3 hostOwn = gun.gunMuzzle.position + gun.gunMuzzle.forward * gun.gunRange;
            Assert.Equal(applied ? end : hostOwn, (Vector3)bullet[0]);
        }

        // Host: the laser beam follows the aim its client owner streams (165) while that aim is fresh and the owner's.
        [Theory]
        [InlineData(2, 0f, true)]
        [InlineData(2, 0.4f, false)]
        [InlineData(3, 0f, false)]
        public void HostLaserFollowsTheOwnersAim(int aimedBy, float aimAge, bool followed)
        {
            Host.Fresh();
            Host.HostRoom(2, 3);
            var g2 = ItemKit.Avatar(2);
            var pgo = Host.Spawn(20, Vector3.zero, typeof(ItemBattery), typeof(ItemToggle), typeof(ItemGun), typeof(SemiLaser), typeof(ItemGunLaser));
            pgo.rb.useGravity = false;
            ItemKit.Hold(pgo, g2);
            ItemKit.Claim(2, 20);
            Vector3 o = pgo.transform.position, f = Vector3.up;
            // Payload: [view, epoch], then the aim as origin and direction. Straight up differs
            // from the gun's forward, so the beam end shows which aim was used. An aim 0.4 s old
            // is stale, and actor 3 is not the owner.
            Cloud.ReceiveEvent(aimedBy, 165, new object[] { new[] { 20, 1 }, new[] { o.x, o.y, o.z, f.x, f.y, f.z } });
            Host.Seconds(aimAge);
            Cloud.ReceiveRpc(2, 20, "StateSetRPC", (int)ItemGun.State.Shooting);
            Host.Frames(1);
            var beam = pgo.GetComponent<SemiLaser>();
            Assert.True(beam.isActive);
            Assert.Equal(followed ? o + f * 50f : pgo.transform.position + pgo.transform.forward * 50f, beam.endPosition);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OwnedMeleeSwingsLocallyInsteadOfRpc(bool instantMelee)
        {
            Host.Fresh();
            using (ItemKit.Set(Cfg.InstantMelee, instantMelee))
            {
                Host.ClientRoom();
                var me = ItemKit.Avatar(2);
                var pgo = Host.Spawn(30, Vector3.zero, typeof(ItemMelee));
                var m = pgo.GetComponent<ItemMelee>();
                pgo.rb.useGravity = false;
                ItemKit.Own(pgo, me);
                Cloud.ClearSent();
                pgo.rb.linearVelocity = Vector3.zero;
                // One scroll step swings. With InstantMelee the owner pushes its own body (faster
                // than 0.1 m/s) and sends no ScrollSwingRPC. Without it, the RPC goes out and the
                // body stays still.
                m.ScrollRotateLogic(1);
                Assert.Equal(instantMelee ? 0 : 1, ItemKit.Rpcs("ScrollSwingRPC").Count);
                Assert.Equal(instantMelee, pgo.rb.linearVelocity.sqrMagnitude > 0.01f);
                // The host's SwingHitRPC sets a 0.06 s hit freeze on an owner that swung locally,
                // against 0.1 s otherwise.
                Cloud.ReceiveRpc(Host.Master, 30, "SwingHitRPC", true);
                Assert.Equal(instantMelee ? 0.06f : 0.1f, m.hitFreezeDelay);
            }
        }

        private static PhysGrabObject Orb(int view)
        {
            var pgo = Host.Spawn(view, Vector3.zero, typeof(ItemToggle), typeof(ItemUpgrade));
            pgo.rb.useGravity = false;
            return pgo;
        }

        /// <summary>
        /// Ts(10) is 10 ms earlier on the server clock than Ts(0).
        /// </summary>
        private static int Ts(int agoMs) => PhotonNetwork.ServerTimestamp - agoMs;

        [Fact]
        public void HostGivesContestedUpgradeToEarliestPress()
        {
            Host.Fresh();
            Host.HostRoom(2, 3);
            PhysGrabber g2 = ItemKit.Avatar(2), g3 = ItemKit.Avatar(3);
            var orb = Orb(40);
            ItemKit.Hold(orb, g2);
            ItemKit.Hold(orb, g3);
            Cloud.ClearSent();
            // Presses are [kind 1, view 40, timestamp, 1, player view]. Actor 3's press is stamped
            // 10 ms earlier, so although it arrives second, the host sends nothing for 0.3 s and
            // then toggles once, for player 903.
            Cloud.ReceiveEvent(2, 167, new object[] { new[] { 1, 40, Ts(0), 1, 902 }, new[] { 0f } });
            Cloud.ReceiveEvent(3, 167, new object[] { new[] { 1, 40, Ts(10), 1, 903 }, new[] { 0f } });
            Host.Frames(1);
            Assert.Empty(ItemKit.Rpcs("ToggleItemRPC"));
            Host.Seconds(0.3f);
            var press = ItemKit.Rpcs("ToggleItemRPC").Single();
            Assert.Equal(new object[] { true, 903 }, press);
        }

        // Client: a press on an upgrade orb in its own hand goes to the host to arbitrate; a stray press is dropped.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ClientForwardsUpgradePressFromItsHand(bool holding)
        {
            Host.Fresh();
            Host.ClientRoom();
            Host.Keep(new GameObject("GameManager")).AddComponent<GameManager>().gameMode = 1;
            var me = ItemKit.Avatar(2);
            var orb = Orb(40);
            if (holding) ItemKit.Own(orb, me);
            Cloud.ClearSent();
            orb.GetComponent<ItemToggle>().ToggleItem(true, 902);
            Assert.Empty(ItemKit.Rpcs("ToggleItemRPC"));
            var fwd = ItemKit.Sent(167).Cast<object[]>().Select(c => (int[])c[0]).ToList();
            Assert.Equal(holding ? 1 : 0, fwd.Count);
            // Index 2, the timestamp, depends on the clock and is left out of the comparison.
            if (holding) Assert.Equal(new[] { 1, 40, 1, 902 }, new[] { fwd[0][0], fwd[0][1], fwd[0][3], fwd[0][4] });
        }

        [Fact]
        public void ClientWandCastIsForwardedToHost()
        {
            Host.Fresh();
            Host.ClientRoom();
            var me = ItemKit.Avatar(2);
            var pgo = Host.Spawn(45, Vector3.zero, typeof(ValuableObject), typeof(ValuableStarWand));
            ItemKit.Own(pgo, me);
            Cloud.ClearSent();
            // A 20 rad/s spin about z for three frames, then a stop, counts as a swing. The cast
            // goes to the host as [3, 45, 1, 0, 0], and no SlowProjectile is made locally.
            pgo.rb.angularVelocity = new Vector3(0f, 0f, 20f);
            Host.Frames(3);
            pgo.rb.angularVelocity = Vector3.zero;
            Host.Frames(3);
            var fwd = (object[])ItemKit.Sent(167).Single();
            Assert.Equal(new[] { 3, 45, 1, 0, 0 }, (int[])fwd[0]);
            Assert.Empty(UnityEngine.Object.FindObjectsByType<SlowProjectile>(FindObjectsSortMode.None));
        }

        // Each valuable script's own sim patch must land, or its objects stay vanilla (None).
        [Theory]
        [InlineData(typeof(ValuableStarWand), "Tool")]
        [InlineData(typeof(LighterValuable), "Tool")]
        [InlineData(typeof(PhoneValuable), "Tool")]
        [InlineData(typeof(ScreamDollValuable), "Tool")]
        [InlineData(typeof(ValuableCubeBall), "Tool")]
        [InlineData(typeof(ValuableCocktail), "TrapValuable")]
        [InlineData(typeof(ValuableTray), "TrapValuable")]
        [InlineData(typeof(MilkValuable), "TrapValuable")]
        [InlineData(typeof(MusicBoxTrap), "TrapValuable")]
        [InlineData(typeof(ValuableCar), "ActiveTrap")]
        [InlineData(typeof(ValuablePlane), "ActiveTrap")]
        [InlineData(typeof(ValuableEgg), "ActiveTrap")]
        [InlineData(typeof(BabyHeadValuable), "ActiveTrap")]
        [InlineData(typeof(IceSawValuable), "ActiveTrap")]
        [InlineData(typeof(TrafficLightValuable), "ActiveTrap")]
        [InlineData(typeof(ToyMonkeyTrap), "ActiveTrap")]
        [InlineData(typeof(FrogTrap), "ActiveTrap")]
        public void ValuableScriptsClassifyOnceTheirSimPatchLands(Type script, string kind)
        {
            Host.Fresh();
            var pgo = Host.Spawn(46, Vector3.zero, typeof(ValuableObject), script);
            // The kind is compared by name, so a row fails if the script's patch did not change
            // the classification.
            Assert.Equal(kind, Eligibility.KindOf(pgo).ToString());
        }

        /// <summary>
        /// Builds a 154 state packet: time, [view, epoch], then 13 floats (position first, identity
        /// rotation, zero velocity, the given angular velocity last), then a single byte 0.
        /// </summary>
        private static object[] State(int view, int epoch, Vector3 pos, Vector3 angVel) => new object[]
        {
            PhotonNetwork.Time, new[] { view, epoch },
            new[] { pos.x, pos.y, pos.z, 0f, 0f, 0f, 1f, 0f, 0f, 0f, angVel.x, angVel.y, angVel.z }, new byte[] { 0 }
        };

        // What the host does with forwarded tool actions (167): a wand cast needs a swing seen in the owner's stream.
        [Theory]
        [InlineData("wand", 1)]
        [InlineData("wand-noswing", 0)]
        [InlineData("wand-epoch", 0)]
        [InlineData("orb", 1)]
        [InlineData("orb-notheirs", 0)]
        [InlineData("orb-far", 0)]
        [InlineData("kind", 0)]
        public void HostAppliesForwardedToolActions(string row, int applied)
        {
            Host.Fresh();
            Host.HostRoom(2, 3);
            var g2 = ItemKit.Avatar(2);
            ItemKit.Avatar(3);
            if (row.StartsWith("wand"))
            {
                var pgo = Host.Spawn(45, Vector3.zero, typeof(ValuableObject), typeof(ValuableStarWand));
                ItemKit.Hold(pgo, g2);
                ItemKit.Claim(2, 45);
                // The stream's 20 rad/s spin is the swing the host looks for. wand-noswing streams
                // nothing, and wand-epoch stamps the cast with epoch 0.
                if (row != "wand-noswing") Cloud.ReceiveEvent(2, 154, State(45, 1, pgo.transform.position, new Vector3(0f, 0f, 20f)));
                Host.Frames(2);
                Cloud.ReceiveEvent(2, 167, new object[] { new[] { 3, 45, row == "wand-epoch" ? 0 : 1, 0, 0 }, new[] { 0f } });
                // Only projectiles whose spawner is this wand are counted.
                var spell = UnityEngine.Object.FindObjectsByType<SlowProjectile>(FindObjectsSortMode.None);
                foreach (var s in spell) Host.Keep(s);
                Assert.Equal(applied, spell.Count(s => s.spawner == pgo.photonView));
            }
            else
            {
                var orb = Orb(40);
                // orb-far moves the orb 10 m away and links no grabber. orb-notheirs names player
                // 903, who is not the sender. kind sends 9, a kind the host drops.
                if (row == "orb-far") orb.transform.position = new Vector3(10f, 0f, 0f);
                else ItemKit.Hold(orb, g2);
                Cloud.ClearSent();
                Cloud.ReceiveEvent(2, 167, new object[] { new[] { row == "kind" ? 9 : 1, 40, Ts(0), 1, row == "orb-notheirs" ? 903 : 902 }, new[] { 0f } });
                Assert.Equal(applied, ItemKit.Rpcs("ToggleItemRPC").Count);
            }
            // Each row expects exactly one of the two counters to move.
            Assert.Equal(applied, ToolForward.Applied);
            Assert.Equal(1 - applied, ToolForward.Dropped);
        }

        [Theory]
        [InlineData(1023, true)]
        [InlineData(1023 & ~2, false)]
        public void ClientClaimsSpecialItemOnlyWhenHostServesIt(int masterFeat, bool claims)
        {
            Host.Fresh();
            Host.ClientRoom();
            // With the bit of value 2 cleared in the master's advert, a grab on the mine sends no
            // claim.
            Cloud.SetProperties(Host.Master, new ExitGames.Client.Photon.Hashtable { { "ss.feat", masterFeat } });
            var me = ItemKit.Avatar(2);
            var pgo = Host.Spawn(50, Vector3.zero, typeof(ItemToggle), typeof(ItemMine));
            pgo.GrabStarted(me);
            Host.Frames(1);
            Assert.Equal(claims, ItemKit.Ints(151).Any(a => a.SequenceEqual(new[] { 50, 1 })));
        }

        // Host takes a client-held item back once its own logic must run on the host.
        [Theory]
        [InlineData(typeof(ItemMine), "mine armed")]
        [InlineData(typeof(ItemOrb), "orb active")]
        [InlineData(typeof(ItemTracker), "tracker on")]
        public void HostReclaimsSpecialItemInHostOnlyState(Type script, string why)
        {
            Host.Fresh();
            using (ItemKit.Verbose())
            {
                Host.HostRoom(2);
                var g2 = ItemKit.Avatar(2);
                var pgo = Host.Spawn(50, Vector3.zero, typeof(ItemToggle), script);
                ItemKit.Hold(pgo, g2);
                ItemKit.Claim(2, 50);
                Assert.Contains(ItemKit.Ints(152), a => a.SequenceEqual(new[] { 50, 2, 1 }));
                // Switching the item on while a client holds it puts it in a state only the host
                // runs, so the host reclaims it at epoch 2 and logs the view and reason.
                Cloud.ReceiveRpc(2, 50, "ToggleItemRPC", true, 902);
                Host.Frames(1);
                Assert.Contains(ItemKit.Ints(152), a => a.SequenceEqual(new[] { 50, 1, 2 }));
                Assert.True(Host.Logged("(50): " + why));
            }
        }

        private static PhysGrabObject Head(int view)
        {
            // triggered starts true so the head is free to move unless a row changes it, and
            // gravity is off so it stays put.
            var pgo = Host.Spawn(view, Vector3.zero, typeof(PlayerDeathHead));
            pgo.rb.useGravity = false;
            var head = pgo.GetComponent<PlayerDeathHead>();
            head.triggered = true;
            return pgo;
        }

        [Fact]
        public void CarriedHeadJumpsOnItsClientOwner()
        {
            Host.Fresh();
            Host.ClientRoom();
            var me = ItemKit.Avatar(2);
            var pgo = Head(60);
            ItemKit.Own(pgo, me);
            Assert.Contains(ItemKit.Ints(151), a => a.SequenceEqual(new[] { 60, 1 }));
            // After the grab ends the client still owns the head, so it applies the master's jump
            // itself. The stored force is used up (0), and the head leaves at 10 m/s upward, to
            // two decimals.
            pgo.GrabEnded(me);
            Cloud.ReceiveRpc(Host.Master, 60, "SpectatedJumpSpinRPC", 99f);
            Host.Frames(3);
            var head = pgo.GetComponent<PlayerDeathHead>();
            Assert.Equal(0f, head.spectatedJumpForce);
            Assert.Equal(10f, pgo.rb.linearVelocity.y, 2);
        }

        // The owner of a carried head keeps the host's one-second pause between spectator jumps.
        [Fact]
        public void OwnerJumpPauseRunsAtTheHostsPace()
        {
            Host.Fresh();
            Host.ClientRoom();
            var me = ItemKit.Avatar(2);
            var pgo = Head(60);
            var head = pgo.GetComponent<PlayerDeathHead>();
            ItemKit.Own(pgo, me);
            pgo.GrabEnded(me);
            Cloud.ReceiveRpc(Host.Master, 60, "SpectatedJumpSpinRPC", 5f);
            Host.Frames(2);
            // The countdown drops by 0.5 over 0.5 s, to one decimal, so it runs at real-time pace
            // on the owner.
            float left = head.spectatedJumpedTimer;
            Host.Seconds(0.5f);
            Assert.Equal(left - 0.5f, head.spectatedJumpedTimer, 1);
        }

        [Theory]
        [InlineData("ok", true)]
        [InlineData("config", false)]
        [InlineData("untriggered", false)]
        [InlineData("timer", false)]
        [InlineData("spectated", false)]
        [InlineData("scripted", false)]
        public void HeadIsClaimedOnlyWhileFreeToMove(string row, bool claims)
        {
            Host.Fresh();
            using (ItemKit.Set(Cfg.InstantHeads, row != "config"))
            {
                Host.ClientRoom();
                var me = ItemKit.Avatar(2);
                var pgo = Head(60);
                var head = pgo.GetComponent<PlayerDeathHead>();
                // The claim is stopped by each of these: untriggered, a 5 s triggeredTimer,
                // overrideSpectated, a 5 s overridePositionRotationTimer, or config with
                // InstantHeads off.
                head.triggered = row != "untriggered";
                if (row == "timer") head.triggeredTimer = 5f;
                head.overrideSpectated = row == "spectated";
                if (row == "scripted") head.overridePositionRotationTimer = 5f;
                pgo.GrabStarted(me);
                Host.Frames(1);
                Assert.Equal(claims, ItemKit.Ints(151).Any(a => a.SequenceEqual(new[] { 60, 1 })));
            }
        }

        [Theory]
        [InlineData(typeof(ValuableCar), true, true)]
        [InlineData(typeof(ValuableCar), false, false)]
        [InlineData(typeof(MusicBoxTrap), false, true)]
        public void ClientClaimsTrapValuablesByItsOwnSetting(Type trap, bool activeTraps, bool claims)
        {
            // ValuableCar follows InstantActiveTraps; MusicBoxTrap is claimed even with it off.
            Host.Fresh();
            using (ItemKit.Set(Cfg.InstantActiveTraps, activeTraps))
            {
                Host.ClientRoom();
                var me = ItemKit.Avatar(2);
                var pgo = Host.Spawn(70, Vector3.zero, typeof(ValuableObject), trap);
                pgo.GrabStarted(me);
                Host.Frames(1);
                Assert.Equal(claims, ItemKit.Ints(151).Any(a => a.SequenceEqual(new[] { 70, 1 })));
            }
        }

        // Host: a trap valuable a client holds comes back when it is let go or goes off on its own.
        [Theory]
        [InlineData(typeof(ValuableCar), "release", "toy car let go")]
        [InlineData(typeof(ClownTrap), "CountDownActive", "clown triggered")]
        [InlineData(typeof(AnimalCrateTrap), "trapTriggered", "animal crate pounding")]
        [InlineData(typeof(BottleTrap), "trapActive", "bottle flying")]
        [InlineData(typeof(WizardBroomValuable), "trapTriggered", "broom flying")]
        public void HostReclaimsTrapThatActsOnItsOwn(Type trap, string trigger, string why)
        {
            Host.Fresh();
            using (ItemKit.Verbose())
            {
                Host.HostRoom(2);
                var g2 = ItemKit.Avatar(2);
                var pgo = Host.Spawn(70, Vector3.zero, typeof(ValuableObject), trap);
                ItemKit.Hold(pgo, g2);
                ItemKit.Claim(2, 70);
                Assert.Contains(ItemKit.Ints(152), a => a.SequenceEqual(new[] { 70, 2, 1 }));
                // release sends actor 2's GrabEndedRPC. Every other row uses reflection to set the
                // named public field on the trap to true.
                if (trigger == "release") Cloud.ReceiveRpc(2, 70, "GrabEndedRPC", 902);
                else trap.GetField(trigger).SetValue(pgo.GetComponent(trap), true);
                Host.Frames(1);
                // The host takes the trap back as [70, 1, 2] and logs the view and reason.
                Assert.Contains(ItemKit.Ints(152), a => a.SequenceEqual(new[] { 70, 1, 2 }));
                Assert.True(Host.Logged("(70): " + why));
            }
        }
    }
}
