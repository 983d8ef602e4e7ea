/*
 * Rewrites the game's impact detector so impact detection can run on whichever client simulates an
 * object, not only on the master. Harmony transpilers on Update, FixedUpdate, OnTriggerStay and
 * OnCollisionStay replace each read of IsMasterClient with a gate that receives the detector, and
 * route its RPC calls through wrappers that only the master or offline mode actually sends. Around
 * OnCollisionStay, a prefix opens a pass in ImpactCtx on a simulating non-master client and the
 * finalizer closes it; during that pass the handler callbacks queue impact, break, player and
 * enemy records in ImpactForward and return false. ComputeReady sets Ready only when all four
 * transpilers succeeded and every listed handler carries this plugin's patch; the client-side
 * gates and the prefix stay inert until then.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Patches
{
    /// <summary>Helpers for the impact IL swaps.</summary>
    internal static class GateIl
    {
        /// <summary>
        /// Matches only call or callvirt whose operand is a MethodInfo with this name, declared on
        /// a type with this simple name (the namespace is not compared); a negative paramCount
        /// skips the arity check. Property reads match through their getter name, such as
        /// get_IsMasterClient.
        /// </summary>
        public static bool IsCall(CodeInstruction ci, string typeName, string methodName, int paramCount = -1)
        {
            if (ci.opcode != System.Reflection.Emit.OpCodes.Call && ci.opcode != System.Reflection.Emit.OpCodes.Callvirt) return false;
            var m = ci.operand as System.Reflection.MethodInfo;
            if (m == null || m.Name != methodName || m.DeclaringType == null || m.DeclaringType.Name != typeName) return false;
            return paramCount < 0 || m.GetParameters().Length == paramCount;
        }

        /// <summary>
        /// Replaces each parameterless call to the named method with Ldarg.0 followed by a call
        /// to an instance gate, keeping the call's labels and blocks on the inserted load.
        /// </summary>
        public static int SwapForInstanceGate(List<CodeInstruction> code, string typeName, string methodName, System.Reflection.MethodInfo gate)
        {
            int n = 0;
            for (int i = 0; i < code.Count; i++)
            {
                // Arity 0 picks the getter, which pushes one bool. The gate takes the detector and
                // returns a bool, so the stack after Ldarg_0 plus the gate call matches what the
                // getter left. In these instance methods, argument 0 is the detector itself.
                if (!IsCall(code[i], typeName, methodName, 0)) continue;
                var ld = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                // Branches that targeted the getter call now land on the inserted load, so the
                // gate always gets its argument. The new call instruction starts with no labels,
                // so none are duplicated.
                ld.labels.AddRange(code[i].labels);
                ld.blocks.AddRange(code[i].blocks);
                code[i] = new CodeInstruction(System.Reflection.Emit.OpCodes.Call, gate);
                code.Insert(i, ld);
                // Steps past the call that Insert pushed to i + 1.
                i++;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Retargets instance calls in place, so labels and blocks stay on the instruction. The
        /// replacement must be static and take the receiver first, followed by the original
        /// paramCount arguments, because the stack is left unchanged.
        /// </summary>
        public static int SwapForStatic(List<CodeInstruction> code, string typeName, string methodName, int paramCount, System.Reflection.MethodInfo replacement)
        {
            int n = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (!IsCall(code[i], typeName, methodName, paramCount)) continue;
                code[i].opcode = System.Reflection.Emit.OpCodes.Call;
                code[i].operand = replacement;
                n++;
            }
            return n;
        }

        /// <summary>
        /// The replacement must take (PhotonView, string, RpcTarget, object[]), matching the
        /// receiver and the three arguments already on the stack.
        /// </summary>
        public static int SwapRpc(List<CodeInstruction> code, System.Reflection.MethodInfo replacement)
        {
            int n = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (!IsCall(code[i], "PhotonView", "RPC", 3)) continue;
                // Keeps only the overload whose second parameter is RpcTarget; three-argument
                // overloads that take some other target type are left untouched.
                if (((System.Reflection.MethodInfo)code[i].operand).GetParameters()[1].ParameterType != typeof(RpcTarget)) continue;
                code[i].opcode = System.Reflection.Emit.OpCodes.Call;
                code[i].operand = replacement;
                n++;
            }
            return n;
        }

        /// <summary>True when NetworkSync has patches on the method (seam-fail detection).</summary>
        public static bool HasOurPatch(System.Reflection.MethodBase m)
        {
            // A method that AccessTools could not find arrives as null and counts as unpatched,
            // which keeps Ready false.
            if (m == null) return false;
            var info = Harmony.GetPatchInfo(m);
            if (info == null) return false;
            // Only prefixes and transpilers owned by Plugin.Guid count; postfixes or finalizers
            // from this plugin alone return false.
            foreach (var p in info.Prefixes) if (p.owner == Plugin.Guid) return true;
            foreach (var t in info.Transpilers) if (t.owner == Plugin.Guid) return true;
            return false;
        }
    }

    /// <summary>
    /// Impact authority gates: non-master clients run impact detection only for objects they
    /// simulate (owned or pending local); reports go through ImpactForward.
    /// </summary>
    internal static class ImpactGates
    {
        /// <summary>
        /// Area tags exceptions sent to Core.Safe.Report; WarmupSeconds is the smallest
        /// impact-disabled window applied when simulation starts here.
        /// </summary>
        const string Area = "impact";
        const float WarmupSeconds = 0.1f;

        /// <summary>
        /// Each flag is set by its transpiler only after that transpiler's pattern matched, because
        /// a failed match throws before the assignment.
        /// </summary>
        internal static bool UpdatePatched, FixedPatched, TriggerPatched, CollisionPatched;
        /// <summary>True when the IL seams applied and every handler carries our patch.</summary>
        internal static bool Ready;
        /// <summary>Plugin-side area switch.</summary>
        internal static bool AreaOff;

        internal static void ComputeReady()
        {
            // If any transpiler failed, or any handler below is missing or lacks our prefix or
            // transpiler, Ready is false, and non-master clients then never gate impacts in.
            bool il = UpdatePatched && FixedPatched && TriggerPatched && CollisionPatched;
            var d = typeof(PhysGrabObjectImpactDetector);
            Ready = il
                & GateIl.HasOurPatch(AccessTools.Method(d, "ImpactHeavy"))
                & GateIl.HasOurPatch(AccessTools.Method(d, "ImpactMedium"))
                & GateIl.HasOurPatch(AccessTools.Method(d, "ImpactLight"))
                & GateIl.HasOurPatch(AccessTools.Method(d, "BreakHeavy"))
                & GateIl.HasOurPatch(AccessTools.Method(d, "BreakMedium"))
                & GateIl.HasOurPatch(AccessTools.Method(d, "BreakLight"))
                & GateIl.HasOurPatch(AccessTools.Method(d, "Break"))
                & GateIl.HasOurPatch(AccessTools.Method(typeof(PlayerHealth), "HurtOther"))
                & GateIl.HasOurPatch(AccessTools.Method(typeof(PlayerHealth), "HurtFreezeOverride"))
                & GateIl.HasOurPatch(AccessTools.Method(typeof(PlayerTumble), "TumbleRequest"))
                & GateIl.HasOurPatch(AccessTools.Method(typeof(PlayerTumble), "TumbleOverrideTime"))
                & GateIl.HasOurPatch(AccessTools.Method(typeof(PhysGrabObject), "FreezeForces"))
                & GateIl.HasOurPatch(AccessTools.Method(typeof(SemiFunc), "PlayerShopKeeperPhysObjectHitPlayerHost"))
                & GateIl.HasOurPatch(AccessTools.Method(typeof(EnemyHealth), "Hurt"))
                & GateIl.HasOurPatch(AccessTools.Method(typeof(EnemyStateStunned), "Set"));
        }

        /// <summary>
        /// Only the non-master paths consult this; the master returns early in UpdateGate and
        /// TriggerGate.
        /// </summary>
        static bool ClientOk => Ready && !AreaOff && Authority.Auth.Enabled;

        /// <summary>The local sim: mine, or pending local.</summary>
        static bool LocalSim(Authority.Entry e) => e.PendingLocal || e.Owner == Net.Session.LocalActor;

        /// <summary>Replaces IsMasterClient in Update().</summary>
        public static bool UpdateGate(PhysGrabObjectImpactDetector d)
        {
            // On the master the gate returns what the original getter would, so vanilla behaviour
            // is unchanged.
            if (PhotonNetwork.IsMasterClient) return true;
            if (!ClientOk) return false;
            try
            {
                var pgo = d.physGrabObject;
                // An object with no authority entry is not simulated here and falls through to the
                // denial below.
                var e = pgo == null ? null : Authority.Auth.Get(pgo);
                if (e != null && LocalSim(e)) return true;
                // Not our simulation: reset the cart state.
                if (d.currentCart != null)
                {
                    // Runs only while a cart is set, so on repeated denied frames currentCartPrev
                    // keeps the last real cart instead of being overwritten with null.
                    d.currentCartPrev = d.currentCart;
                    d.currentCart = null;
                    d.timerInCart = 0f;
                }
                return false;
            }
            catch (Exception ex) { Core.Safe.Report(Area, ex); return false; }
        }

        /// <summary>
        /// Replaces IsMasterClient in FixedUpdate(): true for the local sim, on the master or
        /// when Ready.
        ///
        /// Warm-up: when the sim has just moved to this client, the impact protection window
        /// is raised to at least WarmupSeconds.
        /// </summary>
        public static bool FixedGate(PhysGrabObjectImpactDetector d)
        {
            bool master = PhotonNetwork.IsMasterClient;
            // With the area off or authority disabled, this returns the plain master value, which
            // is vanilla behaviour.
            if (AreaOff || !Authority.Auth.Enabled) return master;
            try
            {
                var pgo = d.physGrabObject;
                var e = pgo == null ? null : Authority.Auth.Get(pgo);
                // Objects without an entry also keep vanilla behaviour.
                if (e == null) return master;
                // Simulating locally is required; on a client, Ready is required as well. State 2
                // marks the object as not simulated here, so the next granted step counts as a new
                // sim.
                if (!(LocalSim(e) && (master || Ready))) { e.ImpSimState = 2; return false; }
                float now = Time.fixedTime;
                // State 0 (first grant) is new only on a client. State 2 is always new. In state
                // 1, a gap above 1.5 fixed steps is new: with fixedDeltaTime 0.02 the limit is
                // 0.03 s, so skipping a single step (a gap of 0.04) restarts the warm-up.
                bool newSim = e.ImpSimState == 0 ? !master
                    : e.ImpSimState == 2 || now - e.ImpSimLast > Time.fixedDeltaTime * 1.5f;
                if (newSim)
                {
                    // Only raises the timer and never shortens a longer existing window. On a
                    // client, once the spawn timer has run out, impulseTimerDeactivateImpacts is
                    // also zeroed.
                    if (d.impactDisabledTimer < WarmupSeconds) d.impactDisabledTimer = WarmupSeconds;
                    // not on the master, and not while the spawn warmup still runs
                    if (!master && d.indestructibleSpawnTimer <= 0f) d.impulseTimerDeactivateImpacts = 0f;
                }
                // State 1 with a timestamp lets the next step's gap test detect an interruption.
                e.ImpSimState = 1;
                e.ImpSimLast = now;
                return true;
            }
            catch (Exception ex) { Core.Safe.Report(Area, ex); return master; }
        }

        /// <summary>Replaces IsMasterClient in OnTriggerStay().</summary>
        public static bool TriggerGate(PhysGrabObjectImpactDetector d)
        {
            // Same decision as UpdateGate, without the cart reset.
            if (PhotonNetwork.IsMasterClient) return true;
            if (!ClientOk) return false;
            try
            {
                var pgo = d.physGrabObject;
                var e = pgo == null ? null : Authority.Auth.Get(pgo);
                return e != null && LocalSim(e);
            }
            catch (Exception ex) { Core.Safe.Report(Area, ex); return false; }
        }

        /// <summary>Replaces IsMasterClient in OnCollisionStay(). On the host, armed only for
        /// objects it simulates or that have no entry.</summary>
        public static bool CollisionGate(PhysGrabObjectImpactDetector d)
        {
            // During an intercepted pass, the detector that the prefix registered gets true even
            // on a client, so the vanilla collision code runs and its handler calls reach the
            // ImpactCtx callbacks.
            if (ImpactCtx.Detector == d) return true; // the intercepted pass's own detector
            // Any other detector on a client stays off.
            if (!PhotonNetwork.IsMasterClient) return false;
            // If the area is off or authority is disabled, the host runs vanilla for every object.
            if (AreaOff || !Authority.Auth.Enabled) return true;
            try
            {
                var pgo = d.physGrabObject;
                var e = pgo == null ? null : Authority.Auth.Get(pgo);
                // The host skips objects a client simulates, so a single side decides their
                // impacts.
                return e == null || LocalSim(e);
            }
            catch (Exception ex) { Core.Safe.Report(Area, ex); return true; }
        }

        /// <summary>
        /// Rpc swap: the rpc is sent only by the master or in offline mode and dropped elsewhere.
        /// </summary>
        public static void MasterRpc(PhotonView pv, string method, RpcTarget target, object[] args)
        {
            // On a non-master online client the call is simply dropped; it is not queued.
            if (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode) pv.RPC(method, target, args);
        }

        /// <summary>
        /// Rpc swap in OnCollisionStay(): during an intercepted pass the position effect is
        /// reported instead of sent; otherwise the rpc is sent by the master or offline only.
        /// </summary>
        public static void DetectRpc(PhotonView pv, string method, RpcTarget target, object[] args)
        {
            // This is the same test as ImpactCtx.Intercepting. Inside a pass, every RPC is
            // swallowed, and only ImpactEffectRPC with a Vector3 first argument becomes a report.
            if (ImpactCtx.Detector != null && !Authority.ImpactForward.Applying)
            {
                try
                {
                    if (method == "ImpactEffectRPC" && args != null && args.Length != 0 && args[0] is Vector3 at)
                    {
                        Authority.ImpactStats.RepEffect++;
                        // The effect record carries only the kind and the position; target, counts
                        // and floats are zero.
                        ImpactCtx.Report(ImpactCtx.Detector, Authority.ImpactForward.KImpactEffect, 0, 0, 0, 0f, at, 0f);
                    }
                }
                catch (Exception ex) { Core.Safe.Report(Area, ex); }
                return;
            }
            // Outside a pass, or while ImpactForward is applying, this falls back to the
            // master-or-offline send.
            if (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode) pv.RPC(method, target, args);
        }

        /// <summary>PhysRidingDisabledSet swap in Update(): runs in single player or on the
        /// master only.</summary>
        public static void RidingDisabledSet(PhysGrabObject pgo, bool state)
        {
            // The riding state is changed only in single player or on the master; online clients
            // leave it untouched.
            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient) pgo.PhysRidingDisabledSet(state);
        }
    }

    /// <summary>
    /// State of an intercepted impact pass on a simulating client: the detector, its entry,
    /// the pass's break level and the player/enemy records reported during the pass.
    /// Main-thread only.
    /// </summary>
    internal static class ImpactCtx
    {
        const string Area = "impact";

        /// <summary>
        /// This state is set by TryBegin and cleared by End. The gates, DetectRpc and the callbacks
        /// all read it during the same OnCollisionStay call.
        /// </summary>
        public static PhysGrabObjectImpactDetector Detector;
        public static PhysGrabObject Pgo;
        public static Authority.Entry Entry;
        /// <summary>
        /// The break level from ComputeLevel (0 to 3), copied into every player and enemy record.
        /// </summary>
        public static int Level;
        /// <summary>
        /// Indices into the ImpactForward queue for the current player and enemy records; -1 means
        /// none has been recorded yet.
        /// </summary>
        public static int PlayerIdx = -1;
        public static int EnemyIdx = -1;
        public static bool Intercepting => Detector != null && !Authority.ImpactForward.Applying;

        /// <summary>
        /// Leaves the state untouched unless the object has an entry that is pending local or owned
        /// by the local actor. Level is computed only when impactHappened is set; otherwise it is
        /// 0.
        /// </summary>
        public static void TryBegin(PhysGrabObjectImpactDetector d, Collision c)
        {
            var pgo = d.physGrabObject;
            if (pgo == null) return;
            var e = Authority.Auth.Get(pgo);
            if (e == null || (!e.PendingLocal && e.Owner != Net.Session.LocalActor)) return;
            Detector = d;
            Pgo = pgo;
            Entry = e;
            PlayerIdx = -1;
            EnemyIdx = -1;
            Level = d.impactHappened ? ComputeLevel(d, c) : 0;
            if (d.impactHappened) Authority.ImpactStats.Detected++;
            ClearStaleBreakFxGrace(pgo, e);
        }

        /// <summary>
        /// Clears the client-side break-effects block before reporting: the timer is
        /// host-only and would otherwise keep breaks from being reported.
        /// </summary>
        static void ClearStaleBreakFxGrace(PhysGrabObject pgo, Authority.Entry e)
        {
            float t = pgo.overrideDisableBreakEffectsTimer;
            // The negated comparison also returns for NaN, so only a positive remaining time is
            // cleared and counted.
            if (!(t > 0f)) return;
            pgo.overrideDisableBreakEffectsTimer = 0f;
            Authority.ImpactStats.FxCleared++;
            if (Core.Cfg.Verbose != null && Core.Cfg.Verbose.Value)
                Plugin.Log.LogInfo($"[impact] {pgo.name} ({e.ViewId}): cleared client-side break-effects block ({t:0.00}s left, host-only timer) - breaks are reported again");
        }

        /// <summary>
        /// Called by the finalizer, and by the prefix when TryBegin throws, so a pass never leaks
        /// into the next collision.
        /// </summary>
        public static void End()
        {
            Detector = null;
            Pgo = null;
            Entry = null;
            PlayerIdx = -1;
            EnemyIdx = -1;
            Level = 0;
        }

        /// <summary>Break level of the pass, without cooldown mutation.</summary>
        static int ComputeLevel(PhysGrabObjectImpactDetector d, Collision c)
        {
            // The spawn protection timer or a detector sitting in a cart blocks breaking entirely.
            if (d.indestructibleSpawnTimer > 0f || d.inCart) return 0;
            // For a cart, hitting an object that is itself in a cart gives 0, as does an average
            // contact point below the cart's pivot. For example, contacts at y 0.2 and 0.4 average
            // 0.3, which is below a cart at 0.5. With no contacts the point stays at the origin.
            if (d.isCart && c != null)
            {
                var hit = c.gameObject.GetComponent<PhysGrabObjectImpactDetector>();
                if (hit && hit.inCart) return 0;
                int count = c.contactCount;
                Vector3 p = Vector3.zero;
                if (count > 0)
                {
                    for (int i = 0; i < count; i++) p += c.GetContact(i).point;
                    p /= count;
                }
                if (p.y < d.transform.position.y) return 0;
            }
            // Mass is floored at 1, and a missing rigidbody counts as 1. Example: mass 4,
            // breakForce 250, impactLevel3 150 gives 600 (not exceeded), impactLevel2 50 gives 200
            // (exceeded); with breakLevel2Cooldown at 0 the result is 2. If that cooldown were
            // active, the level 1 test would decide instead.
            float mass = Mathf.Max(d.rb ? d.rb.mass : 1f, 1f);
            if (d.breakForce > d.impactLevel3 * mass && d.breakLevel3Cooldown <= 0f) return 3;
            if (d.breakForce > d.impactLevel2 * mass && d.breakLevel2Cooldown <= 0f) return 2;
            if (d.breakForce > d.impactLevel1 * mass && d.breakLevel1Cooldown <= 0f) return 1;
            return 0;
        }

        /// <summary>
        /// Queues a report for detector d, using the pass entry when d is the pass detector.
        /// </summary>
        public static int Report(PhysGrabObjectImpactDetector d, int kind, int target, int a, int b, float f0, Vector3 p, float f4)
        {
            // The result is the queue index from ImpactForward.Add; a negative value means nothing
            // was queued. A detector other than the pass detector is looked up by its own object,
            // or yields a null entry.
            var e = d == Detector ? Entry : (d && d.physGrabObject ? Authority.Auth.Get(d.physGrabObject) : null);
            return Authority.ImpactForward.Add(e, kind, target, a, b, f0, p, f4);
        }

        // ---- handler callbacks (each: report and skip the original) ----

        public static bool OnImpact(PhysGrabObjectImpactDetector d, int kind, float force, Vector3 point)
        {
            try
            {
                Authority.ImpactStats.RepImpact++;
                Report(d, kind, 0, 0, 0, force, point, 0f);
                var pgo = d.physGrabObject;
                if (pgo)
                {
                    pgo.impactHappenedTimer = 0.1f;
                    // Every kind other than heavy or medium, including unknown kinds, sets the
                    // light timer.
                    if (kind == Authority.ImpactForward.KImpactHeavy) pgo.impactHeavyTimer = 0.1f;
                    else if (kind == Authority.ImpactForward.KImpactMedium) pgo.impactMediumTimer = 0.1f;
                    else pgo.impactLightTimer = 0.1f;
                }
            }
            catch (Exception ex) { Core.Safe.Report(Area, ex); }
            return false;
        }

        public static bool OnBreak(PhysGrabObjectImpactDetector d, int kind, Vector3 point, float minimumValue)
        {
            try
            {
                // Break* cooldowns advance on the deciding side only
                if (kind == Authority.ImpactForward.KBreakHeavy)
                {
                    // These are the cooldowns ComputeLevel checks. After a heavy break, no level
                    // can trigger at first; once 0.3 s have elapsed, level 1 reopens, then level 2
                    // at 0.4 s and level 3 at 0.6 s.
                    d.breakLevel3Cooldown = 0.6f;
                    d.breakLevel2Cooldown = 0.4f;
                    d.breakLevel1Cooldown = 0.3f;
                }
                else if (kind == Authority.ImpactForward.KBreakMedium)
                {
                    d.breakLevel2Cooldown = 0.4f;
                    d.breakLevel1Cooldown = 0.3f;
                }
                else d.breakLevel1Cooldown = 0.3f;
                // an enemy was reported in this pass: a heavy break of the pass detector goes
                // onto that record instead of a report of its own
                if (EnemyIdx >= 0 && kind == Authority.ImpactForward.KBreakHeavy && d == Detector)
                {
                    // The minimum value, floored at 0, replaces the record's F4 of -1, and no
                    // separate break record is queued.
                    Authority.ImpactForward.At(EnemyIdx).F4 = Mathf.Max(0f, minimumValue);
                    return false;
                }
                // The cooldowns above are already set when this skip happens, so an object in a
                // cart or safe area still enters its cooldown.
                if (d.timerInCart > 0f || d.timerInSafeArea > 0f) // vanilla early-outs, local style
                {
                    Authority.ImpactStats.LocalCartSkip++;
                    return false;
                }
                // An index below zero means the report was not queued; the verbose log below
                // states this.
                int idx = Report(d, kind, 0, 0, 0, 0f, point, 0f);
                Authority.ImpactStats.RepBreak++;
                if (Core.Cfg.Verbose != null && Core.Cfg.Verbose.Value)
                {
                    var pgo = d.physGrabObject;
                    var e = pgo ? Authority.Auth.Get(pgo) : null;
                    Plugin.Log.LogInfo($"[impact] report {Authority.ImpactStats.KindName(kind)} for {(pgo ? pgo.name : "?")} ({e?.ViewId ?? 0}) epoch {e?.Epoch ?? -1}"
                                       + (idx < 0 ? " - NOT queued (claim in flight or queue full)" : ""));
                }
            }
            catch (Exception ex) { Core.Safe.Report(Area, ex); }
            return false;
        }

        /// <summary>Player the pass hurts: one record per target, with the pass level.</summary>
        static int PlayerRec(PlayerAvatar av)
        {
            // A missing avatar or view yields -1, and the hurt, tumble and freeze details for it
            // are dropped.
            if (!av || !av.photonView) return -1;
            int view = av.photonView.ViewID;
            // Deduplication only checks the latest player record: hitting player A, then B, then A
            // again in one pass makes three records.
            if (PlayerIdx >= 0 && Authority.ImpactForward.At(PlayerIdx).Target == view) return PlayerIdx;
            // Damage starts at -1, b carries the pass level, and the freeze time starts at 0.1.
            PlayerIdx = Report(Detector, Authority.ImpactForward.KPlayerHit, view, -1, Level, 0f, Detector.contactPoint, 0.1f);
            Authority.ImpactStats.RepPlayer++;
            return PlayerIdx;
        }

        public static bool OnPlayerHurt(PlayerAvatar av, int damage)
        {
            try
            {
                int i = PlayerRec(av);
                if (i >= 0)
                {
                    ref var r = ref Authority.ImpactForward.At(i);
                    // Keeps the largest damage seen; negative damage is clamped to 0, so the first
                    // hurt replaces the initial -1.
                    r.A = Mathf.Max(r.A, Mathf.Max(0, damage));
                }
            }
            catch (Exception ex) { Core.Safe.Report(Area, ex); }
            return false;
        }

        public static bool OnPlayerTumble(PlayerAvatar av)
        {
            try
            {
                int i = PlayerRec(av);
                // F0 set to 1 marks that the player was tumbled.
                if (i >= 0) Authority.ImpactForward.At(i).F0 = 1f;
            }
            catch (Exception ex) { Core.Safe.Report(Area, ex); }
            return false;
        }

        public static bool OnPlayerFreeze(float time)
        {
            try
            {
                // A freeze only attaches to an existing player record; with no record in this pass
                // it is dropped. F4 keeps the longest time, starting from 0.1.
                if (PlayerIdx >= 0)
                {
                    ref var r = ref Authority.ImpactForward.At(PlayerIdx);
                    r.F4 = Mathf.Max(r.F4, time);
                }
            }
            catch (Exception ex) { Core.Safe.Report(Area, ex); }
            return false;
        }

        /// <summary>
        /// Enemy the pass hurts: record target, damage and pass level.
        /// </summary>
        public static bool OnEnemyHurt(EnemyHealth health, int damage)
        {
            try
            {
                var enemy = health ? health.enemy : null;
                var core = enemy && enemy.HasRigidbody ? enemy.Rigidbody : null;
                // The view comes from the enemy rigidbody's own PhotonView, falling back to its
                // grab object's view; without either, no record is made.
                var pv = core ? (core.photonView ? core.photonView : (core.physGrabObject ? core.physGrabObject.photonView : null)) : null;
                if (pv)
                {
                    // Each hurt overwrites EnemyIdx, so a heavy break later in the pass attaches
                    // to the most recent enemy record; F4 is -1 until then.
                    EnemyIdx = Report(Detector, Authority.ImpactForward.KEnemyHit, pv.ViewID, Mathf.Max(0, damage), Level, 0f, Detector.contactPoint, -1f);
                    Authority.ImpactStats.RepEnemy++;
                }
            }
            catch (Exception ex) { Core.Safe.Report(Area, ex); }
            return false;
        }
    }

    // PhysGrabObjectImpactDetector patches: gates substituted in IL.

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Update")]
    internal static class PgoidUpdateGatePatch
    {
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            int n = GateIl.SwapForInstanceGate(code, "PhotonNetwork", "get_IsMasterClient",
                AccessTools.Method(typeof(ImpactGates), "UpdateGate"));
            int rpcs = GateIl.SwapRpc(code, AccessTools.Method(typeof(ImpactGates), "MasterRpc"));
            GateIl.SwapForStatic(code, "PhysGrabObject", "PhysRidingDisabledSet", 1,
                AccessTools.Method(typeof(ImpactGates), "RidingDisabledSet"));
            // Update must yield at least one gate and one RPC swap; the riding swap count is not
            // checked. Throwing here leaves UpdatePatched false.
            if (n < 1 || rpcs < 1) throw new InvalidOperationException($"PGOID.Update gate pattern not found (gates {n}, rpc {rpcs})");
            ImpactGates.UpdatePatched = true;
            return code;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "FixedUpdate")]
    internal static class PgoidFixedGatePatch
    {
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            int n = GateIl.SwapForInstanceGate(code, "PhotonNetwork", "get_IsMasterClient",
                AccessTools.Method(typeof(ImpactGates), "FixedGate"));
            // The FixedUpdate RPC swaps are optional; only exactly one gate is required.
            GateIl.SwapRpc(code, AccessTools.Method(typeof(ImpactGates), "MasterRpc"));
            if (n != 1) throw new InvalidOperationException($"PGOID.FixedUpdate gate pattern not found (gates {n})");
            ImpactGates.FixedPatched = true;
            return code;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnTriggerStay")]
    internal static class PgoidTriggerGatePatch
    {
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            int n = GateIl.SwapForInstanceGate(code, "PhotonNetwork", "get_IsMasterClient",
                AccessTools.Method(typeof(ImpactGates), "TriggerGate"));
            // Here too the RPC swap count does not affect success.
            GateIl.SwapRpc(code, AccessTools.Method(typeof(ImpactGates), "MasterRpc"));
            if (n != 1) throw new InvalidOperationException($"PGOID.OnTriggerStay gate pattern not found (gates {n})");
            ImpactGates.TriggerPatched = true;
            return code;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
    internal static class PgoidCollisionPatch
    {
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            int n = GateIl.SwapForInstanceGate(code, "PhotonNetwork", "get_IsMasterClient",
                AccessTools.Method(typeof(ImpactGates), "CollisionGate"));
            int rpcs = GateIl.SwapRpc(code, AccessTools.Method(typeof(ImpactGates), "DetectRpc"));
            // OnCollisionStay needs exactly one gate and at least one RPC, swapped for DetectRpc
            // rather than MasterRpc.
            if (n != 1 || rpcs < 1) throw new InvalidOperationException($"PGOID.OnCollisionStay gate pattern not found (gates {n}, rpc {rpcs})");
            ImpactGates.CollisionPatched = true;
            return code;
        }

        [HarmonyPrefix]
        static void Prefix(PhysGrabObjectImpactDetector __instance, Collision collision)
        {
            // The master, a client that is not Ready, or a disabled area leaves ImpactCtx empty,
            // so CollisionGate returns false on clients.
            if (PhotonNetwork.IsMasterClient || !ImpactGates.Ready || ImpactGates.AreaOff || !Authority.Auth.Enabled)
                return;
            try { ImpactCtx.TryBegin(__instance, collision); }
            catch (Exception e) { ImpactCtx.End(); Core.Safe.Report(Authority.ImpactForward.Area, e); }
        }

        [HarmonyFinalizer]
        static void Finalizer(PhysGrabObjectImpactDetector __instance)
        {
            // The finalizer also runs when the original throws; it clears only a pass opened for
            // this same detector.
            if (ImpactCtx.Detector == __instance) ImpactCtx.End();
        }
    }
}
