using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using NetworkSync.Authority;
using NetworkSync.Core;
using NetworkSync.Net;

namespace NetworkSync.Patches
{
    // Host-owned physics authority. Every vanilla call is preserved -- only the
    // authority decision differs.
    internal static class ObjectPatches
    {
        // Returns the first missing critical patch -- method name, or a note that
        // the method itself is gone -- for the startup log line, else null.
        public static string MissingCritical()
        {
            // Only the first failure is returned. A second missing patch shows up once the first
            // is resolved.
            foreach (var (patchClass, target, method) in Critical)
            {
                MethodBase mb = AccessTools.Method(target, method);
                // A method that is gone is named separately from a method that exists but lacks
                // our patch.
                if (mb == null) return target.Name + "." + method + " (method not found)";
                HarmonyLib.Patches info = Harmony.GetPatchInfo(mb);
                if (info == null || !Has(info, patchClass)) return target.Name + "." + method;
            }
            return null;
        }

        /// <summary>
        /// Only these hooks are checked at startup. The timer, throw, throttle and reclaim hooks
        /// below are not listed, so a miss there is not reported.
        /// </summary>
        private static readonly (Type, Type, string)[] Critical =
        {
            (typeof(PgoManipulationGate), typeof(PhysGrabObject), "PhysicsGrabbingManipulation"),
            (typeof(PgoFixedUpdateGate), typeof(PhysGrabObject), "FixedUpdate"),
            (typeof(PgoClientVelocitySyncGate), typeof(PhysGrabObject), "ClientVelocitySync"),
            (typeof(PgoGrabStartedHook), typeof(PhysGrabObject), "GrabStarted"),
            (typeof(PgoGrabEndedHook), typeof(PhysGrabObject), "GrabEnded"),
            (typeof(PgoGrabPlayerAddDedupe), typeof(PhysGrabObject), "GrabPlayerAddRPC"),
            (typeof(PgoDestroyReclaim), typeof(PhysGrabObject), "DestroyPhysGrabObject"),
            (typeof(PgoOverrideDeactivateReclaim), typeof(PhysGrabObject), "OverrideDeactivate"),
            (typeof(PtvUpdateGate), typeof(PhotonTransformView), "Update"),
            (typeof(PtvSerializeGate), typeof(PhotonTransformView), "OnPhotonSerializeView"),
            (typeof(PtvTeleportReclaim), typeof(PhotonTransformView), "Teleport"),
            (typeof(LevelStartReset), typeof(LevelGenerator), "Start"),
            (typeof(PgoLifecycle), typeof(PhysGrabObject), "OnDestroy"),
        };

        /// <summary>
        /// All four patch kinds are searched because some critical hooks are transpiler-only
        /// (FixedUpdate) or rely on a finalizer.
        /// </summary>
        private static bool Has(HarmonyLib.Patches info, Type patchClass)
        {
            foreach (Patch p in info.Prefixes)
                if (p.PatchMethod.DeclaringType == patchClass) return true;
            foreach (Patch p in info.Postfixes)
                if (p.PatchMethod.DeclaringType == patchClass) return true;
            foreach (Patch p in info.Transpilers)
                if (p.PatchMethod.DeclaringType == patchClass) return true;
            foreach (Patch p in info.Finalizers)
                if (p.PatchMethod.DeclaringType == patchClass) return true;
            return false;
        }

        /// <summary>
        /// Object-authority errors are reported under the "auth" key.
        /// </summary>
        internal static void Report(Exception ex) => Safe.Report(Auth.Area, ex);

        // Replaces the first call to `original` with a call to `gate`, which takes
        // the instance: a ldarg.0 is put in front of it and inherits the call's
        // labels and exception blocks. Throws when no call is found; more than one
        // is logged and only the first is swapped.
        internal static IEnumerable<CodeInstruction> SwapFirstCall(IEnumerable<CodeInstruction> instructions,
            MethodInfo original, MethodInfo gate, string where)
        {
            // The stream is copied into a list so an instruction can be inserted in front of the
            // call.
            var list = new List<CodeInstruction>(instructions);
            int found = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (!list[i].Calls(original)) continue;
                found++;
                // Later matches are only counted, for the warning below, and left untouched.
                if (found > 1) continue;
                // The gate takes the instance while the original takes nothing. Pushing arg 0
                // (this) keeps the stack balanced, since both leave one bool. This assumes an
                // instance method.
                var load = new CodeInstruction(OpCodes.Ldarg_0);
                // Branches that targeted the call must now land on the load. Otherwise a jump
                // would skip the push and the gate would read a wrong stack.
                load.labels.AddRange(list[i].labels);
                load.blocks.AddRange(list[i].blocks);
                list[i].labels.Clear();
                list[i].blocks.Clear();
                // Call is forced because the gate is static.
                list[i].opcode = OpCodes.Call;
                list[i].operand = gate;
                list.Insert(i, load);
                // This steps past the swapped call, which the insert shifted one slot down.
                i++;
            }
            // Throwing from a transpiler makes Harmony reject the patch. That way the target is
            // never left running an unswapped predicate without a trace.
            if (found == 0)
                throw new InvalidOperationException(where + ": gate call not found (game updated?)");
            if (found > 1)
                Plugin.Log.LogWarning($"[auth] {where}: {found} gate calls found, only the first is swapped.");
            return list;
        }

        // Shared by PGO.FixedUpdate / PGO.OverrideTimersTick -- the first
        // IsMasterClientOrSingleplayer() call becomes the authority predicate.
        // Fails closed to the original predicate.
        internal static readonly MethodInfo IsMasterOrSingleplayer =
            AccessTools.Method(typeof(SemiFunc), "IsMasterClientOrSingleplayer");

        // True when this peer is the Master and the object's registry entry is
        // owned by another actor; e is the entry when one was found.
        internal static bool HostAndClientOwned(PhysGrabObject pgo, out Entry e)
        {
            // e stays null on every early return, so callers must test the bool before using it.
            e = null;
            // The cheap counters are tested first. With no client-owned entries, the registry is
            // never searched.
            if (AuthorityCore.ClientOwnedCount == 0 || !Auth.Enabled || !PhotonNetwork.IsMasterClient)
                return false;
            e = AuthorityCore.Find(pgo);
            // Entries owned by the Master actor are host-simulated and do not count as
            // client-owned.
            return e != null && e.Owner != Session.MasterActor;
        }
    }

    // === Simulate gates (PhysGrabObject.FixedUpdate / OverrideTimersTick) ===

    // Prefix/finalizer toggle -- restores the vanilla flag even if the
    // method body or a fellow postfix throws.
    [HarmonyPatch(typeof(PhysGrabObject), "PhysicsGrabbingManipulation")]
    internal static class PgoManipulationGate
    {
        [HarmonyPrefix]
        static void Prefix(PhysGrabObject __instance, out bool __state)
        {
            // The original flag is captured before any change, so the finalizer restores it even
            // when gating was skipped.
            __state = __instance.isMaster;
            if (AuthorityCore.ActiveCount == 0 || !Auth.Enabled) return;
            // If IsLocalSim throws, isMaster keeps its vanilla value for this call.
            try { __instance.isMaster = Auth.IsLocalSim(__instance); }
            catch (Exception ex) { ObjectPatches.Report(ex); }
        }

        [HarmonyFinalizer]
        static void Finalizer(PhysGrabObject __instance, bool __state)
        {
            // Finalizers run even when the body or a postfix throws. A void finalizer leaves that
            // exception to propagate, and the flag is still reset.
            __instance.isMaster = __state;
        }
    }

    // The first authority predicate in FixedUpdate becomes Gate, which
    // fails closed to vanilla.
    [HarmonyPatch(typeof(PhysGrabObject), "FixedUpdate")]
    internal static class PgoFixedUpdateGate
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return ObjectPatches.SwapFirstCall(instructions, ObjectPatches.IsMasterOrSingleplayer,
                AccessTools.Method(typeof(PgoFixedUpdateGate), nameof(Gate)), "PGO.FixedUpdate");
        }

        public static bool Gate(PhysGrabObject pgo)
        {
            // The vanilla predicate is computed up front so the catch can fall back to it.
            bool vanilla = SemiFunc.IsMasterClientOrSingleplayer();
            if (AuthorityCore.ActiveCount == 0 || !Auth.Enabled) return vanilla;
            // Unlike the timer gate, this can return false on the host for an object a client
            // simulates.
            try { return Auth.IsLocalSim(pgo); }
            catch (Exception ex) { ObjectPatches.Report(ex); return vanilla; }
        }
    }

    // The timer tick also runs where this peer simulates the object.
    [HarmonyPatch(typeof(PhysGrabObject), "OverrideTimersTick")]
    internal static class PgoOverrideTimersGate
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return ObjectPatches.SwapFirstCall(instructions, ObjectPatches.IsMasterOrSingleplayer,
                AccessTools.Method(typeof(PgoOverrideTimersGate), nameof(Gate)), "PGO.OverrideTimersTick");
        }

        /// <summary>
        /// This gate only widens vanilla: the host and singleplayer always tick, and a client ticks
        /// only for objects it simulates locally.
        /// </summary>
        public static bool Gate(PhysGrabObject pgo)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer()) return true;
            // With no authority entries or the feature off, clients keep vanilla's false.
            if (AuthorityCore.ActiveCount == 0 || !Auth.Enabled) return false;
            try { return Auth.IsLocalSim(pgo); }
            catch (Exception ex) { ObjectPatches.Report(ex); return false; }
        }
    }

    // ClientVelocitySync: suppressed while the object's registry entry says
    // vanilla's client velocity sync must be ignored (it would overwrite our
    // locally simulated transform/rb); vanilla otherwise and on any failure.
    [HarmonyPatch(typeof(PhysGrabObject), "ClientVelocitySync")]
    internal static class PgoClientVelocitySyncGate
    {
        [HarmonyPrefix]
        static bool Prefix(PhysGrabObject __instance)
        {
            // Returning false skips vanilla's sync. Every early return and failure here is true,
            // which means vanilla runs.
            if (AuthorityCore.ActiveCount == 0 || !Auth.Enabled) return true;
            try
            {
                Entry e = AuthorityCore.Find(__instance);
                // Objects with no registry entry always keep vanilla sync.
                return e == null || !AuthorityCore.IgnoresVanilla(e);
            }
            catch (Exception ex) { ObjectPatches.Report(ex); return true; }
        }
    }

    // === GrabStarted / GrabEnded (local drag lifecycle) ===

    // Outbound: the local player starts dragging an object that is not yet
    // grabbed locally -> handed to the authority core.
    [HarmonyPatch(typeof(PhysGrabObject), "GrabStarted")]
    internal static class PgoGrabStartedHook
    {
        [HarmonyPrefix]
        static void Prefix(PhysGrabObject __instance, PhysGrabber player)
        {
            // grabbedLocal is already set once a local grab is under way, so a second grab start
            // does not re-enter the core. A broken core takes no new grabs.
            if (__instance.grabbedLocal || !Auth.Enabled
                || AuthorityCore.Broken) return;
            // Only the grabber this peer owns counts; remote players' grab starts pass through.
            if (player == null || player.photonView == null || !player.photonView.IsMine) return;
            try { AuthorityCore.OnLocalGrabStart(__instance, player); }
            catch (Exception ex) { ObjectPatches.Report(ex); }
        }
    }

    // Outbound gate.
    [HarmonyPatch(typeof(PhysGrabObject), "GrabEnded")]
    internal static class PgoGrabEndedHook
    {
        [HarmonyPrefix]
        static void Prefix(PhysGrabObject __instance, PhysGrabber player)
        {
            // Only OUR registry objects (grabbedLocal) -- unrelated releases
            // return on the first test.
            if (!__instance.grabbedLocal || AuthorityCore.ByPgo.Count == 0)
                return;
            // As with grab start, only a release by this peer's own grabber reaches the core.
            if (player == null || player.photonView == null || !player.photonView.IsMine) return;
            try { AuthorityCore.OnLocalGrabEnd(__instance, player); }
            catch (Exception ex) { ObjectPatches.Report(ex); }
        }
    }

    // === Explosion-throw dedupe ===

    // A Master-sent GrabPlayerAdd for the grabber we already inserted locally
    // removes that local insert, so the grabber is not listed twice in
    // playerGrabbing.
    [HarmonyPatch(typeof(PhysGrabObject), "GrabPlayerAddRPC")]
    internal static class PgoGrabPlayerAddDedupe
    {
        [HarmonyPrefix]
        static void Prefix(PhysGrabObject __instance, int photonViewID, PhotonMessageInfo _info)
        {
            // An empty registry means no local insert can exist, so the lookup is skipped.
            if (AuthorityCore.ByPgo.Count == 0) return;
            try
            {
                Entry e = AuthorityCore.Find(__instance);
                // Only a message the Master sent can cancel the local insert. A relayed one from
                // another client leaves it.
                if (e?.LocalGrabberInserted == null || !SemiFunc.MasterOnlyRPC(_info))
                    return;
                PhotonView pv = PhotonView.Find(photonViewID);
                PhysGrabber pg = pv != null ? pv.GetComponent<PhysGrabber>() : null;
                // A Master add for a different grabber leaves the local insert in place.
                if (pg != null && pg == e.LocalGrabberInserted)
                {
                    // This runs before vanilla's add, so the grabber ends up listed once. The
                    // marker is cleared so it is removed only once.
                    __instance.playerGrabbing.Remove(pg);
                    e.LocalGrabberInserted = null;
                }
            }
            catch (Exception ex) { ObjectPatches.Report(ex); }
        }
    }

    // Throw-authority gate. On a client that owns the object
    // (or is about to), a Master-sent remove of a remote grabber that is still in
    // playerGrabbing throws the object locally, as long as its body is not
    // kinematic.
    [HarmonyPatch(typeof(PhysGrabObject), "GrabPlayerRemoveRPC")]
    internal static class PgoGrabPlayerRemoveThrow
    {
        [HarmonyPrefix]
        static void Prefix(PhysGrabObject __instance, int photonViewID, PhotonMessageInfo _info)
        {
            if (AuthorityCore.ActiveCount == 0 || !Auth.Enabled || PhotonNetwork.IsMasterClient) return;
            try
            {
                Entry e = AuthorityCore.Find(__instance);
                // PendingLocal lets the throw apply before ownership is confirmed.
                if (e == null || (!e.PendingLocal && e.Owner != Session.LocalActor)) return;
                if (!SemiFunc.MasterOnlyRPC(_info)) return;
                PhotonView pv = PhotonView.Find(photonViewID);
                PhysGrabber target = pv != null ? pv.GetComponent<PhysGrabber>() : null;
                // Our own grabber is excluded; local releases go through GrabEnded instead.
                if (target == null || target.photonView == null || target.photonView.IsMine) return;
                if (!__instance.playerGrabbing.Contains(target)) return;
                // A kinematic body is not thrown.
                if (__instance.rb == null || __instance.rb.isKinematic) return;
                // As a prefix, this runs before vanilla's remove, while target is still in
                // playerGrabbing.
                __instance.Throw(target);
                NetStats.RemoteThrows++;
            }
            catch (Exception ex) { ObjectPatches.Report(ex); }
        }
    }

    // Host twin: every Throw(PhysGrabber) call in GrabEndedRPC goes
    // through HostThrowGate. On the host, the throw of an object owned by a
    // client is skipped; every other case throws as vanilla does.
    [HarmonyPatch(typeof(PhysGrabObject), "GrabEndedRPC")]
    internal static class PgoGrabEndedRpcThrowGate
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The parameter list selects the one-argument Throw overload.
            MethodInfo throw1 = AccessTools.Method(typeof(PhysGrabObject), "Throw",
                new Type[] { typeof(PhysGrabber) });
            MethodInfo gate = AccessTools.Method(typeof(PgoGrabEndedRpcThrowGate), nameof(HostThrowGate));
            if (throw1 == null) throw new InvalidOperationException("PGO.Throw not found");
            var list = new List<CodeInstruction>(instructions);
            int n = 0;
            foreach (CodeInstruction ci in list)
            {
                if (ci.Calls(throw1))
                {
                    // The instance and grabber already on the stack become the static gate's two
                    // parameters, so no extra load is needed.
                    ci.opcode = OpCodes.Call;
                    ci.operand = gate;
                    n++;
                }
            }
            // Every Throw call is swapped, unlike SwapFirstCall. Finding none fails the patch.
            if (n == 0) throw new InvalidOperationException("PGO.GrabEndedRPC: Throw call not found");
            return list;
        }

        public static void HostThrowGate(PhysGrabObject pgo, PhysGrabber grabber)
        {
            // If the ownership check throws, clientOwned stays false and the object is thrown as
            // vanilla does.
            bool clientOwned = false;
            try { clientOwned = ObjectPatches.HostAndClientOwned(pgo, out _); }
            catch (Exception ex) { ObjectPatches.Report(ex); }
            if (clientOwned) { NetStats.HostThrowsSkipped++; return; }
            pgo.Throw(grabber);
        }
    }

    // Adaptive network throttle: while the host tracks an
    // object owned by a client, its throttle divisor is forced to 1 so it syncs
    // every frame; every other object keeps vanilla's divisor.
    [HarmonyPatch(typeof(PhysGrabObject), "NetworkThrottleDivisorGet")]
    internal static class PgoThrottleGate
    {
        [HarmonyPostfix]
        static void Postfix(PhysGrabObject __instance, ref int __result)
        {
            // A divisor already at 1 cannot go lower, so the registry lookup is skipped.
            if (__result == 1) return;
            try
            {
                if (ObjectPatches.HostAndClientOwned(__instance, out _))
                    __result = 1;
            }
            catch (Exception ex) { ObjectPatches.Report(ex); }
        }
    }

    // === Master-side reclaim hook ===

    // A client-owned object that falls below the death height or has a live
    // enemy-interact timer is reclaimed by the host (enemy reclaims only when
    // the authority core allows it).
    [HarmonyPatch(typeof(PhysGrabObject), "Update")]
    internal static class PgoUpdateReclaim
    {
        [HarmonyPrefix]
        static void Prefix(PhysGrabObject __instance)
        {
            if (AuthorityCore.ClientOwnedCount == 0) return;
            try
            {
                if (!ObjectPatches.HostAndClientOwned(__instance, out Entry e)) return;
                // Anything below y = -50 counts as the death pit. A fall takes priority over an
                // enemy contact in the same frame.
                if (__instance.transform.position.y < -50f)
                    AuthorityCore.HostReclaim(e, "deathpit");
                else if (__instance.enemyInteractTimer > 0f
                         && AuthorityCore.EnemyReclaimAllowed(e))
                    AuthorityCore.HostReclaim(e, "enemy");
            }
            catch (Exception ex) { ObjectPatches.Report(ex); }
        }
    }

    [HarmonyPatch(typeof(PhysGrabObject), "EnemyInteractTimeSet")]
    internal static class PgoEnemyInteractReclaim
    {
        [HarmonyPrefix]
        static void Prefix(PhysGrabObject __instance)
        {
            if (AuthorityCore.ClientOwnedCount == 0) return;
            try
            {
                // As a prefix, this reclaims when the enemy timer is being set, before Update
                // would see it above zero.
                if (ObjectPatches.HostAndClientOwned(__instance, out Entry e)
                    && AuthorityCore.EnemyReclaimAllowed(e))
                    AuthorityCore.HostReclaim(e, "enemy");
            }
            catch (Exception ex) { ObjectPatches.Report(ex); }
        }
    }

    // Deactivate route: on the host, deactivating a client-owned object
    // reclaims it first.
    [HarmonyPatch(typeof(PhysGrabObject), "OverrideDeactivate")]
    internal static class PgoOverrideDeactivateReclaim
    {
        [HarmonyPrefix]
        static void Prefix(PhysGrabObject __instance)
        {
            if (AuthorityCore.ClientOwnedCount == 0) return;
            try
            {
                // The reclaim runs before vanilla's deactivate body, so the host holds the object
                // when it is hidden.
                if (ObjectPatches.HostAndClientOwned(__instance, out Entry e))
                    AuthorityCore.HostReclaim(e, "deactivate");
            }
            catch (Exception ex) { ObjectPatches.Report(ex); }
        }
    }
}
