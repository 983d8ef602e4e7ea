/*
 * Moves parts of ItemMelee's master-only logic to the client that simulates or owns the weapon.
 * Three transpilers swap the IsMasterOrSingleplayer check in the fixed update, the weapon turn and
 * the scroll-swing tick for the GHostOrSim or GSim gates. A fourth reroutes the scroll-rotate RPC
 * so an owning client applies the swing impulse itself, and the real RPC is sent otherwise. A
 * prefix/postfix pair passes a flag through Harmony's __state, so a qualifying hit on the owning
 * client gets its freeze delay set after SwingHitRPC has run.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Patches;

[HarmonyPatch]
internal static class MeleeGates
{
    /// <summary>
    /// The trailing 1 is the expected number of IsMasterOrSingleplayer sites in this method; the last argument names
    /// the site for reporting.
    /// </summary>
    [HarmonyPatch(typeof(ItemMelee), nameof(ItemMelee.FixedUpdate)), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Fixed(IEnumerable<CodeInstruction> instructions) =>
        ToolPatches.SwapAll(instructions, ToolPatches.IsMasterOrSingleplayer, ToolPatches.GHostOrSim, 1, "ItemMelee.FixedUpdate");

    [HarmonyPatch(typeof(ItemMelee), "TurnWeapon"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Turn(IEnumerable<CodeInstruction> instructions) =>
        ToolPatches.SwapAll(instructions, ToolPatches.IsMasterOrSingleplayer, ToolPatches.GHostOrSim, 1, "ItemMelee.TurnWeapon");

    /// <summary>
    /// Unlike the other two sites, the scroll tick uses GSim rather than GHostOrSim, so the host is
    /// not given a separate pass here.
    /// </summary>
    [HarmonyPatch(typeof(ItemMelee), nameof(ItemMelee.ScrollSwingAnimationTick)), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Scroll(IEnumerable<CodeInstruction> instructions) =>
        ToolPatches.SwapAll(instructions, ToolPatches.IsMasterOrSingleplayer, ToolPatches.GSim, 1, "ItemMelee.ScrollSwingAnimationTick");
}

[HarmonyPatch(typeof(ItemMelee), nameof(ItemMelee.ScrollRotateLogic))]
internal static class MeleeScrollLocal
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        // Any count other than exactly one throws, so Harmony fails this patch rather than
        // installing a body whose RPC call differs from the expected shape.
        int n = GateIl.SwapRpc(list, AccessTools.Method(typeof(MeleeScrollLocal), nameof(Rpc)));
        if (n != 1) throw new System.InvalidOperationException($"ItemMelee.ScrollRotateLogic: RPC pattern not found ({n})");
        return list;
    }

    // Owned weapon: apply the swing locally instead of sending the RPC.
    public static void Rpc(PhotonView pv, string method, RpcTarget target, object[] args)
    {
        // Rpc takes the same parameters as PhotonView.RPC so it can stand in for that call. The
        // local path needs exactly two arguments, a Vector3 axis and an int direction. Anything
        // else falls through to the network send.
        try
        {
            ItemMelee m;
            if (pv != null && (m = pv.GetComponent<ItemMelee>()) != null
                && ToolGates.OwnerClient(m.physGrabObject)
                && args != null && args.Length == 2 && args[0] is Vector3 axis && args[1] is int dir)
            {
                // Once the weapon is owned here and the arguments match, the call counts as
                // handled even if ApplyLocal rejects the values, so no RPC is sent in that case.
                ApplyLocal(m, axis, dir);
                return;
            }
        }
        catch (System.Exception e) { ToolPatches.Report(e); }

        // Reached when the weapon isn't owned here, the arguments don't match, or the local path
        // threw. The original RPC is then sent with the arguments unchanged.
        pv.RPC(method, target, args);
    }

    /// <summary>
    /// The direction must be exactly -1 or 1. The axis must have a finite squared length of at most
    /// 1.01, which lets a unit axis with small float error through; an axis of length 1.1 (squared
    /// 1.21) is refused.
    /// </summary>
    static void ApplyLocal(ItemMelee m, Vector3 axis, int dir)
    {
        // validate before touching fields (malformed packet = skipped RPC, nothing consumed)
        if (dir != -1 && dir != 1 || !ToolGates.Finite(axis.sqrMagnitude) || axis.sqrMagnitude > 1.01f) return;
        var rb = m.rb;
        // A missing or kinematic body, or a missing swing or grab point, also leaves every swing
        // field unchanged.
        if (rb == null || rb.isKinematic || m.swingPoint == null || m.forceGrabPoint == null) return;

        m.scrollSwingTimer = 0.2f;
        m.scrollSwingDirection = dir;
        m.scrollSwingAxis = axis;
        m.scrollSwingPhaseTwo = false;

        // The push is perpendicular to both the axis and the grab-to-swing-point direction, scaled
        // by scrollSwingForce and MeleeStrengthScale(0.3f). The -dir factor means dir 1 pushes
        // against the cross product.
        var direction = Vector3.Cross(axis, (m.swingPoint.position - m.forceGrabPoint.position).normalized)
            * m.scrollSwingForce * m.MeleeStrengthScale(0.3f) * -dir;
        // Multiplying by mass gives the same velocity change whatever the weapon weighs. Applying
        // it at the swing point adds spin as well as motion.
        rb.AddForceAtPosition(direction * rb.mass, m.swingPoint.position, ForceMode.Impulse);
    }
}

[HarmonyPatch(typeof(ItemMelee), nameof(ItemMelee.SwingHitRPC))]
internal static class MeleeHitFreezeOnOwner
{
    // On the owning client, a durability-loss hit that triggers hit freeze gets a short freeze delay.
    [HarmonyPrefix]
    static void Prefix(ItemMelee __instance, bool _durabilityLoss, out bool __state)
    {
        __state = false;
        if (NetworkSync.Authority.AuthorityCore.ActiveCount == 0) return;
        // Every condition reads the weapon before the original runs. The !(x > 0f) form treats a
        // NaN cooldown or sound-delay timer as not running.
        try { __state = _durabilityLoss && __instance.hitFreeze > 0f && !(__instance.hitCooldown > 0f)
            && !(__instance.hitSoundDelayTimer > 0f) && ToolGates.OwnerClient(__instance.physGrabObject); }
        catch (System.Exception e) { ToolPatches.Report(e); }
    }

    [HarmonyPostfix]
    static void Postfix(ItemMelee __instance, bool __state)
    {
        if (!__state) return;
        // Written in the postfix, after the game method has run, so this value replaces anything
        // the method left in the field.
        try { __instance.hitFreezeDelay = 0.06f; }
        catch (System.Exception e) { ToolPatches.Report(e); }
    }
}
