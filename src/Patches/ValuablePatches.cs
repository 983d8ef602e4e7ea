/*
 * Collects the shared data and helpers for patches that move valuable and trap logic off the
 * master. Needs maps each valuable's type name to the game types and method names that should
 * carry a patch, such as SlowProjectile.SetSpawnerRPC for the star wand. Its keys compare
 * ordinally, so a lookup must match the exact case. Swap wraps ToolPatches.SwapAll against the
 * IsMasterOrSingleplayer check and builds the report name from the method being patched. A null
 * where gives "." through the null-conditional chain. VSim and VHostOrSim hold the gate methods
 * passed to it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using NetworkSync.Authority;
using NetworkSync.Net;
using UnityEngine;

namespace NetworkSync.Patches;

/// <summary>Shared helpers for the per-valuable sim patches.</summary>
internal static class ValuablePatches
{
    /// Methods patched per valuable, keyed by type name.
    internal static readonly Dictionary<string, (Type Type, string[] Methods)[]> Needs =
        new(StringComparer.Ordinal)
    {
        ["ValuableStarWand"] = new[] { (typeof(ValuableStarWand), new[]
            { "IsAngularVelocityAboveThreshold", "HandleShooting", "RotateOnGrab", "RotateOnPeak", "CastSpell" }),
            (typeof(SlowProjectile), new[] { nameof(SlowProjectile.SetSpawnerRPC) }) },
        ["LighterValuable"] = new[] { (typeof(LighterValuable), new[] { nameof(LighterValuable.FixedUpdate) }) },
        ["PhoneValuable"] = new[] { (typeof(PhoneValuable), new[] { "RingVisuals" }) },
        ["ScreamDollValuable"] = new[] { (typeof(ScreamDollValuable), new[] { "StateActive" }) },
        ["ValuableCubeBall"] = new[] { (typeof(ValuableCubeBall), new[] { "BigBounce", "SmallBounce", "MediumBounce" }) },
        ["ValuableCocktail"] = new[] { (typeof(ValuableCocktail), new[] { nameof(ValuableCocktail.Update) }) },
        ["ValuableTray"] = new[] { (typeof(ValuableTray), new[] { "UpdateDropAmountRPC" }) },
        ["ValuableCar"] = new[] { (typeof(ValuableCar), new[] { nameof(ValuableCar.Update) }) },
        ["ValuablePlane"] = new[] { (typeof(ValuablePlane), new[] { "HandleGrabbedOrientation" }) },
        ["ValuableEgg"] = new[] { (typeof(ValuableEgg), new[] { "FixedUpdate", "SetMass", "SetStateRPC" }) },
        ["BabyHeadValuable"] = new[] { (typeof(BabyHeadValuable), new[] { nameof(BabyHeadValuable.BabyCry) }) },
        ["IceSawValuable"] = new[] { (typeof(IceSawValuable), new[] { "StateActive", "Sparks" }) },
        ["MilkValuable"] = new[] { (typeof(MilkValuable), new[] { nameof(MilkValuable.Update) }) },
        ["TrafficLightValuable"] = new[] { (typeof(TrafficLightValuable), new[] { "SetStateRPC" }) },
        ["ToyMonkeyTrap"] = new[] { (typeof(ToyMonkeyTrap), new[] { nameof(ToyMonkeyTrap.Update) }) },
        ["FrogTrap"] = new[] { (typeof(FrogTrap), new[] { nameof(FrogTrap.Update) }) },
        ["MusicBoxTrap"] = new[] { (typeof(MusicBoxTrap), new[] { nameof(MusicBoxTrap.Update) }) },
    };

    /// SwapAll over ToolPatches.IsMasterOrSingleplayer with the given gate and expected count.
    internal static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> ins, MethodInfo gate, int expected, System.Reflection.MethodBase where) =>
        ToolPatches.SwapAll(ins, ToolPatches.IsMasterOrSingleplayer, gate, expected, where?.DeclaringType?.Name + "." + where?.Name);

    /// <summary>
    /// Cached as a MethodInfo so each transpiler can pass it straight to Swap as the replacement
    /// call without repeating the reflection lookup.
    /// </summary>
    internal static readonly MethodInfo VSim = AccessTools.Method(typeof(ToolGates), nameof(ToolGates.Sim));
    /// <summary>
    /// Both gates are resolved once, when the class is first used. nameof ties them to ToolGates, so
    /// renaming a gate breaks the build rather than the lookup.
    /// </summary>
    internal static readonly MethodInfo VHostOrSim = AccessTools.Method(typeof(ToolGates), nameof(ToolGates.HostOrSim));
}
