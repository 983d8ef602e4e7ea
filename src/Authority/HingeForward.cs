/*
 * Forwards hinge (door) events from a non-master client that owns the object, or is about to, to
 * the master client, which checks the sender's ownership and replays the event on its own hinge.
 * Report queues records, and on clients the Sys tick calls Flush. Flush packs each ready record as
 * four ints (view id, epoch, kind, arg) into one message. On the master, OnMsg unpacks the message
 * and ApplyOne acts on each record. Ownership changes seen on the master are kept in History, so
 * the previous owner's late reports are still accepted for a short grace window.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Authority
{
    internal static class HingeForward
    {
        public const string Area    = "special.hinge";
        /// <summary>
        /// Record kinds; zero is reserved as the marker Flush uses for records to remove.
        /// </summary>
        public const int KOpen = 1;
        public const int KClose = 2;
        public const int KBreak = 3;
        public const int KImpulse = 4;
        /// <summary>
        /// Number of ints per record on the wire.
        /// </summary>
        const int Stride    = 4;
        /// <summary>
        /// Queue cap; 64 records of four ints match the 256-int limit OnMsg accepts.
        /// </summary>
        const int MaxRecs    = 64;
        /// <summary>
        /// A pending record older than this many seconds is dropped in Flush.
        /// </summary>
        const float PendingMaxAge    = 1.6f;
        const float GraceSeconds  = 0.5f;

        static readonly List<Rec> Queue     = new List<Rec>();
        static readonly Dictionary<int, Hist> History = new Dictionary<int, Hist>();
        static readonly List<int> TmpKeys  = new List<int>();
        static float nextPrune;
        /// <summary>
        /// Diagnostic counters, reset to zero by Clear.
        /// </summary>
        public static int Sent, Applied, Dropped;
        static bool inited;

        /// <summary>
        /// Acts only on clients with authority enabled, and only when the local actor owns the
        /// object or holds a pending local claim. A pending record is queued with epoch 0 and gets
        /// its epoch later in Flush.
        /// </summary>
        public static void Report(PhysGrabObject pgo, int kind, int arg)
        {
            if (PhotonNetwork.IsMasterClient || !Auth.Enabled) return;
            Entry entry = AuthorityCore.Find(pgo);
            int local = Net.Session.LocalActor;
            if (entry == null || (!entry.PendingLocal && entry.Owner != local)) return;
            bool pending = entry.PendingLocal;
            // Impulses are merged: a later impulse ORs its bits into the queued non-pending
            // impulse for the same view, so arg 1 then 4 leaves one record with arg 5. Impulses
            // reported while the claim is pending are ignored.
            if (kind == KImpulse)
            {
                if (pending) return;
                for (int i = 0; i < Queue.Count; i++)
                {
                    Rec r = Queue[i];
                    if (r.ViewId == entry.ViewId && r.Kind == KImpulse && !r.Pending)
                    {
                        r.Arg |= arg;
                        Queue[i] = r;
                        return;
                    }
                }
            }
            // Once 64 records are queued, new reports are counted as dropped instead of growing
            // the queue.
            if (Queue.Count >= MaxRecs)
            {
                Dropped++;
                return;
            }
            Queue.Add(new Rec
            {
                ViewId = entry.ViewId,
                Epoch = pending ? 0 : entry.Epoch,
                Kind = kind,
                Arg = arg,
                Pending = pending,
                Time = UnityEngine.Time.unscaledTime
            });
        }

        /// <summary>
        /// Sends every ready record in one message and keeps the rest. The queue is discarded when
        /// authority is disabled, this client is master or it is not in a room.
        /// </summary>
        static void Flush()
        {
            if (Queue.Count == 0) return;
            if (!Auth.Enabled || PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                Queue.Clear();
                return;
            }
            float now = UnityEngine.Time.unscaledTime;
            int local = Net.Session.LocalActor;
            List<int> payload = null;
            for (int i = 0; i < Queue.Count; i++)
            {
                Rec r = Queue[i];
                // A pending record is dropped if the object is untracked or owned by someone else,
                // or if it is older than 1.6 s. It waits while the claim is still pending, and
                // once the object is owned it takes the entry's current epoch.
                if (r.Pending)
                {
                    Entry entry = AuthorityCore.FindTracked(r.ViewId);
                    if (entry == null || (!entry.PendingLocal && entry.Owner != local) || now - r.Time > PendingMaxAge)
                    {
                        Dropped++;
                        r.Kind = 0;
                        Queue[i] = r;
                        continue;
                    }
                    if (entry.PendingLocal) continue;
                    r.Pending = false;
                    r.Epoch = entry.Epoch;
                }
                // A record is held back while an earlier pending record for the same view remains,
                // so the master receives that view's events in report order.
                if (HasPendingBefore(i, r.ViewId))
                {
                    Queue[i] = r;
                }
                else
                {
                    if (payload == null) payload = new List<int>(16);
                    payload.Add(r.ViewId);
                    payload.Add(r.Epoch);
                    payload.Add(r.Kind);
                    payload.Add(r.Arg);
                    // Kind 0 marks the record as sent for the RemoveAll below.
                    r.Kind = 0;
                    Queue[i] = r;
                    Sent++;
                }
            }
            Queue.RemoveAll(r => r.Kind == 0);
            if (payload != null) Net.Bus.ToMaster(Net.Proto.EvHinge, payload.ToArray());
        }

        static bool HasPendingBefore(int index, int viewId)
        {
            for (int i = 0; i < index; i++)
            {
                Rec r = Queue[i];
                if (r.Kind != 0 && r.Pending && r.ViewId == viewId) return true;
            }
            return false;
        }

        /// <summary>
        /// Master-side handler; messages from the master's own actor are ignored. Only a non-empty
        /// int[] whose length is a multiple of four and at most 256 is accepted, so 8 ints are two
        /// records while 10 are rejected whole. Each record runs in its own try block, so one
        /// failure does not stop the rest.
        /// </summary>
        static void OnMsg(int sender, object data)
        {
            if (!PhotonNetwork.IsMasterClient || !Auth.Enabled || sender == Net.Session.MasterActor) return;
            int[] recs = data as int[];
            if (recs == null || recs.Length == 0 || recs.Length % Stride != 0 || recs.Length > 256)
            {
                Dropped++;
                return;
            }
            for (int i = 0; i < recs.Length; i += Stride)
            {
                try
                {
                    ApplyOne(sender, recs[i], recs[i + 1], recs[i + 2], recs[i + 3]);
                }
                catch (Exception ex)
                {
                    Core.Safe.Report(Area, ex);
                }
            }
        }

        /// <summary>
        /// A record is dropped if the view has no live hinge, the sender fails the ownership check,
        /// or the hinge is broken; impulses still apply to broken hinges. Open and close act only
        /// when the hinge is in the opposite state, and those early returns count as neither
        /// applied nor dropped.
        /// </summary>
        static void ApplyOne(int sender, int viewId, int epoch, int kind, int arg)
        {
            PhotonView view = PhotonView.Find(viewId);
            PhysGrabObject pgo = view ? view.GetComponent<PhysGrabObject>() : null;
            PhysGrabHinge hinge = pgo ? pgo.GetComponent<PhysGrabHinge>() : null;
            if (!hinge || pgo.dead || hinge.dead)
            {
                Dropped++;
                return;
            }
            if (!SenderMayReport(sender, pgo, viewId, epoch))
            {
                Dropped++;
                Verbose(string.Format("drop kind {0} for {1} ({2}): sender {3} epoch {4} is not the owner", kind, pgo.name, viewId, sender, epoch));
                return;
            }
            if (kind != KImpulse && hinge.broken)
            {
                Dropped++;
                return;
            }
            switch (kind)
            {
                case KOpen:
                    if (!hinge.closed) return;
                    hinge.OpenImpulse();
                    hinge.closeDisableTimer = 2f;
                    hinge.closing = false;
                    break;
                case KClose:
                    if (hinge.closed) return;
                    hinge.closedForceTimer = 0.25f;
                    hinge.closing = false;
                    // Bits 1 and 2 of arg become CloseImpulse's two flags.
                    hinge.CloseImpulse((arg & 1) != 0, (arg & 2) != 0);
                    break;
                case KBreak:
                    hinge.HingeBreakImpulse();
                    hinge.broken = true;
                    DestroyJoint(hinge);
                    break;
                case KImpulse:
                    // Bits 1, 2 and 4 set the light, medium and heavy impact flags. Objects
                    // without an impact detector, or marked indestructible, are left unchanged.
                    if (!pgo.hasImpactDetector || pgo.impactDetector.isIndestructible) return;
                    if ((arg & 1) != 0) pgo.lightImpactImpulse = true;
                    if ((arg & 2) != 0) pgo.mediumImpactImpulse = true;
                    if ((arg & 4) != 0) pgo.heavyImpactImpulse = true;
                    break;
                default:
                    Dropped++;
                    return;
            }
            Applied++;
        }

        /// <summary>
        /// Destroys the joint component if present and clears the hinge's joint reference and
        /// hinge-point flag.
        /// </summary>
        internal static void DestroyJoint(PhysGrabHinge h)
        {
            if (h.joint) UnityEngine.Object.Destroy(h.joint);
            h.joint = null;
            h.hingePointHasRb = false;
        }

        /// <summary>
        /// Accepts the current owner with the current epoch. It also accepts the previous owner
        /// with the epoch recorded at the change, if that change happened no more than 0.5 s ago.
        /// </summary>
        static bool SenderMayReport(int sender, PhysGrabObject pgo, int viewId, int epoch)
        {
            Entry entry = Auth.Get(pgo);
            if (entry == null) return false;
            if (entry.Owner == sender && entry.Epoch == epoch) return true;
            Hist hist;
            return History.TryGetValue(viewId, out hist)
                && hist.PrevOwner == sender
                && hist.PrevEpoch == epoch
                && UnityEngine.Time.unscaledTime - hist.ChangedAt <= GraceSeconds;
        }

        /// <summary>
        /// Only the master records history, and only for door entries. The stored previous epoch is
        /// one less than the entry's epoch when the event fires.
        /// </summary>
        static void OnOwnerChanged(Entry e, int oldOwner, int newOwner)
        {
            if (e == null || !PhotonNetwork.IsMasterClient || e.Kind != EligKind.Door) return;
            History[e.ViewId] = new Hist
            {
                PrevOwner = oldOwner,
                PrevEpoch = e.Epoch - 1,
                ChangedAt = UnityEngine.Time.unscaledTime
            };
        }

        /// <summary>
        /// Runs at most once every 10 s and forgets history older than 5 s, well past the 0.5 s
        /// grace window.
        /// </summary>
        static void Prune()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (History.Count == 0 || now < nextPrune) return;
            nextPrune = now + 10f;
            TmpKeys.Clear();
            foreach (KeyValuePair<int, Hist> kv in History)
            {
                if (now - kv.Value.ChangedAt > 5f) TmpKeys.Add(kv.Key);
            }
            for (int i = 0; i < TmpKeys.Count; i++) History.Remove(TmpKeys[i]);
            TmpKeys.Clear();
        }

        /// <summary>
        /// Hooked to leaving the room, a master switch and deactivation, so stale records and
        /// history never carry over.
        /// </summary>
        static void Clear()
        {
            Queue.Clear();
            History.Clear();
            Dropped = Applied = Sent = 0;
        }

        static void Verbose(string msg)
        {
            if (Core.Cfg.Verbose != null && Core.Cfg.Verbose.Value)
                Plugin.Log.LogInfo("[door] " + msg);
        }

        /// <summary>
        /// A second call does nothing, so handlers and the tick system are registered once.
        /// </summary>
        public static void Init()
        {
            if (inited) return;
            inited = true;
            Net.Bus.On(Net.Proto.EvHinge, OnMsg);
            Auth.OwnerChanged += OnOwnerChanged;
            Auth.ReleaseVetoes.Add(SpecialItems.DoorReleaseVeto);
            Net.Session.RoomLeft += Clear;
            Net.Session.MasterSwitched += Clear;
            Net.Session.ActiveChanged += active =>
            {
                if (!active) Clear();
            };
            Runner.Register(new Sys());
        }

        sealed class Sys : ISystem
        {
            public string Area => HingeForward.Area;

            /// <summary>
            /// The master prunes history; clients flush their queue.
            /// </summary>
            public void Tick()
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    Prune();
                    return;
                }
                Flush();
            }

            public void FixedTick() { }

            public void LateTick() { }
        }

        struct Hist
        {
            public int PrevOwner;
            public int PrevEpoch;
            public float ChangedAt;
        }

        struct Rec
        {
            public int ViewId;
            public int Epoch;
            public int Kind;
            public int Arg;
            public bool Pending;
            /// <summary>
            /// The time the record was queued, used to measure a pending record's age.
            /// </summary>
            public float Time;
        }
    }
}
