/*
 * Lets the client that owns or follows an ItemGunRevolver run its spin and trigger logic. The
 * fixed update's master check becomes the GSim gate, and a prefix first resets the rattle on a
 * followed revolver that has a body. The one isKinematic read in TriggerPull is redirected to
 * ToolGates.RevolverKinematic. A flick made by the owning local actor is forwarded through
 * ToolForward with its impulse. The prefixes do nothing while no authority is active and report
 * exceptions instead of throwing.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace NetworkSync.Patches;

[HarmonyPatch]
internal static class RevolverSpinPatches
{
    /// <summary>
    /// Swaps the single IsMasterOrSingleplayer site for GSim.
    /// </summary>
    [HarmonyPatch(typeof(ItemGunRevolver), "FixedUpdate"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        ToolPatches.SwapAll(instructions, ToolPatches.IsMasterOrSingleplayer, ToolPatches.GSim, 1, "ItemGunRevolver.FixedUpdate");

    // Body followed here: reset the rattle before the gated update runs.
    [HarmonyPatch(typeof(ItemGunRevolver), "FixedUpdate"), HarmonyPrefix]
    static void FixedPre(ItemGunRevolver __instance)
    {
        if (NetworkSync.Authority.AuthorityCore.ActiveCount == 0) return;
        try { if (ToolGates.FollowedHere(__instance.physGrabObject) && __instance.body)
                __instance.RattleReset(); }
        catch (System.Exception e) { ToolPatches.Report(e); }
    }

    // The single isKinematic read goes through ToolGates.RevolverKinematic.
    [HarmonyPatch(typeof(ItemGunRevolver), "TriggerPull"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> TriggerTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var orig = AccessTools.PropertyGetter(typeof(Rigidbody), nameof(Rigidbody.isKinematic));
        var repl = AccessTools.Method(typeof(ToolGates), nameof(ToolGates.RevolverKinematic));
        var list = new List<CodeInstruction>(instructions);
        int n = 0;
        for (int i = 0; i < list.Count; i++)
            if (list[i].Calls(orig)) { list[i].opcode = OpCodes.Call; list[i].operand = repl; n++; }
        // Zero or several matches throw, so Harmony fails the patch instead of redirecting the
        // wrong read or only part of them.
        if (n != 1) throw new System.InvalidOperationException($"ItemGunRevolver.TriggerPull: {n} isKinematic reads, expected 1 (game updated?)");
        return list;
    }

    // Owner's local flick: forward the spin impulse.
    [HarmonyPatch(typeof(ItemGunRevolver), nameof(ItemGunRevolver.FlickSpin)), HarmonyPrefix]
    static void FlickPre(ItemGunRevolver __instance, float impulse)
    {
        if (NetworkSync.Authority.AuthorityCore.ActiveCount == 0) return;
        try
        {
            if (!ToolGates.OwnerClient(__instance.physGrabObject, out var e)) return;
            // OwnerClient passing is not enough on its own. The entry's Owner must also be this
            // session's local actor before the impulse is forwarded.
            if (e.Owner != NetworkSync.Net.Session.LocalActor) return;
            NetworkSync.Authority.ToolForward.Send(NetworkSync.Authority.ToolForward.KRevolverSpin, e.ViewId, e.Epoch, 0, 0, impulse);
        }
        catch (System.Exception x) { ToolPatches.Report(x); }
    }
}
