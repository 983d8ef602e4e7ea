/*
 * Hooks PlayerTumble, PhysGrabObject and PhotonTransformView so a non-master client can predict
 * its own tumble while the host keeps or reclaims control. Each hook first checks a cheap
 * TumblePrediction flag (Busy, HasFollows, HasHints, HasPendingVel or HeldPtv), then forwards to
 * TumblePrediction. On an exception it reports through TumblePatches.Report and falls back to the
 * game's own behaviour. State captured before a game method runs reaches its postfix through
 * Harmony's __state. TumblePatches.AllApplied checks that each listed target carries a patch from
 * its expected hook class.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using NetworkSync.Authority;
using NetworkSync.Core;
using NetworkSync.Net;
using NetworkSync.Prediction;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Patches;

/// <summary>Checks that every tumble hook is applied.</summary>
internal static class TumblePatches
{
    /// <summary>
    /// Each entry pairs a hook class with a target method, and names given as strings are resolved
    /// by AccessTools at check time. TumbleForceHostHook appears twice because it patches both the
    /// force and the torque RPC.
    /// </summary>
    static readonly (Type Patch, Type Target, string Method)[] Needed =
    {
        (typeof(TumbleRequestHook),      typeof(PlayerTumble),            nameof(PlayerTumble.TumbleRequest)),
        (typeof(TumbleSetRpcHook),       typeof(PlayerTumble),            nameof(PlayerTumble.TumbleSetRPC)),
        (typeof(TumbleSetHostHook),      typeof(PlayerTumble),            "TumbleSet"),
        (typeof(TumbleUpdateHostHook),   typeof(PlayerTumble),            nameof(PlayerTumble.Update)),
        (typeof(TumbleFixedGate),        typeof(PlayerTumble),            nameof(PlayerTumble.FixedUpdate)),
        (typeof(TumbleForceHostHook),    typeof(PlayerTumble),            nameof(PlayerTumble.TumbleForceRPC)),
        (typeof(TumbleForceHostHook),    typeof(PlayerTumble),            "TumbleTorqueRPC"),
        (typeof(TumbleFreezeHostHook),   typeof(PhysGrabObject),          nameof(PhysGrabObject.FreezeForces)),
        (typeof(TumbleVelocitySyncSkip), typeof(PhysGrabObject),          nameof(PhysGrabObject.ClientVelocitySync)),
        (typeof(TumblePtvUpdateHold),    typeof(PhotonTransformView),     nameof(PhotonTransformView.Update)),
        (typeof(TumblePtvReceiveHold),   typeof(PhotonTransformView),     nameof(PhotonTransformView.OnPhotonSerializeView)),
        (typeof(TumblePtvTeleportHostHook), typeof(PhotonTransformView),  nameof(PhotonTransformView.Teleport)),
    };

    /// Each target method must carry a patch declared by the expected hook type.
    public static bool AllApplied(out string missing)
    {
        foreach (var (patch, target, name) in Needed)
        {
            var orig = AccessTools.Method(target, name);
            // A method that can't be found, or that has no patches at all, leaves ours false and
            // is reported as missing.
            var info = orig != null ? Harmony.GetPatchInfo(orig) : null;
            bool ours = false;
            if (info != null)
            {
                // Matching on the declaring type means a patch on the same method from any other
                // class does not count.
                foreach (var p in info.Prefixes) ours |= p.PatchMethod.DeclaringType == patch;
                foreach (var p in info.Postfixes) ours |= p.PatchMethod.DeclaringType == patch;
                foreach (var p in info.Transpilers) ours |= p.PatchMethod.DeclaringType == patch;
            }
            // Stops at the first gap, so missing names only one method, for example
            // "PlayerTumble.TumbleSet", even if several are absent.
            if (!ours) { missing = target.Name + "." + name; return false; }
        }
        missing = null;
        return true;
    }

    internal static void Report(Exception e) => Safe.Report(TumblePrediction.Area, e);
}

[HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleRequest))]
internal static class TumbleRequestHook
{
    [HarmonyPrefix]
    static void Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput, out bool __state)
    {
        __state = false;
        // Only player-initiated requests on a non-master client are tracked. The master skips both
        // hooks.
        if (!_playerInput || PhotonNetwork.IsMasterClient) return;
        try
        {
            // __state records whether TumblePrediction expects this request to be sent, so the
            // postfix calls OnRequestSent only for those. A hint goes out before the original
            // runs, and only when a tumble is starting.
            __state = TumblePrediction.WillSend(__instance, _isTumbling, _playerInput);
            if (__state && _isTumbling) TumblePrediction.SendHint(__instance);
        }
        catch (Exception e) { __state = false; TumblePatches.Report(e); }
    }

    [HarmonyPostfix]
    static void Postfix(PlayerTumble __instance, bool _isTumbling, bool __state)
    {
        if (!__state) return;
        try { TumblePrediction.OnRequestSent(__instance, _isTumbling); }
        catch (Exception e) { TumblePatches.Report(e); }
    }
}

[HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSetRPC))]
internal static class TumbleSetRpcHook
{
    [HarmonyPrefix]
    static bool Prefix(
        PlayerTumble __instance, bool _isTumbling, bool _playerInput,
        int _stateRevision, PhotonMessageInfo _info, bool __runOriginal)
    {
        // If an earlier prefix already skipped TumbleSetRPC, this one keeps it skipped and does no
        // prediction work.
        if (!__runOriginal) return false;
        // With nothing tracked the RPC runs normally. Otherwise OnSetRpc decides whether the
        // original body runs, and an exception lets it run.
        if (!TumblePrediction.Busy) return true;
        try { return TumblePrediction.OnSetRpc(__instance, _isTumbling, _playerInput, _stateRevision, _info); }
        catch (Exception e) { TumblePatches.Report(e); return true; }
    }
}

[HarmonyPatch(typeof(PlayerTumble), "TumbleSet")]
internal static class TumbleSetHostHook
{
    [HarmonyPrefix]
    static void Prefix(PlayerTumble __instance, bool _isTumbling, out TumblePrediction.HostSetState __state)
    {
        __state = default;
        // Follow handling and hint capture are independent: both may run for one call, and a
        // failure in the first does not stop the second.
        if (TumblePrediction.HasFollows)
        {
            try { TumblePrediction.HostOnTumbleSet(__instance, _isTumbling); }
            catch (Exception e) { TumblePatches.Report(e); }
        }
        if (!TumblePrediction.HasHints) return;
        try { __state = TumblePrediction.HostBeforeSet(__instance); }
        catch (Exception e) { __state = default; TumblePatches.Report(e); }
    }

    [HarmonyPostfix]
    static void Postfix(
        PlayerTumble __instance, bool _isTumbling, bool _playerInput, TumblePrediction.HostSetState __state)
    {
        // HostAfterSet runs only for a valid captured state on a player-input tumble start, never
        // when a tumble ends.
        if (!__state.Valid || !_isTumbling || !_playerInput) return;
        try { TumblePrediction.HostAfterSet(__instance, __state); }
        catch (Exception e) { TumblePatches.Report(e); }
    }
}

[HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.Update))]
internal static class TumbleUpdateHostHook
{
    [HarmonyPrefix]
    static void Prefix(PlayerTumble __instance, out TumblePrediction.UpdateSwap __state)
    {
        __state = default;
        // A default state leaves Av null, which tells the postfix that nothing was swapped and
        // nothing needs restoring.
        if (!TumblePrediction.HasPendingVel) return;
        try { __state = TumblePrediction.HostBeforeUpdate(__instance); }
        catch (Exception e) { __state = default; TumblePatches.Report(e); }
    }

    [HarmonyPostfix]
    static void Postfix(TumblePrediction.UpdateSwap __state)
    {
        if (__state.Av is null) return;
        try { TumblePrediction.HostAfterUpdate(__state); }
        catch (Exception e) { TumblePatches.Report(e); }
    }
}

[HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.FixedUpdate))]
internal static class TumbleFixedGate
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        // The master-client check in FixedUpdate becomes a call to Gate with the PlayerTumble
        // instance, and exactly one such site must be found.
        int n = GateIl.SwapForInstanceGate(list, "PhotonNetwork", "get_IsMasterClient",
                                           AccessTools.Method(typeof(TumbleFixedGate), nameof(Gate)));
        if (n != 1) throw new System.InvalidOperationException($"PlayerTumble.FixedUpdate gate pattern not found (gates {n})");
        return list;
    }

    // Host always passes; other clients only for bodies they simulate while a tumble is tracked.
    public static bool Gate(PlayerTumble t)
    {
        if (PhotonNetwork.IsMasterClient) return true;
        // With nothing tracked, a non-master client gets false, the same result the original
        // IsMasterClient check gave it.
        if (!TumblePrediction.Busy) return false;
        // An exception also yields false, so a failure falls back to the unpatched outcome for
        // non-master clients.
        try { return TumblePrediction.SimulatesLocally(t); }
        catch (Exception e) { TumblePatches.Report(e); return false; }
    }
}

[HarmonyPatch]
internal static class TumbleForceHostHook
{
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleForceRPC)), HarmonyPrefix]
    static void Force(PlayerTumble __instance)
    {
        if (!TumblePrediction.HasFollows) return;
        // Before the force or torque RPC body runs, control of the tumble is handed back to the
        // host, tagged with a reason string.
        try { TumblePrediction.HostReclaimTumble(__instance, "force"); }
        catch (Exception e) { TumblePatches.Report(e); }
    }

    [HarmonyPatch(typeof(PlayerTumble), "TumbleTorqueRPC"), HarmonyPrefix]
    static void Torque(PlayerTumble __instance)
    {
        if (!TumblePrediction.HasFollows) return;
        try { TumblePrediction.HostReclaimTumble(__instance, "torque"); }
        catch (Exception e) { TumblePatches.Report(e); }
    }
}

[HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.FreezeForces))]
internal static class TumbleFreezeHostHook
{
    [HarmonyPrefix]
    static void Prefix(PhysGrabObject __instance)
    {
        if (!TumblePrediction.HasFollows) return;
        // Freezing the object's forces likewise reclaims it for the host, before FreezeForces
        // itself runs.
        try { TumblePrediction.HostReclaimPgo(__instance, "freeze"); }
        catch (Exception e) { TumblePatches.Report(e); }
    }
}

[HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.ClientVelocitySync))]
internal static class TumbleVelocitySyncSkip
{
    [HarmonyPrefix]
    static bool Prefix(PhysGrabObject __instance)
    {
        if (!TumblePrediction.Busy) return true;
        // Returning false skips ClientVelocitySync for an object this client simulates, so the
        // sync does not act on its locally driven body. Errors fall back to running the sync.
        try { return !TumblePrediction.SimulatesPgo(__instance); }
        catch (Exception e) { TumblePatches.Report(e); return true; }
    }
}

[HarmonyPatch(typeof(PhotonTransformView), nameof(PhotonTransformView.Update))]
internal static class TumblePtvUpdateHold
{
    [HarmonyPrefix]
    static bool Prefix(PhotonTransformView __instance)
    {
        var held = TumblePrediction.HeldPtv;
        // Only the one held view is intercepted, and every other PhotonTransformView updates
        // normally.
        if (held is null || !ReferenceEquals(held, __instance)) return true;
        try { TumblePrediction.TickHeldPtvTimers(__instance); }
        catch (Exception e) { TumblePatches.Report(e); }
        // Returns false even when ticking the timers threw, so the held view's own Update never
        // runs while it is held.
        return false;
    }
}

[HarmonyPatch(typeof(PhotonTransformView), nameof(PhotonTransformView.OnPhotonSerializeView))]
internal static class TumblePtvReceiveHold
{
    [HarmonyPrefix]
    static void Prefix(PhotonTransformView __instance, PhotonStream stream, out TumblePrediction.RbState __state)
    {
        __state = default;
        var held = TumblePrediction.HeldPtv;
        // Only reads into the held view are guarded. Writing, a null stream or any other view
        // leaves __state invalid, so the postfix does nothing.
        if (held is null || !ReferenceEquals(held, __instance) || stream == null || stream.IsWriting) return;
        // The snapshot from SaveRb is handed to RestoreRb after the game method has processed the
        // incoming packet.
        try { __state = TumblePrediction.SaveRb(); }
        catch (Exception e) { __state = default; TumblePatches.Report(e); }
    }

    [HarmonyPostfix]
    static void Postfix(TumblePrediction.RbState __state)
    {
        if (!__state.Valid) return;
        try { TumblePrediction.RestoreRb(__state); }
        catch (Exception e) { TumblePatches.Report(e); }
    }
}

[HarmonyPatch(typeof(PhotonTransformView), nameof(PhotonTransformView.Teleport))]
internal static class TumblePtvTeleportHostHook
{
    [HarmonyPrefix]
    static void Prefix(PhotonTransformView __instance)
    {
        if (!TumblePrediction.HasFollows) return;
        // A teleport of a followed view is reclaimed for the host before the original moves it.
        try { TumblePrediction.HostReclaimPtv(__instance, "teleport"); }
        catch (Exception e) { TumblePatches.Report(e); }
    }
}
