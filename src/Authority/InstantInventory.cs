using System; using System.Collections.Generic; using HarmonyLib;
using Photon.Pun; using Photon.Realtime; using UnityEngine;
using NetworkSync.Core; using NetworkSync.Net; using NetworkSync.Patches;

namespace NetworkSync.Authority {
    /// <summary>Predicts equipping and taking out inventory items on a guest while the host
    /// decides, and undoes the prediction when the host answers otherwise or not at all.</summary>
    internal static class InstantInventory {

        public const string Area = "inventory";

        // ---- one action in flight ---------------------------------------------
        private enum Op : byte { Equip, Takeout }

        private sealed class Pending {
            public ItemEquippable Item;
            public PhysGrabObject Pgo;
            public Op Op;
            public int Spot;
            public int OwnerId;
            public float Deadline;       // full answer wait
            public float ShortDeadline;
        }

        /// <summary>A prediction that was undone, remembered so a late answer from the host
        /// can still be applied.</summary>
        private sealed class Undone {
            public Op Op;
            public float Time;
        }

        private static readonly Dictionary<ItemEquippable, Pending> Pendings = new Dictionary<ItemEquippable, Pending>(RefEq<ItemEquippable>.I);
        /// <summary>
        /// Shared by UndoAll and Tick. Each clears it before and after use.
        /// </summary>
        private static readonly List<ItemEquippable> Scratch = new List<ItemEquippable>();

        // host side - when a peer last handed an item in
        private static readonly Dictionary<int, (int actor, float time)> HostUnequips = new Dictionary<int, (int, float)>();
        private static readonly List<int> ScratchIds = new List<int>();

        private static readonly List<Entry> Holding = new List<Entry>();

        private sealed class Ramp { public Entry E; public float Start; public bool Started; }
        private static readonly List<Ramp> Ramps = new List<Ramp>();

        private static readonly Dictionary<ItemEquippable, Undone> Undos = new Dictionary<ItemEquippable, Undone>(RefEq<ItemEquippable>.I);
        private static readonly List<ItemEquippable> UnequipNext = new List<ItemEquippable>();

        private const float TakeoutHold       = 0.1f;
        private const float TakeoutVeto       = 1f;
        private const float TakeoutGraceSeconds = 1f;
        private const float HostRecordAge     = 2f;
        private const float RampStart         = 0.2f;
        private const float RampMax           = 6f;
        private const float AnswerTimeout     = 10f;
        private const float UndoneMemory      = 10f;

        // ---- diagnostics -------------------------------------------------------
        public static int PredictedEquips, PredictedTakeouts, EchoesSwallowed, EchoMismatches,
                         Rollbacks, TakeoutClaims, TakeoutGrants, TakeoutDenied, HideHandbacks,
                         LocksCleared, LateEchoes;

        // ---- switches ----------------------------------------------------------
        /// <summary>False when the inventory patches could not be applied: the feature then
        /// stays off and everyone sees vanilla behaviour.</summary>
        private static int ready = -1;
        public static bool PatchesReady {
            get {
                // Checked once. -1 means not yet checked, and the result is cached for the
                // session.
                if (ready < 0) {
                    ready = InventoryPatches.AllApplied() ? 1 : 0;
                    if (ready == 0) Plugin.Log.LogWarning($"[{Area}] inventory patches missing (game update?) - Instant Inventory stays off.");
                }
                return ready == 1;
            }
        }
        private static bool Healthy => PatchesReady && !Safe.IsDisabled(Area);

        /// <summary>The bits this client serves to others, 0 when it must not.</summary>
        public static int LocalBits() =>
            Cfg.InstantInventory != null && Cfg.InstantInventory.Value && Healthy ? Proto.FeatInventory : 0;

        /// <summary>Host side: the bits the host serves, 0 when it cannot.</summary>
        public static int ServeBits() =>
            Healthy ? Proto.FeatInventory : 0;

        /// <summary>Whether the room's master serves instant inventory.</summary>
        public static bool MasterServes => (SpecialItems.MasterBits() & Proto.FeatInventory) != 0;
        /// <summary>True when this client predicts: switched on, patched, in a room, not the
        /// host - and the host serves the request.</summary>
        public static bool PredictLive =>
            Cfg.InstantInventory != null && Cfg.InstantInventory.Value && Healthy &&
            Session.Active && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && MasterServes;
        /// <summary>True when the host un-hides what a guest predicted.</summary>
        public static bool HideHandbackLive =>
            Cfg.InstantInventory != null && Cfg.InstantInventory.Value && !Safe.IsDisabled(Area);

        /// <summary>Forgets the predicted state kept on an entry.</summary>
        public static void ResetEntry(Entry e) {
            e.InvHidden = false;
            // -100 puts every timer in the past, so none of them is running.
            e.TakeoutUntil = e.HoldUntil = e.VetoUntil = -100f;
            e.HostLockWhy = null;
        }

        public static void Init() {
            if (inited) return;
            inited = true;
            Runner.Register(new Sys());
            Auth.ReleaseVetoes.Add(VetoRelease);
            Session.RoomLeft += Clear;
            // Clear runs after UndoAll, so the undo memory it just wrote is dropped too. Answers
            // still on the way from the old master are not treated as late echoes.
            Session.MasterSwitched += () => { UndoAll("master switched"); Clear(); };
            Safe.Disabled += OnAreaDisabled;
            NajRolesCargo.Init();
        }
        private static bool inited;

        private static void Clear() { Pendings.Clear(); HostUnequips.Clear(); Holding.Clear(); Ramps.Clear(); Undos.Clear(); UnequipNext.Clear(); }

        /// <summary>When the area is switched off, predicted equips still in flight are taken
        /// out of their slots at once.</summary>
        private static void OnAreaDisabled(string area) {
            if (area != Area) return;
            foreach (var kv in Pendings) {
                try {
                    var item = kv.Key;
                    // Only equips are reverted on switch-off. Predicted take-outs stay where they
                    // are.
                    if (item != null && kv.Value.Op == Op.Equip && item.equippedSpot != null) { item.equippedSpot.UnequipItem(); item.equippedSpot = null; }
                } catch (Exception ex) { Plugin.Log.LogWarning($"[{Area}] switch-off cleanup: {ex.Message}"); }
            }
            Clear();
        }

        /// <summary>The host has changed: every prediction in flight is undone.</summary>
        private static void UndoAll(string why) {
            if (Pendings.Count == 0) return;
            // The keys are copied first because Undo runs while entries are removed, which an open
            // enumeration of the dictionary would not allow.
            Scratch.Clear(); foreach (var k in Pendings.Keys) Scratch.Add(k);
            for (int i = 0; i < Scratch.Count; i++)
                if (Pendings.TryGetValue(Scratch[i], out var p)) { Pendings.Remove(Scratch[i]); Undo(p, why); }
            Scratch.Clear();
        }

        /// <summary>
        /// The ping is clamped to 0..2000 before doubling, so the result stays within 0..4 seconds.
        /// </summary>
        internal static float RoundTrip() => Mathf.Clamp(PhotonNetwork.GetPing(), 0, 2000) * 2f / 1000f;

        /// <summary>The short give-up deadline, scaled by the round trip.</summary>
        private static float Deadline(float now) => now + Mathf.Clamp(1f + 3f * RoundTrip(), 1.5f, 4f);

        // ====================================================================================
        // 1. Equip - a left click on a bag slot
        // ====================================================================================

        /// <summary>Applies the equip locally for an item still lying in the level, then waits
        /// for the host's answer.</summary>
        public static void OnLocalRequestEquip(ItemEquippable item, int spot, int ownerId) {
            if (item == null || !PredictLive || Pendings.ContainsKey(item)) return;

            var me = PhysGrabber.instance;
            if (me == null || me.photonView == null || me.photonView.ViewID != ownerId) return;
            if (item.currentState != ItemEquippable.ItemState.Idle || item.isEquipped) return;
            var inv = Inventory.instance;
            if (inv == null || spot < 0 || spot >= inv.GetAllSpots().Count) return;
            var sp = inv.GetSpotByIndex(spot);
            if (sp == null || sp.IsOccupied() || inv.IsItemEquipped(item)) return;
            if (NajRolesCargo.BlocksSlot(spot)) return; // a slot cargo holds, left to the host

            var pgo = PgoOf(item);
            if (pgo == null || pgo.photonView == null || item.photonView == null) return;

            // A new prediction replaces the memory of an earlier undo. Otherwise this prediction's
            // answer would be handled as a late echo.
            Undos.Remove(item);
            item.RPC_UpdateItemState(2, spot, ownerId, OwnerSigned(item));
            // The state call may not land the item in the requested slot. If it ended up equipped
            // elsewhere it is put back, and no pending entry is kept.
            if (item.currentState != ItemEquippable.ItemState.Equipped || !ReferenceEquals(item.equippedSpot, sp)) {
                if (item.currentState == ItemEquippable.ItemState.Equipped) UndoEquip(item, ownerId);
                return;
            }

            ReleaseLocalGrab(pgo, 0.5f);
            AuthorityCore.OnLocalHide(pgo);
            float now = Time.unscaledTime;
            // The short deadline is only checked for an equip into a slot that cargo blocks.
            // Otherwise the full 10 s wait applies.
            Pendings[item] = new Pending { Item = item, Pgo = pgo, Op = Op.Equip, Spot = spot, OwnerId = ownerId, Deadline = now + AnswerTimeout, ShortDeadline = Deadline(now) };
            PredictedEquips++;
            if (Cfg.Verbose.Value) Plugin.Log.LogInfo($"[{Area}] predicted equip of {pgo.name} into slot {spot + 1}");
        }

        /// <summary>Lets go of the item if it is the one we are holding, without a throw.</summary>
        internal static void ReleaseLocalGrab(PhysGrabObject pgo, float disable) {
            var g = PhysGrabber.instance;
            if (g == null || pgo == null || pgo.photonView == null || !g.grabbed || !ReferenceEquals(g.grabbedPhysGrabObject, pgo)) return;
            // NoThrow names the released object only during the release call. The finally clears
            // it even if the release throws.
            NoThrow = pgo;
            try { g.ReleaseObject(pgo.photonView.ViewID, disable); } finally { NoThrow = null; }
        }
        internal static PhysGrabObject NoThrow;

        /// <summary>Puts a locally applied equip back by applying the unequip state.</summary>
        private static void UndoEquip(ItemEquippable item, int ownerId) {
            item.RPC_UpdateItemState(3, -1, ownerId, OwnerSigned(item));
        }

        /// <summary>A message info signed by this client, for calling the item's RPC locally.</summary>
        private static PhotonMessageInfo OwnerSigned(ItemEquippable item) =>
            new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, item.photonView);
        private static PhysGrabObject PgoOf(ItemEquippable item) =>
            item.physGrabObject != null ? item.physGrabObject : item.GetComponent<PhysGrabObject>();

        // ====================================================================================
        // 2. Take out - dropping it, or a force grab lifting it
        // ====================================================================================

        public static void OnLocalPerformUnequip(ItemEquippable item, int requestingPlayerId) {
            if (item == null || !PredictLive || Pendings.ContainsKey(item)) return;

            var me = PhysGrabber.instance;
            if (me == null || me.photonView == null || me.photonView.ViewID != requestingPlayerId) return;
            var sp = item.equippedSpot;
            if (sp == null || item.currentState != ItemEquippable.ItemState.Unequipping) return;
            var pgo = PgoOf(item);
            var tv = pgo != null ? pgo.photonTransformView : null;
            if (pgo == null || tv == null || pgo.photonView == null || item.photonView == null) return;
            Vector3 forcedDropPos = item.teleportPosition;
            // A non-finite drop position is not predicted, and the host handles it.
            if (!AuthorityCore.Finite(forcedDropPos)) return;
            // The take-out is only predicted while the body is still kinematic, as it is while in
            // a slot.
            if (pgo.rb == null || !pgo.rb.isKinematic) return;

            Undos.Remove(item);
            int spot = sp.inventorySpotIndex;
            var cam = me.playerAvatar != null && me.playerAvatar.PlayerVisionTarget != null ? me.playerAvatar.PlayerVisionTarget.VisionTransform : null;
            Quaternion rot = cam != null ? Quaternion.LookRotation(cam.forward, Vector3.up) : pgo.transform.rotation;

            // The item is teleported before the unequip state is applied, so it appears at the
            // drop point, facing the camera's forward.
            tv.Teleport(forcedDropPos, rot);
            item.RPC_UpdateItemState(3, -1, requestingPlayerId, OwnerSigned(item));

            float now = Time.unscaledTime;
            if (AuthorityCore.RequestTakeoutClaim(pgo, false)) {
                var e = AuthorityCore.Find(pgo);
                if (e != null) {
                    TakeoutClaims++;
                    // For 0.1 s FixedTick zeroes the item's velocity. For 1 s VetoRelease holds
                    // off a release while nobody grabs it.
                    e.HoldUntil = now + TakeoutHold; e.VetoUntil = now + TakeoutVeto;
                    if (e.Rb != null && !e.Rb.isKinematic) { e.Rb.linearVelocity = Vector3.zero; e.Rb.angularVelocity = Vector3.zero; }
                    if (!Holding.Contains(e)) Holding.Add(e);
                    // The same mass call the ramp uses. The ramp takes over after RampStart.
                    pgo.OverrideMass(TakeoutHold, 1f);
                    var det = pgo.impactDetector;
                    if (det != null) { det.playerHitDisable = true; det.playerHitDisableTimer = 0.5f; }
                    Ramps.Add(new Ramp { E = e, Start = now });
                }
            }

            // Both deadlines are the full wait, so a take-out is never given up early.
            Pendings[item] = new Pending { Item = item, Pgo = pgo, Op = Op.Takeout, Spot = spot, OwnerId = requestingPlayerId, Deadline = now + AnswerTimeout, ShortDeadline = now + AnswerTimeout };
            PredictedTakeouts++;
            if (Cfg.Verbose.Value) Plugin.Log.LogInfo($"[{Area}] predicted take-out of {pgo.name} from slot {spot + 1}");
        }

        /// <summary>The host did not confirm the take-out: the item goes back into its slot,
        /// unless the slot has been filled meanwhile.</summary>
        private static void UndoTakeout(Pending p) {
            var item = p.Item;
            var inv = Inventory.instance;
            if (inv == null || p.Spot < 0 || p.Spot >= inv.GetAllSpots().Count) return;
            var sp = inv.GetSpotByIndex(p.Spot);
            // If the slot has been filled meanwhile, the item stays out. The undo is still
            // remembered by Undo.
            if (sp == null || sp.IsOccupied() || inv.IsItemEquipped(item)) return;
            // Lets go before re-equipping so a held item is not left in the hand.
            ReleaseLocalGrab(p.Pgo, RampStart);
            item.forceGrabTimer = 0f;
            item.RPC_UpdateItemState(2, p.Spot, p.OwnerId, OwnerSigned(item));
            AuthorityCore.OnLocalHide(p.Pgo);
        }

        // ====================================================================================
        // 3. The verdicts - swallowing a received state, and writing a claimed take-out down
        // ====================================================================================

        /// <summary>Runs before `RPC_UpdateItemState` applies a state. Returning false swallows
        /// exactly the state we predicted, from the master client. A different state from the
        /// master clears the prediction and is applied as usual.</summary>
        public static bool OnUpdateItemState(ItemEquippable item, int state, int spotIndex, int ownerId, PhotonMessageInfo info) {
            // The host never predicts. Guests let everything through when nothing is pending or
            // remembered.
            if ((Pendings.Count == 0 && Undos.Count == 0) || item == null || PhotonNetwork.IsMasterClient) return true;
            // Only states sent by the current master confirm or refute a prediction.
            if (info.Sender == null || info.Sender != PhotonNetwork.MasterClient) return true;

            if (!Pendings.TryGetValue(item, out var p)) {
                // After our own undo, the host's answer can still arrive.
                if (Undos.TryGetValue(item, out var u)) { Undos.Remove(item); LateEcho(item, u, state, spotIndex); }
                return true;
            }
            // Any answer from the host ends the prediction, matching or not. A mismatched answer
            // falls through and is applied as a normal state change.
            Pendings.Remove(item);

            // The echo is swallowed only if the item still sits equipped in the predicted slot. If
            // local state drifted, the host's state is applied instead.
            if (p.Op == Op.Equip && state == 2 && ownerId == p.OwnerId &&
                item.currentState == ItemEquippable.ItemState.Equipped && item.equippedSpot != null && item.equippedSpot.inventorySpotIndex == spotIndex) {
                EchoesSwallowed++;
                return false;
            }
            if (p.Op == Op.Takeout && state == 3 && ownerId == p.OwnerId && item.equippedSpot == null &&
                (item.currentState == ItemEquippable.ItemState.Unequipping || item.currentState == ItemEquippable.ItemState.Idle)) {
                // The swallowed call never runs, so the slot index and owner the host sent are
                // copied by hand. The unequip itself was already applied locally.
                item.inventorySpotIndex = spotIndex;
                item.ownerPlayerId = ownerId;
                EchoesSwallowed++;
                return false;
            }

            EchoMismatches++;
            // A refused equip is taken out of its slot before the host's state lands, so the slot
            // does not keep the item.
            if (p.Op == Op.Equip && item.equippedSpot != null) { item.equippedSpot.UnequipItem(); item.equippedSpot = null; }
            if (Cfg.Verbose.Value) Plugin.Log.LogInfo($"[{Area}] host answered {p.Op} of {item.name} with state {state} - applying the host's");
            return true;
        }

        private static void LateEcho(ItemEquippable item, Undone u, int state, int spotIndex) {
            LateEchoes++;
            // Only a late equip needs work here. Any other late state is applied as usual, because
            // the caller returns true.
            if (state != 2) return;
            var pgo = PgoOf(item);
            item.forceGrabTimer = 0f;
            ReleaseLocalGrab(pgo, 0.5f);
            // The slot reference is cleared so the host's equip can be applied fresh.
            if (item.equippedSpot != null) { item.equippedSpot.UnequipItem(); item.equippedSpot = null; }
            var inv = Inventory.instance;
            var sp = inv != null && spotIndex >= 0 && spotIndex < inv.GetAllSpots().Count ? inv.GetSpotByIndex(spotIndex) : null;
            // If the host's slot is taken locally, the item is queued for an unequip on the next
            // tick, after the host's equip has been applied.
            if (sp == null || sp.IsOccupied()) { if (!UnequipNext.Contains(item)) UnequipNext.Add(item); } // the slot is taken
            if (Cfg.Verbose.Value) Plugin.Log.LogInfo($"[{Area}] late host answer for {item.name} after an undo - applying the host's");
        }

        // ---- undoing ---------------------------------------------------------------

        private static void Undo(Pending p, string why) {
            var item = p.Item;
            if (item == null || p.Pgo == null) return;
            Rollbacks++;
            Plugin.Log.LogInfo($"[{Area}] {why} for {p.Op} of {p.Pgo.name} - undoing the prediction");
            try {
                if (p.Op == Op.Equip) { if (item.currentState == ItemEquippable.ItemState.Equipped) UndoEquip(item, p.OwnerId); }
                else UndoTakeout(p);
                // The undo is recorded even when UndoTakeout returned without changing anything,
                // so a late answer is still handled.
                Undos[item] = new Undone { Op = p.Op, Time = Time.unscaledTime };
            } catch (Exception ex) { Safe.Report(Area, ex); }
        }

        /// <summary>Host side: records which player handed an item in and when, for a
        /// non-forced unequip of an item that is unequipping.</summary>
        public static void OnHostCompleteUnequip(ItemEquippable item, bool isForceUnequip, PhotonMessageInfo info) {
            if (!PhotonNetwork.IsMasterClient || isForceUnequip || item == null || item.photonView == null || info.Sender == null) return;
            if (item.currentState != ItemEquippable.ItemState.Unequipping) return;
            // Keyed by the item's view id. A later handing-in overwrites an earlier one.
            HostUnequips[item.photonView.ViewID] = (info.Sender.ActorNumber, Time.unscaledTime);
        }

        /// <summary>Host gate for take-out requests and loose-item ownership grabs.
        /// The refusal reason when the host must deny, else null.</summary>
        public static string HostTakeoutRefusal(Entry e, int actor, bool cartGrab = false) {
            if (!Healthy) return "inventory patches unavailable on the host";
            if (!SpecialItems.ActorLive(e.Kind, actor)) return $"{SpecialItems.KindName(e.Kind)} off for that player";
            if (SpecialItems.CargoOnlyFor(e, actor)) return "cargo-only";
            // A cargo drop recorded for this player skips the remaining checks.
            if (NajRolesCargo.HostDroppedFor(e.ViewId, actor)) return null;
            if ((SpecialItems.ActorBits(actor) & Proto.FeatInventory) == 0) return "instant inventory off for that player";
            if (e.Kind < EligKind.Item) return "not an inventory item";
            if (e.Pgo && e.Pgo.isCart && !cartGrab) return "pocket cart (only its force grab claims it)";
            var iv = e.Equip;
            if (!iv) return "not an inventory item";
            // A take-out is granted only to the player who handed the item in, and only within 2 s
            // of that.
            if (!HostUnequips.TryGetValue(e.ViewId, out var rec) || rec.actor != actor || Time.unscaledTime - rec.time > HostRecordAge) return "no take-out by that player";
            if (iv.currentState == ItemEquippable.ItemState.Equipped || iv.currentState == ItemEquippable.ItemState.Equipping) return "equipped";
            return null;
        }

        /// <summary>Whether the force grab of a pocket cart by this player may be granted.</summary>
        public static bool HostPocketCartGrab(Entry e, int actor) {
            if (e.Pgo == null || !e.Pgo.isCart || !e.Equip || !Healthy) return false;
            if (SpecialItems.HostOnlyReason(e, false) != Area) return false;
            return HostUnequips.TryGetValue(e.ViewId, out var rec) && rec.actor == actor && Time.unscaledTime - rec.time <= HostRecordAge;
        }

        /// <summary>Prepares a granted take-out on the host. Refused while the body is
        /// kinematic or its deactivate timer runs. If a forced teleport was pending, the
        /// velocity is zeroed once.</summary>
        public static bool HostPrepareTakeout(Entry e) {
            var pgo = e.Pgo; var iv = e.Equip;
            if (pgo == null || e.Rb == null) return false;
            bool dropped = NajRolesCargo.HostDroppedFor(e.ViewId, -1);
            if (!iv && !dropped) return false;
            // Runs only for items not dropped by cargo.
            if (!dropped && pgo.timerAlterDeactivate != -123f) pgo.OverrideDeactivateReset();
            // Denied before any grab is taken, and counted.
            if (e.Rb.isKinematic || pgo.timerAlterDeactivate > 0f) { TakeoutDenied++; return false; } // refuse, no grab taken
            if (iv) {
                float forced = iv.teleportPositionForcedTimer;
                iv.teleportPositionForcedTimer = 0f;
                // The velocity is reset only if a forced teleport was still pending. The timer is
                // cleared either way.
                if (forced > 0f) e.Rb.linearVelocity = e.Rb.angularVelocity = Vector3.zero;
                e.TakeoutUntil = Time.unscaledTime + TakeoutGraceSeconds;
            }
            e.HostLockUntil = 0f; // a take-out always wins over an idle lock
            // Removing the record means one handing-in grants at most one take-out.
            HostUnequips.Remove(e.ViewId); NajRolesCargo.HostForget(e.ViewId); // consumed by its grant
            TakeoutGrants++;
            return true;
        }

        /// <summary>True while a granted take-out is within its grace time and the item is
        /// neither equipped nor waiting on a forced teleport.</summary>
        public static bool HostTakeoutGrace(Entry e) {
            if (Time.unscaledTime >= e.TakeoutUntil) return false;
            var iv = e.Equip;
            if (!iv) return false;
            return iv.currentState != ItemEquippable.ItemState.Equipped && iv.currentState != ItemEquippable.ItemState.Equipping && iv.teleportPositionForcedTimer <= 0f;
        }

        /// <summary>Clears the host's idle lock set for deactivation when the body is
        /// reactivated.</summary>
        public static void OnHostReactivate(PhysGrabObject pgo) {
            if (!Healthy || !PhotonNetwork.IsMasterClient) return;
            var e = AuthorityCore.Find(pgo);
            // Only a deactivate lock that is still running is cleared.
            if (e == null || e.HostLockWhy != "deactivate" || e.HostLockUntil <= Time.unscaledTime) return;
            e.HostLockUntil = 0f; e.HostLockWhy = null; LocksCleared++;
        }

        /// <summary>Holds off a release while a take-out's veto time runs and nobody grabs
        /// the item.</summary>
        private static bool VetoRelease(Entry e) {
            // Hidden entries are back in a slot and are not held.
            if (e.VetoUntil <= Time.unscaledTime || e.Pgo == null || e.InvHidden) return false;
            return e.Pgo.playerGrabbing.Count == 0;
        }

        // ====================================================================================
        // Timers
        // ====================================================================================

        private static void Tick() {
            float now = Time.unscaledTime;

            if (Pendings.Count > 0) {
                Scratch.Clear();
                foreach (var kv in Pendings) {
                    var p = kv.Value;
                    // Destroyed items are dropped without an undo, since there is nothing left to
                    // restore.
                    if (kv.Key == null || p.Pgo == null) Scratch.Add(kv.Key); // scene torn down mid-flight
                    else if (now >= p.Deadline || (now >= p.ShortDeadline && p.Op == Op.Equip && NajRolesCargo.BlocksSlot(p.Spot))) Scratch.Add(kv.Key);
                }
                for (int i = 0; i < Scratch.Count; i++)
                    if (Pendings.TryGetValue(Scratch[i], out var p)) {
                        Pendings.Remove(Scratch[i]);
                        // Same check as above. Entries found dead are skipped.
                        if (Scratch[i] == null || p.Pgo == null) continue;
                        Undo(p, "no answer from the host");
                    }
                Scratch.Clear();
            }
            if (Undos.Count > 0) {
                Scratch.Clear();
                // Late answers are only matched for 10 s after an undo, and destroyed keys are
                // dropped.
                foreach (var kv in Undos) if (kv.Key == null || now - kv.Value.Time > UndoneMemory) Scratch.Add(kv.Key);
                for (int i = 0; i < Scratch.Count; i++) Undos.Remove(Scratch[i]);
                Scratch.Clear();
            }

            // Each queued item is handled once and removed, whatever its state.
            for (int i = UnequipNext.Count - 1; i >= 0; i--) {
                var it = UnequipNext[i]; UnequipNext.RemoveAt(i);
                // The unequip is requested only for an item left equipped without a slot, which is
                // the state the host's late equip leaves when the slot was taken.
                if (it != null && it.currentState == ItemEquippable.ItemState.Equipped && it.equippedSpot == null) it.RequestUnequip();
            }

            if (HostUnequips.Count > 0) {
                ScratchIds.Clear();
                foreach (var kv in HostUnequips) if (now - kv.Value.time > HostRecordAge) ScratchIds.Add(kv.Key);
                for (int i = 0; i < ScratchIds.Count; i++) HostUnequips.Remove(ScratchIds[i]);
            }

            for (int i = Ramps.Count - 1; i >= 0; i--) {
                var r = Ramps[i]; var e = r.E; var pgo = e.Pgo; var rb = e.Rb;
                float elapsed = now - r.Start;
                // The ramp stops after 6 s, or as soon as this client no longer simulates the item
                // or it is hidden again.
                if (pgo == null || rb == null || elapsed > RampMax || e.Role != Role.LocalSim || e.InvHidden) Ramps.RemoveAt(i);
                else if (elapsed >= RampStart) {
                    // The ramp starts at 0.25 and adds 5 per second. Example: an original mass of
                    // 3 is reached (3 - 0.25) / 5 = 0.55 s after the ramp begins.
                    if (!r.Started) { r.Started = true; pgo.OverrideMass(0.25f, TakeoutHold); }
                    else if (rb.mass >= pgo.massOriginal) Ramps.RemoveAt(i);
                    else pgo.OverrideMass(rb.mass + 5f * Time.deltaTime, TakeoutHold);
                }
            }
        }

        /// <summary>Keeps taken-out items still until their hold time ends, while this
        /// client simulates them.</summary>
        private static void FixedTick() {
            if (Holding.Count == 0) return;
            float now = Time.unscaledTime;
            for (int i = Holding.Count - 1; i >= 0; i--) {
                var e = Holding[i]; var rb = e.Rb;
                if (rb == null || now >= e.HoldUntil || e.Role != Role.LocalSim) Holding.RemoveAt(i);
                else if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            }
        }

        private sealed class Sys : ISystem {
            public string Area => InstantInventory.Area;
            public void Tick() => InstantInventory.Tick();
            public void FixedTick() => InstantInventory.FixedTick();
            public void LateTick() { }
        }
    }
}
