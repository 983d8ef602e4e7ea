using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using NetworkSync.Core;

namespace NetworkSync.Smoothing
{
    // Enemy + rigidbody smoothing on clients. A host master clock tracks the sender timebase; enemy root
    // positions are buffered and rendered behind the arrival edge, and enemy bodies are driven toward the
    // buffered pose after EnemyRigidbody.FixedUpdate. The PhotonTransformView fields are reflected resiliently
    // and refsOk gates everything that reads them; every patch body is guarded.
    internal static class EnemySmoothing
    {
        /// <summary>
        /// Tag passed to Safe.Report so errors from this file are grouped under one area.
        /// </summary>
        internal const string Area = "smooth.enemies";

        /// <summary>
        /// Per-view smoothing state. The key is the PhotonTransformView instance id, and DriveBody
        /// looks it up with the same id through physGrabObject.photonTransformView.
        /// </summary>
        sealed class Body
        {
            public PhotonTransformView Ptv;
            public Rigidbody Rb;
            // Sender stamp of the last accepted frame: an identical resend (no fresh snapshot) is dropped before
            // the buffer and the master clock.
            public int LastStamp;
            public bool HasStamp;
            public readonly PoseBuffer Buf = new PoseBuffer(false, 5f);
        }

        /// <summary>
        /// Bound passed to Sample for running past the newest sample when the stream stalls.
        /// </summary>
        const float MaxExtrap = 0.12f;
        const float PosGain = 10f;              // velocity gain toward the aim point
        const float RotGain = 10f;              // angular velocity gain toward the aim rotation
        const float MaxCorrection = 20f;        // m/s - saturates the correction if the body is far off
        const float SnapDistSq = 25f;           // 5 m: beyond this the body is placed on the aim directly

        // Reflection is resilient: a renamed private field must degrade to vanilla behavior, never throw out
        // of a patch body.
        static bool refsTried, refsOk;
        static AccessTools.FieldRef<PhotonTransformView, bool> F_teleport;
        static AccessTools.FieldRef<PhotonTransformView, bool> F_isSleeping;
        static AccessTools.FieldRef<PhotonTransformView, Vector3> F_netPos;
        static AccessTools.FieldRef<PhotonTransformView, Vector3> F_smoothPos;
        static AccessTools.FieldRef<PhotonTransformView, Quaternion> F_netRot;
        static AccessTools.FieldRef<PhotonTransformView, Quaternion> F_smoothRot;
        static AccessTools.FieldRef<PhotonTransformView, Rigidbody> F_rb;
        static AccessTools.FieldRef<PhotonTransformView, float> F_throttleDisable;
        static AccessTools.FieldRef<PhotonTransformView, float> F_overrideExtrap;
        static AccessTools.FieldRef<PhotonTransformView, float> F_kinForced;

        static readonly Dictionary<int, Body> Bodies = new Dictionary<int, Body>();
        /// <summary>
        /// Cleared wholesale past 8192 entries to keep it bounded. A cleared id only costs one more
        /// GetComponent lookup.
        /// </summary>
        static readonly HashSet<int> NotEnemy = new HashSet<int>();   // view ids confirmed not on an enemy (cheap skip)

        // Root smoothing state for enemy actors + master clock for the stamp timebase
        sealed class Root { public Enemy Enemy; public readonly PoseBuffer Buf = new PoseBuffer(true, 5f); }
        static readonly Dictionary<int, Root> Roots = new Dictionary<int, Root>();
        static readonly NetClock MasterClock = new NetClock();
        static readonly List<int> Scratch = new List<int>();  // destroyed ids gathered during the prune

        /// <summary>
        /// Starts at -1 so the first call always computes, because Time.frameCount is never
        /// negative.
        /// </summary>
        static int clientFrame = -1;
        static bool clientCached;
        static bool Enabled => SmoothCfg.Enemies != null && SmoothCfg.Enemies.Value && !SmoothCfg.EnemiesOff && !LabApi.ForceVanilla;

        // Master client owns enemy simulation, so this never fires there.
        // Cached per rendered frame: every view receive, every FixedUpdate and every Update query this.
        static bool IsClient()
        {
            int f = Time.frameCount;
            // Recomputed at most once per rendered frame. A master-client switch mid-frame is seen
            // from the next frame on.
            if (f != clientFrame)
            {
                clientFrame = f;
                GameManager gm = GameManager.instance;
                clientCached = gm && gm.gameMode == 1 && !PhotonNetwork.IsMasterClient;
            }
            return clientCached;
        }

        // Resolves the reflected fields; false (no throw) if any is gone, so each patch leaves vanilla
        // untouched. Cached after the first attempt.
        static bool Refs()
        {
            // Runs only once. A failed lookup stays failed for the session, because ResetAll does
            // not clear refsTried.
            if (refsTried) return refsOk;
            refsTried = true;
            try
            {
                F_teleport = AccessTools.FieldRefAccess<PhotonTransformView, bool>("teleport");
                F_isSleeping = AccessTools.FieldRefAccess<PhotonTransformView, bool>("isSleeping");
                F_netPos = AccessTools.FieldRefAccess<PhotonTransformView, Vector3>("m_NetworkPosition");
                F_smoothPos = AccessTools.FieldRefAccess<PhotonTransformView, Vector3>("smoothedPosition");
                F_netRot = AccessTools.FieldRefAccess<PhotonTransformView, Quaternion>("m_NetworkRotation");
                F_smoothRot = AccessTools.FieldRefAccess<PhotonTransformView, Quaternion>("smoothedRotation");
                F_rb = AccessTools.FieldRefAccess<PhotonTransformView, Rigidbody>("rb");
                F_throttleDisable = AccessTools.FieldRefAccess<PhotonTransformView, float>("throttleDisableTimer");
                F_overrideExtrap = AccessTools.FieldRefAccess<PhotonTransformView, float>("overrideExtrapolateTimer");
                F_kinForced = AccessTools.FieldRefAccess<PhotonTransformView, float>("kinematicClientForcedTimer");
                refsOk = true;
            }
            catch (Exception e)
            {
                refsOk = false;
                Plugin.Log.LogWarning("[" + Area + "] PhotonTransformView fields not found (" + e.Message + ") - enemy body smoothing off, root smoothing still on.");
            }
            return refsOk;
        }

        static double RenderTime(double now) => MasterClock.RenderTime(now, SmoothCfg.DMin, SmoothCfg.DMax);

        /// <summary>
        /// Non-enemy views are remembered in NotEnemy, so the component probe runs once per view.
        /// </summary>
        static Body Lookup(PhotonTransformView ptv)
        {
            int key = ptv.GetInstanceID();
            if (Bodies.TryGetValue(key, out Body b)) return b;
            if (NotEnemy.Contains(key)) return null;
            if (!ptv.GetComponent<EnemyRigidbody>())
            {
                if (NotEnemy.Count > 8192) NotEnemy.Clear();
                NotEnemy.Add(key);
                return null;
            }
            // Rb may be null here. PtvUpdatePrefix and DriveBody fall back to the reflected rb field.
            b = new Body { Ptv = ptv, Rb = ptv.GetComponent<Rigidbody>() };
            Bodies[key] = b;
            return b;
        }

        // Mirrors PhotonTransformView.Update (timers, asleep handling, teleport) with the interpolation
        // replaced by the buffered replay driven from the physics tick.
        static void FrameTick(Body b, PhotonTransformView ptv, Rigidbody rb)
        {
            // Frame delta, because this replaces a per-frame Update and not the physics tick.
            float dt = Time.deltaTime;
            ref float throttle = ref F_throttleDisable.Invoke(ptv);
            if (throttle > 0) throttle -= dt;

            ref bool teleport = ref F_teleport.Invoke(ptv);
            Vector3 net = F_netPos.Invoke(ptv);
            Quaternion rot = F_netRot.Invoke(ptv);

            if (F_isSleeping.Invoke(ptv))
            {
                // Asleep: the vanilla hard pose snap is mirrored exactly.
                if (!rb.isKinematic) rb.isKinematic = true;
                // Assigned only when the pose differs, so an already-placed sleeping body is not
                // touched every frame.
                if (rb.position != net || rb.rotation != rot) { rb.position = net; rb.rotation = rot; }
                F_smoothPos.Invoke(ptv) = net;
                F_smoothRot.Invoke(ptv) = rot;
                teleport = false;
                return;
            }

            if (teleport)
            {
                // Same first move vanilla makes, then the buffer is reseeded at the new pose
                // (no earlier than the current render time)
                rb.position = net;
                rb.rotation = rot;
                F_smoothPos.Invoke(ptv) = net;
                F_smoothRot.Invoke(ptv) = rot;
                teleport = false;
                // The seed time is never earlier than what is being rendered, so the jump shows at
                // once and does not wait behind the delay. A non-finite result clears the buffer
                // instead of seeding.
                double rNow = RenderTime(SmoothTime.Now);
                double tNew = Math.Max(b.Buf.NewestTime, rNow);
                if (!double.IsInfinity(tNew) && !double.IsNaN(tNew)) b.Buf.Seed(tNew, net, rot);
                else b.Buf.Clear();
                // A dynamic body leaves the teleport with the host's reported velocities, so the
                // next DriveBody starts from motion and not from rest.
                if (!rb.isKinematic) { rb.linearVelocity = ptv.receivedVelocity; rb.angularVelocity = ptv.receivedAngularVelocity; }
            }
            else
            {
                // The pose is driven from the physics tick: interpolate the display between fixed steps and
                // keep the view's smoothed pose on the rigidbody.
                if (rb.interpolation != RigidbodyInterpolation.Interpolate) rb.interpolation = RigidbodyInterpolation.Interpolate;
                F_smoothPos.Invoke(ptv) = rb.position;
                F_smoothRot.Invoke(ptv) = rb.rotation;
            }

            // Mirror the override-extrapolate and kinematic-forced timer decay.
            ref float overrideExtrap = ref F_overrideExtrap.Invoke(ptv);
            if (overrideExtrap > 0) overrideExtrap -= dt;
            ref float kinForced = ref F_kinForced.Invoke(ptv);
            // overrideExtrap may go below zero, while kinForced is clamped at zero. Both follow
            // the timers they mirror.
            if (kinForced > 0) kinForced = Mathf.Max(0f, kinForced - dt);
        }

        // Drives the enemy rigidbody toward the buffered pose after EnemyRigidbody.FixedUpdate.
        static void DriveBody(EnemyRigidbody __instance)
        {
            // Bodies only fill after Refs() succeeded in the receive postfix, so checking refsOk
            // is enough here.
            if (Bodies.Count == 0 || !Enabled || !refsOk) return;
            try
            {
                if (!IsClient()) return;
                PhysGrabObject pg = __instance.physGrabObject;
                if (!pg) return;
                PhotonTransformView ptv = pg.photonTransformView;
                if (!ptv || !ptv.isActiveAndEnabled) return;
                if (!Bodies.TryGetValue(ptv.GetInstanceID(), out Body b) || b.Buf.Count == 0) return;
                // Sleeping and teleport frames are left to FrameTick, which hard-sets the pose.
                // Driving velocity here would fight that snap.
                if (F_isSleeping.Invoke(ptv) || F_teleport.Invoke(ptv)) return; // Update() swaps the pose this tick
                Rigidbody rb = b.Rb ? b.Rb : F_rb.Invoke(ptv);
                if (!rb) return;

                float fdt = Time.fixedDeltaTime;
                // At fixedDeltaTime 0.02 the buffer is sampled 20 ms ahead, the moment the step
                // being simulated ends.
                double renderTime = RenderTime(SmoothTime.Now + fdt); // the pose this tick commits one fixed step ahead
                if (!b.Buf.Sample(renderTime, MaxExtrap, out Vector3 pos, out Quaternion rot, out Vector3 linVel, out Vector3 angVel)) return;

                if (rb.isKinematic)
                {
                    // Kinematic body: move straight onto the aim.
                    rb.MovePosition(pos);
                    rb.MoveRotation(rot);
                    return;
                }

                Vector3 err = pos - rb.position;
                // A snap also copies the sampled velocities, so the following ticks continue from
                // the sampled motion.
                if (err.sqrMagnitude > SnapDistSq) { rb.position = pos; rb.rotation = rot; rb.linearVelocity = linVel; rb.angularVelocity = angVel; return; }

                // Residual correction rides on top of the sampled velocity
                Vector3 vel = linVel + Vector3.ClampMagnitude(err * PosGain, MaxCorrection);
                // The solver adds gravity during the step. Subtracting g*fdt first (at -9.81 and
                // 0.02, +0.196 m/s) makes the step end at vel.
                if (rb.useGravity) vel -= Physics.gravity * fdt; // cancel this step's gravity
                rb.linearVelocity = vel;

                Vector3 spin = angVel;
                (rot * Quaternion.Inverse(rb.rotation)).ToAngleAxis(out float angle, out Vector3 axis);
                // ToAngleAxis yields 0..360, so 350 degrees becomes -10 to turn the short way.
                if (angle > 180f) angle -= 360f;
                // Near identity the axis can be degenerate, hence the angle threshold and the
                // finite check.
                if (Mathf.Abs(angle) > 0.01f && PoseBuffer.Finite(axis)) spin += axis * (angle * Mathf.Deg2Rad * RotGain);
                // 50 rad/s cap keeps a large rotation error from spinning the body violently.
                rb.angularVelocity = Vector3.ClampMagnitude(spin, 50f);
            }
            catch (Exception e) { NetworkSync.Core.Safe.Report(Area, e); }
        }

        // Dead-instance pruning: drops entries whose view or enemy was destroyed.
        internal static void Prune()
        {
            if (Bodies.Count > 0)
            {
                // Keys are gathered first because a Dictionary cannot be modified while it is
                // enumerated.
                Scratch.Clear();
                foreach (var kv in Bodies)
                    if (!kv.Value.Ptv) Scratch.Add(kv.Key);
                for (int i = 0; i < Scratch.Count; i++) Bodies.Remove(Scratch[i]);
            }
            if (Roots.Count > 0)
            {
                Scratch.Clear();
                foreach (var kv in Roots)
                    if (!kv.Value.Enemy) Scratch.Add(kv.Key);
                for (int i = 0; i < Scratch.Count; i++) Roots.Remove(Scratch[i]);
            }
            Scratch.Clear();
        }

        // Master switch turned off live: flush so no stale stream survives a later toggle-on.
        // MasterClock resets too, so a new session starts from a clean timebase.
        internal static void ResetAll()
        {
            Bodies.Clear();
            Roots.Clear();
            NotEnemy.Clear();
            // With the clock restarted too, a body re-registers and re-seeds from fresh packets.
            MasterClock.Reset();
        }

        // ---- root smoothing: buffer enemy root positions, render them behind the arrival edge
        [HarmonyPatch]
        static class RootPatches
        {
            // Capture the host's enemy position target as a timestamped sample on clients
            [HarmonyPatch(typeof(Enemy), "OnPhotonSerializeView")]
            [HarmonyPostfix]
            static void EnemySerializePostfix(Enemy __instance, PhotonStream stream, PhotonMessageInfo info)
            {
                // Only received packets are buffered. The sending side is left alone.
                if (stream == null || stream.IsWriting || !Enabled) return;
                try
                {
                    // Samples are taken only from packets that SemiFunc.MasterOnlyRPC accepts.
                    if (!IsClient() || !SemiFunc.MasterOnlyRPC(info)) return;
                    int key = __instance.GetInstanceID();
                    if (!Roots.TryGetValue(key, out Root r))
                    {
                        r = new Root { Enemy = __instance };
                        Roots[key] = r;
                    }
                    double ts = info.SentServerTime;
                    // Observed before Add so the Interval handed to the buffer already includes
                    // this packet.
                    MasterClock.Observe(ts, SmoothTime.Now);
                    // Rotation and velocities are placeholders. Root smoothing writes position
                    // only.
                    r.Buf.Add(ts, __instance.PositionTarget, Quaternion.identity, Vector3.zero, Vector3.zero, MasterClock.Interval);
                }
                catch (Exception e) { NetworkSync.Core.Safe.Report(Area, e); }
            }

            // Render the root position from the buffer (position only - rotation stays vanilla).
            // Turning the feature off live flushes all state.
            [HarmonyPatch(typeof(Enemy), "Update")]
            [HarmonyPostfix]
            static void EnemyUpdatePostfix(Enemy __instance)
            {
                // The Roots check comes before Enabled, so ResetAll runs only while state exists,
                // and it also flushes body state.
                if (Roots.Count == 0) return;
                if (!Enabled) { ResetAll(); return; }
                try
                {
                    if (__instance.MasterClient || !IsClient()) return;
                    if (!Roots.TryGetValue(__instance.GetInstanceID(), out Root r) || r.Buf.Count == 0) return;
                    // When Sample fails, the position vanilla set this frame is kept.
                    if (r.Buf.Sample(RenderTime(SmoothTime.Now), MaxExtrap, out Vector3 pos, out _, out _, out _))
                        __instance.transform.position = pos;
                }
                catch (Exception e) { NetworkSync.Core.Safe.Report(Area, e); }
            }

            // Host-confirmed enemy teleports reseed the buffer at the new position - no pan through.
            [HarmonyPatch(typeof(Enemy), "EnemyTeleportedRPC")]
            [HarmonyPostfix]
            static void EnemyTeleportedPostfix(Enemy __instance, Vector3 teleportPosition, PhotonMessageInfo _info)
            {
                if (Roots.Count == 0) return;
                try
                {
                    if (!SemiFunc.MasterOnlyRPC(_info)) return;
                    if (!Roots.TryGetValue(__instance.GetInstanceID(), out Root r)) return;
                    // Seeding at the later of the newest sample and the packet time keeps the
                    // buffer ordered.
                    double newest = Math.Max(r.Buf.NewestTime, _info.SentServerTime);
                    // If NewestTime is infinite, the packet time alone is used.
                    if (double.IsInfinity(newest)) newest = _info.SentServerTime;
                    r.Buf.Seed(newest, teleportPosition, Quaternion.identity);
                }
                catch (Exception e) { NetworkSync.Core.Safe.Report(Area, e); }
            }
        }

        // ---- body smoothing: buffer the PhotonTransformView's own latest-sample stream, drive the enemy rigidbody
        [HarmonyPatch]
        static class BodyPatches
        {
            // After PhotonTransformView.OnPhotonSerializeView receives: stamp guard (stale resends dropped
            // before the buffer and the master clock), then one sample at the sender's capture time + the
            // matching master-clock observation.
            [HarmonyPatch(typeof(PhotonTransformView), "OnPhotonSerializeView")]
            [HarmonyPostfix]
            static void PtvSerializePostfix(PhotonTransformView __instance, PhotonStream stream, PhotonMessageInfo info)
            {
                if (stream == null || stream.IsWriting || !Enabled) return;
                try
                {
                    if (!IsClient() || !Refs()) return;
                    Body b = Lookup(__instance);
                    if (b == null) return;
                    int stamp = info.SentServerTimestamp;
                    // Buffered only when vanilla took this packet as its latest sample. Otherwise
                    // the reflected network pose is not this packet's.
                    if (__instance.receivedServerTimestamp != stamp) return; // not the latest - no fresh snapshot
                    if (b.HasStamp && b.LastStamp == stamp) return;          // resend: clock + buffer untouched
                    b.HasStamp = true;
                    b.LastStamp = stamp;
                    double ts = info.SentServerTime;
                    MasterClock.Observe(ts, SmoothTime.Now);
                    // A sleeping sender's pose gets zero velocities, so sampling past it cannot
                    // drift.
                    bool sleeping = F_isSleeping.Invoke(__instance);
                    b.Buf.Add(ts, F_netPos.Invoke(__instance), F_netRot.Invoke(__instance),
                        sleeping ? Vector3.zero : __instance.receivedVelocity,
                        sleeping ? Vector3.zero : __instance.receivedAngularVelocity,
                        MasterClock.Interval);
                }
                catch (Exception e) { NetworkSync.Core.Safe.Report(Area, e); }
            }

            // Replaces PhotonTransformView.Update for buffered enemy views: timers + teleport reseed + asleep snap.
            [HarmonyPatch(typeof(PhotonTransformView), "Update")]
            [HarmonyPrefix]
            static bool PtvUpdatePrefix(PhotonTransformView __instance)
            {
                // Returning true runs the vanilla Update.
                if (Bodies.Count == 0 || !Enabled || !refsOk) return true; // hot early-out; unbuffered views run vanilla Update
                try
                {
                    if (!IsClient()) return true;
                    Body b = Lookup(__instance);
                    // Vanilla keeps control until the first sample is buffered.
                    if (b == null || b.Buf.Count == 0) return true; // pre-stream frames (e.g. just spawned): vanilla Update runs
                    Rigidbody rb = b.Rb ? b.Rb : F_rb.Invoke(__instance);
                    if (!rb) return true;
                    FrameTick(b, __instance, rb);
                    return false; // skip vanilla Update
                }
                catch (Exception e) { NetworkSync.Core.Safe.Report(Area, e); return true; } // resume vanilla on any throw
            }

            // After EnemyRigidbody.FixedUpdate: drive the body toward the buffered pose.
            [HarmonyPatch(typeof(EnemyRigidbody), "FixedUpdate")]
            [HarmonyPostfix]
            static void BodyFixedPostfix(EnemyRigidbody __instance) => DriveBody(__instance);
        }
    }
}
