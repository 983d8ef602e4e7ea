/*
 * Predicts on the local client the effect of Strongman cargo slot requests made by the roles
 * plugin, whose relay, cargo and stow types are reached only through reflection and Harmony
 * patches. Init registers a ticking system and tries the hook, and TryHook resolves every member
 * it needs before patching RequestCargoSlot, the state RPC and, if present, DropCargo. The request
 * prefix records the relay's sequence number; if the postfix sees it changed, PredictStow or
 * PredictTakeout writes the relay's slot array directly and queues a Pending entry. The host's
 * state RPC removes matching entries, while Tick undoes any that pass their deadline. The Pendings
 * list and HostDrops map are shared static state, emptied by Clear when the room is left, the
 * master switches or the area is disabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Authority
{
    // Instant stow/take-out for NajRoles' Strongman cargo relay (v0.4.3).
    //
    // NajRoles' RoleGameplayRelay keeps the Strongman cargo slots as
    // plain C# state (relay.cargoSlots[i] = { Item (PGO), ViewId (int), Weight, Price, Rotation }),
    // readable through reflection with no new network protocol. When the local player's
    // RequestCargoSlot goes out, its effect is predicted right away:
    //
    // - stow (a held object into a free slot that fits the Strongman's cargo tier and capacity):
    //   release the grab, hide the object with NajRoles' own StowedCargo component and put it
    //   into slot i on the relay.
    // - taking out: remove the slot, place the object in front of the player, claim + locally
    //   grab it.
    //
    // The host's NajCargoStateRPC settles each prediction; one the host never answers is undone
    // after a deadline.
    internal static class NajRolesCargo
    {
        public const string Area = "najcargo";
        private const string Guid = "com.najvlad.najroles";
        // Role id passed to RoleUpgradeSettings.Level for the Strongman cargo tier.
        private const string LoaderId = "NajRolesStrongmanLoader";
        /// <summary>
        /// Seconds a host drop record counts in HostDroppedFor; Tick prunes records older than
        /// this.
        /// </summary>
        private const float HostDropAge = 2f;

        public static int State { get; private set; }
        // 0 = not hooked yet, 1 = hooked, -1 = off.
        public static string StateText => State == 1 ? "hooked" : State == -1 ? absentWhy ?? "off" : "waiting";
        /// <summary>
        /// Checked in both the request prefix and the postfix, so turning prediction off between
        /// the two skips the prediction.
        /// </summary>
        public static bool Live
        {
            get { return State == 1 && !Core.Safe.IsDisabled(Area) && InstantInventory.PredictLive; }
        }

        // -- stats ------------------------------------------------------------------------------
        public static int Stows;
        public static int Takeouts;
        public static int Echoes;
        public static int Rollbacks;

        // -- reflection cache ---------------------------------------------------------------------
        private static string absentWhy;
        /// <summary>
        /// Failed hook attempts. Off reads it before incrementing, so a missing or unloaded plugin
        /// is retried every 5 s and only the sixth failed call, with tries already at 5, is final.
        /// </summary>
        private static int tries;
        private static float nextTry;
        private static bool inited;
        /// <summary>
        /// Resolved in TryHook; once State is 1 every one of these is non-null except fWalls, which
        /// PredictTakeout treats as optional.
        /// </summary>
        private static Type relayT;
        private static Type stowT;
        private static Type cargoT;
        private static FieldInfo fSlots;
        private static FieldInfo fSeq;
        private static FieldInfo fItem;
        private static FieldInfo fViewId;
        private static FieldInfo fRot;
        private static FieldInfo fWalls;
        private static MethodInfo mRequest;
        private static MethodInfo mStateRpc;
        private static MethodInfo mCandidate;
        private static MethodInfo mSize;
        private static MethodInfo mPrice;
        private static MethodInfo mNativeTaken;
        private static MethodInfo mSeated;
        private static MethodInfo mRemove;
        private static MethodInfo mLevel;
        private static MethodInfo mFitsSize;
        private static MethodInfo mFits;
        private static MethodInfo mStore;
        private static MethodInfo mRestore;
        private static PropertyInfo pWeight;
        private static PropertyInfo pCapacity;
        private static PropertyInfo pStored;
        private static ConstructorInfo cCargo;

        // -- pending predictions -------------------------------------------------------------------
        // Predictions whose StateRPC the host has not answered yet.
        private sealed class Pending
        {
            public Op Op;
            public object Relay; // MonoBehaviour (cached by identity only)
            public object Cargo; // NuageRoles.Roles.RoleGameplayRelay.Cargo
            public int Slot;
            public int ViewId;
            /// <summary>
            /// Undo works on this object; Tick skips the undo when Unity reports it destroyed.
            /// </summary>
            public PhysGrabObject Item;
            public float Deadline;
        }
        private enum Op : byte { Stow, Takeout }
        /// <summary>
        /// Holds at most one entry per relay, since RequestPostfix refuses a new prediction while
        /// one for the same relay is pending.
        /// </summary>
        private static readonly List<Pending> Pendings = new List<Pending>();
        // viewId -> (relay owner's actor, time) for cargo the host dropped.
        private static readonly Dictionary<int, (int, float)> HostDrops = new Dictionary<int, (int, float)>();

        // --------------------------- hook ---------------------------
        public static void Init()
        {
            // Makes Init idempotent, so the system is registered and the events subscribed only
            // once.
            if (inited) return;
            inited = true;
            Runner.Register(new Sys());
            // Pending predictions and recorded drops belong to the session or host they were made
            // under, so they are dropped when either changes.
            Net.Session.RoomLeft += Clear;
            Net.Session.MasterSwitched += Clear;
            Core.Safe.Disabled += area => { if (area == Area) Clear(); };
            // A non-final failure leaves State at 0, and Tick retries once nextTry passes.
            TryHook();
        }

        public static void Clear()
        {
            Pendings.Clear();
            HostDrops.Clear();
        }

        // True while a prediction on the local player's relay is pending, or when the relay's
        // slot is occupied.
        public static bool BlocksSlot(int slot)
        {
            // Before hooking, relayT and fSlots are still null.
            if (State != 1) return false;
            try
            {
                var local = PlayerAvatar.instance;
                var relay = local != null ? local.GetComponent(relayT) : null;
                if (relay == null) return false;
                // Any pending prediction on the local relay blocks every slot, not only the one
                // asked about.
                for (int i = 0; i < Pendings.Count; i++) if (ReferenceEquals(Pendings[i].Relay, relay)) return true;
                var slots = fSlots.GetValue(relay) as Array;
                // An out-of-range slot or a missing array counts as free.
                return slots != null && slot >= 0 && slot < slots.Length && slots.GetValue(slot) != null;
            }
            catch (Exception e) { Core.Safe.Report(Area, e); return false; }
        }

        // Whether the host dropped the cargo with this viewId within HostDropAge, from the relay of
        // the given actor (any actor when actor < 0).
        public static bool HostDroppedFor(int viewId, int actor)
        {
            if (!HostDrops.TryGetValue(viewId, out var d)) return false;
            // Example: a drop recorded at t=10 for actor 3 matches HostDroppedFor(vid, 3) at
            // t=11.5 but not at t=12.1; actor -1 matches any owner.
            return (actor < 0 || d.Item1 == actor) && Time.unscaledTime - d.Item2 <= HostDropAge;
        }

        public static void HostForget(int viewId) => HostDrops.Remove(viewId);

        private static void TryHook()
        {
            // Runs only from the waiting state; once hooked or switched off for good it does
            // nothing.
            if (State != 0) return;
            try
            {
                // A missing or not yet loaded plugin is final only after repeated tries, as it may
                // still finish loading.
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info)) { Off("NajRoles not installed", tries >= 5); return; }
                if (info.Instance == null) { Off("NajRoles not loaded yet", tries >= 5); return; }

                var asm = info.Instance.GetType().Assembly;
                relayT = asm.GetType("NuageRoles.Roles.RoleGameplayRelay");
                stowT = asm.GetType("NuageRoles.Roles.StowedCargo");
                var mechT = asm.GetType("NuageRoles.Roles.RoleMechanics");
                var upgT = asm.GetType("NuageRoles.RoleUpgradeSettings");
                cargoT = relayT != null ? AccessTools.Inner(relayT, "Cargo") : null;
                if (relayT == null || stowT == null || mechT == null || upgT == null || cargoT == null)
                { Off("NajRoles types changed", true); return; }

                fSlots = AccessTools.Field(relayT, "cargoSlots");
                fSeq = AccessTools.Field(relayT, "strongmanSequence");
                fItem = AccessTools.Field(cargoT, "Item");
                fViewId = AccessTools.Field(cargoT, "ViewId");
                fRot = AccessTools.Field(cargoT, "Rotation");
                fWalls = AccessTools.Field(relayT, "CargoWalls");
                // The argument list (item, viewId, weight, price, rotation) is what PredictStow
                // passes when it builds a cargo entry.
                cCargo = AccessTools.Constructor(cargoT, new[] { typeof(PhysGrabObject), typeof(int), typeof(float), typeof(int), typeof(Quaternion) });

                mRequest = AccessTools.Method(relayT, "RequestCargoSlot", new[] { typeof(int), typeof(PhysGrabObject) });
                mStateRpc = AccessTools.Method(relayT, "NajCargoStateRPC");
                mCandidate = AccessTools.Method(relayT, "IsCargoCandidate", new[] { typeof(PhysGrabObject) });
                mSize = AccessTools.Method(relayT, "CargoSize", new[] { typeof(PhysGrabObject) });
                mPrice = AccessTools.Method(relayT, "CargoPrice", new[] { typeof(PhysGrabObject) });
                mNativeTaken = AccessTools.Method(relayT, "NativeSlotTaken", new[] { typeof(int) });
                mSeated = AccessTools.Method(relayT, "HasSeatedPlayers", new[] { typeof(PhysGrabObject) });
                mRemove = AccessTools.Method(relayT, "RemoveCargoSlot", new[] { typeof(int) });
                pWeight = AccessTools.Property(relayT, "CargoWeight");
                pCapacity = AccessTools.Property(relayT, "CargoCapacity");
                mLevel = AccessTools.Method(upgT, "Level", new[] { typeof(PlayerAvatar), typeof(string) });
                mFitsSize = AccessTools.Method(mechT, "CanStoreCargoSize", new[] { typeof(int), typeof(int) });
                mFits = AccessTools.Method(mechT, "CargoFits", new[] { typeof(float), typeof(float), typeof(float) });
                mStore = AccessTools.Method(stowT, "Store", new[] { typeof(PhysGrabObject) });
                mRestore = AccessTools.Method(stowT, "Restore");
                pStored = AccessTools.Property(stowT, "Stored");

                // StatePrefix still checks for nine arguments itself before reading the message
                // info at index 8.
                if (fSlots == null || fSeq == null || fItem == null || fViewId == null || fRot == null
                    || cCargo == null || mRequest == null || mStateRpc == null || mCandidate == null || mSize == null
                    || mPrice == null || mNativeTaken == null || mSeated == null || mRemove == null || pWeight == null
                    || pCapacity == null || mLevel == null || mFitsSize == null || mFits == null || mStore == null
                    || mRestore == null || pStored == null || mStateRpc.GetParameters().Length < 8)
                { Off("NajRoles cargo code changed", true); return; }

                var harmony = Plugin.Harmony;
                // The prefix hands the sequence value to the postfix through Harmony's __state.
                harmony.Patch(mRequest, prefix: new HarmonyMethod(typeof(NajRolesCargo), nameof(RequestPrefix)),
                    postfix: new HarmonyMethod(typeof(NajRolesCargo), nameof(RequestPostfix)));
                harmony.Patch(mStateRpc, prefix: new HarmonyMethod(typeof(NajRolesCargo), nameof(StatePrefix)),
                    postfix: new HarmonyMethod(typeof(NajRolesCargo), nameof(StatePostfix)));
                // Optional: only used to record that the host dropped a cargo.
                var mDrop = AccessTools.Method(relayT, "DropCargo", new[] { typeof(int), typeof(bool) });
                // Without this patch HostDrops stays empty, so HostDroppedFor is always false.
                if (mDrop != null) harmony.Patch(mDrop, prefix: new HarmonyMethod(typeof(NajRolesCargo), nameof(DropPrefix)));
                else Plugin.Log.LogWarning("[najcargo] NajRoles DropCargo not found - a host can't grant instant cargo take-outs.");

                // Set only after every patch succeeded, so a half-applied hook never makes Live
                // true.
                State = 1;
                Plugin.Log.LogInfo("[najcargo] NajRoles Strongman cargo integration hooked.");
            }
            catch (Exception e)
            {
                // An exception during hooking is final; no retry follows.
                Off("NajRoles hook failed: " + e.Message, true);
                Core.Safe.Report(Area, e);
            }
        }

        /// <summary>
        /// Records the reason shown by StateText, counts the attempt and schedules the next try 5 s
        /// later; a final call switches the integration off for good.
        /// </summary>
        private static void Off(string why, bool final)
        {
            absentWhy = why;
            tries++;
            nextTry = Time.realtimeSinceStartup + 5f;
            if (final)
            {
                State = -1;
                // A missing plugin is switched off silently; every other final reason is logged as
                // a warning.
                if (why != "NajRoles not installed") Plugin.Log.LogWarning("[najcargo] " + why + " - instant Strongman cargo stays off.");
            }
        }

        // Runs before DropCargo(i, local), so cargoSlots[i] still holds the dropped cargo's viewId.
        private static void DropPrefix(object __instance, int __0, bool __1)
        {
            // Records only when the drop is local (__1) and this client is the master.
            if (!__1 || !PhotonNetwork.IsMasterClient || Core.Safe.IsDisabled(Area)) return;
            try
            {
                if (!(fSlots.GetValue(__instance) is Array slots) || __0 < 0 || __0 >= slots.Length) return;
                var c = slots.GetValue(__0);
                if (c == null || !(__instance is Component relay)) return;
                var pv = relay.GetComponent<PhotonView>();
                if (pv == null || pv.Owner == null) return;
                var vid = (int)fViewId.GetValue(c);
                // Keyed by viewId, so a later drop of the same view overwrites the earlier owner
                // and time; view ids of 0 or below are skipped.
                if (vid > 0) HostDrops[vid] = (pv.Owner.ActorNumber, Time.unscaledTime);
            }
            catch (Exception e) { Core.Safe.Report(Area, e); }
        }

        // -------------------------------------------------------------------------------
        // Optimistic client-side prediction.
        //
        // RequestCargoSlot normally waits a host round trip before the slot and the grab agree.
        // Predict its effect right away; if strongmanSequence didn't change, the request never
        // went out and nothing is predicted.
        private static float lastGrabbed = -100f;
        /// <summary>
        /// Reused by Tick to collect expired keys, since a dictionary can't be changed while it is
        /// enumerated.
        /// </summary>
        private static readonly List<int> ScratchIds = new List<int>();
        private static void RequestPrefix(object __instance, out int __state)
        {
            // int.MinValue marks that no sequence was read, and the postfix then does nothing.
            __state = int.MinValue;
            if (!Live) return;
            try { __state = (int)fSeq.GetValue(__instance); } catch (Exception e) { Core.Safe.Report(Area, e); }
        }

        private static void RequestPostfix(object __instance, int __0, PhysGrabObject __1, int __state)
        {
            if (__state == int.MinValue || !Live) return;
            Core.Safe.Run(Area, () =>
            {
                if ((int)fSeq.GetValue(__instance) == __state) return; // request not sent
                var slots = fSlots.GetValue(__instance) as Array;
                if (slots == null || __0 < 0 || __0 >= slots.Length) return;
                var relay = __instance as Component;
                // Only requests on the local player's own relay are predicted.
                if (relay == null || relay.GetComponent<PlayerAvatar>() != PlayerAvatar.instance) return;
                for (int i = 0; i < Pendings.Count; i++) if (ReferenceEquals(Pendings[i].Relay, __instance)) return;

                // A null object asks for a take-out; a non-null one is the object to stow.
                if (__1 != null) PredictStow(__instance, slots, __0, __1);
                else PredictTakeout(__instance, slots, __0);
            });
        }

        private static void PredictStow(object relay, Array slots, int slot, PhysGrabObject held)
        {
            var grabber = PhysGrabber.instance;
            var local = PlayerAvatar.instance;
            // The object must be the one the local grabber holds, held by nobody else, and the
            // target slot must be empty.
            if (grabber == null || local == null || !grabber.grabbed || !ReferenceEquals(grabber.grabbedPhysGrabObject, held)) return;
            if (held.photonView == null || held.playerGrabbing.Count > 1 || slots.GetValue(slot) != null) return;
            if (!(bool)mCandidate.Invoke(null, new object[] { held })) return;

            // An existing StowedCargo component is reused; one already storing the object means it
            // is stowed elsewhere.
            var existing = held.GetComponent(stowT);
            if (existing != null && (bool)pStored.GetValue(existing)) return;
            if ((bool)mNativeTaken.Invoke(relay, new[] { (object)slot })) return;
            if ((bool)mSeated.Invoke(null, new object[] { held })) return;

            // The Strongman tier limits the cargo size, and CargoFits compares current load plus
            // the item's original mass with the capacity.
            var tier = (int)mLevel.Invoke(null, new object[] { local, LoaderId });
            var size = (int)mSize.Invoke(null, new object[] { held });
            if (!(bool)mFitsSize.Invoke(null, new object[] { size, tier })) return;
            var weight = held.massOriginal;
            if (!(bool)mFits.Invoke(null, new object[] { (float)pWeight.GetValue(relay), weight, (float)pCapacity.GetValue(relay) })) return;

            int viewId = held.photonView.ViewID;
            // The cargo entry is built before the grab is released, so its rotation is the one the
            // object had in the hand.
            var cargo = cCargo.Invoke(new object[] { held, viewId, weight, (int)mPrice.Invoke(null, new object[] { held }), held.transform.rotation });
            InstantInventory.ReleaseLocalGrab(held, 0.15f);
            if (existing == null) existing = held.gameObject.AddComponent(stowT);
            mStore.Invoke(existing, new object[] { held });
            AuthorityCore.OnLocalHide(held);
            // Written straight into the relay's array, so the relay and BlocksSlot see the slot
            // taken before the host answers.
            slots.SetValue(cargo, slot);
            Pendings.Add(new Pending { Op = Op.Stow, Relay = relay, Cargo = cargo, Slot = slot, ViewId = viewId, Item = held, Deadline = Deadline() });
            Stows++;
            if (Core.Cfg.Verbose.Value) Plugin.Log.LogInfo($"[najcargo] predicted stow of {held.name} into slot {slot + 1}");
        }

        private static void PredictTakeout(object relay, Array slots, int slot)
        {
            var grabber = PhysGrabber.instance;
            var local = PlayerAvatar.instance;
            var c = slots.GetValue(slot);
            // A take-out needs empty hands and an occupied slot.
            if (grabber == null || local == null || c == null || grabber.grabbed) return;
            // Cooldown after holding: with a round trip of 0.2 and a grab last seen at t=5.0,
            // take-outs wait until t=5.5.
            if (Time.unscaledTime - lastGrabbed < 0.3f + InstantInventory.RoundTrip()) return;

            var viewId = (int)fViewId.GetValue(c);
            var obj = fItem.GetValue(c) as PhysGrabObject;
            // Falls back to a PhotonView lookup when the cargo keeps no object reference.
            if (obj == null && viewId > 0)
            {
                var view = PhotonView.Find(viewId);
                obj = view != null ? view.GetComponent<PhysGrabObject>() : null;
            }
            if (obj == null || obj.dead || obj.photonTransformView == null) return;

            var vision = local.PlayerVisionTarget != null ? local.PlayerVisionTarget.VisionTransform : null;
            if (vision == null) return;
            var origin = vision.position;
            var forward = vision.forward;

            var size = (int)mSize.Invoke(null, new object[] { obj });
            // Distance in front of the view by size: 3 or more gives 2.2, 2 gives 1.2, anything
            // else 0.6.
            float reach = size >= 3 ? 2.2f : size == 2 ? 1.2f : 0.6f;
            int walls = fWalls != null && fWalls.GetValue(null) is int w ? w : LayerMask.GetMask("Default", "StaticGrabObject");
            // A wall within reach plus 0.15 pulls the spot back to 0.17 short of it, never below
            // 0; size 2 with a wall at 0.9 places the object at 0.73.
            if (Physics.Raycast(origin, forward, out var hit, reach + 0.15f, walls, QueryTriggerInteraction.Ignore))
                reach = Mathf.Max(0f, hit.distance - 0.17f);
            var pos = origin + forward * reach;
            var rot = (Quaternion)fRot.GetValue(c);

            // The slot is emptied before the object is moved and grabbed, matching a finished
            // take-out.
            mRemove.Invoke(relay, new object[] { slot });
            obj.photonTransformView.Teleport(pos, rot);
            grabber.OverrideGrab(obj, 0.35f, false);
            if (AuthorityCore.RequestTakeoutClaim(obj, true))
            {
                var entry = AuthorityCore.Find(obj);
                if (entry != null) entry.VetoUntil = Time.unscaledTime + 1f;
            }
            // The original cargo entry is kept so Undo can put it back unchanged.
            Pendings.Add(new Pending { Op = Op.Takeout, Relay = relay, Cargo = c, Slot = slot, ViewId = viewId, Item = obj, Deadline = Deadline() });
            Takeouts++;
            if (Core.Cfg.Verbose.Value) Plugin.Log.LogInfo($"[najcargo] predicted take-out of {obj.name} from slot {slot + 1}");
        }

        /// <summary>
        /// Scales with the round trip and is clamped to 1.5-4 s: a round trip of 0.1 gives 1.5, 0.5
        /// gives 2.5, 2 gives 4.
        /// </summary>
        private static float Deadline() =>
            Time.unscaledTime + Mathf.Clamp(1f + 3f * InstantInventory.RoundTrip(), 1.5f, 4f);

        // -------------------------------------------------------------------------------
        // The host's StateRPC settles the pending prediction for its slot. A take-out the host
        // confirms skips the original RPC, as the local state already matches; anything else
        // lets the RPC run and overwrite the prediction. Stows are settled in the postfix.
        private static bool StatePrefix(object __instance, object[] __args)
        {
            // Without pending predictions the original RPC always runs untouched.
            if (Pendings.Count == 0) return true;
            return Core.Safe.Run(Area, () =>
            {
                // Only an RPC whose message info names the master as sender can settle a
                // prediction; anything else runs unchanged.
                if (__args == null || __args.Length < 9 || !(__args[8] is PhotonMessageInfo info) || info.Sender == null || !info.Sender.IsMasterClient) return true;
                int slot = (int)__args[0], viewId = (int)__args[1];
                bool remove = (bool)__args[2], agreement = (bool)__args[7];
                for (int i = 0; i < Pendings.Count; i++)
                {
                    var p = Pendings[i];
                    if (!ReferenceEquals(p.Relay, __instance) || p.Slot != slot || p.Op != Op.Takeout) continue;
                    Pendings.RemoveAt(i);
                    // Only when remove is false, the agreement flag is set and the viewId matches
                    // is the original skipped; any other answer for the slot drops the prediction
                    // and lets the RPC overwrite it.
                    if (!remove && agreement && viewId == p.ViewId) { Echoes++; return false; }
                    return true;
                }
                return true;
            }, true);
        }

        private static void StatePostfix(object __instance, object[] __args)
        {
            if (Pendings.Count == 0) return;
            Core.Safe.Run(Area, () =>
            {
                if (__args == null || __args.Length < 3) return;
                int slot = (int)__args[0], viewId = (int)__args[1];
                bool remove = (bool)__args[2];
                // Walks backwards because matches are removed inside the loop; every stow pending
                // for that relay and slot is cleared.
                for (int i = Pendings.Count - 1; i >= 0; i--)
                {
                    var p = Pendings[i];
                    if (!ReferenceEquals(p.Relay, __instance) || p.Slot != slot || p.Op != Op.Stow) continue;
                    Pendings.RemoveAt(i);
                    if (remove && viewId == p.ViewId) Echoes++;
                }
            });
        }

        // Each tick: retry the hook, forget old host drops and undo predictions the host never
        // answered before their deadline.
        public static void Tick(float now)
        {
            // Retries are spaced by nextTry and happen only while still waiting.
            if (State == 0 && Time.realtimeSinceStartup >= nextTry) TryHook();
            if (State != 1) return;

            if (HostDrops.Count > 0)
            {
                ScratchIds.Clear();
                foreach (var kv in HostDrops) if (now - kv.Value.Item2 > HostDropAge) ScratchIds.Add(kv.Key);
                for (int i = 0; i < ScratchIds.Count; i++) HostDrops.Remove(ScratchIds[i]);
            }
            var grabber = PhysGrabber.instance;
            // Refreshed every tick the grabber holds something, feeding the take-out cooldown in
            // PredictTakeout.
            if (grabber != null && grabber.grabbed) lastGrabbed = now;

            for (int i = Pendings.Count - 1; i >= 0; i--)
            {
                var p = Pendings[i];
                // A destroyed relay drops its prediction at once, without an undo.
                var relayObject = p.Relay as UnityEngine.Object;
                // The object cast catches a missing reference, Unity's overloaded comparison a
                // destroyed relay; a live relay before its deadline keeps waiting.
                if (now < p.Deadline && (object)relayObject != null && relayObject != null) continue;
                Pendings.RemoveAt(i);
                // A destroyed item leaves nothing to restore.
                if (p.Item == null) continue;
                if ((object)relayObject == null || relayObject == null) continue;
                Rollbacks++;
                Plugin.Log.LogInfo($"[najcargo] no answer from the host for the {p.Op} of {p.Item.name} - undoing it");
                Core.Safe.Run(Area, () => Undo(p));
            }
        }

        private static void Undo(Pending p)
        {
            var slots = fSlots.GetValue(p.Relay) as Array;
            if (slots == null) return;
            var obj = p.Item;
            var stowed = obj.GetComponent(stowT);
            var grabber = PhysGrabber.instance;
            if (p.Op == Op.Stow)
            {
                // Clears the slot only if it still holds the predicted entry, so cargo the relay
                // wrote since stays.
                if (ReferenceEquals(slots.GetValue(p.Slot), p.Cargo)) slots.SetValue(null, p.Slot);
                if (stowed != null) mRestore.Invoke(stowed, null);
                // Hands the object back only when the hands are free and the object is still
                // active and alive.
                if (grabber != null && !grabber.grabbed && obj.isActiveAndEnabled && !obj.dead) grabber.OverrideGrab(obj, 0.35f, false);
            }
            else
            {
                // A take-out is undone only while its slot is still empty.
                if (slots.GetValue(p.Slot) != null) return;
                InstantInventory.ReleaseLocalGrab(obj, 0.15f);
                slots.SetValue(p.Cargo, p.Slot);
                if (stowed == null) stowed = obj.gameObject.AddComponent(stowT);
                mStore.Invoke(stowed, new object[] { obj });
            }
        }

        /// <summary>
        /// Adapter that lets Runner drive Tick with unscaled time; the fixed and late ticks do
        /// nothing.
        /// </summary>
        private sealed class Sys : ISystem
        {
            public string Area => NajRolesCargo.Area;
            public void Tick() => NajRolesCargo.Tick(Time.unscaledTime);
            public void FixedTick() { }
            public void LateTick() { }
        }
    }
}
