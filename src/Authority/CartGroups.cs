using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using NetworkSync.Core;
using NetworkSync.Net;
using NetworkSync.Patches;

namespace NetworkSync.Authority
{
    // Cart groups: what rides with a cart rides with it - as one unit.
    //
    // Host side: when a client gets a cart, the cart's riders are granted to
    // that client too (deferred, and only while the client still owns the
    // cart); when the cart comes back to the host, that client's riders come
    // back with it. A client cart that carries an object only the host may
    // simulate (a player, or anything that does not ride as cargo) is taken
    // back after a short hysteresis. With cart authority off - on the host or
    // for the cart's owner - client carts go back to the host.
    //
    // Client side: a cart is not claimed while it carries an object the host
    // must simulate, and releasing a cart (or a rider of one of our carts) is
    // vetoed while it is still grabbed or moving.
    internal static class CartGroups
    {
        public const string Area = "cart";
        private const string DiagArea = "cart.diag";

        // Dwell before a host-owned rider follows its client cart - suppresses
        // transient overlaps (a cart brushing past an item for a frame).
        private const float EnterHysteresis = 0.15f;
        private const float RetryCooldown = 1f;
        private const float ScanInterval = 0.1f;
        // "at rest" thresholds for Moving().
        private const float CalmSpeed = 0.15f;
        private const float CalmAngular = 0.3f;

        // Hysteresis against blocker chatter - a momentary block neither
        // stalls nor fires a reclaim.
        private const float BlockHysteresis = 0.3f;
        private const int MaxRiders = 48;
        // A let-go cart stops vetoing its release after this many seconds.
        private const float CartVetoCap = 10f;

        public static bool Ready => CartGates.Ready && !CartGates.AreaOff;
        public static bool CartsAllowed => Ready && Cfg.CartAuthority.Value;

        // Whether the HOST runs cart authority: the host reads its own
        // switch, a client reads what the host published.
        public static bool HostCartsOn =>
            PhotonNetwork.IsMasterClient ? Ready : AuthorityCore.MasterCartsOn();

        // Claiming a cart needs both this client's own switch and the host's.
        public static bool ClaimCartsAllowed => CartsAllowed && HostCartsOn;

        // On the host: whether an actor may own carts (its own ss.cart switch,
        // or the host's for itself). No properties or no ss.cart => off.
        public static bool ActorCartsOn(int actor)
        {
            // The host's own switch is its Ready state; it publishes no property for itself.
            if (actor == NetworkSync.Net.Session.MasterActor) return Ready;
            Room room = PhotonNetwork.CurrentRoom;
            Player player = room?.GetPlayer(actor);
            Hashtable props = player?.CustomProperties;
            if (props == null) return false;
            // Only an int 1 means on; a missing key or any other type or value means off.
            return props.TryGetValue(Proto.PropCart, out object v) && v is int iv ? iv == 1 : false;
        }

        static readonly List<Entry> ClientCarts = new List<Entry>();
        static readonly Dictionary<int, Ride> Riding = new Dictionary<int, Ride>();
        static readonly List<int> TmpKeys = new List<int>();
        static readonly List<Pending> Deferred = new List<Pending>();
        static readonly List<Entry> TmpEntries = new List<Entry>();

        static bool IsCart(PhysGrabObject pgo, out PhysGrabCart cart)
        {
            cart = null;
            if (!pgo) return false;
            PhysGrabObjectImpactDetector d = pgo.impactDetector;
            if (!d || !d.isCart) return false;
            cart = d.cart;
            return cart;
        }

        // Grabbed by anyone but `actor`.
        static bool HeldByOther(PhysGrabObject pgo, int actor)
        {
            List<PhysGrabber> map = pgo.playerGrabbing;
            for (int i = 0; i < map.Count; i++)
            {
                PhysGrabber pg = map[i];
                // Grabbers without a PhotonView are not counted as anyone.
                if (pg && pg.photonView && pg.photonView.OwnerActorNr != actor) return true;
            }
            return false;
        }

        /// <summary>
        /// Kinematic bodies never count as moving. Squared limits: 0.0225 for speed and 0.09 for
        /// spin.
        /// </summary>
        static bool Moving(Rigidbody rb) =>
            rb && !rb.isKinematic &&
            (rb.linearVelocity.sqrMagnitude > CalmSpeed * CalmSpeed ||
             rb.angularVelocity.sqrMagnitude > CalmAngular * CalmAngular);

        static void Defer(Op op, PhysGrabObject pgo, int actor = 0, PhysGrabObject cart = null,
                          string why = null) => Deferred.Add(new Pending
            { Op = op, Pgo = pgo, Actor = actor, Cart = cart, Why = why });

        static void Track(Entry e)
        {
            if (!ClientCarts.Contains(e)) ClientCarts.Add(e);
        }

        // ---- candidate sets ----

        internal static void CollectRiders(PhysGrabCart cart, PhysGrabObject cartPgo,
                                           List<PhysGrabObject> into, bool triggerList)
        {
            into.Clear();
            if (!cart) return;

            // Inside: the cart's own in-cart list.
            if (triggerList && cart.physGrabInCart)
            {
                List<PhysGrabInCart.CartObject> list = cart.physGrabInCart.inCartObjects;
                // The cap holds across both passes: at most 48 riders in total.
                for (int i = 0; i < list.Count && into.Count < MaxRiders; i++)
                {
                    PhysGrabObject pgo = list[i]?.physGrabObject;
                    // Listed objects count only while their own detector still places them in this
                    // very cart.
                    if (pgo && pgo != cartPgo && !into.Contains(pgo)
                        && pgo.impactDetector && pgo.impactDetector.inCart
                        && pgo.impactDetector.currentCart == cart) into.Add(pgo);
                }
            }

            // Then everything overlapping the cart's inCart volume.
            Transform mouth = cart.inCart;
            if (!mouth) return;
            // -1 means the layer has not been looked up yet. A layer that does not exist gives
            // mask 0, which turns the overlap pass off from then on.
            if (pgoMask < 0)
            {
                int layer = LayerMask.NameToLayer("PhysGrabObject");
                // Example: layer 8 gives mask 1 << 8 = 256.
                pgoMask = layer >= 0 ? 1 << layer : 0;
            }
            if (pgoMask == 0) return;
            // Half extents are half the mouth transform's scale; scale (1, 0.6, 1.4) gives (0.5,
            // 0.3, 0.7). The hit count is capped by the 256-slot buffer.
            int n = Physics.OverlapBoxNonAlloc(mouth.position,
                mouth.localScale * 0.5f, OverlapHits, mouth.rotation, pgoMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = OverlapHits[i];
                // The slot is nulled even when its hit is skipped, so the static buffer keeps no
                // collider between calls. This is also why a full rider list uses `continue`
                // rather than `break`.
                OverlapHits[i] = null; // never keep a collider reference
                if (!col || into.Count >= MaxRiders) continue;
                PhysGrabObject pgo = col.GetComponentInParent<PhysGrabObject>();
                if (pgo && pgo != cartPgo && !into.Contains(pgo)) into.Add(pgo);
            }
        }

        // A rider the host may hand to the cart's driver: alive, active, not
        // in an enemy's hands, and neither enemy, cart nor player.
        private static bool IsGrantable(PhysGrabObject pgo) =>
            pgo && !pgo.dead && pgo.isActiveAndEnabled && pgo.enemyInteractTimer <= 0f &&
            pgo.rb && !pgo.isEnemy && !pgo.isCart && !pgo.isPlayer;

        // A rider the HOST must keep simulating: a free, ungrabbed, unhinged
        // dynamic body that is a player or does not ride as cargo.
        private static bool IsBlockingHost(PhysGrabObject pgo, int actor)
        {
            if (!pgo || pgo.dead || !pgo.isActiveAndEnabled || pgo.isEnemy || pgo.isCart ||
                !pgo.rb || pgo.rb.isKinematic) return false;
            if (pgo.playerGrabbing.Count > 0 || AttachedHinge(pgo)) return false;
            // Held or hinged players were already excluded above; any other player blocks.
            if (pgo.isPlayer) return true;
            return !RidesAsCargo(pgo, actor);
        }

        // Cargo: a pickup that rides with carts, or any eligible non-door item
        // the special-item rules do not refuse as cart cargo for `actor`.
        internal static bool RidesAsCargo(PhysGrabObject pgo, int actor)
        {
            if (Eligibility.RidesWithCart(pgo)) return true;
            EligKind k = Eligibility.KindOf(pgo);
            if (k == EligKind.None || k == EligKind.Door) return false;
            Entry e = AuthorityCore.Register(pgo);
            // An object that cannot be registered is not cargo, so it blocks the cart.
            return e != null && SpecialItems.CartCargoRefusal(e, actor) == null;
        }

        // A live, unbroken hinge.
        private static bool AttachedHinge(PhysGrabObject pgo) =>
            pgo.hasHinge && pgo.hinge && !pgo.hinge.dead && !pgo.hinge.broken;

        // The rider's owner is another client with a cart of its own out, and
        // the rider is not in this cart.
        static bool OtherCartsCargo(PhysGrabObject pgo, PhysGrabCart cart,
                                    int owner, int actor)
        {
            if (owner == actor || owner == NetworkSync.Net.Session.MasterActor) return false;
            PhysGrabObjectImpactDetector d = pgo.impactDetector;
            if (d && d.inCart && d.currentCart == cart) return false;
            for (int i = 0; i < ClientCarts.Count; i++)
            {
                Entry e = ClientCarts[i];
                // Any live client cart of that owner counts, whether or not the rider is in it.
                if (e != null && e.Owner == owner && e.Pgo) return true;
            }
            return false;
        }

        // A blocker the HOST must simulate, as seen from this client. Riders
        // the network reports as kinematic do not block.
        static bool IsBlockingClientView(PhysGrabObject pgo)
        {
            if (!pgo || pgo.dead || !pgo.isActiveAndEnabled || pgo.isEnemy || pgo.isCart ||
                !pgo.rb) return false;
            PhotonTransformView tv = pgo.photonTransformView;
            // A rider last reported kinematic does not block, even if it is dynamic locally.
            if (tv && tv.receivedAny && tv.receivedRigidbodyKinematic) return false;
            if (pgo.playerGrabbing.Count > 0 || AttachedHinge(pgo)) return false;
            if (pgo.isPlayer) return true;
            return !RidesAsCargo(pgo, NetworkSync.Net.Session.LocalActor);
        }

        // True when the cart may go to its client: nothing rides in it that
        // the host must keep simulating.
        internal static bool ClientMayClaimCart(Entry e)
        {
            try
            {
                // A missing or non-cart entry never blocks a claim, and neither does an exception,
                // which is reported and lets the claim go ahead.
                if (e == null || !IsCart(e.Pgo, out PhysGrabCart cart)) return true;
                // Overlap pass only. Riders is shared and emptied in the finally block, so it is
                // clean for the next caller.
                CollectRiders(cart, e.Pgo, Riders, false);
                for (int i = 0; i < Riders.Count; i++)
                {
                    if (!IsBlockingClientView(Riders[i])) continue;
                    NetStats.CartBlocked++;
                    if (Cfg.Verbose.Value)
                        Plugin.Log.LogInfo($"[cart] not claiming {e.Pgo.name}" +
                            $": it carries {Riders[i].name}, which the host must simulate");
                    return false;
                }
                return true;
            }
            catch (Exception ex) { Safe.Report(Area, ex); return true; }
            finally { Riders.Clear(); }
        }

        // Host-side grant veto: a cart carrying a host-only object is not granted.
        static string HostGrantVeto(Entry e, int actor, int reason)
        {
            // Null means no veto; a string is the reason the grant is refused.
            if (e == null || !PhotonNetwork.IsMasterClient || !IsCart(e.Pgo, out PhysGrabCart cart)) return null;
            try
            {
                CollectRiders(cart, e.Pgo, Riders, true);
                for (int i = 0; i < Riders.Count; i++)
                {
                    if (!IsBlockingHost(Riders[i], actor)) continue;
                    NetStats.CartBlocked++;
                    return $"carries {Riders[i].name} (host-only object)";
                }
                return null;
            }
            finally { Riders.Clear(); }
        }

        // This client's LocalSim carts, built once per frame.
        static readonly List<Entry> LocalCarts = new List<Entry>();
        static int localCartsFrame = -1;
        static List<Entry> LocalSimCarts()
        {
            // Built at most once per frame; later calls in the same frame reuse the list.
            if (localCartsFrame == UnityEngine.Time.frameCount) return LocalCarts;
            localCartsFrame = UnityEngine.Time.frameCount;
            LocalCarts.Clear();
            // The host and a client simulating nothing get an empty list.
            if (PhotonNetwork.IsMasterClient || AuthorityCore.ActiveCount == 0) return LocalCarts;
            List<Entry> tracked = AuthorityCore.Tracked;
            for (int i = 0; i < tracked.Count; i++)
            {
                Entry e = tracked[i];
                if (e.Role == Role.LocalSim && e.Pgo && e.Pgo.isCart) LocalCarts.Add(e);
            }
            return LocalCarts;
        }

        // ---- episode group extension ----

        static void OnHostGranted(Entry e, int actor, int reason)
        {
            if (e == null || !PhotonNetwork.IsMasterClient || !IsCart(e.Pgo, out PhysGrabCart cart)) return;
            // Cart authority off on the host or for this actor: the cart is taken straight back,
            // through the queue, and its riders are not granted.
            if (!Ready || !ActorCartsOn(actor))
            {
                Defer(Op.Reclaim, e.Pgo, 0, null, "cart authority unavailable");
                return;
            }
            Track(e);
            GrantCargo(cart, e.Pgo, actor);
        }

        static readonly List<PhysGrabObject> Riders = new List<PhysGrabObject>(32);
        // Trigger hits beyond 256 loose items around a lid-less mouth are
        // simply not part of the group.
        static readonly Collider[] OverlapHits = new Collider[256];
        static int pgoMask = -1;

        static void GrantCargo(PhysGrabCart cart, PhysGrabObject cartPgo, int actor)
        {
            try
            {
                CollectRiders(cart, cartPgo, Riders, true);
                for (int i = 0; i < Riders.Count; i++)
                {
                    PhysGrabObject pgo = Riders[i];
                    if (!IsGrantable(pgo)) continue;
                    int owner = Auth.OwnerOf(pgo);
                    if (HeldByOther(pgo, actor) || owner == actor) continue;
                    // A rider whose owner has another cart out is expected to
                    // stay with that one.
                    if (OtherCartsCargo(pgo, cart, owner, actor)) continue;
                    // Queued, not granted here: the grant runs on the next tick and checks again
                    // that the actor still owns the cart.
                    Defer(Op.Grant, pgo, actor, cartPgo);
                }
            }
            finally { Riders.Clear(); }
        }

        static void OnOwnerChanged(Entry e, int oldOwner, int newOwner)
        {
            if (e == null || !IsCart(e.Pgo, out PhysGrabCart cart)) return;

            if (PhotonNetwork.IsMasterClient)
            {
                // Any move to a client starts tracking. A move to the host stops it, and riders
                // return only when the cart came from a client.
                if (newOwner != NetworkSync.Net.Session.MasterActor) { Track(e); return; }
                ClientCarts.Remove(e);
                if (oldOwner != NetworkSync.Net.Session.MasterActor) ReclaimCargo(cart, e.Pgo, oldOwner);
                return;
            }

            if (newOwner == NetworkSync.Net.Session.LocalActor && !Ready)
                // Cart authority is off here: hand the cart straight back.
                Defer(Op.Release, e.Pgo);
        }

        static void ReclaimCargo(PhysGrabCart cart, PhysGrabObject cartPgo, int actor)
        {
            // Inside first, overlap only as a fallback for ride-alongs the
            // in-cart list missed.
            PhysGrabInCart pic = cart.physGrabInCart;
            if (pic)
            {
                List<PhysGrabInCart.CartObject> list = pic.inCartObjects;
                for (int i = 0; i < list.Count; i++)
                {
                    PhysGrabObject pgo = list[i]?.physGrabObject;
                    // A rider can be found by both passes and be queued twice; each op checks
                    // ownership again when it runs.
                    if (pgo && pgo != cartPgo && Auth.OwnerOf(pgo) == actor) Defer(Op.Reclaim, pgo, actor, null, "release");
                }
            }
            try
            {
                // The in-cart list was walked above, so only the overlap pass runs here.
                CollectRiders(cart, cartPgo, Riders, false);
                for (int i = 0; i < Riders.Count; i++)
                {
                    PhysGrabObject pgo = Riders[i];
                    if (Auth.OwnerOf(pgo) == actor) Defer(Op.Reclaim, pgo, actor, null, "release");
                }
            }
            finally { Riders.Clear(); }
        }

        // ---- scan ----

        // Client-cart dwell per ridden item, keyed by the rider's
        // photonView.ViewID.
        struct Ride { public int CartView; public float Since; public int Seen; }

        static int scanStamp;
        static float nextScan;

        static void Scan()
        {
            if (!Auth.Enabled) { if (Riding.Count > 0) Riding.Clear(); return; }
            float now = UnityEngine.Time.time;
            if (now < nextScan) return;
            // At most one scan per 0.1 s of scaled game time.
            nextScan = now + ScanInterval;

            if (!PhotonNetwork.IsMasterClient)
            {
                if (Riding.Count > 0) Riding.Clear();
                // Cart claims not allowed (own switch or the host's): hand the
                // Local carts back.
                if (!ClaimCartsAllowed) ClientHandBackCarts();
                return;
            }
            if (!Ready)
            {
                if (Riding.Count > 0) Riding.Clear();
                // Cart authority off while carts sit on clients: hand them
                // back through the deferral queue.
                for (int i = ClientCarts.Count - 1; i >= 0; i--)
                {
                    Entry e = ClientCarts[i];
                    if (e != null && e.Pgo && e.Owner != NetworkSync.Net.Session.MasterActor)
                        Defer(Op.Reclaim, e.Pgo, 0, null, "cart authority unavailable on the host");
                }
                // Emptied after queuing the reclaims; OnOwnerChanged and OnHostGranted refill it
                // through Track.
                ClientCarts.Clear();
                BlockedSince.Clear();
                return;
            }
            // A new stamp per host scan; dwells not stamped with it are expired after the loop.
            scanStamp++;

            int master = NetworkSync.Net.Session.MasterActor;
            for (int ci = ClientCarts.Count - 1; ci >= 0; ci--)
            {
                Entry e = ClientCarts[ci];
                // An entry Auth no longer maps to this ViewId is out of date; it is dropped along
                // with its blocked timer.
                if (e == null || !e.Pgo || e.Owner == master || Auth.Get(e.ViewId) != e
                    || !IsCart(e.Pgo, out PhysGrabCart cart))
                {
                    if (e != null) BlockedSince.Remove(e.ViewId);
                    ClientCarts.RemoveAt(ci);
                    continue;
                }
                int cartActor = e.Owner;
                // The owner's cart switch is off (or not published): take the cart back.
                if (!ActorCartsOn(cartActor))
                {
                    BlockedSince.Remove(e.ViewId);
                    Defer(Op.Reclaim, e.Pgo, 0, null, "owner's cart authority off");
                    continue;
                }

                CollectRiders(cart, e.Pgo, Riders, true);
                PhysGrabObject blocker = null;
                for (int i = 0; i < Riders.Count && !blocker; i++)
                    if (IsBlockingHost(Riders[i], cartActor)) blocker = Riders[i];

                if (blocker)
                {
                    // Cleared here because `continue` skips the Clear at the end of the loop body;
                    // Riders is a shared buffer.
                    Riders.Clear();
                    // The first sighting only starts the clock. Example: a blocker first seen at
                    // 5.0 is skipped at 5.1 and 5.2 and reclaimed at the first scan with now >=
                    // 5.3. A scan without a blocker clears the entry at the line after the block,
                    // so the blocker must show on every scan in between.
                    if (!BlockedSince.TryGetValue(e.ViewId, out float since))
                    {
                        BlockedSince[e.ViewId] = now;
                        continue;
                    }
                    if (now - since < BlockHysteresis) continue;
                    BlockedSince.Remove(e.ViewId);
                    NetStats.CartBlocked++;
                    if (Cfg.Verbose.Value)
                        Plugin.Log.LogInfo($"[cart] {e.Pgo.name} ({e.ViewId}) carries" +
                                 $" {blocker.name} (host-only) - taking the cart" +
                                 $" back from actor {cartActor}");
                    Defer(Op.Reclaim, e.Pgo, 0, null, "host-only rider");
                    continue;
                }
                BlockedSince.Remove(e.ViewId);

                // No blocker: grant the riders to the cart's owner.
                for (int i = 0; i < Riders.Count; i++)
                {
                    PhysGrabObject rider = Riders[i];
                    if (!IsGrantable(rider)) continue;
                    if (rider.playerGrabbing.Count > 0) continue; // held, not being carried anywhere
                    int owner = Auth.OwnerOf(rider);
                    if (owner == cartActor) continue; // already with the cart's owner
                    if (!rider.photonView) continue; // the wire rides on the view
                    // A rider whose owner has another cart out is expected to
                    // stay with that one.
                    if (OtherCartsCargo(rider, cart, owner, cartActor)) continue;
                    int rv = rider.photonView.ViewID;
                    // A rider that moves to another cart starts a fresh dwell.
                    if (!Riding.TryGetValue(rv, out Ride dwell) || dwell.CartView != e.ViewId)
                        dwell = new Ride { CartView = e.ViewId, Since = now };
                    // Marks the rider as re-seen this scan; unmarked dwells expire below.
                    dwell.Seen = scanStamp;

                    // A host-owned rider waits out the enter hysteresis; others go at once.
                    float need = owner == master ? EnterHysteresis : 0f;
                    // Let a fresh host lock on the rider lapse first, then try.
                    Entry rt = Auth.Get(rv);
                    // HostLockUntil is on the unscaled clock. Its remainder is added to the scaled
                    // `now`, which pushes the dwell start past the lock. Example: 0.4 s of lock
                    // left at now = 10.0 gives Since = 10.4, so a host-owned rider is granted at
                    // the first scan with now >= 10.55.
                    float lockLeft = rt != null ? rt.HostLockUntil - UnityEngine.Time.unscaledTime : 0f;
                    if (lockLeft > 0f) dwell.Since = now + lockLeft;
                    else if (now - dwell.Since >= need)
                    {
                        Defer(Op.Grant, rider, cartActor, e.Pgo);
                        // Since moves into the future, so `now - Since` stays negative for a
                        // second. A rider that is still not with the cart's owner is retried about
                        // every 1 s, or 1.15 s if the host owns it.
                        dwell.Since = now + RetryCooldown; // paces grant retries
                    }
                    // Ride is a struct, so the updated copy has to be written back.
                    Riding[rv] = dwell;
                }
                Riders.Clear();
            }

            // Expire dwells from carts that let go (never re-seen this scan).
            if (Riding.Count == 0) return;
            TmpKeys.Clear();
            foreach (KeyValuePair<int, Ride> kv in Riding)
                if (kv.Value.Seen != scanStamp) TmpKeys.Add(kv.Key);
            for (int i = 0; i < TmpKeys.Count; i++) Riding.Remove(TmpKeys[i]);
            TmpKeys.Clear();
        }

        // When each client cart was first seen carrying a host-only rider
        // (cart ViewId -> time).
        static readonly Dictionary<int, float> BlockedSince = new Dictionary<int, float>();

        // Cart claims not allowed on this client: release every cart it owns.
        static void ClientHandBackCarts()
        {
            if (AuthorityCore.ActiveCount == 0) return;
            List<Entry> tracked = AuthorityCore.Tracked;
            int local = NetworkSync.Net.Session.LocalActor;
            for (int i = 0; i < tracked.Count; i++)
            {
                Entry e = tracked[i];
                // Skips carts whose claim is still pending or whose release already went out, so a
                // release is not queued again on every scan.
                if (e.Pgo && e.Pgo.isCart && e.Owner == local
                    && !e.PendingLocal && !e.ReleaseSent)
                    Defer(Op.Release, e.Pgo);
            }
        }

        // True when this object rides in a cart simulated elsewhere. `calm`
        // tells whether it moves along with that cart.
        internal static bool InForeignCart(Entry e, out bool calm)
        {
            calm = false;
            try
            {
                PhysGrabObject pgo = e != null ? e.Pgo : null;
                PhysGrabObjectImpactDetector d = pgo ? pgo.impactDetector : null;
                // A timer at or below zero means the object is not in a cart.
                if (!d || d.isCart || d.timerInCart <= 0f) return false;
                PhysGrabCart c = d.currentCart;
                PhysGrabObject driver = c ? c.physGrabObject : null;
                if (!driver || Auth.IsLocalSim(driver)) return false;
                // Velocity relative to the cart: the cart's point velocity, or
                // for a kinematic cart the last velocity a Follow entry received.
                Rigidbody rb = e.Rb, crb = driver.rb;
                // With no dynamic body on either side there is nothing to compare, so the object
                // counts as calm.
                if (!rb || rb.isKinematic || !crb) { calm = true; return true; } // nothing to clip
                Vector3 drv;
                if (!crb.isKinematic) drv = crb.GetPointVelocity(rb.worldCenterOfMass);
                else
                {
                    Entry ce = Auth.Get(driver);
                    // A kinematic cart has no point velocity. The last received velocity is used
                    // only for a Follow entry; otherwise the cart counts as still.
                    drv = ce != null && ce.Role == Role.Follow ? ce.LastVel : Vector3.zero;
                }
                // Example: rider at 2.0 m/s and cart at 1.8 m/s the same way leave 0.2 m/s, under
                // 0.6, so the rider is calm if its spin is under 1.5 rad/s.
                calm = (rb.linearVelocity - drv).sqrMagnitude < ForeignCalmSpeed * ForeignCalmSpeed
                    && rb.angularVelocity.sqrMagnitude < ForeignCalmAngular * ForeignCalmAngular;
                return true;
            }
            catch (Exception ex) { Safe.Report(Area, ex); return false; }
        }

        // Release veto on this client. A cart is kept while grabbed, moving or
        // carrying moving LocalSim cargo - until CartVetoCap seconds after it
        // was let go. A rider is kept while it rides a LocalSim client cart or
        // sits in one of this client's LocalSim carts.
        static bool Veto(Entry e)
        {
            if (e == null || !Auth.Enabled || !ClaimCartsAllowed
                || PhotonNetwork.IsMasterClient) return false;
            PhysGrabObject pgo = e.Pgo;
            if (!pgo) return false;
            PhysGrabObjectImpactDetector d = pgo.impactDetector;
            if (!d) return false;

            if (d.isCart)
            {
                // Checked before the cap, so a grabbed cart is vetoed however long ago it was last
                // let go.
                if (pgo.playerGrabbing.Count > 0) return true;
                // A negative LetGoTime never triggers the cap. Example: let go at 30.0, the
                // release is vetoed while the cart moves until 40.0.
                if (e.LetGoTime >= 0f && UnityEngine.Time.unscaledTime - e.LetGoTime > CartVetoCap)
                    return false; // let go long enough ago
                if (Moving(pgo.rb)) return true;
                return d.cart && OwnCargoMoving(d.cart, pgo);
            }

            // A rider inside a LOCAL client cart.
            PhysGrabCart cart = d.currentCart;
            if (cart)
            {
                PhysGrabObject cpgo = cart.physGrabObject;
                if (cpgo && Auth.IsClientOwned(cpgo) && Auth.IsLocalSim(cpgo)) return true;
            }

            // An item listed in one of this client's own LocalSim carts.
            List<Entry> cargo = LocalSimCarts();
            for (int q = 0; q < cargo.Count; q++)
            {
                PhysGrabObjectImpactDetector qd = cargo[q].Pgo ? cargo[q].Pgo.impactDetector : null;
                PhysGrabCart c2 = qd ? qd.cart : null;
                // Only carts this client owns count; carts that are merely simulated here do not.
                if (c2 && cargo[q].Owner == NetworkSync.Net.Session.LocalActor && c2.itemsInCart.Contains(pgo)) return true;
            }
            return false;
        }

        static bool OwnCargoMoving(PhysGrabCart cart, PhysGrabObject cartPgo)
        {
            PhysGrabInCart pic = cart.physGrabInCart;
            if (!pic) return false;
            List<PhysGrabInCart.CartObject> list = pic.inCartObjects;
            for (int i = 0; i < list.Count; i++)
            {
                PhysGrabObject pgo = list[i]?.physGrabObject;
                if (!pgo || pgo == cartPgo || !Auth.IsLocalSim(pgo)) continue;
                if (Moving(pgo.rb)) return true;
            }
            return false;
        }

        // ---- deferral reconcile ----

        const float ForeignCalmSpeed = 0.6f, ForeignCalmAngular = 1.5f;

        // ---- fault management: switch off + diagnostics ---------------------

        static bool inited;

        // Deferred ops run on the next tick; each re-checks its conditions
        // first, since the state may have changed in between.
        static void ProcessDeferred()
        {
            if (Deferred.Count == 0) return;
            if (!Auth.Enabled) { Deferred.Clear(); return; }
            bool master = PhotonNetwork.IsMasterClient;
            // Snapshot of the queue length; the loop must not reach entries appended during this
            // pass.
            int count = Deferred.Count;
            for (int i = 0; i < count; i++)
            {
                Pending d = Deferred[i];
                if (!d.Pgo) continue;
                try
                {
                    switch (d.Op)
                    {
                    case Op.Grant:
                        if (master && Ready && ActorCartsOn(d.Actor)
                            // Only while the cart still belongs to the actor.
                            && d.Cart && Auth.OwnerOf(d.Cart) == d.Actor
                            && Auth.OwnerOf(d.Pgo) != d.Actor
                            && !HeldByOther(d.Pgo, d.Actor))
                        {
                            Auth.HostGrant(d.Pgo, d.Actor, Proto.ReasonCart);
                            // Counted only when ownership changed at once.
                            if (Auth.OwnerOf(d.Pgo) == d.Actor) NetStats.CargoGrants++;
                        }
                        break;
                    case Op.Reclaim:
                        // Actor 0 reclaims unconditionally; otherwise only while
                        // that actor still owns the object and does not hold it.
                        if (master && Auth.IsClientOwned(d.Pgo)
                            && (d.Actor == 0 || (Auth.OwnerOf(d.Pgo) == d.Actor
                                && !AuthorityCore.ActorHolds(d.Pgo, d.Actor))))
                            Auth.HostReclaim(d.Pgo, d.Why ?? Area);
                        break;
                    case Op.Release:
                        // Only while it is still simulated here.
                        if (!master && Auth.IsLocalSim(d.Pgo)) Auth.ReleaseNow(d.Pgo);
                        break;
                    }
                }
                catch (Exception ex) { Safe.Report($"{Area}.defer", ex); }
            }
            // Only the ops queued before this pass are removed. Ops that Defer adds while the loop
            // runs sit past `count` and wait for the next pass, so one op can never re-queue
            // itself and run again in the same call.
            Deferred.RemoveRange(0, count);
        }

        static void OnAreaDisabled(string area)
        {
            if (area != Area) return;
            // Set first, so Ready goes false and scans stop granting before the hand-back is
            // queued.
            CartGates.AreaOff = true;
            Plugin.Log.LogWarning("[cart] cart authority switched off - handing carts back to the host.");
            if (!Auth.Enabled) return;
            bool master = PhotonNetwork.IsMasterClient;
            TmpEntries.Clear();
            foreach (Entry e in Auth.All) TmpEntries.Add(e);
            for (int i = 0; i < TmpEntries.Count; i++)
            {
                Entry e = TmpEntries[i];
                if (!IsCart(e.Pgo, out _)) continue;
                if (master && e.Owner != NetworkSync.Net.Session.MasterActor)
                    Defer(Op.Reclaim, e.Pgo, 0, null, "cart area off");
                else if (!master && (e.PendingLocal || e.Owner == NetworkSync.Net.Session.LocalActor))
                    Defer(Op.Release, e.Pgo);
            }
            TmpEntries.Clear();
        }

        static void Clear()
        {
            ClientCarts.Clear();
            Riding.Clear();
            Deferred.Clear();
            BlockedSince.Clear();
            LocalCarts.Clear();
            Riders.Clear();
            // -1 forces LocalSimCarts to rebuild on its next call.
            localCartsFrame = -1;
        }

        // ---- diagnostics ----------------------------------------------------

        // Per fixed step: active carts (client-owned on the host, LocalSim on a
        // client), their LocalSim cargo and speed, summed into NetStats.
        static void DiagFixed()
        {
            if (!Auth.Enabled) return;
            bool master = PhotonNetwork.IsMasterClient;
            if (!master && AuthorityCore.ActiveCount == 0) return;

            int masterActor = NetworkSync.Net.Session.MasterActor;
            List<Entry> tracked = AuthorityCore.Tracked;
            int carts = 0, track = 0, inside = 0;
            float spd = 0f;
            for (int i = 0; i < tracked.Count; i++)
            {
                Entry ce = tracked[i];
                PhysGrabObject pgo = ce.Pgo;
                if (!pgo || !pgo.isCart) continue;
                // On the host, active means client-owned; on a client, simulated here.
                bool active = master ? ce.Owner != masterActor : ce.Role == Role.LocalSim;
                if (!active) continue;
                PhysGrabObjectImpactDetector d = pgo.impactDetector;
                PhysGrabCart cart = d ? d.cart : null;
                if (!cart) continue;
                float speed = cart.actualVelocity.magnitude;
                // Parked, ungrabbed carts do not count.
                if (pgo.playerGrabbing.Count == 0 && speed < 0.5f) continue;
                carts++;
                spd += speed;

                // Carts simulated on this client run with continuous dynamic
                // collision detection.
                Rigidbody crb = ce.Rb;
                // Only on clients, and only for dynamic carts; each switch is counted once.
                if (!master && crb && !crb.isKinematic
                    && crb.collisionDetectionMode != CollisionDetectionMode.ContinuousDynamic)
                {
                    crb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                    NetStats.CcdFixed++;
                }

                PhysGrabInCart pic = cart.physGrabInCart;
                if (!pic) continue;
                List<PhysGrabInCart.CartObject> list = pic.inCartObjects;
                for (int j = 0; j < list.Count; j++)
                {
                    PhysGrabObject pgo2 = list[j]?.physGrabObject;
                    if (!pgo2 || pgo2 == pgo || !Auth.IsLocalSim(pgo2)) continue;
                    track++;
                    PhysGrabObjectImpactDetector d2 = pgo2.impactDetector;
                    if (!d2 || !d2.inCart) continue;
                    inside++;
                    if (!d2.isEnemy && pgo2.playerGrabbing.Count == 0
                        && d2.currentCart == cart && pgo2.rb
                        && !pgo2.rb.isKinematic && speed > 1f)
                        NetStats.LerpSteps++;
                }
            }
            if (carts == 0) return;
            NetStats.CartSteps++;
            NetStats.CartSimSum += carts;
            NetStats.CargoSum += track;
            NetStats.CargoInCartSum += inside;
            NetStats.CartSpeedSum += spd;
        }

        public static void Init()
        {
            // Guards against a second subscription, which would fire every handler twice.
            if (inited) return;
            inited = true;

            Auth.HostGranted += OnHostGranted;
            Auth.OwnerChanged += OnOwnerChanged;
            Auth.ReleaseVetoes.Add(Veto);
            Auth.GrantVetoes.Add(HostGrantVeto);

            Safe.Disabled += OnAreaDisabled;
            Session.RoomLeft += Clear;
            Session.MasterSwitched += Clear;

            Session.ActiveChanged += active => { if (!active) Clear(); };
            Runner.Register(new ScanSystem());
            Runner.Register(new DeferSystem());
            Runner.Register(new DiagSystem());

            if (CartGates.Ready) Plugin.Log.LogInfo("[cart] cart groups ready.");
            else Plugin.Log.LogError(
                    "[cart] cart gate patches missing (game update?) - carts stay host-simulated.");
        }

        sealed class ScanSystem : ISystem
        {
            public string Area => CartGroups.Area;
            public void Tick() => Scan();
            public void FixedTick() { }
            public void LateTick() { }
        }
        sealed class DeferSystem : ISystem
        {
            public string Area => "cart.defer";
            public void Tick() => ProcessDeferred();
            /// <summary>
            /// Deferred ops drain on whichever of Tick or FixedTick comes first, so a queued op
            /// waits at most until the next of either.
            /// </summary>
            public void FixedTick() => ProcessDeferred();
            public void LateTick() { }
        }
        sealed class DiagSystem : ISystem
        {
            public string Area => DiagArea;
            public void Tick() { }
            public void FixedTick() => DiagFixed();
            public void LateTick() { }
        }

        enum Op
        {
            Grant = 0,
            Reclaim = 1,
            Release = 2,
        }

        struct Pending
        {
            public Op Op;
            public PhysGrabObject Pgo;
            public PhysGrabObject Cart;
            public int Actor;
            public string Why;
        }
    }
}
