/*
 * Harmony patches that let a client which owns a door, gun, mine or tracker run logic that vanilla
 * keeps on the host. Transpilers replace the master-client check in each target with a gate in
 * SpecialPatches that calls SimHere. SimHere returns the vanilla answer when there is no
 * authority, no entry or an error, and otherwise returns true only where the entry is pending
 * locally or owned by the local actor. Door prefixes then perform open, close and break locally
 * and forward them through HingeForward instead of RPCs, and RPC echoes are kept from overwriting
 * the local closed state. HingeReady and GunReady each check, once, that every expected method
 * carries a patch from this plugin.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using NetworkSync.Authority;
using NetworkSync.Core;
using NetworkSync.Net;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace NetworkSync.Patches;

/// <summary>
/// Instant doors and guns: when the local client owns a door's or an item's PhysGrabObject, the
/// simulation that vanilla runs on the host only runs locally instead.
/// Shared contract for this file: report every patch failure through
/// NetworkSync.Core.Safe.Report("special", ex), never throw, and on any failure run the original
/// method unchanged.
/// </summary>
internal static class SpecialPatches
{
    /// <summary>
    /// Area tag used by Report and checked by KeepClientJoints through Safe.IsDisabled.
    /// </summary>
    const string Area = "special";
    /// <summary>
    /// Cached results: -1 means not yet checked, 0 missing and 1 installed. Each is computed on
    /// first read and never reset, so its warning is logged at most once.
    /// </summary>
    static int hingeReady = -1, gunReady = -1;

    /// <summary>Door gates installed iff every expected method is patched by this mod.</summary>
    public static bool HingeReady
    {
        get
        {
            if (hingeReady < 0)
            {
                Type t = typeof(PhysGrabHinge);
                // All nine methods must carry a patch from this plugin. A single missing one turns
                // Instant Doors off.
                bool ok = Patched(t, "Awake") && Patched(t, "FixedUpdate") && Patched(t, "OnJointBreak")
                    && Patched(t, "CloseImpulse") && Patched(t, "OpenImpulse") && Patched(t, "HingeBreakImpulse")
                    && Patched(t, "CloseImpulseRPC") && Patched(t, "OpenImpulseRPC") && Patched(t, "HingeBreakRPC");
                hingeReady = ok ? 1 : 0;
                if (!ok) Plugin.Log.LogWarning("[special] door patches missing (game update?) - Instant Doors stays off.");
            }
            return hingeReady == 1;
        }
    }
    public static bool GunReady
    {
        get
        {
            if (gunReady < 0)
            {
                Type t = typeof(ItemGun);
                // The three ItemGun methods and ItemGunLaser.FixedUpdate must all be patched.
                bool ok = Patched(t, "UpdateMaster") && Patched(t, "AimTargetUpdate") && Patched(t, "ShootRPC")
                    && Patched(typeof(ItemGunLaser), "FixedUpdate");
                gunReady = ok ? 1 : 0;
                if (!ok) Plugin.Log.LogWarning("[special] gun patches missing (game update?) - Instant Guns stays off.");
            }
            return gunReady == 1;
        }
    }

    /// <summary>
    /// Looks the method up by name and returns true if any prefix, postfix, transpiler or finalizer
    /// on it is owned by Plugin.Guid. A missing method or one with no patch info gives false, and
    /// patches from other plugins do not count.
    /// </summary>
    static bool Patched(Type t, string method)
    {
        var m = AccessTools.Method(t, method);
        if (m == null) return false;
        var pi = Harmony.GetPatchInfo(m);
        if (pi == null) return false;
        foreach (var p in pi.Prefixes) if (p.owner == Plugin.Guid) return true;
        foreach (var p in pi.Postfixes) if (p.owner == Plugin.Guid) return true;
        foreach (var p in pi.Transpilers) if (p.owner == Plugin.Guid) return true;
        foreach (var p in pi.Finalizers) if (p.owner == Plugin.Guid) return true;
        return false;
    }

    internal static void Report(Exception ex) { Safe.Report(Area, ex); }

    internal static bool SimHere(PhysGrabObject pgo)
    {
        // vanilla is the answer the original master-client check would give, and every fallback
        // path returns it.
        bool vanilla = SemiFunc.IsMasterClientOrSingleplayer();
        // The (object) cast makes this a reference test that bypasses Unity's destroyed-object
        // equality.
        if (AuthorityCore.ActiveCount == 0 || !Auth.Enabled || (object)pgo == null) return vanilla;
        try
        {
            Entry e = AuthorityCore.Find(pgo);
            if (e == null) return vanilla;
            // When an entry exists, ownership decides on both sides. For example, on the host an
            // entry owned by a client returns false, so the host skips the logic that the client
            // now runs.
            return e.PendingLocal || e.Owner == Session.LocalActor;
        }
        catch (Exception ex) { Report(ex); return vanilla; }
    }

    /// <summary>Client owner only (host-local logic must keep vanilla behavior).</summary>
    internal static bool OwnerClient(PhysGrabObject pgo, out Entry e)
    {
        e = null;
        // Unlike SimHere, this returns false on the master client and outside multiplayer, so host
        // and singleplayer paths never take the client-owner branches.
        if (AuthorityCore.ActiveCount == 0 || (object)pgo == null || !Auth.Enabled || PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer()) return false;
        e = AuthorityCore.Find(pgo);
        return e != null && (e.PendingLocal || e.Owner == Session.LocalActor);
    }
    internal static bool OwnerClient(PhysGrabObject pgo) { return OwnerClient(pgo, out _); }

    /// <summary>Stands in for the master-client check of a door's simulation: true where this machine
    /// simulates the object.</summary>
    public static bool HingeGate(PhysGrabHinge h)
    {
        // A destroyed or missing hinge passes null, so SimHere returns the vanilla answer.
        return SimHere(h ? h.physGrabObject : null);
    }

    /// <summary>The same gate for a gun's host-only logic.</summary>
    public static bool GunGate(ItemGun g)
    {
        return SimHere(g ? g.physGrabObject : null);
    }

    /// <summary>
    /// LaserGate, MineStunGate and TrackerGate follow the same pattern for their component's
    /// physGrabObject.
    /// </summary>
    public static bool LaserGate(ItemGunLaser g)
    {
        return SimHere(g ? g.physGrabObject : null);
    }

    public static bool MineStunGate(ItemMineStun m)
    {
        return SimHere(m ? m.physGrabObject : null);
    }

    public static bool TrackerGate(ItemTracker t)
    {
        return SimHere(t ? t.physGrabObject : null);
    }

    /// <summary>Keep a client's hinge joint alive while client-side door simulation is on.</summary>
    public static bool HingeDestroyJointGate()
    {
        if (!SemiFunc.IsNotMasterClient()) return false; // host's own joint lifecycle untouched
        // On a client, returning false skips the branch Awake takes when IsNotMasterClient is
        // true. If reading the config throws, true restores the vanilla branch.
        try { return !KeepClientJoints(); }
        catch (Exception ex) { Report(ex); return true; }
    }

    static bool KeepClientJoints()
    {
        // Every condition must hold: an active session, hand authority and Instant Doors enabled,
        // no conflict block, and neither this area nor the authority area disabled.
        // Cfg.InstantDoors is null-checked before its value is read.
        return Session.Active && Cfg.HandAuthority.Value && Cfg.InstantDoors != null && Cfg.InstantDoors.Value
            && !Conflicts.BlockAuthority && !Safe.IsDisabled(Area) && !Safe.IsDisabled(Auth.Area);
    }

}

/// <summary>Clients keep the hinge joint that Awake would destroy, so the door can be simulated locally.</summary>
[HarmonyPatch(typeof(PhysGrabHinge), "Awake")]
internal static class HingeAwakeKeepJoint
{
    [HarmonyPatch("Awake"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        // The IsNotMasterClient call in Awake is replaced by HingeDestroyJointGate. A hit count
        // other than exactly one throws instead of returning the list.
        int hits = GateIl.SwapForStatic(list, "SemiFunc", "IsNotMasterClient", 0,
            AccessTools.Method(typeof(SpecialPatches), nameof(SpecialPatches.HingeDestroyJointGate)));
        if (hits != 1) throw new InvalidOperationException($"PhysGrabHinge.Awake: IsNotMasterClient pattern not found ({hits})");
        return list;
    }
}

/// <summary>
/// Client owner: the door's simulation runs locally. The spawned flag is forced on for the body's
/// duration, and impact impulses raised by the body are cleared and forwarded as one hinge event.
/// </summary>
[HarmonyPatch(typeof(PhysGrabHinge), "FixedUpdate")]
internal static class HingeFixedGate
{
    /// <summary>
    /// The first IsMasterOrSingleplayer check in FixedUpdate becomes HingeGate, so a client owner
    /// runs the body.
    /// </summary>
    [HarmonyPatch("FixedUpdate"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        => ObjectPatches.SwapFirstCall(instructions, ObjectPatches.IsMasterOrSingleplayer,
            AccessTools.Method(typeof(SpecialPatches), nameof(SpecialPatches.HingeGate)),
            "PhysGrabHinge.FixedUpdate");

    [HarmonyPatch("FixedUpdate"), HarmonyPrefix]
    static void Prefix(PhysGrabHinge __instance, out byte __state)
    {
        // __state packs flags for the finalizer. 0x80 marks the owner-client path, 1 means spawned
        // was forced on, and 2, 4 and 8 record light, medium and heavy impulses that were already
        // set before the body.
        __state = 0;
        if (AuthorityCore.ActiveCount == 0) return;
        try
        {
            PhysGrabObject pgo = __instance.physGrabObject;
            if (!pgo || !SpecialPatches.OwnerClient(pgo)) return;

            __state = 0x80;
            // spawned is forced on only for this call, and the finalizer clears it again.
            if (!pgo.spawned) { pgo.spawned = true; __state |= 1; }
            if (pgo.lightImpactImpulse) __state |= 2;
            if (pgo.mediumImpactImpulse) __state |= 4;
            if (pgo.heavyImpactImpulse) __state |= 8;
        }
        catch (Exception ex) { SpecialPatches.Report(ex); }
    }

    /// <summary>
    /// A Harmony finalizer runs even when FixedUpdate throws, so the forced spawned flag is undone
    /// in that case too.
    /// </summary>
    [HarmonyPatch("FixedUpdate"), HarmonyFinalizer]
    static void Finalizer(PhysGrabHinge __instance, byte __state)
    {
        if ((__state & 0x80) == 0) return;
        try
        {
            PhysGrabObject pgo = __instance.physGrabObject;
            if (!pgo) return;

            if ((__state & 1) != 0) pgo.spawned = false;
            // Only impulses that turned on during the body are cleared and reported, remapped to
            // 1, 2 and 4. Example: light already set (state bit 2) and heavy raised during the
            // body gives raised = 4, and only heavyImpactImpulse is cleared.
            int raised = 0;
            if (pgo.lightImpactImpulse && (__state & 2) == 0) { raised |= 1; pgo.lightImpactImpulse = false; }
            if (pgo.mediumImpactImpulse && (__state & 4) == 0) { raised |= 2; pgo.mediumImpactImpulse = false; }
            if (pgo.heavyImpactImpulse && (__state & 8) == 0) { raised |= 4; pgo.heavyImpactImpulse = false; }
            if (raised != 0) HingeForward.Report(pgo, HingeForward.KImpulse, raised);
        }
        catch (Exception ex) { SpecialPatches.Report(ex); }
    }
}

/// <summary>Joint break handling follows the machine that simulates the door instead of the master client.</summary>
[HarmonyPatch(typeof(PhysGrabHinge), "OnJointBreak")]
internal static class HingeJointBreakGate
{
    [HarmonyPatch("OnJointBreak"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        // The IsMasterClient getter in OnJointBreak is replaced by HingeGate, which takes the
        // hinge. Exactly one match is required.
        int hits = GateIl.SwapForInstanceGate(list, "PhotonNetwork", "get_IsMasterClient",
            AccessTools.Method(typeof(SpecialPatches), nameof(SpecialPatches.HingeGate)));
        if (hits != 1) throw new InvalidOperationException($"PhysGrabHinge.OnJointBreak: IsMasterClient pattern not found ({hits})");
        return list;
    }
}

/// <summary>
/// Client owner impulse intercepts: open, close and break run locally and are forwarded as hinge
/// events instead of RPCs. Everyone else runs the original impulses unchanged.
/// </summary>
[HarmonyPatch]
internal static class HingeImpulseIntercepts
{
    [HarmonyPatch(typeof(PhysGrabHinge), "OpenImpulse"), HarmonyPrefix]
    static bool OpenImpulse(PhysGrabHinge __instance)
    {
        try
        {
            // Non-owners, including the host, run the original.
            if (!SpecialPatches.OwnerClient(__instance.physGrabObject)) return true;
            __instance.closed = false;
            __instance.WallTagSet();
            HingeForward.Report(__instance.physGrabObject, HingeForward.KOpen, 0);
            return false; // no RPC
        }
        catch (Exception ex) { SpecialPatches.Report(ex); return true; }
    }

    [HarmonyPatch(typeof(PhysGrabHinge), "CloseImpulse"), HarmonyPrefix]
    static bool CloseImpulse(PhysGrabHinge __instance, bool heavy, bool _sound)
    {
        try
        {
            if (!SpecialPatches.OwnerClient(__instance.physGrabObject)) return true;
            __instance.closed = true;
            __instance.WallTagSet();
            // Heavy is bit 1 and sound is bit 2. A heavy silent close reports 1, and a heavy close
            // with sound reports 3.
            HingeForward.Report(__instance.physGrabObject, HingeForward.KClose, (heavy ? 1 : 0) | (_sound ? 2 : 0));
            return false; // no RPC
        }
        catch (Exception ex) { SpecialPatches.Report(ex); return true; }
    }

    [HarmonyPatch(typeof(PhysGrabHinge), "HingeBreakImpulse"), HarmonyPrefix]
    static bool HingeBreakImpulse(PhysGrabHinge __instance)
    {
        try
        {
            PhysGrabObject pgo = __instance.physGrabObject;
            if (!SpecialPatches.OwnerClient(pgo)) return true;

            // The break is applied locally: the impact detector switches to broken-hinge mode, and
            // the object and its direct children move to the PhysGrabObject layer.
            PhysGrabObjectImpactDetector detector = __instance.impactDetector;
            if (detector)
            {
                detector.isHinge = false;
                detector.isBrokenHinge = true;
                detector.particleDisable = false;
            }
            __instance.broken = true;
            __instance.WallTagSet();
            int layer = LayerMask.NameToLayer("PhysGrabObject");
            __instance.gameObject.layer = layer;
            foreach (Transform child in __instance.transform)
                child.gameObject.layer = layer;
            // The joint is removed through HingeForward.DestroyJoint, and then the break is
            // reported once.
            HingeForward.DestroyJoint(__instance);
            HingeForward.Report(pgo, HingeForward.KBreak, 0);
            return false;
        }
        catch (Exception ex) { SpecialPatches.Report(ex); return true; }
    }
}

/// <summary>Client owner: an echoed open/close RPC still runs, but the locally simulated closed state
/// is put back afterwards.</summary>
[HarmonyPatch]
internal static class HingeRpcEchoKeepState
{
    /// <summary>
    /// The prefix records the owner's closed value, and the postfix writes it back after the RPC
    /// body has run.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabHinge), "OpenImpulseRPC"), HarmonyPrefix]
    static void OpenPre(PhysGrabHinge __instance, out sbyte __state) { __state = Capture(__instance); }
    [HarmonyPatch(typeof(PhysGrabHinge), "OpenImpulseRPC"), HarmonyPostfix]
    static void OpenPost(PhysGrabHinge __instance, sbyte __state) { Restore(__instance, __state); }

    [HarmonyPatch(typeof(PhysGrabHinge), "CloseImpulseRPC"), HarmonyPrefix]
    static void ClosePre(PhysGrabHinge __instance, out sbyte __state) { __state = Capture(__instance); }
    [HarmonyPatch(typeof(PhysGrabHinge), "CloseImpulseRPC"), HarmonyPostfix]
    static void ClosePost(PhysGrabHinge __instance, sbyte __state) { Restore(__instance, __state); }

    static sbyte Capture(PhysGrabHinge h)
    {
        // Returns -1 when this machine is not the client owner or on error, so Restore does
        // nothing. Otherwise it returns 1 for closed and 0 for open.
        try { return SpecialPatches.OwnerClient(h.physGrabObject) ? (sbyte)(h.closed ? 1 : 0) : (sbyte)-1; }
        catch (Exception ex) { SpecialPatches.Report(ex); return -1; }
    }
    static void Restore(PhysGrabHinge h, sbyte state)
    {
        if (state < 0) return;
        try
        {
            bool c = state == 1;
            // WallTagSet runs only when the RPC actually changed closed.
            if (h.closed == c) return;
            h.closed = c;
            h.WallTagSet();
        }
        catch (Exception ex) { SpecialPatches.Report(ex); }
    }
}

/// <summary>Clients: once a break or destroy RPC leaves a broken or dead door with a live joint,
/// the joint is dropped.</summary>
[HarmonyPatch]
internal static class HingeBrokenDropJoint
{
    [HarmonyPatch(typeof(PhysGrabHinge), "HingeBreakRPC"), HarmonyPostfix]
    static void BreakPost(PhysGrabHinge __instance) { Drop(__instance); }

    [HarmonyPatch(typeof(PhysGrabHinge), "DestroyHingeRPC"), HarmonyPostfix]
    static void DestroyPost(PhysGrabHinge __instance) { Drop(__instance); }

    static void Drop(PhysGrabHinge h)
    {
        try
        {
            // The host and singleplayer are left to vanilla. On a client, only a broken or dead
            // hinge that still has a joint is touched.
            if (PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer()) return;
            if ((h.broken || h.dead) && h.joint)
                HingeForward.DestroyJoint(h);
        }
        catch (Exception ex) { SpecialPatches.Report(ex); }
    }
}

/// <summary>Both sides: a player touching a door is handed to the special-item contact handling.</summary>
[HarmonyPatch(typeof(PhysGrabHinge), "OnCollisionStay")]
internal static class HingeBodyContact
{
    [HarmonyPatch("OnCollisionStay"), HarmonyPostfix]
    static void Postfix(PhysGrabHinge __instance, Collision other)
    {
        // Only player-tagged contacts reach SpecialItems. "special" is the same area as
        // SpecialPatches.Area.
        if (AuthorityCore.Broken || other == null || Safe.IsDisabled("special") || !other.gameObject.CompareTag("Player")) return;
        try { SpecialItems.OnDoorBodyContact(__instance, other); }
        catch (Exception ex) { SpecialPatches.Report(ex); }
    }
}

/// <summary>Both sides: a player's collision with a rigidbody is handed to the special-item contact handling.</summary>
[HarmonyPatch(typeof(PlayerController), "OnCollisionEnter")]
internal static class PlayerBodyContactEnter
{
    [HarmonyPatch("OnCollisionEnter"), HarmonyPostfix]
    static void Postfix(PlayerController __instance, Collision other)
    {
        // The rigidbody test is a reference comparison, so only collisions that carry a rigidbody
        // reach SpecialItems.
        if (AuthorityCore.Broken || other == null || (object)other.rigidbody == null || Safe.IsDisabled("special")) return;
        try { SpecialItems.OnPlayerCollisionEnter(__instance, other); }
        catch (Exception ex) { SpecialPatches.Report(ex); }
    }
}

/// <summary>Gun logic that vanilla runs on the host only runs where the gun is simulated.</summary>
[HarmonyPatch(typeof(ItemGun), "UpdateMaster")]
internal static class GunUpdateMasterGate
{
    /// <summary>
    /// UpdateMaster, AimTargetUpdate and ItemGunLaser.FixedUpdate each have their first
    /// IsMasterOrSingleplayer check replaced by the matching gate. The last argument names the
    /// target method.
    /// </summary>
    [HarmonyPatch("UpdateMaster"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        => ObjectPatches.SwapFirstCall(instructions, ObjectPatches.IsMasterOrSingleplayer,
            AccessTools.Method(typeof(SpecialPatches), nameof(SpecialPatches.GunGate)),
            "ItemGun.UpdateMaster");
}

[HarmonyPatch(typeof(ItemGun), "AimTargetUpdate")]
internal static class GunAimGate
{
    [HarmonyPatch("AimTargetUpdate"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        => ObjectPatches.SwapFirstCall(instructions, ObjectPatches.IsMasterOrSingleplayer,
            AccessTools.Method(typeof(SpecialPatches), nameof(SpecialPatches.GunGate)),
            "ItemGun.AimTargetUpdate");
}

[HarmonyPatch(typeof(ItemGunLaser), "FixedUpdate")]
internal static class GunLaserKickGate
{
    [HarmonyPatch("FixedUpdate"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        => ObjectPatches.SwapFirstCall(instructions, ObjectPatches.IsMasterOrSingleplayer,
            AccessTools.Method(typeof(SpecialPatches), nameof(SpecialPatches.LaserGate)),
            "ItemGunLaser.FixedUpdate");
}

/// <summary>
/// Client owner: a mine's velocity is damped on the frame it is released (outside the shop).
/// </summary>
[HarmonyPatch(typeof(ItemMine), "Update")]
internal static class MineReleaseDampOnOwner
{
    [HarmonyPatch("Update"), HarmonyPrefix]
    static void Prefix(ItemMine __instance, out bool __state)
    {
        __state = false;
        if (AuthorityCore.ActiveCount == 0) return;
        try
        {
            PhysGrabObject pgo = __instance.physGrabObject;
            // This is evaluated before Update runs, so it sees the fields as they were on entry:
            // previously grabbed, not grabbed now, outside the shop, and owned by this client.
            __state = pgo && __instance.wasGrabbed && !pgo.grabbed && !SemiFunc.RunIsShop()
                && SpecialPatches.OwnerClient(pgo);
        }
        catch (Exception ex) { SpecialPatches.Report(ex); }
    }
    [HarmonyPatch("Update"), HarmonyPostfix]
    static void Postfix(ItemMine __instance, bool __state)
    {
        if (!__state) return;
        try
        {
            Rigidbody rb = __instance.physGrabObject ? __instance.physGrabObject.rb : null;
            // Kinematic bodies are skipped. Otherwise velocity is cut to 15 percent, so 4 m/s
            // becomes 0.6 m/s.
            if (rb && !rb.isKinematic) rb.linearVelocity *= 0.15f;
        }
        catch (Exception ex) { SpecialPatches.Report(ex); }
    }
}

[HarmonyPatch(typeof(ItemMineStun), "Update")]
internal static class MineStunHoldGate
{
    /// <summary>
    /// Mine stun and tracker logic use the same first-call swap, each with its own gate.
    /// </summary>
    [HarmonyPatch("Update"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        => ObjectPatches.SwapFirstCall(instructions, ObjectPatches.IsMasterOrSingleplayer,
            AccessTools.Method(typeof(SpecialPatches), nameof(SpecialPatches.MineStunGate)),
            "ItemMineStun.Update");
}

[HarmonyPatch(typeof(ItemTracker), "PhysGrabOverrides")]
internal static class TrackerHoldGate
{
    [HarmonyPatch("PhysGrabOverrides"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        => ObjectPatches.SwapFirstCall(instructions, ObjectPatches.IsMasterOrSingleplayer,
            AccessTools.Method(typeof(SpecialPatches), nameof(SpecialPatches.TrackerGate)),
            "ItemTracker.PhysGrabOverrides");
}

/// <summary>Client owner: a reject sent by the host gives the health pack a small hop.</summary>
[HarmonyPatch(typeof(ItemHealthPack), "RejectRPC")]
internal static class HealthPackRejectHop
{
    [HarmonyPatch("RejectRPC"), HarmonyPrefix]
    static void Prefix(ItemHealthPack __instance, PhotonMessageInfo _info)
    {
        if (AuthorityCore.ActiveCount == 0) return;
        try
        {
            PhysGrabObject pgo = __instance.physGrabObject;
            // The hop is added only for a health pack this client owns and only when
            // SemiFunc.MasterOnlyRPC accepts the reject's sender.
            if (!SpecialPatches.OwnerClient(pgo) || !SemiFunc.MasterOnlyRPC(_info)) return;
            Rigidbody rb = pgo.rb;
            if (!rb || rb.isKinematic) return;
            // Applies an upward impulse of 2 plus a small torque about the object's negative right
            // axis. Kinematic bodies were already skipped above.
            rb.AddForce(Vector3.up * 2f, ForceMode.Impulse);
            rb.AddTorque(-pgo.transform.right * 0.05f, ForceMode.Impulse);
        }
        catch (Exception ex) { SpecialPatches.Report(ex); }
    }
}
