/*
 * Keeps an owner table for tracked physics grabbables and drives each object's local rigidbody
 * role from it. The master client grants and reclaims ownership, raising an epoch each time, and
 * batches owner triples, denials and table resends. Clients queue claims and releases, apply the
 * host's owner messages, and park messages for objects that do not exist yet until Register
 * consumes them. Every ownership change goes through ApplyOwner, which recounts and calls
 * Reconcile; Reconcile compares DesiredRole with the current Role and lets Transition save, switch
 * and restore rigidbody settings. Tick runs the host or client policy for each entry and then
 * flushes all queued batches once, while FixedTick moves cart riders and followers.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using NetworkSync.Core;
using NetworkSync.Net;
using NetworkSync.Patches;
using NetworkSync.Sync;
using UnityEngine;

namespace NetworkSync.Authority
{
    // Hand authority:
    //
    //   The MasterClient decides ownership. Every tracked physics grabbable
    //   has exactly one owner as an {owner actor, epoch} pair; the host raises
    //   the epoch on every change and syncs the new owner (152). Late joiners
    //   and players whose properties change get the whole table (155).
    //
    //   The owner simulates the object and streams its state; other clients
    //   follow it kinematically. When the owner has let go and the object has
    //   calmed down, it sends a release with its final state and the host
    //   simulates it again. The host reclaims objects whose owner left, went
    //   silent, switched authority off or was deactivated.
    //
    //   While a client owns a cart, objects riding in it move with the cart
    //   kinematically until the carry window runs out.
    internal static class AuthorityCore
    {
        /// <summary>
        /// SysArea is the area the Sys runner reports under, and switching it off marks the core
        /// broken in OnAreaDisabled. CarryArea is checked and reported on its own, so a fault in
        /// carrying can stop carries without resetting ownership.
        /// </summary>
        internal const string SysArea = "auth.sys";
        internal const string CarryArea = "cart.carry";

        /// <summary>
        /// All timing constants are seconds compared with Time.unscaledTime. A pending optimistic
        /// claim lapses after PendingTimeout, the host reclaims an owner it has not heard from
        /// within SilenceTimeout, and an owner releases unconditionally once HardCapAfterLetGo has
        /// passed since letting go.
        /// </summary>
        private const float PendingTimeout = 1.5f;
        private const float SilenceTimeout = 1.5f;
        private const float HardCapAfterLetGo = 8f;
        /// <summary>
        /// Both calm thresholds are squared magnitudes: 0.0225 is a linear speed of 0.15 and 0.09
        /// an angular speed of 0.3 per second. A body drifting at 0.1 therefore counts as calm, and
        /// one at 0.2 does not.
        /// </summary>
        private const float CalmSpeedSqr = 0.0225f;
        private const float CalmAngularSqr = 0.09f;
        /// <summary>
        /// HeldTick retries a claim against the host every ReclaimRetryWhileHeld and against
        /// another owner every TakeoverRetry, and ClientClaim rejects any claim that comes within
        /// MinClaimInterval of the previous one.
        /// </summary>
        private const float ReclaimRetryWhileHeld = 1.5f;
        private const float TakeoverRetry = 0.5f;
        private const float MinClaimInterval = 0.2f;
        /// <summary>
        /// After a reclaim for any reason other than release, left or silent, HostLocked refuses
        /// new grants of that object until this much time has passed.
        /// </summary>
        private const float HostReclaimLock = 1f;
        private const float LateThrowWindow = 0.5f;
        private const float FollowSilence = 3f;
        /// <summary>
        /// Message and buffer bounds. One release message carries at most 256 entries. A claim
        /// message carries at most 64 pairs (128 ints). PendingOwners and one owner batch hold at
        /// most 4096 triples. Each sent owner message or table chunk holds at most 300 triples (900
        /// ints).
        /// </summary>
        private const int MaxReleasesPerMsg = 256;
        private const int MaxClaimPairs = 64;
        private const int MaxOwnerTriples = 4096;
        private const int OwnerChunk = 300;
        /// <summary>
        /// After the cart itself is granted, its riders stay carried for at most CarryAfterGrant
        /// more. A released object sitting in another player's cart is handed back after
        /// ForeignCartMin when that is confirmed, otherwise after ForeignCartMax. CarryList never
        /// grows past MaxCarried riders.
        /// </summary>
        private const float CarryAfterGrant = 0.4f;
        private const float ForeignCartMin = 0.25f;
        private const float ForeignCartMax = 1f;
        private const int MaxCarried = 32;

        /// <summary>
        /// Tracked holds every registered entry. ByPgo and ByPtv index the same entries by
        /// component reference, and Untrack removes an entry from all three so the lookups stay
        /// consistent.
        /// </summary>
        internal static readonly List<Entry> Tracked = new List<Entry>();
        internal static readonly Dictionary<PhysGrabObject, Entry> ByPgo =
            new Dictionary<PhysGrabObject, Entry>(RefEq<PhysGrabObject>.I);
        internal static readonly Dictionary<PhotonTransformView, Entry> ByPtv =
            new Dictionary<PhotonTransformView, Entry>(RefEq<PhotonTransformView>.I);
        /// <summary>
        /// CarryList holds the riders that have a Carrier cart. CarryScratch is a reused buffer
        /// that StartCarry fills with cart riders and empties in its finally block.
        /// </summary>
        private static readonly List<Entry> CarryList = new List<Entry>();
        private static readonly List<PhysGrabObject> CarryScratch = new List<PhysGrabObject>(32);

        // objects the local player is holding
        private static readonly List<Entry> LocalHeld = new List<Entry>();
        /// <summary>
        /// Owner and epoch received for view ids that have no tracked object yet. Register applies
        /// and removes the entry when the object appears, and a host-owned update for the same id
        /// drops it.
        /// </summary>
        private static readonly Dictionary<int, (int owner, int epoch)> PendingOwners =
            new Dictionary<int, (int, int)>();

        /// <summary>
        /// Outgoing batches fill during a frame and are sent once by FlushAll at the end of Tick,
        /// or directly by HandBack and OnPlayerLeft.
        /// </summary>
        private static readonly List<int> OwnerBatch = new List<int>();   // [viewId, owner, epoch]*
        private static readonly List<int> ClaimBatch = new List<int>();   // [viewId, reason]*
        private static readonly List<int> ReleaseIds = new List<int>();   // [viewId, epoch]*
        /// <summary>
        /// Release data lives in three parallel lists: two ints, thirteen floats and one flag byte
        /// per released object. FlushReleases slices all three with the same index, so they must
        /// grow together, which QueueRelease ensures.
        /// </summary>
        private static readonly List<float> ReleaseFloats = new List<float>(); // pos(3) q(4) vel(3) ang(3)
        private static readonly List<byte> ReleaseFlags = new List<byte>();  // bit0: sleeping
        /// <summary>
        /// Per-actor lists of denial triples (view id, current owner, epoch). FlushAll empties each
        /// list after sending it but keeps it in the dictionary for reuse.
        /// </summary>
        private static readonly Dictionary<int, List<int>> DenyBatch =
            new Dictionary<int, List<int>>();

        /// <summary>
        /// RestoreAll runs first, while the entries are still listed, so every rigidbody gets its
        /// saved settings and carry collisions back before the lists are dropped.
        /// </summary>
        internal static void OnCleared()
        {
            RestoreAll();
            Tracked.Clear();
            ByPgo.Clear();
            ByPtv.Clear();
            LocalHeld.Clear();
            CarryList.Clear();
            PendingOwners.Clear();
            OwnerBatch.Clear();
            ClaimBatch.Clear();
            ReleaseIds.Clear();
            ReleaseFloats.Clear();
            ReleaseFlags.Clear();
            foreach (var q in DenyBatch.Values) q.Clear();
            ClientOwnedCount = 0;
            ActiveCount = 0;
        }

        /// <summary>
        /// inited makes Init run once. wasEnabled lets Tick spot the frame in which authority turns
        /// off. lastWasMaster tells RestoreAll, which may run outside a tick, whether followers
        /// should resume host simulation. grantDepth bounds nested grant callbacks. nextSweep paces
        /// SweepDead.
        /// </summary>
        private static bool inited;
        private static bool wasEnabled;
        private static bool lastWasMaster;
        private static int grantDepth;
        private static float nextSweep;

        /// <summary>
        /// Both counters are recomputed from Tracked by Recount. FixedTick does nothing when
        /// ActiveCount is zero, meaning no object is client-owned, pending or carried.
        /// </summary>
        public static int ActiveCount { get; private set; }
        public static int ClientOwnedCount { get; private set; }
        /// <summary>True after a fatal init problem or once the system area was switched off.</summary>
        public static bool Broken { get; private set; }

        /// <summary>
        /// Init still registers every handler and the Sys runner after MarkBroken, because each
        /// handler checks Enabled(), which includes Broken. A broken PC therefore keeps the default
        /// network behaviour but still publishes an authority value of 0.
        /// </summary>
        public static void Init()
        {
            if (inited) return;
            inited = true;
            if (!StateStream.InitPtvFields())
            {
                MarkBroken("PhotonTransformView private fields not found");
            }
            var missing = ObjectPatches.MissingCritical();
            if (missing != null)
            {
                MarkBroken("critical patch missing: " + missing);
            }
            // EvTable and EvOwner share OnOwnerMsg because a table is just owner triples sent to
            // one actor.
            Runner.Register(new Sys());
            Bus.On(Proto.EvClaim, OnClaimMsg);
            Bus.On(Proto.EvOwner, OnOwnerMsg);
            Bus.On(Proto.EvTable, OnOwnerMsg);
            Bus.On(Proto.EvRelease, OnReleaseMsg);
            Bus.On(Proto.EvState, StateStream.OnState);
            Session.PlayerLeft += OnPlayerLeft;
            Session.PlayerJoined += OnPlayerJoined;
            Session.PlayerPropsChanged += OnPlayerPropsChanged;
            // Leaving the room or a master switch resets without handing back, since the old host
            // can no longer take the objects.
            Session.RoomLeft += () => ResetAll("left room", handBack: false);
            Session.MasterSwitched += () => ResetAll("master switched", handBack: false);
            // Once the session turns active, owner states parked before activation are resolved.
            Session.ActiveChanged += active =>
            {
                if (!active) ResetAll("session inactive", handBack: false);
                else Safe.Run(Auth.Area, ApplyPendingOwners);
            };
            Safe.Disabled += OnAreaDisabled;
            ContactClaims.Init();
            Plugin.Log.LogInfo(Broken
                ? "[auth] authority core loaded but BROKEN (stays vanilla on this PC)."
                : "[auth] authority core ready.");
        }

        /// <summary>
        /// Sets Broken and logs the reason. DesiredRole then falls back to host or vanilla roles,
        /// and PublishAuthProp starts publishing 0.
        /// </summary>
        private static void MarkBroken(string why)
        {
            Broken = true;
            Plugin.Log.LogError("[auth] Hand authority disabled on this PC: " + why +
                                ". Everything stays vanilla.");
        }

        /// <summary>
        /// Authority counts as on only while the Auth switch is on and no fatal init problem or
        /// sys-area shutdown has set Broken.
        /// </summary>
        public static bool Enabled() => Auth.Enabled && !Broken;

        /// <summary>
        /// Only the authority area or the sys area triggers a reset, and both hand owned objects
        /// back before state is dropped.
        /// </summary>
        private static void OnAreaDisabled(string area)
        {
            if (area != Auth.Area && area != SysArea) return;
            if (area == SysArea)
            {
                // the sys area itself died: stop publishing the authority
                // prop so every client backs his objects off too
                Broken = true;
                // Clearing nextPublish skips the one-second publish throttle, so the 0 value goes
                // out at once and other players stop treating this PC as a possible owner.
                nextPublish = 0f;
                Safe.Run("auth.handback", PublishAuthProp);
            }
            Safe.Run("auth.handback", () => ResetAll(area + " switched off", handBack: true));
        }

        /// <summary>
        /// A new level drops all ownership without handing back and clears the eligibility cache so
        /// new objects are judged afresh.
        /// </summary>
        public static void OnLevelStart()
        {
            ResetAll("level start", handBack: false);
            Eligibility.ClearCache();
        }

        /// <summary>Drop all owner state; optionally hand owned objects back first.</summary>
        public static void ResetAll(string why, bool handBack)
        {
            // Returns early when nothing is tracked, parked or held by Auth. When handBack is set,
            // it runs before RestoreAll so that owned rigidbodies are still dynamic and
            // QueueRelease reads their real state. A failure there is logged and the reset still
            // goes ahead.
            if (Tracked.Count == 0 && PendingOwners.Count == 0 && Auth.Count == 0) return;
            if (Cfg.Verbose.Value)
            {
                Plugin.Log.LogInfo($"[auth] reset ({why}), {Tracked.Count} tracked");
            }
            if (handBack)
            {
                try
                {
                    HandBack();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[auth] hand back failed: " + e.Message);
                }
            }
            RestoreAll();
            Auth.ClearAll();
        }

        /// <summary>
        /// Returns each tracked object to a non-authority role and ends any carry. Grabbers that
        /// were inserted locally are removed first, so playerGrabbing matches what the game itself
        /// put there.
        /// </summary>
        private static void RestoreAll()
        {
            for (var i = 0; i < Tracked.Count; i++)
            {
                var e = Tracked[i];
                try
                {
                    if (e.LocalGrabberInserted != null && e.Pgo != null)
                    {
                        e.Pgo.playerGrabbing.Remove(e.LocalGrabberInserted);
                    }
                    e.LocalGrabberInserted = null;
                    e.PendingLocal = false;
                    // Without a rigidbody or PhysGrabObject there is nothing to transition; only
                    // the carry bookkeeping is ended.
                    if (e.Pgo == null || e.Rb == null)
                    {
                        if (e.Carrier != null) EndCarry(e, null);
                        continue;
                    }
                    // A follower on a host, judged by the last tick, becomes HostSim because the
                    // host resumes simulating everything it owns. Every other managed role becomes
                    // Vanilla.
                    if (e.Role == Role.LocalSim || e.Role == Role.Follow || e.Role == Role.Carried)
                    {
                        Transition(e, lastWasMaster && e.Role == Role.Follow
                            ? Role.HostSim : Role.Vanilla);
                    }
                    if (e.Carrier != null) EndCarry(e, e.Rb);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[auth] restore failed for " + e.ViewId + ": " + ex.Message);
                }
                finally
                {
                    // Runs even after an exception so that a carried body never keeps collisions
                    // switched off.
                    if (e.Carrier != null || e.CarryCollideOff)
                    {
                        try { EndCarry(e, e.Rb); }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning("[auth] carry restore failed for " + e.ViewId + ": " + ex.Message);
                        }
                    }
                }
            }
        }

        // host: take every client-owned object back; client: send release
        // states for the objects we own
        private static void HandBack()
        {
            // On the host, every client-owned object is taken back with its epoch raised by one,
            // queued, and sent at once, because the caller clears all state next. A client queues
            // releases only for objects it really owns, not pending ones, and flushes them
            // straight away.
            if (!PhotonNetwork.InRoom) return;
            var master = Session.MasterActor;
            var self = Session.LocalActor;
            if (PhotonNetwork.IsMasterClient)
            {
                for (var i = 0; i < Tracked.Count; i++)
                {
                    var e = Tracked[i];
                    if (e.Owner != master)
                    {
                        try { ApplyOwner(e, master, e.Epoch + 1); } catch (Exception ex)
                        {
                            Plugin.Log.LogWarning("[auth] hand back " + e.ViewId + ": " + ex.Message);
                        }
                        QueueOwner(e);
                        NetStats.Reclaim("handback");
                    }
                }
                FlushOwners();
                return;
            }
            for (var i = 0; i < Tracked.Count; i++)
            {
                var e = Tracked[i];
                if (e.Owner == self && !e.PendingLocal && e.Pgo != null && e.Rb != null)
                {
                    QueueRelease(e);
                }
            }
            FlushReleases();
        }

        /// <summary>
        /// Lookup by component reference only; it does not register.
        /// </summary>
        public static Entry Find(PhysGrabObject pgo) =>
            pgo != null && ByPgo.TryGetValue(pgo, out var e) ? e : null;

        /// <summary>Tracked entry for a view id, or null.</summary>
        public static Entry FindTracked(int viewId)
        {
            // Goes through the Auth store by view id and ignores entries that exist there but are
            // not tracked.
            var e = Auth.Get(viewId);
            return e != null && e.Tracked ? e : null;
        }

        /// <summary>
        /// Returns the existing entry for a known PhysGrabObject. Otherwise it checks eligibility,
        /// gets or adds the Auth entry for its view id and binds the components. A pending owner
        /// state is applied if it is not older than the entry's epoch. Recount and Reconcile then
        /// put the object into its proper role.
        /// </summary>
        public static Entry Register(PhysGrabObject pgo)
        {
            if (pgo == null) return null;
            if (ByPgo.TryGetValue(pgo, out var existing)) return existing;
            if (!Eligibility.IsTrackable(pgo)) return null;
            var e = Auth.GetOrAdd(pgo);
            if (e == null) return null;
            // Untrack first removes the old instance's dictionary keys. Every per-instance field
            // is then reset so buffers, carry state, timers and inserted grabbers from the
            // destroyed instance do not carry over to the new one.
            if (e.Tracked) // same viewId, new PGO instance: rehome
            {
                Untrack(e);
                e.Saved = false;
                e.PendingLocal = false;
                e.LocalGrabberInserted = null;
                e.Buffer?.Clear();
                e.RelBuffer?.Clear();
                e.RelCarrier = 0;
                e.BlendActive = false;
                e.ReleaseSent = false;
                e.StaleFollow = false;
                e.GrabClaimTime = e.LateThrowTime = -100f;
                e.Carrier = null;
                e.CarryCollideOff = false;
                e.RideView = 0;
                e.ForeignCartSince = -1f;
                e.HostInCart = -1;
                e.ContactClaimed = false;
                e.LocalLetGoAt = -100f;
                e.ContactRetryAt = 0f;
                e.HostTouchAt = -100f;
                InstantInventory.ResetEntry(e);
            }
            SpecialItems.Bind(e, pgo);
            e.Pgo = pgo;
            e.Rb = pgo.rb;
            e.Ptv = pgo.photonTransformView;
            e.Tracked = true;
            e.TrackedPgo = pgo;
            e.TrackedPtv = e.Ptv;
            // Sets the starting role directly without Transition, so no rigidbody settings are
            // saved here. Reconcile below moves the entry to its real role.
            e.Role = PhotonNetwork.IsMasterClient ? Role.HostSim : Role.Vanilla;
            // An entry with no known owner yet starts out owned by the master.
            if (e.Owner <= 0) e.Owner = Session.MasterActor;
            Tracked.Add(e);
            ByPgo[pgo] = e;
            // The object cast tests the plain reference and skips Unity's destroyed-object
            // equality, so a stored transform view is indexed even if Unity would report it as
            // null.
            if ((object)e.Ptv != null) ByPtv[e.Ptv] = e;
            // A parked state with an older epoch than the entry already has is dropped, not
            // applied.
            if (PendingOwners.Count > 0 && PendingOwners.TryGetValue(e.ViewId, out var pending))
            {
                PendingOwners.Remove(e.ViewId);
                if (pending.epoch >= e.Epoch) ApplyOwner(e, pending.owner, pending.epoch);
            }
            Recount();
            Reconcile(e);
            return e;
        }

        /// <summary>
        /// The Auth record is removed only if it still points to this entry, so a rehomed entry
        /// with the same view id is not deleted by mistake.
        /// </summary>
        public static void Unregister(PhysGrabObject pgo)
        {
            if ((object)pgo == null || ByPgo.Count == 0 || !ByPgo.TryGetValue(pgo, out var e)) return;
            Untrack(e);
            if (Auth.Get(e.ViewId) == e) Auth.Remove(e.ViewId);
            Recount();
        }

        /// <summary>
        /// Each dictionary key is removed only when it maps to this same entry. The plain reference
        /// tests let keys of destroyed components still be found. Leaving CarryList also clears
        /// Carrier so the entry cannot keep riding.
        /// </summary>
        private static void Untrack(Entry e)
        {
            if ((object)e.TrackedPgo != null && ByPgo.TryGetValue(e.TrackedPgo, out var b) && b == e)
                ByPgo.Remove(e.TrackedPgo);
            if ((object)e.TrackedPtv != null && ByPtv.TryGetValue(e.TrackedPtv, out var v) && v == e)
                ByPtv.Remove(e.TrackedPtv);
            e.TrackedPgo = null;
            e.TrackedPtv = null;
            Tracked.Remove(e);
            LocalHeld.Remove(e);
            if (CarryList.Remove(e)) e.Carrier = null;
            e.Tracked = false;
        }

        /// <summary>
        /// Objects whose owner message arrived before they started are registered as soon as they
        /// start, which applies the parked state.
        /// </summary>
        public static void OnPgoStart(PhysGrabObject pgo)
        {
            if (PendingOwners.Count == 0 || !Enabled() || pgo == null || pgo.photonView == null) return;
            // parked owner states resolve the moment the object starts
            if (PendingOwners.ContainsKey(pgo.photonView.ViewID)) Register(pgo);
        }

        /// <summary>
        /// Tries the tracked entry first, then finds the PhotonView by id and registers its
        /// PhysGrabObject. It returns null when the view or component does not exist.
        /// </summary>
        private static Entry Resolve(int viewId)
        {
            var e = FindTracked(viewId);
            if (e != null && e.Pgo != null) return e;
            var view = PhotonView.Find(viewId);
            if (view == null) return null;
            var pgo = view.GetComponent<PhysGrabObject>();
            if (pgo == null) return null;
            return Register(pgo);
        }

        /// <summary>
        /// Example: one client-owned entry, one host-owned entry with a pending local claim, and
        /// one plain host-owned entry give ActiveCount 2 and ClientOwnedCount 1. A carried
        /// host-owned entry also counts as active.
        /// </summary>
        private static void Recount()
        {
            var active = 0;
            var clientOwned = 0;
            var master = Session.MasterActor;
            for (var i = 0; i < Tracked.Count; i++)
            {
                var e = Tracked[i];
                if (e.Owner != master)
                {
                    active++;
                    clientOwned++;
                }
                else if (e.PendingLocal || e.Carrier != null)
                {
                    active++;
                }
            }
            ActiveCount = active;
            ClientOwnedCount = clientOwned;
        }

        // on a client: vanilla network handling is ignored while a pending
        // claim, a carry or another live owner drives the object
        public static bool IgnoresVanilla(Entry e)
        {
            // Always false on the master. On a client it is true while a local claim is pending,
            // while the object is carried, or while a non-master owner is still being heard from;
            // a stale follower falls back to the host's data.
            return (e.PendingLocal || e.Role == Role.Carried ||
                    (e.Owner != Session.MasterActor && !e.StaleFollow)) &&
                   !PhotonNetwork.IsMasterClient;
        }

        /// <summary>
        /// Checked in order of precedence: authority off, then our own or pending ownership, then a
        /// valid carry (clients only), then host ownership, then a stale follower. Anything left
        /// follows another client's stream. Example: a client-owned object on the host is Follow,
        /// while a stale one on a client is Vanilla.
        /// </summary>
        private static Role DesiredRole(Entry e)
        {
            var master = PhotonNetwork.IsMasterClient;
            if (!Enabled()) return master ? Role.HostSim : Role.Vanilla;
            var self = Session.LocalActor;
            if (e.PendingLocal || e.Owner == self)
            {
                return master ? Role.HostSim : Role.LocalSim;
            }
            if (!master && e.Carrier != null && CarryValid(e, Time.unscaledTime))
                return Role.Carried;
            if (e.Owner == Session.MasterActor)
                return master ? Role.HostSim : Role.Vanilla;
            if (e.StaleFollow && !master) return Role.Vanilla;
            return Role.Follow;
        }

        /// <summary>
        /// The single place where entries move between roles. Callers update ownership, pending or
        /// carry fields first and then call this.
        /// </summary>
        private static void Reconcile(Entry e)
        {
            var want = DesiredRole(e);
            if (e.Role != want) Transition(e, want);
        }

        /// <summary>
        /// Sets the new role before touching the rigidbody, so a missing body still records it.
        /// Leaving Carried always ends the carry. Leaving LocalSim puts back the in-cart flag and
        /// ends carries of any riders this cart was moving.
        /// </summary>
        private static void Transition(Entry e, Role to)
        {
            var from = e.Role;
            if (from == to) return;
            e.Role = to;
            var rb = e.Rb;
            if (rb == null || e.Pgo == null)
            {
                if (from == Role.Carried) EndCarry(e, null);
                return;
            }
            switch (to)
            {
                case Role.LocalSim:
                    // special items get their hook before we simulate them
                    SpecialItems.BeforeLocalSim(e);
                    EnterLocalSim(e, from, rb);
                    break;
                case Role.Follow:
                    EnterFollow(e, from, rb);
                    break;
                case Role.Vanilla:
                    EnterVanilla(e, from, rb);
                    break;
                case Role.HostSim:
                    EnterHostSim(e, rb);
                    if (from == Role.Follow) SpecialItems.OnHostResume(e);
                    break;
                case Role.Carried:
                    EnterCarried(e, from, rb);
                    break;
            }
            // A carry that ends in LocalSim means the rider's own grant arrived. Any other target
            // counts as a fallback.
            if (from == Role.Carried)
            {
                if (to == Role.LocalSim) NetStats.CarryGranted++;
                else NetStats.CarryFallbacks++; // carry ended for another reason
                EndCarry(e, rb);
            }
            if (Cfg.Verbose.Value)
            {
                Plugin.Log.LogInfo($"[auth] {e.Pgo.name} ({e.ViewId}) {from} -> {to} " +
                                   $"owner={e.Owner} epoch={e.Epoch} pending={e.PendingLocal}");
            }
            if (from == Role.LocalSim)
            {
                // put back the host's in-cart flag we overrode while simulating
                if (e.HostInCart >= 0 && e.Pgo.impactDetector != null)
                    e.Pgo.impactDetector.inCart = e.HostInCart == 1;
                e.HostInCart = -1;
                e.ForeignCartSince = -1f;
            }
            // A cart we stop simulating can no longer carry riders, so each of its riders
            // re-evaluates.
            if (from == Role.LocalSim && CarryList.Count > 0) EndCarriedBy(e);
        }

        /// <summary>
        /// Saves only once per save/restore cycle. A chain such as Follow then LocalSim keeps the
        /// settings captured before the first change, not the ones the first change wrote.
        /// </summary>
        private static void Save(Entry e, Rigidbody rb)
        {
            if (e.Saved) return;
            e.SavedKinematic = rb.isKinematic;
            e.SavedInterp = rb.interpolation;
            e.SavedCcd = rb.collisionDetectionMode;
            e.Saved = true;
        }

        /// <summary>
        /// When restoring a kinematic body, the collision mode is set before isKinematic turns on.
        /// When restoring a dynamic body, isKinematic turns off first. Either way the mode changes
        /// while the body is dynamic, because Unity kinematic bodies do not take the continuous
        /// modes other than speculative.
        /// </summary>
        private static void Restore(Entry e, Rigidbody rb)
        {
            if (!e.Saved) return;
            e.Saved = false;
            if (e.SavedKinematic)
            {
                if (rb.collisionDetectionMode != e.SavedCcd) rb.collisionDetectionMode = e.SavedCcd;
                if (!rb.isKinematic) rb.isKinematic = true;
            }
            else
            {
                if (rb.isKinematic) rb.isKinematic = false;
                if (rb.collisionDetectionMode != e.SavedCcd) rb.collisionDetectionMode = e.SavedCcd;
            }
            rb.interpolation = e.SavedInterp;
        }

        /// <summary>
        /// Chooses the starting velocity by where the object came from. Leaving a carry uses the
        /// cart's point velocity and exact pose. Following uses the last velocity stored before it
        /// turned kinematic. Otherwise it uses the host's streamed values unless they mark the
        /// object as sleeping. Values that are not finite become zero.
        /// </summary>
        private static void EnterLocalSim(Entry e, Role from, Rigidbody rb)
        {
            var v = Vector3.zero;
            var w = Vector3.zero;
            var hasPose = false;
            Vector3 pose = default;
            var poseQ = Quaternion.identity;
            if (from == Role.Carried && CarrierPose(e, out pose, out poseQ, out v, out w))
            {
                hasPose = true;
            }
            else if (from == Role.Follow)
            {
                v = e.LastVel;
                w = e.LastAngVel;
            }
            else if (e.Ptv != null && !StateStream.PtvSleeping(e.Ptv))
            {
                v = e.Ptv.receivedVelocity;
                w = e.Ptv.receivedAngularVelocity;
            }
            if (!Finite(v)) v = Vector3.zero;
            if (!Finite(w)) w = Vector3.zero;
            Save(e, rb);
            if (rb.isKinematic) rb.isKinematic = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Valuables moving no faster than 5 (25 squared) use discrete detection. Everything
            // else uses continuous dynamic detection so a thrown body does not pass through walls;
            // a valuable thrown at 6 gets continuous dynamic.
            rb.collisionDetectionMode = e.Pgo.isValuable && v.sqrMagnitude <= 25f
                ? CollisionDetectionMode.Discrete
                : CollisionDetectionMode.ContinuousDynamic;
            if (hasPose)
            {
                // start exactly at the pose the carry left it in
                rb.position = pose;
                rb.rotation = poseQ;
                e.Pgo.transform.SetPositionAndRotation(pose, poseQ);
                NetStats.CarryPlaced++;
            }
            rb.linearVelocity = v;
            rb.angularVelocity = w;
            rb.WakeUp();
            e.Buffer?.Clear();
            e.RelBuffer?.Clear();
            e.RelCarrier = 0;
            e.BlendActive = false;
            e.SnapPending = false;
            // Setting the last send time to -100 makes the owner stream send on its next tick.
            // CalmSince at -1 restarts the calm clock used by ReleasePolicy.
            e.LastSendTime = -100f;
            e.CalmSince = -1f;
            e.InvHidden = false;
            // Coming from default(Role), no packet is kept as ignored, and WasGranted reflects
            // whether we already own the object rather than just claiming it.
            if (from == default(Role))
            {
                e.IgnoredPacket = null;
                e.WasGranted = e.Owner == Session.LocalActor;
                return;
            }
            if (from == Role.Carried) e.WasGranted = e.Owner == Session.LocalActor;
        }

        // Pose the carrying cart places this object at, plus the cart's
        // linear/angular velocity at that point.
        private static bool CarrierPose(Entry e, out Vector3 p, out Quaternion q,
                                        out Vector3 v, out Vector3 w)
        {
            // The pose is the cart's pose combined with the rider's stored local offset: p = cart
            // position + cart rotation × CarryPos. A kinematic cart gives zero velocities. It
            // returns false when the cart is gone or the position is not finite.
            p = default;
            q = Quaternion.identity;
            v = default;
            w = default;
            var c = e.Carrier;
            var crb = c?.Rb;
            if (crb == null || c.Pgo == null) return false;
            var cq = crb.rotation;
            p = crb.position + cq * e.CarryPos;
            q = Normalize(cq * e.CarryRot);
            if (!crb.isKinematic)
            {
                v = crb.GetPointVelocity(p);
                w = crb.angularVelocity;
            }
            return Finite(p);
        }

        /// <summary>
        /// Client only, and only while cart claims are allowed and carrying is not disabled. Riders
        /// of a cart we just began simulating are put into the Carried role so they move with it
        /// before their own grants arrive.
        /// </summary>
        private static void StartCarry(Entry cart)
        {
            if (PhotonNetwork.IsMasterClient || Safe.IsDisabled(CarryArea)) return;
            if (!CartGroups.ClaimCartsAllowed) return;
            try
            {
                var pgo = cart.Pgo;
                var rb = cart.Rb;
                if (pgo == null || rb == null || !pgo.isCart) return;
                var pc = pgo.impactDetector != null ? pgo.impactDetector.cart : null;
                if (pc == null) return;
                CartGroups.CollectRiders(pc, pgo, CarryScratch, false);
                if (CarryScratch.Count == 0) return;
                var self = Session.LocalActor;
                var master = Session.MasterActor;
                var now = Time.unscaledTime;
                var invCart = Quaternion.Inverse(rb.rotation);
                var cPos = rb.position;
                // CarryMax applies across all carts: once CarryList holds 32 riders, the remaining
                // riders of this cart stay where they are.
                for (var i = 0; i < CarryScratch.Count && CarryList.Count < MaxCarried; i++)
                {
                    var child = CarryScratch[i];
                    if (child == null || child == pgo) continue;
                    if (child.isCart || child.isPlayer || child.isEnemy) continue;
                    if (!child.isActiveAndEnabled || child.dead || child.rb == null) continue;
                    if (child.playerGrabbing.Count > 0) continue;
                    if (!CartGroups.RidesAsCargo(child, self)) continue;
                    var ce = Register(child);
                    if (ce == null || ce.Rb == null || ce.Carrier != null) continue;
                    if (ce.PendingLocal || ce.Owner == self) continue;
                    // An object the host reports as kinematic is skipped because it is not
                    // physically free to ride.
                    if (ce.Owner == master && HostRealKinematic(ce)) continue;
                    ce.Carrier = cart;
                    // The offset is kept in the cart's local frame. Example: a cart with identity
                    // rotation at (10,0,0) and a rider at (11,1,0) give CarryPos (1,1,0). After
                    // the cart turns, CarrierPose and CarryFixed rotate this offset with it.
                    ce.CarryPos = invCart * (ce.Rb.position - cPos);
                    ce.CarryRot = Normalize(invCart * ce.Rb.rotation);
                    // Every carry starts with a 1.5 s window. ClientTickEntry shortens it once the
                    // cart's own grant lands.
                    ce.CarryUntil = now + 1.5f;
                    CarryList.Add(ce);
                    NetStats.CarryStarted++;
                    Recount();
                    Reconcile(ce);
                }
            }
            catch (Exception e)
            {
                Safe.Report(CarryArea, e);
            }
            finally
            {
                CarryScratch.Clear();
            }
        }

        // Everything that lets a rider stay carried while the cart is ours.
        private static bool CarryValid(Entry e, float now)
        {
            // Requires a live tracked cart that this client simulates, as owner or pending
            // claimer, inside the window. The rider must be active, alive, not grabbed and not
            // being deactivated, and the carry area must be on. Any failing check makes the rider
            // fall back through Reconcile.
            var c = e.Carrier;
            var pgo = e.Pgo;
            if (c == null || !c.Tracked || c.Pgo == null || c.Rb == null ||
                pgo == null || e.Rb == null) return false;
            if (now >= e.CarryUntil) return false; // carry window lapsed: rider falls back
            if (c.Role != Role.LocalSim) return false;
            if (!c.PendingLocal && c.Owner != Session.LocalActor) return false;
            if (!pgo.isActiveAndEnabled || pgo.dead || pgo.playerGrabbing.Count > 0 ||
                pgo.timerAlterDeactivate > 0f) return false;
            return !Safe.IsDisabled(CarryArea);
        }

        /// <summary>
        /// The rider becomes kinematic with discrete detection and stops colliding. CarryCollideOff
        /// records that collisions were switched off here, so EndCarry turns only those back on.
        /// </summary>
        private static void EnterCarried(Entry e, Role from, Rigidbody rb)
        {
            Save(e, rb);
            if (!rb.isKinematic)
            {
                if (rb.collisionDetectionMode != CollisionDetectionMode.Discrete)
                    rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
                rb.isKinematic = true;
            }
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // the carried body must not collide while it moves with the cart
            if (rb.detectCollisions)
            {
                rb.detectCollisions = false;
                e.CarryCollideOff = true;
            }
            e.Buffer?.Clear();
            e.RelBuffer?.Clear();
            e.RelCarrier = 0;
            e.BlendActive = false;
            e.SnapPending = false;
            e.WasGranted = false;
            if (from == default(Role)) e.IgnoredPacket = null;
        }

        /// <summary>
        /// Safe to call more than once. Collisions come back only if this code switched them off
        /// and the object is not being deactivated. Recount runs only if a carry actually ended.
        /// </summary>
        private static void EndCarry(Entry e, Rigidbody rb)
        {
            var had = e.Carrier != null || CarryList.Contains(e);
            e.Carrier = null;
            CarryList.Remove(e);
            if (e.CarryCollideOff)
            {
                e.CarryCollideOff = false;
                // turn collisions back on unless the object is being deactivated
                if (rb != null && !rb.detectCollisions &&
                    (e.Pgo == null || e.Pgo.timerAlterDeactivate <= 0f))
                    rb.detectCollisions = true;
            }
            if (had) Recount();
        }

        // Riders of this cart re-evaluate once the cart stops being simulated here.
        private static void EndCarriedBy(Entry cart)
        {
            // Iterates backwards with a bounds check because Reconcile and EndCarry remove entries
            // from CarryList during the loop. A failure still ends that rider's carry so it cannot
            // stay kinematic.
            for (var i = CarryList.Count - 1; i >= 0; i--)
            {
                if (i >= CarryList.Count) continue;
                var e = CarryList[i];
                if (e.Carrier != cart) continue;
                try
                {
                    Reconcile(e);
                    if (e.Role != Role.Carried && e.Carrier != null) EndCarry(e, e.Rb);
                }
                catch (Exception ex)
                {
                    Safe.Report(CarryArea, ex);
                    EndCarry(e, e.Rb);
                }
            }
        }

        // Fixed step: move every carried rider along with its cart.
        private static void CarryFixed()
        {
            // Runs backwards with a bounds check because Reconcile and EndCarry can shrink
            // CarryList. Entries that were added but are not in the Carried role only get their
            // carry cleared once it is no longer valid.
            var now = Time.unscaledTime;
            var dt = Time.fixedDeltaTime;
            for (var i = CarryList.Count - 1; i >= 0; i--)
            {
                if (i >= CarryList.Count) continue;
                var e = CarryList[i];
                try
                {
                    if (e.Role != Role.Carried)
                    {
                        // riders not in the carried role only need their carry state cleared
                        if (!CarryValid(e, now)) EndCarry(e, e.Rb);
                        continue;
                    }
                    if (!CarryValid(e, now))
                    {
                        Reconcile(e);
                        continue;
                    }
                    var rb = e.Rb;
                    var crb = e.Carrier.Rb;
                    // Kinematic and collision settings are applied again every step in case
                    // something else changed them while carried.
                    if (!rb.isKinematic)
                    {
                        if (rb.collisionDetectionMode != CollisionDetectionMode.Discrete)
                            rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
                        rb.isKinematic = true;
                    }
                    if (rb.detectCollisions)
                    {
                        rb.detectCollisions = false;
                        e.CarryCollideOff = true;
                    }
                    var cp = crb.position;
                    var cq = crb.rotation;
                    if (!crb.isKinematic)
                    {
                        // extrapolate the cart one step ahead
                        cp += crb.linearVelocity * dt;
                        var w = crb.angularVelocity;
                        var m = w.magnitude;
                        if (m * dt > 0.00001f)
                            cq = Quaternion.AngleAxis(m * dt * Mathf.Rad2Deg, w / m) * cq;
                    }
                    var target = cp + cq * e.CarryPos;
                    if (!Finite(target)) continue;
                    rb.MovePosition(target);
                    rb.MoveRotation(Normalize(cq * e.CarryRot));
                    // rbVelocity is set from the cart's point velocity at the rider, or zero for a
                    // kinematic cart.
                    e.Pgo.rbVelocity = crb.isKinematic
                        ? Vector3.zero
                        : crb.GetPointVelocity(target);
                }
                catch (Exception ex)
                {
                    Safe.Report(CarryArea, ex);
                }
            }
        }

        /// <summary>
        /// When an entry leaves a dynamic role, its velocity is stored so a later LocalSim or
        /// HostSim can resume with it. The body then becomes a kinematic follower with discrete
        /// detection; the mode is set before the kinematic flag for the reason given in Restore.
        /// </summary>
        private static void EnterFollow(Entry e, Role from, Rigidbody rb)
        {
            if (from == Role.LocalSim || from == Role.HostSim)
            {
                if (!rb.isKinematic) { e.LastVel = rb.linearVelocity; e.LastAngVel = rb.angularVelocity; }
            }
            Save(e, rb);
            // Owner simulation may have upgraded these; a follower is kinematic.
            if (rb.collisionDetectionMode != CollisionDetectionMode.Discrete)
                rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            if (!rb.isKinematic) rb.isKinematic = true;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            (e.Buffer ?? (e.Buffer = new SnapshotBuffer())).Clear();
            e.RelBuffer?.Clear();
            e.RelCarrier = 0;
            // Blending starts from the current pose, and a start of -1 marks it as not started.
            // LastHeard is stamped now so the 3 s silence check counts from entering Follow.
            e.BlendActive = true;
            e.BlendStart = -1f;
            e.BlendLocal = false;
            e.BlendPos = rb.position;
            e.BlendRot = rb.rotation;
            e.SnapPending = false;
            e.LastHeard = Time.unscaledTime;
            e.WasGranted = false;
            if (from == default(Role)) e.IgnoredPacket = null;
        }

        /// <summary>
        /// Captures the pose and velocity before Restore changes the body. A hidden object leaving
        /// LocalSim uses its saved hide pose at rest. How the vanilla state is then seeded depends
        /// on where the object came from.
        /// </summary>
        private static void EnterVanilla(Entry e, Role from, Rigidbody rb)
        {
            var pos = rb.position;
            var rot = rb.rotation;
            var dynamic = !rb.isKinematic;
            var v = dynamic ? rb.linearVelocity : e.LastVel;
            var w = dynamic ? rb.angularVelocity : e.LastAngVel;
            var sleeping = dynamic && rb.IsSleeping();
            if (e.InvHidden && from == Role.LocalSim)
            {
                pos = e.InvPos;
                rot = e.InvRot;
                v = Vector3.zero;
                w = Vector3.zero;
                sleeping = false;
            }
            Restore(e, rb);
            // A pending claim that was never granted and never released returns straight to the
            // host's data. A finished carry seeds its current pose first. A stale follower seeds
            // the last pose only when a packet had been ignored. Every other case seeds the live
            // pose and velocity.
            if (from == Role.LocalSim && !e.WasGranted && !e.ReleaseSent)
            {
                StateStream.ReturnToHostTruth(e); // never granted: host truth
            }
            else if (from == Role.Carried)
            {
                // leaving a carry: seed the current pose, then take the host's truth
                StateStream.SeedSmoothed(e, pos, rot);
                StateStream.ReturnToHostTruth(e);
            }
            else if (from == Role.Follow && e.StaleFollow)
            {
                // the owner went silent: seed the last pose once, then take
                // the host's truth
                if (e.IgnoredPacket != null)
                {
                    StateStream.SeedPtv(e, pos, rot,
                        Finite(v) ? v : Vector3.zero, Finite(w) ? w : Vector3.zero, sleeping);
                }
                StateStream.ReturnToHostTruth(e);
            }
            else
            {
                StateStream.SeedPtv(e, pos, rot,
                    Finite(v) ? v : Vector3.zero, Finite(w) ? w : Vector3.zero, sleeping);
            }
            e.IgnoredPacket = null;
            e.WasGranted = false;
            e.Buffer?.Clear();
            e.RelBuffer?.Clear();
            e.RelCarrier = 0;
            e.BlendActive = false;
            e.ReleaseSent = false;
        }

        /// <summary>
        /// Uses the velocity stored when the object entered Follow. Restore runs first so
        /// velocities are written only if the body was originally dynamic.
        /// </summary>
        private static void EnterHostSim(Entry e, Rigidbody rb)
        {
            var v = e.LastVel;
            var w = e.LastAngVel;
            Restore(e, rb); // kinematic again if it always was
            if (!rb.isKinematic)
            {
                rb.linearVelocity = Finite(v) ? v : Vector3.zero;
                rb.angularVelocity = Finite(w) ? w : Vector3.zero;
                rb.WakeUp();
            }
            e.Buffer?.Clear();
            e.RelBuffer?.Clear();
            e.RelCarrier = 0;
            e.BlendActive = false;
        }

        /// <summary>
        /// Applies an owner/epoch pair from any source. A new owner or epoch clears StaleFollow.
        /// Winning clears our pending claim. Another client winning also clears it, while the host
        /// keeping the object leaves our claim pending until it times out. Grant timing, counts and
        /// role are then updated, and the owner-changed event fires last.
        /// </summary>
        private static void ApplyOwner(Entry e, int owner, int epoch)
        {
            var prev = e.Owner;
            var self = Session.LocalActor;
            var master = Session.MasterActor;
            var now = Time.unscaledTime;
            if (owner != prev || epoch != e.Epoch) e.StaleFollow = false;
            e.Owner = owner;
            e.Epoch = epoch;
            if (owner == self)
            {
                e.PendingLocal = false;
                e.WasGranted = true;
            }
            else if (e.PendingLocal && owner != master)
            {
                // someone else won while our claim was pending
                e.PendingLocal = false;
            }
            if (owner == self && prev != self)
            {
                // just granted: stamp the grant time; the let-go time depends
                // on whether we hold the object right now
                e.GrantTime = now;
                // If we still hold the object at grant time, LetGoTime is -1 and ReleasePolicy
                // waits for the let-go. Otherwise the let-go clock starts now.
                e.LetGoTime = HeldByLocal(e.Pgo) ? -1f : now;
                e.CalmSince = -1f;
                e.LastSendTime = -100f;
            }
            // A new client owner starts its silence clock now, so HostTickEntry and
            // ClientTickEntry do not see it as silent at once.
            if (owner != master) e.LastHeard = now;
            Recount();
            Reconcile(e);
            if (owner == self)
            {
                e.GrabClaimTime = -100f;
                // A late throw recorded before the grant is applied only on the grant itself, not
                // when an already owned object gets a new epoch.
                if (prev != self) ApplyLateThrow(e, now);
                e.LateThrowTime = -100f;
            }
            if (owner != self)
            {
                e.ReleaseSent = false;
                if (!e.PendingLocal) e.InvHidden = false;
            }
            if (prev != owner) Auth.RaiseOwnerChanged(e, prev, owner);
        }

        /// <summary>
        /// When the batch reaches 4096 triples (12288 ints) it is flushed before adding more.
        /// </summary>
        private static void QueueOwner(Entry e)
        {
            if (OwnerBatch.Count >= MaxOwnerTriples * 3) FlushOwners();
            OwnerBatch.Add(e.ViewId);
            OwnerBatch.Add(e.Owner);
            OwnerBatch.Add(e.Epoch);
        }

        // Host-side ownership transition (grant or reclaim).
        private static void HostSetOwner(Entry e, int actor, int reason, string reclaimWhy)
        {
            // A same-owner call changes nothing but still re-queues a client owner, so an actor
            // that has just joined receives it. A real change raises the epoch by one. Grant
            // callbacks may nest at most three deep, since a handler can grant again.
            var master = Session.MasterActor;
            if (e.Owner == actor)
            {
                if (actor != master) QueueOwner(e); // keep a joiner's table fresh
                return;
            }
            ApplyOwner(e, actor, e.Epoch + 1);
            QueueOwner(e);
            if (actor == master)
            {
                NetStats.Reclaim(reclaimWhy ?? "other");
            }
            else
            {
                NetStats.ClaimsGranted++;
                if (grantDepth < 3)
                {
                    grantDepth++;
                    try { Auth.RaiseHostGranted(e, actor, reason); }
                    finally { grantDepth--; }
                }
            }
        }

        /// <summary>
        /// Checks run in order, and the first refusal sets why. The checks are the claimer's
        /// ability to own, same-owner short cut, inventory takeout routing, cargo-only,
        /// special-item refusal, transfer rules, contact rules, external veto, host lock and
        /// holding. A grant to the master itself is logged as a takeover.
        /// </summary>
        private static bool TryGrant(Entry e, int actor, int reason, out string why)
        {
            why = null;
            var master = Session.MasterActor;
            if (actor != master && !ActorCanOwn(actor)) { why = "claimer has no NetworkSync/authority"; return false; }
            if (e.Owner == actor)
            {
                if (actor != master) QueueOwner(e);
                return true;
            }
            // Inventory claims, and grab claims the inventory code marks as a cart pocket grab,
            // take the stricter takeout path.
            if (reason == Proto.ReasonInventory)
                return TryGrantTakeout(e, actor, reason, out why);
            if (reason == Proto.ReasonGrab && actor != master && InstantInventory.HostPocketCartGrab(e, actor))
                return TryGrantTakeout(e, actor, reason, out why);
            if (actor != master && SpecialItems.CargoOnlyFor(e, actor))
            {
                if (reason != Proto.ReasonCart ||
                    e.Pgo != null && e.Pgo.playerGrabbing.Count > 0)
                {
                    why = "cargo-only object (its master logic runs while held: only rides in a client's cart)";
                    return false;
                }
            }
            if (actor != master && (why = SpecialItems.GrantRefusal(e, reason, actor)) != null)
                return false;
            if (actor != master && !TransferAllowed(e, actor, out why)) return false;
            if (actor != master && reason == Proto.ReasonContact)
                if ((why = ContactClaims.HostRefusal(e)) != null) return false;
            if (actor != master && Auth.GrantVetoed(e, actor, reason, out why)) return false;
            if (HostLocked(e, out why)) return false;
            var pgo = e.Pgo;
            if (reason == Proto.ReasonCart && HeldByOtherThan(pgo, actor))
            {
                why = "held by another player (grabbing wins over cart membership)";
                return false;
            }
            // Taking from a client is refused while that client holds the object. Contact claims
            // can take from a client only for an unheld door whose HostOwnerSince stamp is at
            // least 1.5 s old. Against the host, a contact claim is refused while anyone holds the
            // object.
            if (e.Owner != master)
            {
                // anti-steal: current owner keeps it while physically holding it
                if (ActorHolds(pgo, e.Owner)) { why = "current owner still holds it"; return false; }
                if (reason == Proto.ReasonContact && !(e.Kind == EligKind.Door && pgo.playerGrabbing.Count == 0 &&
                                     Time.unscaledTime - e.HostOwnerSince >= 1.5f))
                {
                    why = "contact claims never take from a client";
                    return false;
                }
            }
            else if (reason == Proto.ReasonContact && pgo.playerGrabbing.Count > 0)
            {
                why = "held";
                return false;
            }
            HostSetOwner(e, actor, reason, actor == master ? "takeover" : null);
            return true;
        }

        /// <summary>
        /// A takeout only moves an object from the host to a client that is not the host. The
        /// object must be live, free of other holders, unmodded players and enemy interaction.
        /// HostPrepareTakeout must also succeed before the grant.
        /// </summary>
        private static bool TryGrantTakeout(Entry e, int actor, int reason, out string why)
        {
            var master = Session.MasterActor;
            if (actor == master) { why = "host"; return false; }
            if ((why = InstantInventory.HostTakeoutRefusal(e, actor, reason == Proto.ReasonGrab)) != null)
                return false;
            if (!TransferAllowed(e, actor, out why)) return false;
            if (Auth.GrantVetoed(e, actor, reason, out why)) return false;
            if (e.Owner != master)
            {
                why = "simulated by another player";
                return false;
            }
            var pgo = e.Pgo;
            if (pgo == null || e.Rb == null || !pgo.isActiveAndEnabled || pgo.dead)
            {
                why = "gone";
                return false;
            }
            if (HeldByOtherThan(pgo, actor))
            {
                why = "held by another player";
                return false;
            }
            if (HeldByUnmodded(pgo))
            {
                why = "held by a player without NetworkSync";
                return false;
            }
            if (pgo.enemyInteractTimer > 0f)
            {
                why = "enemy interaction";
                return false;
            }
            if (!InstantInventory.HostPrepareTakeout(e))
            {
                why = "still kinematic (overridden)";
                return false;
            }
            HostSetOwner(e, actor, reason, null);
            return true;
        }

        // Carts may only go to a client while cart authority is on for it.
        private static bool TransferAllowed(Entry e, int actor, out string why)
        {
            // Impact forwarding must be ready for any transfer. Non-cart objects need nothing
            // more. For carts, the host checks its own cart readiness and the claimer's cart
            // setting, while a client checks whether cart claims are allowed.
            why = null;
            if (!ImpactForward.Ready)
            {
                why = "impact forwarding not ready";
                return false;
            }
            if (e.Pgo == null || !e.Pgo.isCart) return true;
            if (PhotonNetwork.IsMasterClient)
            {
                if (!CartGroups.Ready)
                {
                    why = "cart authority unavailable on the host (switched off after errors or patches missing)";
                    return false;
                }
                if (!CartGroups.ActorCartsOn(actor))
                {
                    why = "cart authority off for that player";
                    return false;
                }
                return true;
            }
            if (!CartGroups.ClaimCartsAllowed)
            {
                why = "cart authority off";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Refuses grants of missing, inactive, dead, recently reclaimed, enemy-touched or
        /// kinematic objects. It also refuses objects being deactivated or held by a player who
        /// cannot own.
        /// </summary>
        private static bool HostLocked(Entry e, out string why)
        {
            why = null;
            var pgo = e.Pgo;
            var rb = e.Rb;
            if (pgo == null || rb == null) { why = "gone"; return true; }
            if (!pgo.isActiveAndEnabled) { why = "inactive"; return true; }
            if (pgo.dead) { why = "dead"; return true; }
            var now = Time.unscaledTime;
            if (now < e.HostLockUntil) { why = "recently reclaimed"; return true; }
            if (pgo.enemyInteractTimer > 0f && pgo.playerGrabbing.Count == 0)
            {
                why = "enemy interaction";
                return true;
            }
            // A follower is kinematic only because of Follow, so its saved kinematic flag is
            // checked instead of the live one.
            var ownKinematic = e.Role == Role.Follow ? e.Saved && e.SavedKinematic : rb.isKinematic;
            if (ownKinematic) { why = "kinematic (deactivated/overridden/not spawned)"; return true; }
            if (pgo.timerAlterDeactivate > 0f) { why = "deactivated"; return true; }
            if (HeldByUnmodded(pgo)) { why = "held by a player without NetworkSync"; return true; }
            return false;
        }

        /// <summary>
        /// Denials to the master are skipped since the host grants itself directly. The triple
        /// carries the current owner and epoch, or the master and 0 when there is no entry, so the
        /// claimer can correct its view.
        /// </summary>
        private static void Deny(int actor, Entry e, int viewId)
        {
            if (actor == Session.MasterActor) return;
            NetStats.ClaimsDenied++;
            if (!DenyBatch.TryGetValue(actor, out var batch))
                DenyBatch[actor] = batch = new List<int>();
            batch.Add(viewId);
            batch.Add(e != null ? e.Owner : Session.MasterActor);
            batch.Add(e != null ? e.Epoch : 0);
        }

        /// <summary>Host-only: take an object back (release/left/silent/reclaim).</summary>
        public static void HostReclaim(PhysGrabObject pgo, string why)
        {
            // Ignored unless authority is on and this is the master; untracked objects are ignored
            // too.
            if (!Enabled() || !PhotonNetwork.IsMasterClient) return;
            var e = Find(pgo);
            if (e != null) HostReclaim(e, why);
        }

        public static void HostReclaim(Entry e, string why)
        {
            // Does nothing when the host already owns the object. Example: a reclaim for
            // "inactive" at t=20 blocks grants until t=21, while a "release" reclaim sets no lock.
            if (!PhotonNetwork.IsMasterClient || e.Owner == Session.MasterActor) return;
            // release/left/silent are expected handbacks and set no lock
            if (why != "release" && why != "left" && why != "silent")
            {
                e.HostLockUntil = Time.unscaledTime + HostReclaimLock;
                e.HostLockWhy = why;
            }
            HostSetOwner(e, Session.MasterActor, 0, why);
            if (Cfg.Verbose.Value)
            {
                Plugin.Log.LogInfo($"[auth] host reclaimed {(e.Pgo ? e.Pgo.name : "?")} ({e.ViewId}): {why}");
            }
        }

        /// <summary>Host-only: grant an object directly to an actor.</summary>
        public static void HostGrant(PhysGrabObject pgo, int actor, int reason)
        {
            // The object is registered first so it can be granted even if no one has touched it. A
            // grant to the master becomes a reclaim.
            if (!Enabled() || !PhotonNetwork.IsMasterClient) return;
            var e = Register(pgo);
            if (e == null) return;
            if (actor == Session.MasterActor)
            {
                HostReclaim(e, "grant-host");
                return;
            }
            TryGrant(e, actor, reason, out _);
        }

        // An enemy may go back to the host unless it is held or sits in a
        // cart owned by the enemy's own owner.
        public static bool EnemyReclaimAllowed(Entry e)
        {
            // A held enemy stays with its owner. An enemy outside any cart, or with cart authority
            // not ready, or in a cart owned by someone else, may go back.
            var p = e.Pgo;
            if (p == null || p.playerGrabbing.Count > 0) return false;
            var det = p.impactDetector;
            if (det == null || !det.inCart) return true;
            var pc = det.currentCart;
            var cpgo = pc != null ? pc.physGrabObject : null;
            return !CartGroups.Ready || cpgo == null || Auth.OwnerOf(cpgo) != e.Owner;
        }

        private static void OnPlayerLeft(int actor)
        {
            // Every object the leaving actor owned is reclaimed, and the owner batch is sent at
            // once.
            if (!PhotonNetwork.IsMasterClient || !Enabled()) return;
            for (var i = 0; i < Tracked.Count; i++)
            {
                var e = Tracked[i];
                if (e.Owner == actor)
                {
                    try { HostReclaim(e, "left"); }
                    catch (Exception ex) { Safe.Report(Auth.Area, ex); }
                }
            }
            FlushOwners();
        }

        /// <summary>
        /// A joiner gets the client-owned part of the table. Objects missing from it keep their
        /// default owner, the master.
        /// </summary>
        private static void OnPlayerJoined(int actor)
        {
            if (!PhotonNetwork.IsMasterClient || !Enabled()) return;
            SendTable(actor);
        }

        /// <summary>
        /// The owner table is resent when a modded remote player's properties change, for example
        /// when its authority value arrives late.
        /// </summary>
        private static void OnPlayerPropsChanged(int actor)
        {
            try
            {
                if (!PhotonNetwork.IsMasterClient || !Enabled() ||
                    actor == Session.LocalActor || !Session.HasMod(actor)) return;
                // a late property change: resend the owner table
                SendTable(actor);
            }
            catch (Exception e) { Safe.Report(Auth.Area, e); }
        }

        /// <summary>
        /// Only client-owned entries are sent, in chunks of 900 ints. Example: 700 client-owned
        /// objects give 2100 ints sent as 900, 900 and 300. Nothing is sent when the host owns
        /// everything.
        /// </summary>
        private static void SendTable(int actor)
        {
            var owned = new List<int>();
            var master = Session.MasterActor;
            for (var i = 0; i < Tracked.Count; i++)
            {
                var e = Tracked[i];
                if (e.Owner != master)
                {
                    owned.Add(e.ViewId);
                    owned.Add(e.Owner);
                    owned.Add(e.Epoch);
                }
            }
            if (owned.Count == 0) return;
            for (var i = 0; i < owned.Count; i += OwnerChunk * 3)
            {
                var n = Math.Min(OwnerChunk * 3, owned.Count - i);
                var msg = new int[n];
                owned.CopyTo(i, msg, 0, n);
                Bus.ToActorReliable(actor, Proto.EvTable, msg);
            }
        }

        // client: resolve owner states that were parked before their objects existed
        private static void ApplyPendingOwners()
        {
            // The keys are copied first because Resolve registers objects and Register removes
            // their keys from PendingOwners during the loop.
            if (PendingOwners.Count == 0 || !Enabled() || PhotonNetwork.IsMasterClient) return;
            var keys = new List<int>(PendingOwners.Keys);
            for (var i = 0; i < keys.Count; i++)
            {
                try { Resolve(keys[i]); }
                catch (Exception e) { Safe.Report(Auth.Area, e); }
            }
        }

        // Client: the player asked for this object to be simulated here.
        public static void RequestClaim(PhysGrabObject pgo, int reason)
        {
            // On the host, a claim is granted directly to itself through TryGrant. A client
            // simulates optimistically only for grab claims; other reasons wait for the grant.
            if (!Enabled()) return;
            var e = Register(pgo);
            if (e == null) return;
            if (PhotonNetwork.IsMasterClient)
            {
                if (e.Owner != Session.LocalActor) TryGrant(e, Session.LocalActor, reason, out _);
                return;
            }
            ClientClaim(e, reason, optimisticAllowed: reason == Proto.ReasonGrab);
        }

        /// <summary>
        /// Body-grab claim; optimistic only while the host owns the object or
        /// our own release is still pending, and nobody holds it.
        /// </summary>
        public static bool RequestBodyClaim(PhysGrabObject pgo, bool optimistic)
        {
            // Example: for an unheld host-owned object the claim goes optimistic. For an object
            // held by someone, or owned by another client, only the message is queued.
            if (!Enabled() || PhotonNetwork.IsMasterClient) return false;
            var e = Register(pgo);
            if (e == null) return false;
            var self = Session.LocalActor;
            var hostOwnsOrReleasing = e.Owner == Session.MasterActor ||
                             (e.Owner == self && e.ReleaseSent);
            return ClientClaim(e, Proto.ReasonContact, optimistic && hostOwnsOrReleasing &&
                               pgo.playerGrabbing.Count == 0);
        }

        /// <summary>
        /// Only unheld, host-owned objects without a pending claim qualify. The return value tells
        /// whether the optimistic simulation actually started.
        /// </summary>
        internal static bool RequestContactClaim(Entry e)
        {
            if (!Enabled() || PhotonNetwork.IsMasterClient || e == null || e.Pgo == null)
                return false;
            var pgo = e.Pgo;
            if (e.Owner != Session.MasterActor || e.PendingLocal ||
                pgo.playerGrabbing.Count > 0) return false;
            ClientClaim(e, Proto.ReasonContact, optimisticAllowed: true);
            return e.PendingLocal;
        }

        // Client: claim an object for an inventory takeout (or stash).
        internal static bool RequestTakeoutClaim(PhysGrabObject pgo, bool stash = false)
        {
            // Unlike ClientClaim, a takeout ignores MinClaimInterval and always starts a pending
            // claim. It returns false when the claim batch is full. A non-stash takeout needs an
            // item kind at least Item, and carts are excluded.
            if (!Enabled() || PhotonNetwork.IsMasterClient || pgo == null || !MasterAuthOn()) return false;
            var e = Register(pgo);
            if (e == null || e.CargoOnly || !SpecialItems.FeatureLive(e.Kind)) return false;
            if (!stash && e.Kind < EligKind.Item) return false;
            if (pgo.isCart) return false;
            if (!pgo.isActiveAndEnabled || pgo.dead) return false;
            var self = Session.LocalActor;
            var master = Session.MasterActor;
            // Already ours or pending: the object is just unhidden, and the call succeeds if it is
            // simulated here.
            if (e.PendingLocal || (e.Owner == self && !e.ReleaseSent))
            {
                e.InvHidden = false;
                return e.Role == Role.LocalSim;
            }
            if ((e.Owner != self && e.Owner != master) || !TransferAllowed(e, self, out _))
                return false;
            if (ClaimBatch.Count >= MaxClaimPairs * 2) return false;
            var now = Time.unscaledTime;
            ClaimBatch.Add(e.ViewId);
            ClaimBatch.Add(Proto.ReasonInventory);
            e.LastClaimTime = now;
            NetStats.ClaimsSent++;
            e.ReleaseSent = false;
            e.InvHidden = false;
            e.PendingSince = now;
            e.PendingLocal = true;
            Recount();
            Reconcile(e);
            if (e.Role != Role.LocalSim) return false;
            return true;
        }

        // The object is being hidden locally: remember its pose and hand it
        // back frozen.
        internal static void OnLocalHide(PhysGrabObject pgo)
        {
            // Only for objects we own or are claiming. Ownership handed back with zero velocity at
            // the saved pose, unless a release is already out or the claim is still pending.
            if (!Enabled() || PhotonNetwork.IsMasterClient) return;
            var e = Find(pgo);
            if (e == null || e.Rb == null || e.InvHidden) return;
            var self = Session.LocalActor;
            if (!e.PendingLocal && e.Owner != self) return;
            e.InvHidden = true;
            e.InvPos = e.Rb.position;
            e.InvRot = e.Rb.rotation;
            InstantInventory.HideHandbacks++;
            if (!e.PendingLocal && !e.ReleaseSent) QueueRelease(e, frozen: true);
        }

        // Queues the claim and, unless it stays non-optimistic, starts
        // simulating the object right away as a pending claim.
        private static bool ClientClaim(Entry e, int reason, bool optimisticAllowed)
        {
            // Returns true when the claim was counted as sent, even if it stays non-optimistic. It
            // rejects cargo-only objects for non-cart reasons, objects already owned without a
            // pending release, and objects the host reports as kinematic.
            if (!MasterAuthOn()) return false;
            if (e.CargoOnly && reason != Proto.ReasonCart) return false;
            if (!SpecialItems.ClientMayClaim(e, reason)) return false;
            var pgo = e.Pgo;
            if (pgo == null || !pgo.isActiveAndEnabled || pgo.dead) return false;
            var self = Session.LocalActor;
            var master = Session.MasterActor;
            if (e.Owner == self && !e.PendingLocal && !e.ReleaseSent) return false;
            if (e.Owner == master && HostRealKinematic(e)) return false;
            if (!TransferAllowed(e, self, out _)) return false;
            var now = Time.unscaledTime;
            // Example: claims at t=5.00 and t=5.15 are 0.15 apart, so the second is dropped.
            if (now - e.LastClaimTime < MinClaimInterval) return false;
            e.LastClaimTime = now;
            // LastClaimTime is stamped before the cart check, so a refused cart claim also counts
            // toward the interval.
            if (pgo.isCart && !CartGroups.ClientMayClaimCart(e)) return false;
            if (ClaimBatch.Count < MaxClaimPairs * 2)
            {
                ClaimBatch.Add(e.ViewId);
                ClaimBatch.Add(reason);
                if (reason == Proto.ReasonGrab) e.GrabClaimTime = now;
            }
            NetStats.ClaimsSent++;
            e.ReleaseSent = false;
            // optimistic transition only when allowed and no other owner holds it
            if (!(optimisticAllowed &&
                  (e.Owner == master || e.Owner == self || !ActorHolds(pgo, e.Owner))))
                return true;
            e.PendingSince = now;
            if (!e.PendingLocal)
            {
                e.PendingLocal = true;
                Recount();
                Reconcile(e);
                // A cart that starts simulating here carries its current riders straight away.
                if (pgo.isCart && e.Role == Role.LocalSim) StartCarry(e);
            }
            return true;
        }

        /// <summary>The owner let go: queue the release back to the host.</summary>
        public static void ReleaseNow(PhysGrabObject pgo)
        {
            // Only a confirmed owner with no release already out sends one; pending claims and
            // other owners are ignored.
            if (!Enabled() || PhotonNetwork.IsMasterClient) return;
            var e = Find(pgo);
            if (e == null || e.Owner != Session.LocalActor || e.PendingLocal || e.ReleaseSent) return;
            QueueRelease(e);
        }

        /// <summary>
        /// Snapshots the body's state into the release buffers. A frozen release zeroes velocity
        /// and uses the hide pose when hidden. Marking ReleaseSent stops ReleasePolicy from
        /// queueing again until the host answers or 3 s pass.
        /// </summary>
        private static void QueueRelease(Entry e, bool frozen = false)
        {
            var rb = e.Rb;
            if (rb == null) return;
            var pos = rb.position;
            var vel = rb.isKinematic ? Vector3.zero : rb.linearVelocity;
            var ang = rb.isKinematic ? Vector3.zero : rb.angularVelocity;
            var rot = rb.rotation;
            if (frozen && e.InvHidden)
            {
                pos = e.InvPos;
                rot = e.InvRot;
            }
            if (frozen)
            {
                vel = Vector3.zero;
                ang = Vector3.zero;
            }
            ReleaseIds.Add(e.ViewId);
            ReleaseIds.Add(e.Epoch);
            ReleaseFloats.Add(pos.x);
            ReleaseFloats.Add(pos.y);
            ReleaseFloats.Add(pos.z);
            ReleaseFloats.Add(rot.x);
            ReleaseFloats.Add(rot.y);
            ReleaseFloats.Add(rot.z);
            ReleaseFloats.Add(rot.w);
            ReleaseFloats.Add(vel.x);
            ReleaseFloats.Add(vel.y);
            ReleaseFloats.Add(vel.z);
            ReleaseFloats.Add(ang.x);
            ReleaseFloats.Add(ang.y);
            ReleaseFloats.Add(ang.z);
            // Bit 0 tells the host to put the body to sleep. It is never set for a frozen release,
            // so the host wakes the body.
            ReleaseFlags.Add(!frozen && (rb.isKinematic || rb.IsSleeping())
                                     ? (byte)1 : (byte)0);
            e.ReleaseSent = true;
            e.ReleaseSentTime = Time.unscaledTime;
            e.WasGranted = false;
            NetStats.ReleasesSent++;
        }

        // ---- message handlers --------------------------------------------

        private static void OnClaimMsg(int sender, object data)
        {
            // Messages to the host are pairs (view id, reason). Replies to a client are denial
            // triples with the same event code, so the two branches check different shapes.
            try
            {
                if (!(data is int[] arr))
                {
                    NetStats.BadPayloads++;
                    return;
                }
                if (PhotonNetwork.IsMasterClient)
                {
                    if (sender == Session.LocalActor) return;
                    if (!Enabled()) return;
                    // Example: seven ints or more than 128 ints count as a bad payload, and the
                    // whole message is dropped.
                    if (arr.Length % 2 != 0 || arr.Length > MaxClaimPairs * 2)
                    {
                        NetStats.BadPayloads++;
                        return;
                    }
                    // Claims from a sender without the mod are denied one by one, so that client
                    // still learns the current owner.
                    var senderMod = Session.HasMod(sender);
                    for (var i = 0; i < arr.Length; i += 2)
                    {
                        var viewId = arr[i];
                        var reason = arr[i + 1];
                        if (!senderMod)
                        {
                            Deny(sender, FindTracked(viewId), viewId);
                            continue;
                        }
                        var e = Resolve(viewId);
                        if (e == null) { Deny(sender, null, viewId); continue; }
                        if (!TryGrant(e, sender, reason, out var why))
                        {
                            Deny(sender, e, viewId);
                            if (Cfg.Verbose.Value)
                                Plugin.Log.LogInfo($"[auth] denied {e.Pgo?.name} ({viewId}) to actor {sender}: {why}");
                        }
                    }
                    return;
                }
                // non-master: denials from the host carry the current owner
                if (sender != Session.MasterActor || !Enabled()) return;
                if (arr.Length % 3 != 0 || arr.Length > MaxClaimPairs * 3)
                {
                    NetStats.BadPayloads++;
                    return;
                }
                for (var i = 0; i < arr.Length; i += 3)
                {
                    var e = FindTracked(arr[i]);
                    if (e == null) continue;
                    NetStats.ClaimsDenied++;
                    e.PendingLocal = false;
                    e.GrabClaimTime = e.LateThrowTime = -100f;
                    if (arr[i + 2] >= e.Epoch) ApplyOwner(e, arr[i + 1], arr[i + 2]);
                    else { Recount(); Reconcile(e); }
                }
            }
            catch (Exception e) { Safe.Report(Auth.Area, e); }
        }

        /// <summary>
        /// Handles both owner batches and full tables. Before the session is active, states are
        /// only parked; nothing is resolved or simulated. A message counts as bad if it does not
        /// come from the master or is not a whole number of triples up to 4096.
        /// </summary>
        private static void OnOwnerMsg(int sender, object data)
        {
            try
            {
                if (PhotonNetwork.IsMasterClient) return;
                // before the session is active, owner states can still be parked
                var early = !Enabled() && CanParkEarly(sender);
                if (!early && !Enabled()) return;
                if (sender != Session.MasterActor)
                {
                    NetStats.BadPayloads++; // tables only ever come from the host
                    return;
                }
                if (!(data is int[] arr) || arr.Length % 3 != 0 ||
                    arr.Length > MaxOwnerTriples * 3)
                {
                    NetStats.BadPayloads++;
                    return;
                }
                var self = Session.LocalActor;
                for (var i = 0; i < arr.Length; i += 3)
                {
                    var viewId = arr[i];
                    var owner = arr[i + 1];
                    var epoch = arr[i + 2];
                    var e = early ? null : Resolve(viewId);
                    // An object that cannot be resolved is parked, but only once the level is
                    // generated and the 4096 limit has room. A host-owned state removes any parked
                    // one, since host ownership is the default.
                    if (e == null)
                    {
                        if (owner == Session.MasterActor)
                            PendingOwners.Remove(viewId);
                        else if (LevelReady() && PendingOwners.Count < MaxOwnerTriples)
                            PendingOwners[viewId] = (owner, epoch);
                        continue;
                    }
                    // An update with an equal epoch is still applied; only older ones are dropped.
                    if (epoch < e.Epoch) { NetStats.StaleDropped++; continue; }
                    if (owner == self && e.Owner != self) NetStats.GrantsReceived++;
                    ApplyOwner(e, owner, epoch);
                }
            }
            catch (Exception e) { Safe.Report(Auth.Area, e); }
        }

        /// <summary>
        /// Accepts releases only from the owner recorded at exactly the same epoch, so a release
        /// that crossed a newer grant is rejected. The payload is int pairs, 13 floats per release
        /// and an optional flag byte per release.
        /// </summary>
        private static void OnReleaseMsg(int sender, object data)
        {
            try
            {
                if (!Enabled() || !PhotonNetwork.IsMasterClient) return;
                if (!(data is object[] a) || a.Length < 2 ||
                    !(a[0] is int[] ids) || !(a[1] is float[] f))
                {
                    NetStats.BadPayloads++;
                    return;
                }
                var n = ids.Length / 2;
                var flags = a.Length > 2 ? a[2] as byte[] : null;
                // Example: two releases need exactly 4 ints, 26 floats and, if present, 2 flag
                // bytes; any mismatch drops the whole message.
                if (n == 0 || ids.Length != n * 2 || n > MaxReleasesPerMsg ||
                    f.Length != n * 13 || (flags != null && flags.Length != n))
                {
                    NetStats.BadPayloads++;
                    return;
                }
                for (var i = 0; i < n; i++)
                {
                    var viewId = ids[2 * i];
                    var epoch = ids[2 * i + 1];
                    var e = FindTracked(viewId);
                    if (e == null || e.Owner != sender || e.Epoch != epoch ||
                        sender == Session.MasterActor)
                    {
                        NetStats.ReleasesRejected++;
                        continue;
                    }
                    // Ownership goes back first, which moves the entry from Follow to HostSim and
                    // restores a dynamic body. ApplyFinalState then writes the pose; a
                    // still-kinematic body is skipped.
                    HostSetOwner(e, Session.MasterActor, 0, "release");
                    ApplyFinalState(e, f, i * 13, flags != null && (flags[i] & 1) != 0);
                    NetStats.ReleasesApplied++;
                }
            }
            catch (Exception e) { Safe.Report(Auth.Area, e); }
        }

        /// <summary>
        /// Rejects non-finite values, quaternions whose squared length is outside 0.81–1.21
        /// (magnitude 0.9–1.1), and positions farther than 10000 from the origin. Speeds of 1000 or
        /// more are replaced with zero.
        /// </summary>
        private static void ApplyFinalState(Entry e, float[] f, int o, bool sleeping)
        {
            var rb = e.Rb;
            if (rb == null || e.Pgo == null) return;
            for (var k = 0; k < 13; k++)
            {
                if (float.IsNaN(f[o + k]) || float.IsInfinity(f[o + k])) return;
            }
            var pos = new Vector3(f[o], f[o + 1], f[o + 2]);
            var rot = new Quaternion(f[o + 3], f[o + 4], f[o + 5], f[o + 6]);
            var qn = rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w;
            if (qn < 0.81f || qn > 1.21f || pos.sqrMagnitude > 100000000f) return;
            rot = Normalize(rot);
            var vel = new Vector3(f[o + 7], f[o + 8], f[o + 9]);
            var ang = new Vector3(f[o + 10], f[o + 11], f[o + 12]);
            if (rb.isKinematic) return;
            rb.position = pos;
            rb.rotation = rot;
            e.Pgo.transform.SetPositionAndRotation(pos, rot);
            rb.linearVelocity = vel.sqrMagnitude < 1000000f ? vel : Vector3.zero;
            rb.angularVelocity = ang.sqrMagnitude < 1000000f ? ang : Vector3.zero;
            if (sleeping) rb.Sleep();
            else rb.WakeUp();
        }

        // ---- tick ---------------------------------------------------------

        private static void Tick()
        {
            // Order matters. The authority value is published first, then the enable edge is
            // handled, then the periodic sweep, then per-entry policy followed by Reconcile, then
            // held-object and owner streaming. Everything queued during the frame is flushed last.
            PublishAuthProp();
            var enabled = Enabled();
            // On the frame authority turns off, objects are handed back only if a session is live
            // in a room.
            if (wasEnabled && !enabled)
            {
                ResetAll("authority disabled", handBack: Session.Active && PhotonNetwork.InRoom);
            }
            wasEnabled = enabled;
            if (!enabled || Safe.IsDisabled(Auth.Area)) return;
            var master = PhotonNetwork.IsMasterClient;
            lastWasMaster = master;
            var now = Time.unscaledTime;
            try
            {
                StateStream.TickClock();
                // Dead entries, whose PhysGrabObject was destroyed, are swept every 5 seconds
                // rather than every frame.
                if (now >= nextSweep)
                {
                    nextSweep = now + 5f;
                    SweepDead();
                }
            }
            catch (Exception e) { Safe.Report(Auth.Area, e); }
            for (var i = 0; i < Tracked.Count; i++)
            {
                var e = Tracked[i];
                if (e.Pgo == null) continue;
                try
                {
                    if (master) HostTickEntry(e, now);
                    else ClientTickEntry(e, now);
                    Reconcile(e);
                }
                catch (Exception ex) { Safe.Report(Auth.Area, ex); }
            }
            try
            {
                HeldTick(master, now);
                StateStream.OwnerTick(Tracked, now);
            }
            catch (Exception e) { Safe.Report(Auth.Area, e); }
            FlushAll();
        }

        /// <summary>
        /// Skipped entirely while no object is client-owned, pending or carried. Carried riders are
        /// moved before followers are stepped.
        /// </summary>
        private static void FixedTick()
        {
            if (!Enabled() || Safe.IsDisabled(Auth.Area) || ActiveCount == 0)
            {
                NetStats.RenderDelayMs = 0f;
                return;
            }
            if (CarryList.Count > 0)
            {
                try { CarryFixed(); }
                catch (Exception e) { Safe.Report(CarryArea, e); }
            }
            try { StateStream.FollowFixed(Tracked); }
            catch (Exception e) { Safe.Report(Auth.Area, e); }
        }

        /// <summary>
        /// Reclaims a client-owned object when its owner left the room, has been silent more than
        /// 1.5 s, is inactive, or can no longer own it. It also reclaims cargo-only objects being
        /// held and any reason reported by special items; inventory reasons are waived during a
        /// takeout grace.
        /// </summary>
        private static void HostTickEntry(Entry e, float now)
        {
            var owner = e.Owner;
            if (owner == Session.MasterActor) return;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || room.GetPlayer(owner) == null)
            {
                HostReclaim(e, "left");
                return;
            }
            if (now - e.LastHeard > SilenceTimeout)
            {
                HostReclaim(e, "silent");
                return;
            }
            if (!e.Pgo.isActiveAndEnabled)
            {
                HostReclaim(e, "inactive");
                return;
            }
            // mod removed / authority off: the host simulates it
            if (!ActorCanOwn(owner))
            {
                HostReclaim(e, "owner authority off");
                return;
            }
            if (SpecialItems.CargoOnlyFor(e, owner) && e.Pgo.playerGrabbing.Count > 0)
            {
                HostReclaim(e, "held cargo-only");
                return;
            }
            var why = e.Kind >= EligKind.HandHeld ? SpecialItems.HostReclaimReason(e) : null;
            if (why == "inventory" && InstantInventory.HostTakeoutGrace(e)) why = null;
            if (why != null) HostReclaim(e, why);
        }

        private static void ClientTickEntry(Entry e, float now)
        {
            // A claim the host neither granted nor denied within 1.5 s lapses and the object
            // returns to its normal role.
            if (e.PendingLocal && now - e.PendingSince > PendingTimeout)
            {
                e.PendingLocal = false; // the host never granted / never answered
                NetStats.PendingTimeouts++;
                Recount();
                Reconcile(e);
            }
            if (e.ReleaseSent && now - e.ReleaseSentTime > 3f)
            {
                e.ReleaseSent = false; // unanswered for 3s: release may be sent again
            }
            if (e.Carrier != null)
            {
                var c = e.Carrier;
                // once the cart is really ours the carry ends shortly after
                if (c.Owner == Session.LocalActor && !c.PendingLocal &&
                    e.CarryUntil > now + CarryAfterGrant) e.CarryUntil = now + CarryAfterGrant;
                if (!CarryValid(e, now))
                {
                    Reconcile(e);
                    if (e.Carrier != null && e.Role != Role.Carried) EndCarry(e, e.Rb);
                }
            }
            if (e.Owner == Session.LocalActor && !e.PendingLocal)
            {
                ReleasePolicy(e, now);
                return;
            }
            // a follower whose owner went silent shows the host's view instead
            if (e.Role == Role.Follow && !e.StaleFollow && now - e.LastHeard > FollowSilence)
            {
                e.StaleFollow = true;
                if (Cfg.Verbose.Value)
                    Plugin.Log.LogInfo($"[auth] no state from actor {e.Owner} for {e.Pgo.name} ({e.ViewId}) in {now - e.LastHeard:0.0}s - showing the host's view until the next owner change");
                Reconcile(e); // Follow -> Vanilla
            }
        }

        // Decide whether ownership goes back to the host.
        private static void ReleasePolicy(Entry e, float now)
        {
            // Decides on each tick, for an owned object, whether to queue a release. Inactive
            // objects go back at once, hidden or deactivating ones go back frozen, and holding
            // resets every clock. A release in a foreign cart is handed back, and a vetoed release
            // resets the calm clock.
            if (e.ReleaseSent) return;
            var pgo = e.Pgo;
            var rb = e.Rb;
            if (rb == null) return;
            if (!pgo.isActiveAndEnabled)
            {
                QueueRelease(e);
                return;
            }
            // hidden or being deactivated: hand it back frozen at its pose
            if (e.InvHidden || pgo.timerAlterDeactivate > 0f && InstantInventory.HideHandbackLive)
            {
                if (!e.InvHidden)
                {
                    e.InvHidden = true;
                    e.InvPos = rb.position;
                    e.InvRot = rb.rotation;
                }
                QueueRelease(e, frozen: true);
                return;
            }
            if (pgo.grabbedLocal || HeldByLocal(pgo))
            {
                e.LetGoTime = -1f;
                e.CalmSince = -1f;
                e.ForeignCartSince = -1f;
                return;
            }
            if (e.LetGoTime < 0f) e.LetGoTime = now;
            if (CartGroups.InForeignCart(e, out var confirmed))
            {
                if (e.ForeignCartSince < 0f) e.ForeignCartSince = now;
                var foreign = now - e.ForeignCartSince;
                // Example: confirmed in another player's cart for 0.3 s releases now, while an
                // unconfirmed one waits until 1 s.
                if (pgo.playerGrabbing.Count == 0 && foreign >= ForeignCartMin &&
                    (confirmed || foreign >= ForeignCartMax))
                {
                    NetStats.ForeignCartReleases++;
                    QueueRelease(e);
                    return;
                }
            }
            else
            {
                e.ForeignCartSince = -1f;
            }
            if (Auth.ReleaseVetoed(e))
            {
                e.CalmSince = -1f;
                return;
            }
            var still = rb.isKinematic || rb.IsSleeping();
            var calm = still ||
                       (rb.linearVelocity.sqrMagnitude < CalmSpeedSqr &&
                        rb.angularVelocity.sqrMagnitude < CalmAngularSqr);
            if (calm) { if (e.CalmSince < 0f) e.CalmSince = now; }
            else e.CalmSince = -1f;
            var letGo = now - e.LetGoTime;
            var held = pgo.playerGrabbing.Count > 0;
            // Example: let go at t=10 and asleep at t=10.3 releases at once. A body still rolling
            // slowly releases after it has been calm for ReleaseSettleSeconds. A body that never
            // settles releases at t=18.
            if ((letGo > 0.25f && !held && (still || (e.CalmSince >= 0f &&
                    now - e.CalmSince >= Cfg.ReleaseSettleSeconds.Value))) ||
                letGo > HardCapAfterLetGo)
            {
                QueueRelease(e);
            }
        }

        // Objects we hold but do not own: keep claiming them once their
        // owner no longer holds them.
        private static void HeldTick(bool master, float now)
        {
            // Walks backwards because entries are removed during the loop. The host retries a
            // self-grant every 0.5 s once the owner has let go. A client re-claims a host-owned
            // object every 1.5 s, and one owned by another client every 0.5 s once that owner
            // stops holding it.
            var self = Session.LocalActor;
            for (var i = LocalHeld.Count - 1; i >= 0; i--)
            {
                var e = LocalHeld[i];
                var pgo = e.Pgo;
                if (pgo == null || !pgo.grabbedLocal || !e.Tracked) { LocalHeld.RemoveAt(i); continue; }
                if (e.PendingLocal || e.Owner == self) continue;
                if (master)
                {
                    if (!ActorHolds(pgo, e.Owner) && now - e.LastClaimTime > TakeoverRetry)
                    {
                        e.LastClaimTime = now;
                        TryGrant(e, self, Proto.ReasonGrab, out _);
                    }
                    continue;
                }
                if (e.Owner == Session.MasterActor)
                {
                    if (now - e.LastClaimTime > ReclaimRetryWhileHeld) ClientClaim(e, Proto.ReasonGrab, false);
                    continue;
                }
                if (!ActorHolds(pgo, e.Owner) && now - e.LastClaimTime > TakeoverRetry)
                {
                    ClientClaim(e, Proto.ReasonGrab, false);
                }
            }
        }

        private static void SweepDead()
        {
            // Walks backwards so Untrack's removals do not skip entries, then recounts once.
            for (var i = Tracked.Count - 1; i >= 0; i--)
            {
                var e = Tracked[i];
                if (e.Pgo == null)
                {
                    Untrack(e);
                    if (Auth.Get(e.ViewId) == e) Auth.Remove(e.ViewId);
                }
            }
            Recount();
        }

        private static void FlushAll()
        {
            // Claims go to the master only from clients; on the host the batch is just cleared,
            // since its claims are granted directly.
            try
            {
                FlushOwners();
                foreach (var kvp in DenyBatch)
                {
                    if (kvp.Value.Count == 0) continue;
                    Bus.ToActorReliable(kvp.Key, Proto.EvClaim, kvp.Value.ToArray());
                    kvp.Value.Clear();
                }
                if (ClaimBatch.Count > 0)
                {
                    if (!PhotonNetwork.IsMasterClient)
                        Bus.ToMaster(Proto.EvClaim, ClaimBatch.ToArray());
                    ClaimBatch.Clear();
                }
                FlushReleases();
            }
            catch (Exception e) { Safe.Report(Auth.Area, e); }
        }

        private static void FlushOwners()
        {
            // Only the host sends owner batches, in chunks of 900 ints. A client just clears the
            // batch.
            if (OwnerBatch.Count == 0) return;
            if (PhotonNetwork.IsMasterClient)
            {
                for (var i = 0; i < OwnerBatch.Count; i += OwnerChunk * 3)
                {
                    var n = Math.Min(OwnerChunk * 3, OwnerBatch.Count - i);
                    var msg = new int[n];
                    OwnerBatch.CopyTo(i, msg, 0, n);
                    Bus.ToOthersReliable(Proto.EvOwner, msg);
                }
            }
            OwnerBatch.Clear();
        }

        private static void FlushReleases()
        {
            // Example: 300 queued releases go out as two messages of 256 and 44. The host clears
            // the buffers without sending.
            if (ReleaseIds.Count == 0) return;
            if (!PhotonNetwork.IsMasterClient)
            {
                var n = ReleaseFlags.Count;
                for (var i = 0; i < n; i += MaxReleasesPerMsg)
                {
                    var k = Math.Min(MaxReleasesPerMsg, n - i);
                    var ids = new int[k * 2];
                    var floats = new float[k * 13];
                    var flags = new byte[k];
                    ReleaseIds.CopyTo(i * 2, ids, 0, k * 2);
                    ReleaseFloats.CopyTo(i * 13, floats, 0, k * 13);
                    ReleaseFlags.CopyTo(i, flags, 0, k);
                    Bus.ToMaster(Proto.EvRelease, new object[] { ids, floats, flags });
                }
            }
            ReleaseIds.Clear();
            ReleaseFloats.Clear();
            ReleaseFlags.Clear();
        }

        // ---- cross-system hooks (vanilla grab is the claim signal) --------

        public static void OnLocalGrabStart(PhysGrabObject pgo, PhysGrabber player)
        {
            // The local grab is the claim signal, and LetGoTime of -1 pauses ReleasePolicy while
            // held. A cargo-only object we own is released instead of claimed.
            if (!Enabled()) return;
            var e = Register(pgo);
            if (e == null) return;
            if (!LocalHeld.Contains(e)) LocalHeld.Add(e);
            e.LetGoTime = -1f;
            e.CalmSince = -1f;
            ContactClaims.OnLocalGrab(e);
            e.LateThrowTime = -100f;
            if (e.CargoOnly)
            {
                // a cargo-only object we own goes back to the host when grabbed
                if (!PhotonNetwork.IsMasterClient && e.Owner == Session.LocalActor &&
                    !e.PendingLocal && !e.ReleaseSent) QueueRelease(e);
                return;
            }
            RequestClaim(pgo, Proto.ReasonGrab);
            if (!PhotonNetwork.IsMasterClient)
            {
                // Our grabber is inserted into playerGrabbing when we simulate the object, and
                // remembered so OnLocalGrabEnd, RestoreAll or a rehome can take out exactly that
                // entry.
                if (e.PendingLocal || e.Owner == Session.LocalActor)
                {
                    // register our grabber so the object counts as held by us
                    if (!pgo.playerGrabbing.Contains(player))
                    {
                        pgo.playerGrabbing.Add(player);
                        e.LocalGrabberInserted = player;
                    }
                }
            }
        }

        public static void OnLocalGrabEnd(PhysGrabObject pgo, PhysGrabber player)
        {
            // The inserted grabber is removed before the enabled check so playerGrabbing is always
            // cleaned up. For an object we only claimed, the throw is recorded; otherwise it is
            // thrown locally and the let-go clock starts.
            var e = Find(pgo);
            if (e == null) return;
            LocalHeld.Remove(e);
            ContactClaims.OnLocalLetGo(e);
            if (e.LocalGrabberInserted != null)
            {
                pgo.playerGrabbing.Remove(e.LocalGrabberInserted);
                e.LocalGrabberInserted = null;
            }
            if (!Enabled() || PhotonNetwork.IsMasterClient) return;
            if (!e.PendingLocal && e.Owner != Session.LocalActor)
            {
                RecordLateThrow(e, player);
                return;
            }
            // we simulate it: throw like vanilla does on release
            var rb = pgo.rb;
            if (rb != null && !rb.isKinematic && player != null &&
                !ReferenceEquals(InstantInventory.NoThrow, pgo))
            {
                pgo.Throw(player);
                NetStats.LocalThrows++;
            }
            pgo.playerGrabbing.Remove(player);
            e.LetGoTime = Time.unscaledTime;
            e.CalmSince = -1f;
        }

        // A release shortly after a grab claim, before the grant arrived:
        // remember the throw so it can be applied once the object is ours.
        private static void RecordLateThrow(Entry e, PhysGrabber player)
        {
            // Only a let-go within 1.5 s of the grab claim is recorded. Example: a grab offset of
            // length 3 with forceMax 2 clamps to 2, and throwStrength 1 scales it by 1.5, giving a
            // stored speed of 3.
            var now = Time.unscaledTime;
            e.LateThrowTime = -100f;
            if (player == null || player.physGrabPoint == null ||
                now - e.GrabClaimTime > 1.5f) return;
            var vel = Vector3.ClampMagnitude(
                (player.physGrabPointPullerPosition - player.physGrabPoint.position),
                player.forceMax) * (0.5f + player.throwStrength);
            if (!Finite(vel)) return;
            e.LateThrow = vel;
            e.LateThrowTime = now;
        }

        // apply a remembered throw once the grant lands
        private static void ApplyLateThrow(Entry e, float now)
        {
            // Applied only within 0.5 s of the release, while simulated here, dynamic and not
            // grabbed again. Example: mass 0.4 gives max(0.6, 1) = 1, so the impulse equals the
            // stored vector; mass 2 multiplies it by 3.
            var at = e.LateThrowTime;
            e.LateThrowTime = -100f;
            if (at < 0f || now - at > LateThrowWindow) return;
            var rb = e.Rb;
            var pgo = e.Pgo;
            if (rb == null || pgo == null || e.Role != Role.LocalSim || rb.isKinematic ||
                pgo.grabbedLocal)
                return;
            rb.AddForce(e.LateThrow * Mathf.Max(rb.mass * 1.5f, 1f), ForceMode.Impulse);
            NetStats.LocalThrows++;
            if (Cfg.Verbose.Value)
                Plugin.Log.LogInfo($"[auth] late throw applied to {pgo.name} ({e.ViewId}), {now - at:0.00}s after release");
        }

        /// <summary>
        /// True when grabbedLocal is set or any grabber's view is ours, including the grabber this
        /// code inserted.
        /// </summary>
        private static bool HeldByLocal(PhysGrabObject pgo)
        {
            if (pgo == null) return false;
            if (pgo.grabbedLocal) return true;
            var list = pgo.playerGrabbing;
            for (var i = 0; i < list.Count; i++)
            {
                var g = list[i];
                if (g != null && g.photonView != null && g.photonView.IsMine) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches grabbers by the owner actor of their PhotonView; null grabbers are skipped.
        /// </summary>
        public static bool ActorHolds(PhysGrabObject pgo, int actor)
        {
            if (pgo == null) return false;
            var list = pgo.playerGrabbing;
            for (var i = 0; i < list.Count; i++)
            {
                var g = list[i];
                if (g != null && g.photonView != null && g.photonView.OwnerActorNr == actor) return true;
            }
            return false;
        }

        /// <summary>
        /// Any grabber owned by a different actor makes this true; the caller ensures pgo is not
        /// null.
        /// </summary>
        private static bool HeldByOtherThan(PhysGrabObject pgo, int actor)
        {
            var list = pgo.playerGrabbing;
            for (var i = 0; i < list.Count; i++)
            {
                var g = list[i];
                if (g != null && g.photonView != null && g.photonView.OwnerActorNr != actor) return true;
            }
            return false;
        }

        // A player without our mod can never own (the host simulates for him).
        private static bool HeldByUnmodded(PhysGrabObject pgo)
        {
            // Grabbers owned by the master do not count even though the host might lack the
            // property.
            var master = Session.MasterActor;
            var list = pgo.playerGrabbing;
            for (var i = 0; i < list.Count; i++)
            {
                var g = list[i];
                if (g == null || g.photonView == null) continue;
                var a = g.photonView.OwnerActorNr;
                if (a != master && !ActorCanOwn(a)) return true;
            }
            return false;
        }

        // "ss.auth" player property: 1 while hand authority is on, 0 otherwise
        private static int AuthProp(Player p)
        {
            // Reads the authority property as an int. A missing player, missing properties or a
            // non-int value reads as 0.
            if (p?.CustomProperties == null) return 0;
            if (p.CustomProperties.TryGetValue(Proto.PropAuth, out var v) && v is int i) return i;
            return 0;
        }

        public static bool MasterAuthOn() => AuthProp(PhotonNetwork.MasterClient) == 1;

        // before the session is active: park owner states but never simulate
        private static bool CanParkEarly(int sender) =>
            !Session.Active && !Broken && Cfg.HandAuthority.Value &&
            !Conflicts.BlockAuthority && !Safe.IsDisabled(Auth.Area) && PhotonNetwork.InRoom &&
            !PhotonNetwork.OfflineMode &&
            sender == Session.MasterActor && Session.HasMod(sender);

        /// <summary>
        /// An actor can own only while present in the room, running the mod and publishing
        /// authority as 1.
        /// </summary>
        public static bool ActorCanOwn(int actor)
        {
            var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            return p != null && Session.HasMod(p) && AuthProp(p) == 1;
        }

        private static bool LevelReady()
        {
            // The Unity bool operator makes a missing or destroyed generator count as ready.
            var g = LevelGenerator.Instance;
            return !g || g.Generated;
        }

        // the host reported this object as kinematic
        private static bool HostRealKinematic(Entry e)
        {
            // Judged from received transform data, and false until at least one packet has
            // arrived.
            var t = e.Ptv;
            return t != null && t.receivedAny && t.receivedRigidbodyKinematic;
        }

        // ---- setting publication ------------------------------------------

        private static Room publishedRoom;
        /// <summary>
        /// Remembers the last published room, actor and values, so properties are set again only
        /// when something changes, including a new room or actor number.
        /// </summary>
        private static int publishedActor = -1;
        private static int publishedValue = -1;
        private static int publishedCart = -1;
        private static int publishedFeat = -1;
        private static float nextPublish;

        private static void PublishAuthProp()
        {
            if (!PhotonNetwork.InRoom)
            {
                publishedRoom = null;
                return;
            }
            var lp = PhotonNetwork.LocalPlayer;
            var room = PhotonNetwork.CurrentRoom;
            if (lp == null || room == null) return;
            var master = PhotonNetwork.IsMasterClient;
            // The master publishes 1 whatever the config says, a client only when HandAuthority is
            // set. Cart and feature values are 0 whenever authority is 0.
            var auth = ((master || Cfg.HandAuthority.Value) && !Broken && !Safe.IsDisabled(Auth.Area) && !LabApi.ForceVanilla)
                ? 1
                : 0;
            var cart = auth == 1 && (master ? CartGroups.Ready : CartGroups.CartsAllowed) ? 1 : 0;
            var feat = auth == 1
                ? (master ? SpecialItems.ServeBits() : SpecialItems.LocalBits())
                : 0;
            if (ReferenceEquals(publishedRoom, room) && publishedActor == lp.ActorNumber &&
                publishedValue == auth && publishedCart == cart && publishedFeat == feat) return;
            var now = Time.unscaledTime;
            // Changes are sent at most once per second. A change within the second is picked up by
            // a later Tick.
            if (now < nextPublish) return;
            nextPublish = now + 1f;
            lp.SetCustomProperties(new Hashtable { { Proto.PropAuth, auth }, { Proto.PropCart, cart }, { Proto.PropFeatures, feat } });
            publishedRoom = room;
            publishedActor = lp.ActorNumber;
            publishedValue = auth;
            publishedCart = cart;
            publishedFeat = feat;
        }

        /// <summary>
        /// True only when the master publishes the cart property as the int 1.
        /// </summary>
        public static bool MasterCartsOn()
        {
            var m = PhotonNetwork.MasterClient;
            if (m?.CustomProperties == null) return false;
            return m.CustomProperties.TryGetValue(Proto.PropCart, out var v) && v is int i && i == 1;
        }

        // ---- small helpers -------------------------------------------------

        internal static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
            !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        /// <summary>
        /// A quaternion with near-zero length becomes identity instead of dividing by almost
        /// nothing.
        /// </summary>
        internal static Quaternion Normalize(Quaternion q)
        {
            var m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m > 0.000001f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }

        /// <summary>
        /// Plugs the core into the Runner under SysArea: Tick each frame, FixedTick each physics
        /// step, and statistics in LateTick.
        /// </summary>
        private sealed class Sys : ISystem
        {
            public string Area => SysArea;

            public void Tick() => AuthorityCore.Tick();

            public void FixedTick() => AuthorityCore.FixedTick();

            public void LateTick() => NetStats.Tick(Tracked);
        }
    }
}
