/*
 * Re-gates host-only logic in item and valuable scripts so that the peer owning a grabbed object
 * in AuthorityCore runs its physics effects. Transpilers go through SwapAll to replace the game's
 * master-client checks with a load of the instance followed by a ToolGates predicate.
 * Prefix/postfix pairs pass a flag in __state to add recoil, torque or drag only on an owning
 * client. ScriptReady asks Harmony's patch info whether every method a script relies on carries
 * one of this plugin's patches, and caches the answer per script name. Errors are reported under
 * the tools area, and each gate then returns the game's own answer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using NetworkSync.Authority;
using NetworkSync.Core;

namespace NetworkSync.Patches
{
    /// A case whose methods were not patched (a game update renamed or removed), goes
    /// vanilla with one log line instead of throwing from a prefix mid-execution.
    internal static class ToolPatches
    {
        public static bool ScriptReady(string script)
        {
            // The answer is cached per script name, so the Harmony lookup and the warning happen
            // at most once per name. A name with no entry in either table is cached as ready.
            if (ReadyCache.TryGetValue(script, out var ok)) return ok;
            ok = true;
            // This class's table is tried first, then ValuablePatches.Needs. ItemToggle is the one
            // type whose patch must come from a particular class, UpgradeToggleToHost. For every
            // other type, any patch owned by this plugin counts.
            if (Needs.TryGetValue(script, out var want) || ValuablePatches.Needs.TryGetValue(script, out want))
                foreach (var (type, methods) in want)
                    foreach (var m in methods)
                        if (!Patched(type, m, type == typeof(ItemToggle) ? typeof(UpgradeToggleToHost) : null))
                        {
                            ok = false;
                            Plugin.Log.LogWarning($"[tools] {type.Name}.{m} not patched (game update?) - {script} stays vanilla.");
                            // Leaves only the method loop of the current type. The type loop goes
                            // on, but the result is already false.
                            break;
                        }
            ReadyCache[script] = ok;
            return ok;
        }

        /// <summary>
        /// True when the method exists and has at least one prefix, postfix or transpiler owned by
        /// this plugin's Harmony id, optionally from a given patch class. Finalizers are not looked
        /// at.
        /// </summary>
        private static bool Patched(Type t, string method, Type patchClass = null)
        {
            var original = AccessTools.Method(t, method);
            if (original == null) return false;
            // Null when Harmony holds no patches for the method.
            var info = Harmony.GetPatchInfo(original);
            if (info == null) return false;
            foreach (var p in info.Prefixes) if (Ours(p, patchClass)) return true;
            foreach (var p in info.Postfixes) if (Ours(p, patchClass)) return true;
            foreach (var p in info.Transpilers) if (Ours(p, patchClass)) return true;
            return false;
        }

        /// <summary>
        /// Matches the owner against Plugin.Guid, so patches from other mods on the same method
        /// never make a script count as ready.
        /// </summary>
        private static bool Ours(Patch p, Type patchClass) =>
            p.owner == Plugin.Guid && (patchClass == null || p.PatchMethod.DeclaringType == patchClass);

        /// <summary>
        /// Reports under the shared tools area. The gates call this from their catch blocks before
        /// falling back to the game's answer.
        /// </summary>
        internal static void Report(Exception ex) => Safe.Report(Area, ex);

        /// Replaces each call to <paramref name="original"/> with <paramref name="gate"/>(this),
        /// carrying labels and blocks over to the inserted load.
        internal static IEnumerable<CodeInstruction> SwapAll(IEnumerable<CodeInstruction> instructions, MethodInfo original, MethodInfo gate, int expected, string where)
        {
            // Copies into a list so instructions can be inserted. The gate receives whatever
            // Ldarg_0 pushes, which in an instance method is this. The stack stays balanced only
            // because the swapped call, like the master checks used here, takes no arguments.
            var list = new List<CodeInstruction>(instructions);
            int found = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (!list[i].Calls(original)) continue;
                found++;
                var self = new CodeInstruction(OpCodes.Ldarg_0);
                // Branches that targeted the call, and any exception block starting there, must
                // now start at the inserted load. Left on the call, a jump would skip the load and
                // call the gate with an empty stack, which is invalid IL.
                self.labels.AddRange(list[i].labels);
                self.blocks.AddRange(list[i].blocks);
                list[i].labels.Clear();
                list[i].blocks.Clear();
                // The opcode is forced to Call because the gate is static, whatever opcode the
                // swapped call used.
                list[i].opcode = OpCodes.Call;
                list[i].operand = gate;
                // Inserting at i shifts the rewritten call to i+1. The extra increment steps past
                // it, so the next test starts after the call.
                list.Insert(i, self);
                i++;
            }
            // A count mismatch throws instead of returning a partly gated method. For example, the
            // ladder expects two calls, so finding one or three makes its transpiler throw.
            if (found != expected)
                throw new InvalidOperationException($"{where}: {found} gate calls found, expected {expected} (game updated?)");
            return list;
        }

        /// <summary>
        /// Filled by ScriptReady. Keys are ordinal, so script names must match exactly, including
        /// case.
        /// </summary>
        private static readonly Dictionary<string, bool> ReadyCache = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Method handles resolved once at class load: the two game checks that transpilers search
        /// for, and the ToolGates predicates put in their place.
        /// </summary>
        internal static readonly MethodInfo IsMasterOrSingleplayer = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsMasterClientOrSingleplayer));
        internal static readonly MethodInfo IsMaster = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsMasterClient));
        internal static readonly MethodInfo GSim = AccessTools.Method(typeof(ToolGates), nameof(ToolGates.Sim));
        internal static readonly MethodInfo GHostOrSim = AccessTools.Method(typeof(ToolGates), nameof(ToolGates.HostOrSim));
        internal static readonly MethodInfo GSimMaster = AccessTools.Method(typeof(ToolGates), nameof(ToolGates.SimMaster));

        /// <summary>
        /// Maps each script name to the game types and method names that must carry this plugin's
        /// patches before ScriptReady reports the script as ready. The ItemUpgrade key checks
        /// ItemToggle.ToggleItem, where UpgradeToggleToHost applies.
        /// </summary>
        private static readonly Dictionary<string, (Type, string[])[]> Needs = new Dictionary<string, (Type, string[])[]>(StringComparer.Ordinal)
        {
            ["ItemStaffTorque"] = new[] { (typeof(ItemStaffTorque), StaffMethods) },
            ["ItemStaffVoid"] = new[] { (typeof(ItemStaffVoid), StaffMethods) },
            ["ItemStaffZeroGravity"] = new[] { (typeof(ItemStaffZeroGravity), StaffMethods) },
            ["ItemLadder"] = new[] { (typeof(ItemLadder), new[] { "FixedUpdate" }) },
            ["ItemLeafBlower"] = new[] { (typeof(ItemLeafBlower), new[] { "FixedUpdate" }) },
            ["ItemWalkieTalkie"] = new[] { (typeof(ItemWalkieTalkie), new[] { "FixedUpdate" }) },
            ["ItemRubberDuck"] = new[] { (typeof(ItemRubberDuck), new[] { "Quack", "LilQuackJump" }) },
            ["ItemReviveItem"] = new[] { (typeof(ItemReviveItem), new[] { "FixedUpdate" }) },
            ["ItemUpgrade"] = new[] { ((typeof(ItemToggle)), new[] { "ToggleItem" }) },
            ["ValuableFlashlight"] = new[] { (typeof(ValuableFlashlight), new[] { "aimLogic" }) },
            ["ValuableWizardTimeGlass"] = new[] { (typeof(ValuableWizardTimeGlass), new[] { "StateActive" }) },
            ["ValuableWizardStaff"] = new[] { (typeof(ValuableWizardStaff), new[] { "FixedUpdate" }) },
            ["ValuableShootingCowboy"] = new[] { (typeof(ValuableShootingCowboy), new[] { "FireBullet" }) },
            ["ValuableMusicInstrument"] = new[] { (typeof(ValuableMusicInstrument), new[] { "StateAttached" }) },
            ["ItemMelee"] = new[] { (typeof(ItemMelee), new[] { "FixedUpdate", "TurnWeapon", "ScrollSwingAnimationTick", "ScrollRotateLogic", "SwingHitRPC" }) },
            ["PlayerDeathHead"] = new[] { (typeof(PlayerDeathHead), new[] { "FixedUpdate", "SpectatedJumpSpinRPC" }) },
            ["ItemGunRevolver"] = new[] { (typeof(ItemGunRevolver), new[] { "FixedUpdate", "FlickSpin", "TriggerPull" }) },
        };

        /// <summary>
        /// A property, so each read builds a new array, and the field initializer above can use it
        /// regardless of declaration order.
        /// </summary>
        private static string[] StaffMethods => new[] { "AlignToWorldUp", "StateCharging", "OnTogglePressed", "CastSpell" };
        private const string Area = "tools";
    }

    internal static class ToolGates
    {
        /// <summary>
        /// False when no object has an authority entry or the feature is off. The gates then give
        /// the game's own answer without a lookup.
        /// </summary>
        private static bool Busy => AuthorityCore.ActiveCount > 0 && Auth.Enabled;

        /// Host simulates objects nobody follows and objects it owns, follower clients drive
        /// what they grabbed. Without an entry it falls back to plain singleplayer check.
        internal static PhysGrabObject Pgo(UnityEngine.Component c) => c ? c.GetComponent<PhysGrabObject>() : null;

        /// <summary>
        /// True only for ordinary numbers; NaN and both infinities give false.
        /// </summary>
        internal static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);

        /// <summary>
        /// Stands in for IsMasterClientOrSingleplayer. With an entry for the component's object,
        /// the answer is ownership: true on the peer that owns it or has a local claim pending. So
        /// a host returns false for a client-owned object, and that owning client returns true.
        /// With no entry, the game's answer stands.
        /// </summary>
        public static bool Sim(UnityEngine.Component c)
        {
            bool vanilla = SemiFunc.IsMasterClientOrSingleplayer();
            if (!Busy) return vanilla;
            try
            {
                // Pgo gives null for a missing or destroyed component, and that null goes into
                // Find.
                var e = AuthorityCore.Find(Pgo(c));
                return e == null ? vanilla : e.PendingLocal || e.Owner == Net.Session.LocalActor;
            }
            catch (Exception ex) { ToolPatches.Report(ex); return vanilla; }
        }

        /// <summary>
        /// Same ownership rule as Sim, but the fallback is the plain master-client check rather
        /// than the one that also accepts singleplayer.
        /// </summary>
        public static bool SimMaster(UnityEngine.Component c)
        {
            bool vanilla = SemiFunc.IsMasterClient();
            if (!Busy) return vanilla;
            try
            {
                var e = AuthorityCore.Find(Pgo(c));
                return e == null ? vanilla : e.PendingLocal || e.Owner == Net.Session.LocalActor;
            }
            catch (Exception ex) { ToolPatches.Report(ex); return vanilla; }
        }

        /// <summary>
        /// Additive gate: the host or singleplayer always runs the code, and a client also runs it
        /// when it owns the object. Ownership never takes the code away from the host.
        /// </summary>
        public static bool HostOrSim(UnityEngine.Component c)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer()) return true;
            if (!Busy) return false;
            try { return OwnerClient(Pgo(c)); }
            catch (Exception ex) { ToolPatches.Report(ex); return false; }
        }

        internal static bool OwnerClient(PhysGrabObject pgo) => OwnerClient(pgo, out _);

        /// <summary>
        /// Tests only a non-host client: false on the host, in singleplayer, with no entries, with
        /// a null object or with the feature off. The entry found is handed back through e for
        /// callers that need it, and it stays null on every early return.
        /// </summary>
        internal static bool OwnerClient(PhysGrabObject pgo, out Entry e)
        {
            e = null;
            if (AuthorityCore.ActiveCount == 0 || pgo is null || !Auth.Enabled) return false;
            if (Photon.Pun.PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer()) return false;
            e = AuthorityCore.Find(pgo);
            return e != null && (e.PendingLocal || e.Owner == Net.Session.LocalActor);
        }

        /// Normal tool use while following a client's grab: the effect runs here.
        internal static bool FollowedHere(PhysGrabObject pgo)
        {
            // True when another peer drives the object and this peer follows it. On a non-host
            // client, an object owned by the master does not count; the host passes that last
            // test.
            if (!Busy || pgo is null) return false;
            var e = AuthorityCore.Find(pgo);
            return e != null && !e.PendingLocal && e.Owner != Net.Session.LocalActor
                && (e.Owner != Net.Session.MasterActor || Photon.Pun.PhotonNetwork.IsMasterClient);
        }

        /// Client-owned object on the host while a follower holds something: conditions that
        /// suspend simulation (offline, dead battery, kinematic) must not play out on it.
        internal static bool HostAndClientOwned(PhysGrabObject pgo)
        {
            // Checks ClientOwnedCount rather than ActiveCount, so entries owned only by the host
            // never trigger this.
            if (AuthorityCore.ClientOwnedCount == 0 || pgo is null || !Auth.Enabled) return false;
            if (!Photon.Pun.PhotonNetwork.IsMasterClient) return false;
            var e = AuthorityCore.Find(pgo);
            return e != null && e.Owner != Net.Session.MasterActor;
        }

        /// Kinematic is the host's throw-pose signal; the owner's grab pull drives the body.
        public static bool RevolverKinematic(UnityEngine.Rigidbody rb)
        {
            // Non-kinematic bodies, sessions without client-owned objects and non-host peers keep
            // the game's value. Only the host's view of a kinematic body can change.
            bool vanilla = rb.isKinematic;
            if (!vanilla || AuthorityCore.ClientOwnedCount == 0 || !Photon.Pun.PhotonNetwork.IsMasterClient)
                return vanilla;
            try
            {
                var e = AuthorityCore.Find(rb.GetComponent<PhysGrabObject>());
                // Only a followed object owned by a client qualifies; any other entry keeps the
                // game's value.
                if (e == null || e.Owner == Net.Session.MasterActor || e.Role != Role.Follow)
                    return vanilla;
                // Reports kinematic only when a kinematic state was saved for the entry. Otherwise
                // the host treats the followed body as free even though it is kinematic here.
                return e.Saved && e.SavedKinematic;
            }
            catch (Exception ex) { ToolPatches.Report(ex); return vanilla; }
        }

        /// Vanilla flick sets the recorded velocity: here the owner's, received on the
        /// follower's simulated body before the host flicks, else a tiny omega is amplified.
        public static UnityEngine.Vector3 FollowAngVel(UnityEngine.Rigidbody rb)
        {
            if (!Busy || rb is null) return rb.angularVelocity;
            try
            {
                // For a followed object, the angular velocity recorded on the entry replaces the
                // local body's value. Owners and objects without an entry use the body's own
                // value.
                var e = AuthorityCore.Find(rb.GetComponent<PhysGrabObject>());
                if (e != null && e.Role == Role.Follow) return e.LastAngVel;
            }
            catch (Exception ex) { ToolPatches.Report(ex); }
            // Also the result after a reported exception.
            return rb.angularVelocity;
        }

        /// <summary>
        /// A kinematic body yields a fixed vector of magnitude 1000 along x in place of its
        /// velocity; any other body yields its real linear velocity.
        /// </summary>
        public static UnityEngine.Vector3 VelUnlessKinematic(UnityEngine.Rigidbody rb) =>
            rb && rb.isKinematic ? new UnityEngine.Vector3(1000f, 0f, 0f) : rb.linearVelocity;
    }

    [HarmonyPatch]
    internal static class StaffGates
    {
        /// <summary>
        /// Three staff types times three methods gives nine targets. CastSpell is handled by
        /// StaffCastRecoil instead.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var t in new[] { typeof(ItemStaffTorque), typeof(ItemStaffVoid), typeof(ItemStaffZeroGravity) })
                foreach (var m in new[] { "AlignToWorldUp", "StateCharging", "OnTogglePressed" })
                    yield return AccessTools.Method(t, m);
        }

        /// <summary>
        /// Each target must contain exactly one IsMasterClientOrSingleplayer call, which becomes
        /// Sim on the staff. The error names the declaring type and method.
        /// </summary>
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) =>
            ToolPatches.SwapAll(instructions, ToolPatches.IsMasterOrSingleplayer, ToolPatches.GSim, 1,
                $"{__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}");
    }

    [HarmonyPatch]
    internal static class StaffCastRecoil
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ItemStaffTorque), "CastSpell");
            yield return AccessTools.Method(typeof(ItemStaffVoid), "CastSpell");
            yield return AccessTools.Method(typeof(ItemStaffZeroGravity), "CastSpell");
        }

        /// <summary>
        /// Pulls the grab object, battery and projectile spawn point from whichever of the three
        /// staff types the instance is. Any other type gives false, with every output null.
        /// </summary>
        static bool Parts(UnityEngine.MonoBehaviour mb, out PhysGrabObject pgo, out ItemBattery bat, out UnityEngine.Transform spawn)
        {
            switch (mb)
            {
                case ItemStaffTorque a: pgo = a.physGrabObject; bat = a.itemBattery; spawn = a.projectileSpawnPoint; return true;
                case ItemStaffVoid b: pgo = b.physGrabObject; bat = b.itemBattery; spawn = b.projectileSpawnPoint; return true;
                case ItemStaffZeroGravity c: pgo = c.physGrabObject; bat = c.itemBattery; spawn = c.projectileSpawnPoint; return true;
                default: pgo = null; bat = null; spawn = null; return false;
            }
        }

        /// <summary>
        /// Decides before CastSpell runs, so the battery and cart state read here is the state at
        /// the moment of casting, not after the cast.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(UnityEngine.MonoBehaviour __instance, out bool __state)
        {
            __state = false;
            // With no authority entries at all, the flag stays false and the postfix does nothing.
            if (AuthorityCore.ActiveCount == 0) return;
            try
            {
                if (!Parts(__instance, out var pgo, out var bat, out _)) return;
                // Recoil needs a charged battery, an object outside a cart and this client owning
                // it. A missing battery, object or impact detector yields false.
                __state = bat && bat.batteryLifeInt > 0 && pgo
                          && pgo.impactDetector && !pgo.impactDetector.inCart
                          && ToolGates.OwnerClient(pgo);
            }
            catch (Exception ex) { ToolPatches.Report(ex); }
        }

        /// <summary>
        /// Acts only when the prefix set the flag. The owner applies a 5-unit impulse backwards
        /// along the spawn point's forward axis, at the spawn point, so the push also turns the
        /// staff around its centre. Kinematic bodies are left alone.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(UnityEngine.MonoBehaviour __instance, bool __state)
        {
            if (!__state) return;
            try
            {
                if (!Parts(__instance, out var pgo, out _, out var spawn) || !spawn) return;
                var rb = pgo.rb;
                if (rb && !rb.isKinematic) rb.AddForceAtPosition(-spawn.forward * 5f, spawn.position, UnityEngine.ForceMode.Impulse);
            }
            catch (Exception ex) { ToolPatches.Report(ex); }
        }
    }

    /// <summary>
    /// The ladder's fixed update has two master checks. Both become HostOrSim, so the host keeps
    /// running them and an owning client runs them as well.
    /// </summary>
    [HarmonyPatch(typeof(ItemLadder), "FixedUpdate")]
    internal static class LadderGates
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            ToolPatches.SwapAll(instructions, ToolPatches.IsMasterOrSingleplayer, ToolPatches.GHostOrSim, 2, "ItemLadder.FixedUpdate");
    }

    [HarmonyPatch(typeof(ItemLeafBlower), "FixedUpdate")]
    internal static class LeafBlowerGate
    {
        /// <summary>
        /// One master check in the leaf blower's fixed update becomes Sim.
        /// </summary>
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            ToolPatches.SwapAll(instructions, ToolPatches.IsMasterOrSingleplayer, ToolPatches.GSim, 1, "ItemLeafBlower.FixedUpdate");
    }

    [HarmonyPatch]
    internal static class WalkieGates
    {
        /// <summary>
        /// The walkie-talkie's single fixed-update master check becomes Sim.
        /// </summary>
        [HarmonyPatch(typeof(ItemWalkieTalkie), "FixedUpdate")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            ToolPatches.SwapAll(instructions, ToolPatches.IsMasterOrSingleplayer, ToolPatches.GSim, 1, "ItemWalkieTalkie.FixedUpdate");

        /// <summary>
        /// Both sound RPC prefixes return nothing, so the game's handler always runs after the
        /// wiggle.
        /// </summary>
        [HarmonyPatch(typeof(ItemWalkieTalkie), "PlayDenyBrokenSoundRPC")]
        [HarmonyPrefix]
        static void DenyPre(ItemWalkieTalkie __instance, Photon.Pun.PhotonMessageInfo _info) => Wiggle(__instance, _info);

        [HarmonyPatch(typeof(ItemWalkieTalkie), "PlayCallingSoundRPC")]
        [HarmonyPrefix]
        static void CallPre(ItemWalkieTalkie __instance, Photon.Pun.PhotonMessageInfo _info) => Wiggle(__instance, _info);

        /// <summary>
        /// Adds a small random impulse torque, at most 0.05 in magnitude, on an owning client when
        /// the message passes SemiFunc.MasterOnlyRPC. On any other peer it does nothing.
        /// </summary>
        static void Wiggle(ItemWalkieTalkie w, Photon.Pun.PhotonMessageInfo info)
        {
            if (AuthorityCore.ActiveCount == 0 || !w) return;
            try
            {
                var pgo = w.physGrabObject;
                if (!ToolGates.OwnerClient(pgo)) return;
                if (!SemiFunc.MasterOnlyRPC(info)) return;
                var rb = pgo.rb;
                if (rb && !rb.isKinematic) rb.AddTorque(UnityEngine.Random.insideUnitSphere * 0.05f, UnityEngine.ForceMode.Impulse);
            }
            catch (Exception ex) { ToolPatches.Report(ex); }
        }
    }

    [HarmonyPatch(typeof(ItemReviveItem), "FixedUpdate")]
    internal static class ReviveItemGate
    {
        /// <summary>
        /// The revive item's fixed-update master check becomes Sim.
        /// </summary>
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            ToolPatches.SwapAll(instructions, ToolPatches.IsMasterOrSingleplayer, ToolPatches.GSim, 1, "ItemReviveItem.FixedUpdate");
    }

    [HarmonyPatch]
    internal static class DuckPatches
    {
        [HarmonyPatch(typeof(ItemRubberDuck), "Quack")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> QuackTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Only the first linearVelocity read in Quack is swapped: the loop returns on the
            // first match, and no match throws. The getter consumes the Rigidbody already on the
            // stack, the same single argument VelUnlessKinematic takes, so unlike SwapAll no load
            // is inserted.
            var vel = AccessTools.PropertyGetter(typeof(UnityEngine.Rigidbody), "linearVelocity");
            var safe = AccessTools.Method(typeof(ToolGates), nameof(ToolGates.VelUnlessKinematic));
            var list = new System.Collections.Generic.List<CodeInstruction>(instructions);
            for (int i = 0; i < list.Count; i++)
                if (list[i].Calls(vel))
                {
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = safe;
                    return list;
                }
            throw new InvalidOperationException("ItemRubberDuck.Quack: velocity check not found (game updated?)");
        }

        /// <summary>
        /// Captures, before Quack runs, whether this client owns an ungrabbed duck with charge
        /// left.
        /// </summary>
        [HarmonyPatch(typeof(ItemRubberDuck), "Quack")]
        [HarmonyPrefix]
        static void QuackPre(ItemRubberDuck __instance, out bool __state)
        {
            __state = false;
            if (AuthorityCore.ActiveCount == 0) return;
            try
            {
                var pgo = __instance.physGrabObject;
                __state = pgo && __instance.itemBattery && __instance.itemBattery.batteryLife > 0
                          && !pgo.grabbed && ToolGates.OwnerClient(pgo);
            }
            catch (Exception ex) { ToolPatches.Report(ex); }
        }

        [HarmonyPatch(typeof(ItemRubberDuck), "Quack")]
        [HarmonyPostfix]
        static void QuackPost(ItemRubberDuck __instance, bool __state)
        {
            if (!__state) return;
            try
            {
                var rb = __instance.rb;
                // The boost applies only below a speed of 20, checked before multiplying. A speed
                // of 10 becomes 50, while 20 or more is left as it is. The random torque is at
                // most 40 in magnitude and uses the default force mode.
                if (!rb || rb.isKinematic || rb.linearVelocity.magnitude >= 20f) return;
                rb.linearVelocity *= 5f;
                rb.AddTorque(UnityEngine.Random.insideUnitSphere * 40f);
            }
            catch (Exception ex) { ToolPatches.Report(ex); }
        }

        /// <summary>
        /// Returning false skips the game's jump. That happens only on the host, and only for a
        /// duck a client owns.
        /// </summary>
        [HarmonyPatch(typeof(ItemRubberDuck), "LilQuackJump")]
        [HarmonyPrefix]
        static bool LilQuackPre(ItemRubberDuck __instance)
        {
            // Quick exit when no object is client owned, before any lookup.
            if (AuthorityCore.ClientOwnedCount == 0) return true;
            try { return !ToolGates.HostAndClientOwned(__instance.physGrabObject); }
            catch (Exception ex) { ToolPatches.Report(ex); return true; }
        }
    }

    /// <summary>
    /// Routes upgrade toggles through ToolForward in multiplayer. A false return from the prefix
    /// skips the game's ToggleItem, and true lets it run.
    /// </summary>
    [HarmonyPatch(typeof(ItemToggle), "ToggleItem")]
    internal static class UpgradeToggleToHost
    {
        [HarmonyPrefix]
        static bool Prefix(ItemToggle __instance, bool toggle, int player)
        {
            if (!GameManager.Multiplayer()) return true;
            if (StrayLocalPress(__instance, player)) return false;  // vanilla nulls the hold and sends the avatar
            if (!Net.Session.Active) return true;
            // On the host, a player of -1 and items without an ItemUpgrade run normally. For other
            // presses, the game runs only when HostQueuesOwnPress declines to queue the press.
            if (Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                if (player == -1) return true;
                try
                {
                    return !__instance.GetComponent<ItemUpgrade>()
                           || !Authority.ToolForward.HostQueuesOwnPress(__instance, toggle, player);
                }
                catch (Exception ex) { Safe.Report(Authority.ToolForward.Area, ex); return true; }
            }
            // On a client, an upgrade toggle is forwarded when ToolForward says clients forward
            // tools and the object has a networked view with a nonzero id. In that case the local
            // toggle is skipped.
            try
            {
                if (!__instance.GetComponent<ItemUpgrade>() || !Authority.ToolForward.ClientForwardsTools()) return true;
                var view = __instance.GetComponent<Photon.Pun.PhotonView>();
                if (!view || view.ViewID == 0) return true;
                // The message carries the view id, the Photon server timestamp, the toggle as 1 or
                // 0, the player and a zero float.
                Authority.ToolForward.Send(Authority.ToolForward.KUpgradeToggle, view.ViewID, Photon.Pun.PhotonNetwork.ServerTimestamp, toggle ? 1 : 0, player, 0f);
                return false;
            }
            catch (Exception ex) { ToolPatches.Report(ex); return true; }
        }

        /// Vanilla's local press sends a null hold and the avatar; a button being pressed is
        /// not evidence of holding the unit. A genuine press from our own hand still forwards.
        private static bool StrayLocalPress(ItemToggle t, int player)
        {
            // Presses for player -1, and calls made while ToolForward.ArbiterCalling is set, are
            // never stray.
            if (player == -1 || Authority.ToolForward.ArbiterCalling) return false;
            try
            {
                // Only upgrade items pressed with the local avatar's view id are checked. When the
                // local grabber holds this very object, the press is genuine.
                if (!t.GetComponent<ItemUpgrade>() || player != SemiFunc.PhotonViewIDPlayerAvatarLocal()) return false;
                var grabber = PhysGrabber.instance;
                var pgo = t.GetComponent<PhysGrabObject>();
                if (grabber && pgo && grabber.grabbed && grabber.grabbedPhysGrabObject == pgo) return false;
                // The stray case is logged only with the verbose setting on. An exception in this
                // check lets the press go through.
                if (Cfg.Verbose != null && Cfg.Verbose.Value) Plugin.Log.LogInfo($"[tools] upgrade {t.name}: Interact press ignored, our hand does not hold it");
                return true;
            }
            catch (Exception ex) { ToolPatches.Report(ex); return false; }
        }
    }

    [HarmonyPatch(typeof(ValuableFlashlight), "aimLogic")]
    internal static class FlashlightAimGate
    {
        /// <summary>
        /// The flashlight's aim logic has one master check, which becomes Sim.
        /// </summary>
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            ToolPatches.SwapAll(instructions, ToolPatches.IsMasterOrSingleplayer, ToolPatches.GSim, 1, "ValuableFlashlight.aimLogic");
    }

    [HarmonyPatch(typeof(ValuableWizardTimeGlass), "StateActive")]
    internal static class TimeGlassDragOnOwner
    {
        /// <summary>
        /// After each active-state tick, an owning client overrides drag to 20 and angular drag to
        /// 40, passing 0.1 as the second argument each time.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(ValuableWizardTimeGlass __instance)
        {
            if (AuthorityCore.ActiveCount == 0) return;
            try
            {
                var pgo = __instance.physGrabObject;
                if (!ToolGates.OwnerClient(pgo)) return;
                pgo.OverrideDrag(20f, 0.1f);
                pgo.OverrideAngularDrag(40f, 0.1f);
            }
            catch (Exception ex) { ToolPatches.Report(ex); }
        }
    }

    [HarmonyPatch(typeof(ValuableWizardStaff), "FixedUpdate")]
    internal static class WizardStaffRecoilGate
    {
        /// <summary>
        /// The wizard staff's single fixed-update master check becomes Sim.
        /// </summary>
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            ToolPatches.SwapAll(instructions, ToolPatches.IsMasterOrSingleplayer, ToolPatches.GSim, 1, "ValuableWizardStaff.FixedUpdate");
    }

    [HarmonyPatch(typeof(ValuableShootingCowboy), "FireBullet")]
    internal static class CowboyRecoilOnOwner
    {
        /// <summary>
        /// Ownership is read before FireBullet runs and handed to the postfix in __state.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(ValuableShootingCowboy __instance, out bool __state)
        {
            __state = false;
            if (AuthorityCore.ActiveCount == 0) return;
            try { __state = ToolGates.OwnerClient(__instance.physGrabObject); }
            catch (Exception ex) { ToolPatches.Report(ex); }
        }

        [HarmonyPostfix]
        static void Postfix(ValuableShootingCowboy __instance, bool __state)
        {
            if (!__state) return;
            try
            {
                var rb = __instance.physGrabObject ? __instance.physGrabObject.rb : null;
                // The owning client pushes the body backwards along the gun tip's forward axis,
                // using the instance's recoilForce as an impulse. A missing tip or a kinematic
                // body skips it.
                if (rb && !rb.isKinematic && __instance.gunTip)
                    rb.AddForce(-__instance.gunTip.forward * __instance.recoilForce, UnityEngine.ForceMode.Impulse);
            }
            catch (Exception ex) { ToolPatches.Report(ex); }
        }
    }

    [HarmonyPatch(typeof(ValuableMusicInstrument), "StateAttached")]
    internal static class InstrumentAttachGate
    {
        /// <summary>
        /// The instrument's attached state has one master check, which becomes Sim.
        /// </summary>
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            ToolPatches.SwapAll(instructions, ToolPatches.IsMasterOrSingleplayer, ToolPatches.GSim, 1, "ValuableMusicInstrument.StateAttached");
    }
}
