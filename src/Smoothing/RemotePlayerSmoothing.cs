using System.Collections.Generic;
using HarmonyLib;
using NetworkSync.Core;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Smoothing
{
    /// <summary>
    /// Other players' body movement, buffered instead of applied per packet.
    /// The received pose is stored after OnPhotonSerializeView, and a smoothed pose
    /// is written back to the avatar before FixedUpdate and after Update.
    /// </summary>
    internal static class RemotePlayerSmoothing
    {
        /// <summary>
        /// Must equal the area string that SmoothCfg.OnAreaDisabled compares against, or a reported
        /// failure in this area never sets PlayersOff.
        /// </summary>
        internal const string Area = "smooth.players";

        // Serialize prefix marker, restored by the postfix.
        private const int Sentinel = -2147483571;

        // Max pose prediction past the newest packet.
        private const float MaxExtrap = 0.1f;

        // BlendFrom bleeds off exponentially with this time constant (seconds).
        private const float BlendTau = 0.15f;

        private sealed class Entry
        {
            public PlayerAvatar Avatar;
            public readonly NetClock Clock = new NetClock();
            /// <summary>
            /// Packet velocities are used as given (no derivation). Two consecutive samples more
            /// than 5 m apart count as a teleport.
            /// </summary>
            public readonly PoseBuffer Buf = new PoseBuffer(false, 5f);
            /// <summary>
            /// False means the next Apply captures a fresh cross-fade offset before writing.
            /// </summary>
            public bool Overriding;
            public Vector3 BlendFrom;
            public double BlendStart;
        }

        /// <summary>
        /// Keyed by Unity instance id. Entries are created only in SerializePostfix and removed by
        /// destroy, Prune or ResetAll.
        /// </summary>
        private static readonly Dictionary<int, Entry> Entries = new Dictionary<int, Entry>();
        /// <summary>
        /// Reused by Prune so keys can be removed after enumeration rather than during it.
        /// </summary>
        private static readonly List<int> Scratch = new List<int>();

        private static bool Enabled
        {
            get
            {
                return SmoothCfg.RemotePlayers != null && SmoothCfg.RemotePlayers.Value
                    && !SmoothCfg.PlayersOff && !LabApi.ForceVanilla;
            }
        }

        // Client in a loaded game: only then are received packets smoothed.
        private static bool IsClient()
        {
            GameManager g = GameManager.instance;
            return g && g.gameMode == 1 && !PhotonNetwork.IsMasterClient;
        }

        /// <summary>
        /// The one override path: FixedUpdate and Update both write the pose through here.
        /// </summary>
        private static void Apply(PlayerAvatar a)
        {
            // An empty dictionary also skips the Enabled check, so turning smoothing off with
            // nothing buffered costs nothing.
            if (Entries.Count == 0) return;

            if (!Enabled)
            {
                // Turned off while entries live: drop the stale buffers.
                Entries.Clear();
                return;
            }

            try
            {
                Entry e;
                // The local avatar is never overridden, even if an entry exists for it.
                if (a.isLocal || !Entries.TryGetValue(a.GetInstanceID(), out e)) return;

                if (!CanOverride(a) || e.Buf.Count == 0)
                {
                    // Release: vanilla flows apply untouched; the next override starts a new cross-fade.
                    e.Overriding = false;
                    return;
                }

                double now = SmoothTime.Now;
                // Before the first packet this is negative infinity, and Sample then returns the
                // oldest pose.
                double rt = e.Clock.RenderTime(now, SmoothCfg.DMin, SmoothCfg.DMax);
                Vector3 pos; Quaternion rot; Vector3 vel, angVel;
                if (!e.Buf.Sample(rt, MaxExtrap, out pos, out rot, out vel, out angVel)) return;

                if (!e.Overriding)
                {
                    // Cross-fade: the offset between the current pose and the sampled pose
                    // bleeds off instead of snapping, unless it is 3 m or more.
                    Vector3 d = a.clientPositionCurrent - pos;
                    // Uses squared length, so the 3 m limit becomes 9. A larger or non-finite
                    // offset is dropped and the avatar jumps straight to the sampled pose.
                    e.BlendFrom = PoseBuffer.Finite(d) && d.sqrMagnitude < 9f ? d : Vector3.zero;
                    e.BlendStart = now;
                    e.Overriding = true;
                }
                if (e.BlendFrom != Vector3.zero)
                {
                    double k = now - e.BlendStart;
                    // SmoothTime.Now switches between fixed and frame time, so now can be slightly
                    // earlier than BlendStart.
                    if (k < 0.0) k = 0.0;
                    // For example, w is about 0.37 after 0.15 s and drops below 0.01 after about
                    // 0.69 s. From then on BlendFrom is zero and this branch is skipped.
                    float w = Mathf.Exp((float)(-k / BlendTau));
                    if (w < 0.01f) e.BlendFrom = Vector3.zero;
                    else pos += e.BlendFrom * w;
                }

                a.clientPositionCurrent = pos;
                a.clientRotationCurrent = rot;
            }
            catch (System.Exception ex) { Safe.Report(Area, ex); }
        }

        private static bool CanOverride(PlayerAvatar a)
        {
            if (!IsClient()) return false;
            LevelGenerator lg = LevelGenerator.Instance;
            if (!lg || !lg.Generated) return false;
            // In these states the game keeps full control of the pose.
            if (a.isTumbling || a.clientPhysRiding || a.isDisabled || a.deadSet) return false;
            PhotonView view = a.photonView;
            return view && !view.IsMine;
        }

        private static void ResetEntry(PlayerAvatar a)
        {
            if (Entries.Count == 0) return;
            try
            {
                Entry e;
                if (!Entries.TryGetValue(a.GetInstanceID(), out e)) return;
                // Only the samples are dropped; the clock keeps its learned offset and interval.
                e.Buf.Clear();
                e.Overriding = false;
            }
            catch (System.Exception ex) { Safe.Report(Area, ex); }
        }

        private static Entry GetOrCreate(PlayerAvatar a)
        {
            int id = a.GetInstanceID();
            Entry e;
            if (!Entries.TryGetValue(id, out e))
            {
                e = new Entry { Avatar = a };
                Entries[id] = e;
            }
            return e;
        }

        internal static void Prune()
        {
            if (Entries.Count == 0) return;
            Scratch.Clear();
            foreach (System.Collections.Generic.KeyValuePair<int, Entry> kv in Entries)
                if (!kv.Value.Avatar) Scratch.Add(kv.Key);
            // Removing inside the foreach would invalidate the enumerator, hence the two passes.
            for (int i = 0; i < Scratch.Count; i++) Entries.Remove(Scratch[i]);
            Scratch.Clear();
        }

        internal static void ResetAll()
        {
            Entries.Clear();
        }

        [HarmonyPatch]
        private static class Core
        {
            // Accept side, prefix: mark clientPhysRidingID with the sentinel and keep the old value.
            [HarmonyPatch(typeof(PlayerAvatar), "OnPhotonSerializeView")]
            [HarmonyPrefix]
            private static void SerializePrefix(PlayerAvatar __instance, PhotonStream stream, out long __state)
            {
                // clientPhysRidingID is an int, so long.MinValue can never be a saved value and
                // safely means "not marked".
                __state = long.MinValue;
                if (stream == null || stream.IsWriting || !Enabled) return;
                try
                {
                    if (__instance.isLocal || !IsClient()) return;
                    __state = __instance.clientPhysRidingID;
                    // The sentinel must be a value the game never writes itself, or a real packet
                    // would look like one that carried no pose.
                    __instance.clientPhysRidingID = Sentinel;
                }
                catch (System.Exception ex) { Safe.Report(Area, ex); }
            }

            // Accept side, postfix: feed the buffer from the just-applied authoritative targets.
            [HarmonyPatch(typeof(PlayerAvatar), "OnPhotonSerializeView")]
            [HarmonyPostfix]
            private static void SerializePostfix(PlayerAvatar __instance, PhotonMessageInfo info, long __state)
            {
                // Prefix did not mark: nothing to store.
                if (__state == long.MinValue) return;

                try
                {
                    // Still the sentinel: no pose was read. Restore and skip this packet.
                    if (__instance.clientPhysRidingID == Sentinel)
                    {
                        // __state came from an int field, so the cast back is lossless.
                        __instance.clientPhysRidingID = (int)__state;
                        return;
                    }
                    Entry e = GetOrCreate(__instance);
                    double send = info.SentServerTime;
                    double arrival = SmoothTime.Now;
                    // Observe runs before Add, so Interval already includes this packet's spacing.
                    e.Clock.Observe(send, arrival);
                    if (e.Buf.Add(send, __instance.clientPosition, __instance.clientRotation,
                            __instance.rbVelocityRaw, Vector3.zero, e.Clock.Interval)
                        == AddResult.Teleported)
                        e.BlendFrom = Vector3.zero;
                }
                catch (System.Exception ex) { Safe.Report(Area, ex); }
            }

            // Override: before FixedUpdate.
            [HarmonyPatch(typeof(PlayerAvatar), "FixedUpdate")]
            [HarmonyPrefix]
            private static void FixedPrefix(PlayerAvatar __instance)
            {
                Apply(__instance);
            }

            // Override: after Update, so the smoothed pose is the last write of the frame.
            [HarmonyPatch(typeof(PlayerAvatar), "Update")]
            [HarmonyPostfix]
            private static void UpdatePostfix(PlayerAvatar __instance)
            {
                Apply(__instance);
            }
        }

        // --- lifecycle resets ---

        [HarmonyPatch]
        private static class Lifecycle
        {
            // Spawn/Revive move the player to a point unrelated to the old buffer.
            [HarmonyPatch(typeof(PlayerAvatar), "SpawnRPC")]
            [HarmonyPostfix]
            private static void SpawnPostfix(PlayerAvatar __instance)
            {
                // Clears the buffer but keeps the clock, so timing doesn't have to be re-learned.
                ResetEntry(__instance);
            }

            [HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
            [HarmonyPostfix]
            private static void RevivePostfix(PlayerAvatar __instance)
            {
                ResetEntry(__instance);
            }

            // Drop the entry when the avatar is destroyed.
            [HarmonyPatch(typeof(PlayerAvatar), "OnDestroy")]
            [HarmonyPrefix]
            private static void DestroyPrefix(PlayerAvatar __instance)
            {
                if (Entries.Count == 0) return;
                // Leaves no entry holding a destroyed avatar until the next Prune.
                try { Entries.Remove(__instance.GetInstanceID()); }
                catch (System.Exception ex) { Safe.Report(Area, ex); }
            }
        }
    }
}
