/*
 * Reworks PlayerDeathHead for the authority model. A transpiler swaps the master check in
 * FixedUpdate for the GSimMaster gate. A prefix lets the owning client count down the
 * spectated-jump timer itself, and another clamps a master-sent jump force before the RPC body
 * reads it. Both prefixes do nothing while AuthorityCore.ActiveCount is zero and send any
 * exception to ToolPatches.Report, so the game method still runs.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NetworkSync.Patches;

[HarmonyPatch]
internal static class DeathHeadPatches
{
    [HarmonyPatch(typeof(PlayerDeathHead), nameof(PlayerDeathHead.FixedUpdate)), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        ToolPatches.SwapAll(instructions, ToolPatches.IsMaster, ToolPatches.GSimMaster, 1, "PlayerDeathHead.FixedUpdate");

    // The owning client ticks the spectated-jump timer itself.
    [HarmonyPatch(typeof(PlayerDeathHead), nameof(PlayerDeathHead.FixedUpdate)), HarmonyPrefix]
    static void FixedPre(PlayerDeathHead __instance)
    {
        if (NetworkSync.Authority.AuthorityCore.ActiveCount == 0) return;
        // Only a positive timer is decremented, by one fixed step per call. For example, 0.5 with
        // 0.02 s steps reaches zero after 25 ticks.
        try { if (__instance.spectatedJumpedTimer > 0f && ToolGates.OwnerClient(__instance.physGrabObject))
                __instance.spectatedJumpedTimer -= Time.fixedDeltaTime; }
        catch (System.Exception e) { ToolPatches.Report(e); }
    }

    // Owning client: clamp the jump force from the master to the charge maximum.
    [HarmonyPatch(typeof(PlayerDeathHead), nameof(PlayerDeathHead.SpectatedJumpSpinRPC)), HarmonyPrefix]
    static void JumpPre(PlayerDeathHead __instance, float _force, Photon.Pun.PhotonMessageInfo _info)
    {
        if (NetworkSync.Authority.AuthorityCore.ActiveCount == 0) return;
        try
        {
            // The force is written only when this client owns the head, MasterOnlyRPC accepts the
            // sender and the value is finite, so NaN or infinity is never stored.
            if (!ToolGates.OwnerClient(__instance.physGrabObject) || !SemiFunc.MasterOnlyRPC(_info)
                || !ToolGates.Finite(_force)) return;
            // The upper bound is floored at 0.01 so a zero or negative charge maximum still gives
            // a usable range. Force 3 with a maximum of 0 becomes 0.01, and a negative force
            // becomes 0.
            __instance.spectatedJumpForce = Mathf.Clamp(_force, 0f,
                Mathf.Max(__instance.spectatedJumpChargeAmountMax, 0.01f));
        }
        catch (System.Exception e) { ToolPatches.Report(e); }
    }
}
