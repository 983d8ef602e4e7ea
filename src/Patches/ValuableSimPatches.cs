/*
 * Harmony patches on single valuable and trap scripts. Each transpiler hands the target method's
 * instructions to ValuablePatches.Swap, along with a gate (ValuablePatches.VSim or
 * ValuablePatches.VHostOrSim), the count 1 and the method itself, so every rewrite is decided in
 * Swap. Each class names its own targets, either by type and method name or through TargetMethods
 * where one transpiler serves several methods. The star wand adds two hooks that do work of their
 * own: a postfix that notes a swing of a client-owned wand through ToolForward.NoteWandPeak, and a
 * CastSpell prefix that stops the owning side from casting and forwards the cast instead. Both
 * hooks return early while AuthorityCore's counts are zero, and both pass exceptions to
 * ToolPatches.Report.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using NetworkSync.Authority;
using NetworkSync.Net;

namespace NetworkSync.Patches;

// The per-valuable patches that ValuablePatches.Needs lists. Physics on the valuable's own body goes
// to the machine that simulates it (VSim); trap state the host arbitrates also keeps running on the
// host (VHostOrSim). One class per script, so a script whose methods moved turns only itself off.

[HarmonyPatch]
internal static class StarWandSim
{
    /// <summary>
    /// The four wand methods here share one gate, VSim. This method is also patched by the
    /// SwingSeen postfix below, which does not read its result but repeats the test itself, so this
    /// rewrite and the host's swing record stay independent of each other.
    /// </summary>
    [HarmonyPatch(typeof(ValuableStarWand), "IsAngularVelocityAboveThreshold"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Threshold(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);

    [HarmonyPatch(typeof(ValuableStarWand), "HandleShooting"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Shooting(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);

    [HarmonyPatch(typeof(ValuableStarWand), "RotateOnGrab"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Grab(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);

    [HarmonyPatch(typeof(ValuableStarWand), "RotateOnPeak"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Peak(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);

    // The spell is a host object: the host launches it whoever swung the wand.
    [HarmonyPatch(typeof(SlowProjectile), nameof(SlowProjectile.SetSpawnerRPC)), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Spawner(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VHostOrSim, 1, __originalMethod);

    // The host does not simulate a wand a client holds, so it reads the swing from the owner's
    // stream; ApplyWandCast takes the owner's forwarded cast only shortly after such a swing.
    [HarmonyPatch(typeof(ValuableStarWand), "IsAngularVelocityAboveThreshold"), HarmonyPostfix]
    static void SwingSeen(ValuableStarWand __instance)
    {
        // Every call of the threshold check reaches this postfix, so while no object is
        // client-owned it stops after one comparison, before any component lookup.
        if (AuthorityCore.ClientOwnedCount == 0) return;
        // A failure is reported and swallowed here; the wand's own check has already run, and its
        // result is left as it was.
        try
        {
            var pgo = __instance.physGrabObject;
            // The test is strict and uses the speed ToolGates.FollowAngVel gives for the body, not
            // rb.angularVelocity. With angularVelocityThreshold 5, a followed speed of 6 notes a
            // peak under the object's PhotonView ID, while exactly 5 does not. A missing rigidbody
            // skips the note.
            if (ToolGates.HostAndClientOwned(pgo) && __instance.rb
                && ToolGates.FollowAngVel(__instance.rb).magnitude > __instance.angularVelocityThreshold)
                ToolForward.NoteWandPeak(pgo.photonView.ViewID);
        }
        catch (Exception ex) { ToolPatches.Report(ex); }
    }

    // The owner spawns nothing itself: its cast goes to the host as kind 3, as the revolver spin
    // does with kind 2.
    [HarmonyPatch(typeof(ValuableStarWand), nameof(ValuableStarWand.CastSpell)), HarmonyPrefix]
    static bool CastToHost(ValuableStarWand __instance)
    {
        // With AuthorityCore.ActiveCount at zero, the prefix returns true at once and CastSpell
        // runs as it would unpatched.
        if (AuthorityCore.ActiveCount == 0) return true;
        // On any exception the error is reported and the prefix returns true, so the cast then
        // runs locally rather than being dropped.
        try
        {
            // For an object OwnerClient does not accept, the cast runs normally here; for one it
            // does accept, e supplies the view ID and epoch the forwarded message carries.
            if (!ToolGates.OwnerClient(__instance.physGrabObject, out var e)) return true;
            // A claim the host has not granted yet has no epoch it would accept; that cast is lost.
            if (e.Owner == Session.LocalActor) ToolForward.Send(ToolForward.KWandCast, e.ViewId, e.Epoch, 0, 0, 0f);
            // Skipping CastSpell does not depend on the send, so a peer that passes the gate but
            // is not the recorded owner neither casts nor forwards anything.
            return false;
        }
        catch (Exception ex) { ToolPatches.Report(ex); return true; }
    }
}

/// <summary>
/// The class-level attribute names the target, so the lone transpiler applies to
/// LighterValuable.FixedUpdate. The one-target classes below follow the same shape and differ only
/// in target and gate.
/// </summary>
[HarmonyPatch(typeof(LighterValuable), nameof(LighterValuable.FixedUpdate))]
internal static class LighterSim
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);
}

[HarmonyPatch(typeof(PhoneValuable), "RingVisuals")]
internal static class PhoneSim
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);
}

[HarmonyPatch(typeof(ScreamDollValuable), "StateActive")]
internal static class ScreamDollSim
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);
}

/// <summary>
/// A bare HarmonyPatch with no target makes Harmony take this class's targets from TargetMethods
/// below.
/// </summary>
[HarmonyPatch]
internal static class CubeBallSim
{
    /// <summary>
    /// One transpiler serves all three bounce methods. Harmony passes whichever one it is patching
    /// as __originalMethod, so Swap can tell them apart.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        // AccessTools.Method gives null for a name that ValuableCubeBall lacks.
        foreach (var m in new[] { "BigBounce", "SmallBounce", "MediumBounce" })
            yield return AccessTools.Method(typeof(ValuableCubeBall), m);
    }

    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);
}

/// <summary>
/// The cocktail's Update takes VHostOrSim, so under the split described above it keeps running on
/// the host as well as on the simulating peer.
/// </summary>
[HarmonyPatch(typeof(ValuableCocktail), nameof(ValuableCocktail.Update))]
internal static class CocktailSim
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VHostOrSim, 1, __originalMethod);
}

/// <summary>
/// This RPC handler gets the same VSim rewrite as the per-frame methods in this file.
/// </summary>
[HarmonyPatch(typeof(ValuableTray), "UpdateDropAmountRPC")]
internal static class TraySim
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);
}

[HarmonyPatch(typeof(ValuableCar), nameof(ValuableCar.Update))]
internal static class CarSim
{
    // The host keeps running the car so it drives off when let go, as it reclaims it.
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VHostOrSim, 1, __originalMethod);
}

/// <summary>
/// Only the orientation handling while grabbed is rewritten; no other plane method is patched here.
/// </summary>
[HarmonyPatch(typeof(ValuablePlane), "HandleGrabbedOrientation")]
internal static class PlaneSim
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);
}

/// <summary>
/// The egg's methods are split across both gates, so each method carries its own attribute naming
/// its target.
/// </summary>
[HarmonyPatch]
internal static class EggSim
{
    // Hatching is state the host arbitrates; mass and the burst belong to the simulated body.
    [HarmonyPatch(typeof(ValuableEgg), "FixedUpdate"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Fixed(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VHostOrSim, 1, __originalMethod);

    [HarmonyPatch(typeof(ValuableEgg), "SetMass"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Mass(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);

    /// <summary>
    /// SetStateRPC takes VSim, not the host gate that FixedUpdate uses above.
    /// </summary>
    [HarmonyPatch(typeof(ValuableEgg), "SetStateRPC"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> SetState(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);
}

[HarmonyPatch(typeof(BabyHeadValuable), nameof(BabyHeadValuable.BabyCry))]
internal static class BabyHeadSim
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);
}

/// <summary>
/// As with the cube ball, the targets come from TargetMethods, and the saw's active state and its
/// sparks get the same VSim rewrite.
/// </summary>
[HarmonyPatch]
internal static class IceSawSim
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(IceSawValuable), "StateActive");
        yield return AccessTools.Method(typeof(IceSawValuable), "Sparks");
    }

    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);
}

/// <summary>
/// Milk, like the cocktail and the car, keeps VHostOrSim for its Update.
/// </summary>
[HarmonyPatch(typeof(MilkValuable), nameof(MilkValuable.Update))]
internal static class MilkSim
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VHostOrSim, 1, __originalMethod);
}

/// <summary>
/// The traffic light's state RPC is gated by VSim, as the egg's is.
/// </summary>
[HarmonyPatch(typeof(TrafficLightValuable), "SetStateRPC")]
internal static class TrafficLightSim
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);
}

/// <summary>
/// Of the three trap Updates at the end, ToyMonkeyTrap and FrogTrap take VSim, and only
/// MusicBoxTrap keeps VHostOrSim.
/// </summary>
[HarmonyPatch(typeof(ToyMonkeyTrap), nameof(ToyMonkeyTrap.Update))]
internal static class ToyMonkeySim
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);
}

[HarmonyPatch(typeof(FrogTrap), nameof(FrogTrap.Update))]
internal static class FrogSim
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VSim, 1, __originalMethod);
}

[HarmonyPatch(typeof(MusicBoxTrap), nameof(MusicBoxTrap.Update))]
internal static class MusicBoxSim
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins, MethodBase __originalMethod) =>
        ValuablePatches.Swap(ins, ValuablePatches.VHostOrSim, 1, __originalMethod);
}
