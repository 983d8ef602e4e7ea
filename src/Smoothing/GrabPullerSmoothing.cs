using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using NetworkSync.Core;

namespace NetworkSync.Smoothing
{
    // Remote-puller smoothing: the grab puller point of other players is buffered from the stream on its
    // sender timebase and rendered 40-80 ms in the past (adaptive), interpolated between buffered samples.
    // A new grab revision reseeds the buffer at the link point. Every patch body is guarded; any throw
    // reports through the safety core and lets vanilla run.
    internal static class GrabPullerSmoothing
    {
        internal const string Area = "smooth.pullers";

        sealed class Entry
        {
            public PhysGrabber Grabber;
            /// <summary>
            /// Cleared when the hold ends, so the next hold starts from an empty buffer.
            /// </summary>
            public bool Armed;                                  // true while our buffers own the puller's pose
            public readonly NetClock Clock = new NetClock();    // clock for this grabber's sender timebase
            public readonly PoseBuffer Buf = new PoseBuffer(true, 5f);  // renders the puller point (rotation idles)
        }

        /// <summary>
        /// Render-time delay window in seconds passed to NetClock.RenderTime (40 to 80 ms).
        /// </summary>
        const double DelayMin = 0.04, DelayMax = 0.08; // render-time delay bounds
        const float MaxExtrap = 0.05f;                 // 50 ms of course-holding past the newest point, then hold

        static readonly Dictionary<int, Entry> Entries = new Dictionary<int, Entry>();
        static readonly List<int> Scratch = new List<int>(); // reused by the prune

        static bool Enabled => SmoothCfg.GrabPullers != null && SmoothCfg.GrabPullers.Value && !SmoothCfg.PullersOff && !LabApi.ForceVanilla;

        // Drives the remote puller position (field and puller transform kept in agreement) before the
        // grabber's own Update / FixedUpdate read it.
        static void Apply(PhysGrabber g)
        {
            // The Count check comes first, so a disabled feature with no entries costs nothing,
            // and Clear runs only when there is state to drop.
            if (Entries.Count == 0) return; // steady state: nothing to drive
            if (!Enabled) { Entries.Clear(); return; } // toggled off: nothing stale left to leak into a later session
            try
            {
                // The local player's own puller is never overwritten.
                if (g.isLocal || !Entries.TryGetValue(g.GetInstanceID(), out Entry e)) return;
                Drive(g, e);
            }
            catch (Exception ex) { NetworkSync.Core.Safe.Report(Area, ex); }
        }

        /// <summary>
        /// A Stick grab is not treated as holding, so its point stays with vanilla.
        /// </summary>
        static bool IsHolding(PhysGrabber g) => g.grabbed && g.grabState != PhysGrabber.GrabState.Stick;

        static void Drive(PhysGrabber g, Entry e)
        {
            // Not holding: disarm and leave the point to vanilla
            if (!IsHolding(g)) { e.Armed = false; return; }
            // First frame of a hold: drop samples left over from a prior grab
            if (!e.Armed)
            {
                e.Buf.Clear();
                e.Armed = true;
                return;
            }
            if (e.Buf.Count == 0) return;

            double renderTime = e.Clock.RenderTime(SmoothTime.Now, DelayMin, DelayMax);
            if (!e.Buf.Sample(renderTime, MaxExtrap, out Vector3 pos, out _, out _, out _)) return;
            // Field and transform are written together, so whichever the grabber reads agrees.
            g.physGrabPointPullerPosition = pos;
            Transform puller = g.physGrabPointPuller;
            if (puller) puller.position = pos;
        }

        static Entry GetOrCreate(PhysGrabber g)
        {
            int key = g.GetInstanceID();
            if (!Entries.TryGetValue(key, out Entry e)) { e = new Entry { Grabber = g }; Entries[key] = e; }
            return e;
        }

        // Destroyed grabbers are gathered for back-to-back removal.
        internal static void Prune()
        {
            if (Entries.Count == 0) return;
            Scratch.Clear();
            foreach (var kv in Entries)
                if (!kv.Value.Grabber) Scratch.Add(kv.Key);
            for (int i = 0; i < Scratch.Count; i++) Entries.Remove(Scratch[i]);
            Scratch.Clear();
        }

        // Master switch turned off live: flush so a later toggle-on starts every puller from a clean buffer.
        internal static void ResetAll() => Entries.Clear();

        // ---- stream capture + per-frame drive
        [HarmonyPatch]
        static class Core
        {
            // Right after vanilla's own receive lands the fresh point: stamp the sample on the grabber's clock
            // and render. Only packets from the master or the owner are accepted.
            [HarmonyPatch(typeof(PhysGrabber), "OnPhotonSerializeView")]
            [HarmonyPostfix]
            static void SerializePostfix(PhysGrabber __instance, PhotonStream stream, PhotonMessageInfo info)
            {
                if (stream == null || stream.IsWriting || !Enabled) return;
                try
                {
                    if (__instance.isLocal || !SemiFunc.IsMultiplayer()) return;
                    if (!SemiFunc.MasterAndOwnerOnlyRPC(info, info.photonView)) return;
                    Entry e = GetOrCreate(__instance);
                    // Armed and cleared before the Add, so the Drive below does not wipe the
                    // sample just received.
                    if (!e.Armed && IsHolding(__instance)) { e.Buf.Clear(); e.Armed = true; }
                    double ts = info.SentServerTime;
                    // Observed before Add so the Interval handed to the buffer includes this
                    // packet.
                    e.Clock.Observe(ts, SmoothTime.Now);
                    e.Buf.Add(ts, __instance.physGrabPointPullerPosition, Quaternion.identity,
                        Vector3.zero, Vector3.zero, e.Clock.Interval);
                    Drive(__instance, e);
                }
                catch (Exception ex) { NetworkSync.Core.Safe.Report(Area, ex); }
            }

            // The puller is re-aimed before the grabber's own physics and frame updates read it.
            [HarmonyPatch(typeof(PhysGrabber), "FixedUpdate")]
            [HarmonyPrefix]
            static void FixedPrefix(PhysGrabber __instance) => GrabPullerSmoothing.Apply(__instance);

            [HarmonyPatch(typeof(PhysGrabber), "Update")]
            [HarmonyPrefix]
            static void UpdatePrefix(PhysGrabber __instance) => GrabPullerSmoothing.Apply(__instance);
        }

        // ---- grab start: a remote grabber linking with a new revision reseeds its buffer at the link point
        [HarmonyPatch]
        static class GrabStart
        {
            [HarmonyPatch(typeof(PhysGrabObject), "GrabLinkRPC")]
            [HarmonyPrefix]
            static void GrabLinkPrefix(int playerPhotonID, int _grabRevision, out PhysGrabber __state)
            {
                // A null state makes the postfix a no-op.
                __state = null;
                if (!Enabled || _grabRevision <= 0) return;
                try
                {
                    PhotonView view = PhotonView.Find(playerPhotonID);
                    if (!view) return;
                    PhysGrabber g = view.GetComponent<PhysGrabber>();
                    // A differing revision here means this RPC is about to start a new grab. The
                    // postfix confirms it took effect.
                    if (g && !g.isLocal && g.grabRevision != _grabRevision) __state = g;
                }
                catch (Exception e) { NetworkSync.Core.Safe.Report(Area, e); }
            }

            // The link point becomes the first sample, stamped just before the packet time.
            [HarmonyPatch(typeof(PhysGrabObject), "GrabLinkRPC")]
            [HarmonyPostfix]
            static void GrabLinkPostfix(Vector3 point, int _grabRevision, PhotonMessageInfo _info, PhysGrabber __state)
            {
                if (__state == null) return;
                try
                {
                    // Unity null check: the grabber may be destroyed by the RPC.
                    if (!__state || __state.grabRevision != _grabRevision) return;
                    Entry e = GetOrCreate(__state);
                    // Stamped 1 ms early, so a stream sample carrying the same packet time orders
                    // after the link point.
                    e.Buf.Seed(_info.SentServerTime - 0.001, point, Quaternion.identity);
                    // Armed so the first Drive keeps the seed instead of clearing it.
                    e.Armed = true;
                }
                catch (Exception ex) { NetworkSync.Core.Safe.Report(Area, ex); }
            }
        }

        // ---- lifecycle: a destroyed grabber drops its entry right away
        [HarmonyPatch]
        static class Lifecycle
        {
            [HarmonyPatch(typeof(PhysGrabber), "OnDestroy")]
            [HarmonyPrefix]
            static void DestroyPrefix(PhysGrabber __instance)
            {
                if (Entries.Count == 0) return;
                try
                {
                    // Removed at once rather than waiting for Prune.
                    Entries.Remove(__instance.GetInstanceID());
                }
                catch (Exception e) { NetworkSync.Core.Safe.Report(Area, e); }
            }
        }
    }
}
