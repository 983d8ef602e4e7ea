/*
 * Forwards the physics impacts, breaks and hits that a client simulates for objects it owns to the
 * host, which checks them and applies them to its own copy. On the owner, Add merges or queues
 * records in a fixed 128-slot array, and MainSystem calls Flush each frame to pack the records
 * that can be sent into one int/float batch for the host. On the host, OnImpact unpacks the batch,
 * and ApplyOne checks each record against ownership, distance and cooldowns before calling the
 * game's impact, break, player-hit or enemy-hit code. Ownership can be the current owner or, for a
 * short time, the previous one recorded in History by OnOwnerChanged. HandbackSystem drains the
 * Deferred list, so objects are released or reclaimed while forwarding is not Ready. Clear resets
 * all shared state, and Init must run once to wire the handlers and register both systems.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using NetworkSync.Core;
using NetworkSync.Net;
using NetworkSync.Patches;

namespace NetworkSync.Authority
{
    // Client-reported impacts, computed by the host
    //
    // The owner queues impacts locally (Add). Each frame the queue is
    // flushed as one EvImpact batch to the host. The host checks the
    // sender against the current owner (or the previous owner within a
    // short grace window), the contact distance and the cooldowns, then
    // applies the impact, break or hit to its own copy.
    //
    // While impact forwarding is unavailable, every client-simulated
    // object is handed back to the host.
    //
    internal static class ImpactForward
    {
        /// <summary>
        /// Name used when errors are reported to Safe.Report, and one of the two area strings that
        /// OnAreaDisabled reacts to.
        /// </summary>
        public const string Area = "impact";
        /// <summary>
        /// Event code for the batch; OnAreaDisabled also reacts to the bus area named "bus."
        /// followed by this number.
        /// </summary>
        public const byte EvImpact = 157;

        // impact kinds
        public const int KImpactLight = 1;
        public const int KImpactMedium = 2;
        public const int KImpactHeavy = 3;
        /// <summary>
        /// Kinds 1 to 3 merge by keeping the strongest force, and ApplyOne sends kinds 4 to 6
        /// together to ApplyBreak.
        /// </summary>
        public const int KBreakLight = 4;
        public const int KBreakMedium = 5;
        public const int KBreakHeavy = 6;
        public const int KImpactEffect = 7; // effect only
        /// <summary>
        /// Player and enemy hits merge by taking the maximum of each numeric field.
        /// </summary>
        public const int KPlayerHit = 8;
        public const int KEnemyHit = 9;

        // data ints: viewId, epoch, kind, target, a, b   (stride 6)
        // data floats: force,   px py pz,   f4            (stride 5)
        //   force: impact force (>0.5 = tumble for player hits)
        //   f4:    freeze time for player hits / minValue for enemy hits
        //          (>=0 enables BreakHeavy)
        //   a/b:   damage count / level for hits (clamped on the host)
        private const int IStride = 6;
        private const int FStride = 5;
        /// <summary>
        /// Upper bound on records per batch; Flush sends at most this many per frame and keeps the
        /// rest queued, and OnImpact rejects larger batches as malformed.
        /// </summary>
        private const int MaxPerPacket = 64;

        /// <summary>
        /// Capacity of the owner queue; once it is full, Add refuses new records and counts them in
        /// DropFull.
        /// </summary>
        private const int QueueCap = 128;
        /// <summary>
        /// How long a record queued while ownership was still pending may wait for ownership to
        /// settle before Flush discards it.
        /// </summary>
        private const float PendingMaxAge = 1f;
        /// <summary>
        /// Window after an owner change in which the previous owner, with its old epoch, may still
        /// report.
        /// </summary>
        private const float GraceSeconds = 0.3f;
        private const float CooldownTolerance = 0.25f; // client/host timer skew
        /// <summary>
        /// Contact points must lie within this many metres of the host copy; the check compares
        /// squared values, so the limit becomes 400.
        /// </summary>
        private const float MaxContactDistance = 20f;
        private const float MaxImpactForce = 10000f;
        /// <summary>
        /// Only indexes below queueCount are live; during Flush a Kind of 0 marks a record as sent
        /// or discarded so that compaction removes it.
        /// </summary>
        private static readonly Rec[] Queue = new Rec[QueueCap];
        private static int queueCount;
        /// <summary>
        /// Host only: the last owner transition per view id, read by SenderMayReport and pruned by
        /// PruneHistory.
        /// </summary>
        private static readonly Dictionary<int, Hist> History = new Dictionary<int, Hist>();
        private static readonly List<int> TmpKeys = new List<int>();
        private static float nextHistoryPrune;
        /// <summary>
        /// Handback requests waiting for HandbackSystem to process them on its next tick.
        /// </summary>
        private static readonly List<Pending> Deferred = new List<Pending>();
        private static readonly List<Entry> TmpEntries = new List<Entry>();
        /// <summary>
        /// Set when the area is switched off, so that the next handback pass sweeps every tracked
        /// entry rather than only the deferred ones.
        /// </summary>
        private static bool handbackAll;

        // host side: after a client hands an object back, its in-cart state
        // is re-sent to the other clients once a short delay has passed.
        private struct Resend
        {
            public PhysGrabObject Pgo;
            public float Due;
        }

        private const float InCartResendDelay = 0.25f;
        /// <summary>
        /// Host-only list of objects whose in-cart flag is broadcast again once Due is reached.
        /// </summary>
        private static readonly List<Resend> InCartResend = new List<Resend>();

        /// <summary>
        /// True only while the host applies a received batch, around the ApplyOne loop in OnImpact.
        /// </summary>
        public static bool Applying { get; private set; }
        /// <summary>
        /// Requires both that the patches are present and that the area is not switched off;
        /// OnOwnerChanged and OnHostGranted hand objects back while this is false.
        /// </summary>
        public static bool Ready
        {
            get
            {
                return ImpactGates.Ready && !ImpactGates.AreaOff;
            }
        }

        //
        // owner side
        //

        internal static int Add(Entry e, int kind, int target, int a, int b, float f0, Vector3 p, float f4)
        {
            // Returns the queue index the report landed in, or -1 when there is no entry or the
            // queue is full; callers can then read or adjust that record through At.
            if (e == null) return -1;
            // A record with the same view, kind and target already in the queue absorbs the new
            // report instead of taking a new slot.
            for (int i = 0; i < queueCount; i++)
            {
                ref Rec r = ref Queue[i];
                if (r.ViewId != e.ViewId || r.Kind != kind || r.Target != target) continue;
                // Impact kinds keep the strongest force together with its contact point; for
                // example, forces 2 and then 5 leave one record holding 5.
                if (kind <= KImpactHeavy)
                {
                    if (f0 > r.F0) { r.F0 = f0; r.P = p; }
                }
                else if (kind == KPlayerHit || kind == KEnemyHit)
                {
                    r.A = Math.Max(r.A, a);
                    r.B = Math.Max(r.B, b);
                    r.F0 = Mathf.Max(r.F0, f0);
                    r.F4 = Mathf.Max(r.F4, f4);
                }
                else
                {
                    // Break and effect kinds only take the newest contact point.
                    r.P = p;
                }
                return i;
            }
            if (queueCount >= QueueCap)
            {
                ImpactStats.DropFull++;
                return -1;
            }
            // If ownership was requested but not yet confirmed, the record is held with epoch 0;
            // Flush stamps the real epoch on it once ownership is granted.
            bool pend = e.PendingLocal && e.Owner != Session.LocalActor;
            Queue[queueCount] = new Rec
            {
                ViewId = e.ViewId, Epoch = pend ? 0 : e.Epoch, Kind = kind, Target = target,
                A = a, B = b, F0 = f0, F4 = f4, P = p, Pending = pend, Time = Time.unscaledTime
            };
            return queueCount++;
        }

        /// <summary>
        /// Returns a reference into the live queue; the index holds only until the next Flush
        /// compacts the queue and moves records.
        /// </summary>
        internal static ref Rec At(int index)
        {
            return ref Queue[index];
        }

        internal static int QueuedCount
        {
            get
            {
                return queueCount;
            }
        }

        /// <summary>
        /// One queued report; F0 holds the force and F4 the extra float, as in the packet layout
        /// above, and Time is when it was queued.
        /// </summary>
        internal struct Rec
        {
            public int ViewId, Epoch, Kind, Target, A, B;
            public float F0, F4;
            public Vector3 P;
            public bool Pending;
            public float Time;
        }

        /// <summary>
        /// Runs every frame from MainSystem on every peer; it builds at most one packet, then
        /// compacts the queue so that unsent records keep their order.
        /// </summary>
        private static void Flush()
        {
            if (queueCount == 0) return;
            // only a client in a room with authority enabled sends; otherwise
            // the queue is dropped
            if (!Auth.Enabled || PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                queueCount = 0;
                return;
            }
            float now = Time.unscaledTime;
            int ownerId = Session.LocalActor;
            int send = 0;
            // The first pass settles pending records. It discards those whose entry vanished,
            // passed to another owner or aged past one second. Those now owned locally get the
            // current epoch and become sendable, and the rest stay pending.
            for (int i = 0; i < queueCount; i++)
            {
                ref Rec r = ref Queue[i];
                if (!r.Pending) { send++; continue; }
                Entry e = Auth.Get(r.ViewId);
                if (e == null || (!e.PendingLocal && e.Owner != ownerId) || now - r.Time > PendingMaxAge)
                {
                    r.Kind = 0;
                    ImpactStats.DropPending++;
                    continue;
                }
                if (!e.PendingLocal && e.Owner == ownerId)
                {
                    r.Pending = false;
                    r.Epoch = e.Epoch;
                    send++;
                }
            }
            if (send > 0)
            {
                // If more than 64 records are sendable, the first 64 in queue order go now and the
                // rest stay queued for the next frame.
                int count = Math.Min(send, MaxPerPacket);
                int[] ints = new int[count * IStride];
                float[] fls = new float[count * FStride];
                int n = 0;
                for (int i = 0; i < queueCount && n < count; i++)
                {
                    ref Rec r = ref Queue[i];
                    if (r.Kind == 0 || r.Pending) continue;
                    // Record n occupies ints[6n..6n+5] and floats[5n..5n+4]; for example, the
                    // third record starts at int 12 and float 10.
                    int io = n * IStride, fo = n * FStride;
                    ints[io] = r.ViewId; ints[io + 1] = r.Epoch; ints[io + 2] = r.Kind;
                    ints[io + 3] = r.Target; ints[io + 4] = r.A; ints[io + 5] = r.B;
                    fls[fo] = r.F0; fls[fo + 1] = r.P.x; fls[fo + 2] = r.P.y; fls[fo + 3] = r.P.z; fls[fo + 4] = r.F4;
                    // Setting Kind to 0 makes the compaction below remove the sent record.
                    r.Kind = 0;
                    n++;
                }
                Bus.ToMaster(EvImpact, new object[] { ints, fls });
                ImpactStats.Sent += n;
                ImpactStats.Packets++;
            }
            // Compaction keeps the surviving records, those still pending or over the packet
            // limit, in order at the front of the queue.
            int w = 0;
            for (int i = 0; i < queueCount; i++)
            {
                if (Queue[i].Kind == 0) continue;
                if (w != i) Queue[w] = Queue[i];
                w++;
            }
            queueCount = w;
        }

        //
        // host side
        //

        private static void OnImpact(int sender, object data)
        {
            // Only the host, with authority enabled and the area on, handles batches; other peers
            // ignore them.
            if (!PhotonNetwork.IsMasterClient || !Auth.Enabled || ImpactGates.AreaOff) return;
            object[] top = data as object[];
            int[] ints;
            float[] fls;
            if (top == null || top.Length < 2 || (ints = top[0] as int[]) == null || (fls = top[1] as float[]) == null)
                return;
            // The int array sets the record count, and the float array must match it exactly. For
            // example, 18 ints need 15 floats for 3 records; any other size, or more than 64
            // records, drops the whole batch.
            int count = ints.Length / IStride;
            if (count <= 0 || count > MaxPerPacket || ints.Length != count * IStride || fls.Length != count * FStride)
            {
                ImpactStats.DropBad++;
                return;
            }
            ImpactStats.Rx += count;
            Applying = true; // owner routing and the ordinary replicated responses
            // Each record is applied in its own try, so one failure is reported and the rest of
            // the batch is still applied; the finally clears Applying whatever happens.
            try
            {
                for (int i = 0; i < count; i++)
                {
                    try { ApplyOne(sender, ints, i * IStride, fls, i * FStride); }
                    catch (Exception ex) { Safe.Report(Area, ex); }
                }
            }
            finally { Applying = false; }
        }

        /// <summary>
        /// Host-side snapshot of ownership for one view id, taken at the latest transition.
        /// </summary>
        private struct Hist
        {
            public int Owner, Epoch, PrevOwner, PrevEpoch;
            public float ChangedAt;
        }

        /// <summary>
        /// Checks and applies one record, read from int offset o and float offset f.
        /// </summary>
        private static void ApplyOne(int sender, int[] ints, int o, float[] fl, int f)
        {
            int viewId = ints[o], epoch = ints[o + 1], kind = ints[o + 2], target = ints[o + 3], a = ints[o + 4], b = ints[o + 5];
            float f0 = fl[f], f4 = fl[f + 4];
            Vector3 p = new Vector3(fl[f + 1], fl[f + 2], fl[f + 3]);
            // A non-finite force, extra value or position drops the record before it reaches any
            // game code.
            if (!Finite(f0) || !Finite(f4) || !Finite(p.x) || !Finite(p.y) || !Finite(p.z))
            {
                ImpactStats.DropBad++;
                return;
            }
            PhotonView view = PhotonView.Find(viewId);
            PhysGrabObject pgo = view ? view.GetComponent<PhysGrabObject>() : null;
            PhysGrabObjectImpactDetector d = pgo && !pgo.dead ? pgo.impactDetector : null;
            // Without a view, with a dead object or with no impact detector there is nothing to
            // apply.
            if (!d)
            {
                ImpactStats.DropGone++; // aged-out object / warning spam otherwise
                return;
            }
            if (!SenderMayReport(sender, pgo, viewId, epoch))
            {
                ImpactStats.DropOwner++;
                Entry e = Auth.Get(pgo);
                Verbose("drop " + ImpactStats.KindName(kind) + " for " + pgo.name + " (" + viewId + "): sender " + sender + " epoch " + epoch + " is not the owner (owner " + (e != null ? e.Owner : -1) + " epoch " + (e != null ? e.Epoch : -1) + ")");
                return;
            }
            // The comparison is squared: 20 m becomes 400, so a contact 21 m away (441) is
            // dropped.
            if ((p - pgo.transform.position).sqrMagnitude > MaxContactDistance * MaxContactDistance)
            {
                ImpactStats.DropFar++;
                Verbose("drop " + ImpactStats.KindName(kind) + " for " + pgo.name + " (" + viewId + "): contact " + (p - pgo.transform.position).magnitude.ToString("0.0") + " m from the host copy");
                return;
            }
            switch (kind)
            {
                case KImpactHeavy:
                    // A host cooldown of up to 0.25 s is tolerated; above that the record is
                    // dropped.
                    if (d.impactHeavyCooldown > CooldownTolerance) { ImpactStats.DropCooldown++; break; }
                    d.ImpactHeavy(ClampForce(f0), p);
                    // A heavy impact sets all three cooldowns to 0.5 s and a medium one sets
                    // medium and light, so a lighter report arriving just after a heavier one is
                    // dropped.
                    d.impactHeavyCooldown = 0.5f;
                    d.impactMediumCooldown = 0.5f;
                    d.impactLightCooldown = 0.5f;
                    ImpactStats.AppImpact++;
                    break;
                case KImpactMedium:
                    if (d.impactMediumCooldown > CooldownTolerance) { ImpactStats.DropCooldown++; break; }
                    d.ImpactMedium(ClampForce(f0), p);
                    d.impactMediumCooldown = 0.5f;
                    d.impactLightCooldown = 0.5f;
                    ImpactStats.AppImpact++;
                    break;
                case KImpactLight:
                    if (d.impactLightCooldown > CooldownTolerance) { ImpactStats.DropCooldown++; break; }
                    d.ImpactLight(ClampForce(f0), p);
                    d.impactLightCooldown = 0.5f;
                    ImpactStats.AppImpact++;
                    break;
                case KBreakLight:
                case KBreakMedium:
                case KBreakHeavy:
                    ApplyBreak(pgo, d, kind, p, sender);
                    break;
                case KImpactEffect:
                    // Effect-only reports are broadcast to every peer through the object's RPC,
                    // without any cooldown check.
                    if (pgo.photonView) pgo.photonView.RPC("ImpactEffectRPC", RpcTarget.All, p);
                    ImpactStats.AppEffect++;
                    break;
                case KPlayerHit:
                    // A force above 0.5 selects the tumble branch for player hits.
                    ApplyPlayerHit(pgo, d, target, a, b, f0 > 0.5f, f4, p);
                    break;
                case KEnemyHit:
                    ApplyEnemyHit(pgo, d, target, a, b, f4, p);
                    break;
            }
        }
        /// <summary>
        /// The host's own actor is never accepted as a sender. Otherwise the sender must be the
        /// current owner with the matching epoch, or the previous owner with its old epoch within
        /// 0.3 s of the change.
        /// </summary>
        private static bool SenderMayReport(int sender, PhysGrabObject pgo, int viewId, int epoch)
        {
            if (sender == Session.MasterActor) return false;
            Entry e = Auth.Get(pgo);
            if (e != null && e.Owner == sender && e.Epoch == epoch) return true;
            // every host-side owner transition records its previous owner and
            // the epoch that owner was running. a legitimate handback/transfer
            // can append breaks it already reported while the packet is in
            // flight; a late batch after a new transition carries the other
            // client's epoch and cannot borrow that client's identity.
            Hist h;
            return History.TryGetValue(viewId, out h) && h.PrevOwner == sender && h.PrevEpoch == epoch && Time.time - h.ChangedAt <= GraceSeconds;
        }

        /// <summary>
        /// Rejects breaks the host would not perform right now: the object is in a cart, still in
        /// spawn protection, has break effects suppressed, or the break level's cooldown is above
        /// tolerance. Otherwise it runs the break of the matching level on the host copy.
        /// </summary>
        private static void ApplyBreak(PhysGrabObject pgo, PhysGrabObjectImpactDetector d, int kind, Vector3 p, int sender)
        {
            if (d.inCart)
            {
                ImpactStats.DropCart++;
                Verbose("drop " + ImpactStats.KindName(kind) + " for " + pgo.name + ": in cart on the host");
                return;
            }
            if (d.indestructibleSpawnTimer > 0f)
            {
                ImpactStats.DropSpawn++;
                Verbose("drop " + ImpactStats.KindName(kind) + " for " + pgo.name + ": spawn grace " + d.indestructibleSpawnTimer.ToString("0.0") + "s");
                return;
            }
            if (pgo.overrideDisableBreakEffectsTimer > 0f)
            {
                ImpactStats.DropFx++;
                Verbose("drop " + ImpactStats.KindName(kind) + " for " + pgo.name + ": break effects disabled on the host (" + pgo.overrideDisableBreakEffectsTimer.ToString("0.00") + "s)");
                return;
            }
            // The cooldown is chosen by level: heavy uses level 3, medium level 2 and light level
            // 1.
            float cd = kind == KBreakHeavy ? d.breakLevel3Cooldown :
                       kind == KBreakMedium ? d.breakLevel2Cooldown : d.breakLevel1Cooldown;
            if (cd > CooldownTolerance)
            {
                ImpactStats.DropCooldown++;
                Verbose("drop " + ImpactStats.KindName(kind) + " for " + pgo.name + ": host cooldown " + cd.ToString("0.00") + "s");
                return;
            }
            ValuableObject vo = d.isValuable ? d.valuableObject : null;
            // The value before the break is used only in the verbose log; it is -1 when the object
            // is not a valuable.
            float before = vo ? vo.dollarValueCurrent : -1f;
            if (kind == KBreakHeavy)
                d.BreakHeavy(p, false, 0f);
            else if (kind == KBreakMedium)
                d.BreakMedium(p, false);
            else
                d.BreakLight(p, false);
            ImpactStats.AppBreak++;
            if (Cfg.Verbose != null && Cfg.Verbose.Value)
            {
                string valueNote = vo ? "value " + before.ToString("0") + " -> " + vo.dollarValueCurrent.ToString("0") + (pgo.dead ? " (destroyed)" : "") : "no value";
                Plugin.Log.LogInfo("[impact] applied " + ImpactStats.KindName(kind) + " on " + pgo.name + " (" + pgo.photonView.ViewID + ") from actor " + sender + ": " + valueNote + (d.isIndestructible ? " [indestructible now: effects only]" : ""));
            }
        }
        /// <summary>
        /// Resolves the target view to an enabled player with health, then replays the damage and,
        /// when requested, the tumble branch.
        /// </summary>
        private static void ApplyPlayerHit(PhysGrabObject pgo, PhysGrabObjectImpactDetector d,
            int targetView, int damage, int level, bool tumbleBlock, float freeze, Vector3 p)
        {
            PhotonView tv = PhotonView.Find(targetView);
            PlayerAvatar player = tv ? tv.GetComponent<PlayerAvatar>() : null;
            if (!player || player.isDisabled || !player.playerHealth)
            {
                ImpactStats.DropGone++;
                return;
            }
            // The player must be within 6 m of the contact point (36 squared).
            if ((player.transform.position - p).sqrMagnitude > 36f)
            {
                ImpactStats.DropFar++;
                return;
            }
            // Level is clamped to 0..3 and freeze to 0.05..0.2 s, so a freeze of 1 arrives as 0.2.
            int safeLevel = Mathf.Clamp(level, 0, 3);
            float safeFreeze = Mathf.Clamp(freeze, 0.05f, 0.2f);
            // Negative damage means no damage was reported, and the object's hurt flags can also
            // suppress it; the tumble branch below still runs either way.
            bool applyDamage = damage >= 0 && !d.playerHurtDisable && !d.isIndestructible && !d.destroyDisable;
            ImpactStats.AppPlayer++;

            // Credit for the hit goes to a seated driver if there is one, otherwise to the last
            // player grabbing the object.
            PlayerAvatar who = ItemVehicle.GetSeatedDriverForPhysObject(pgo);
            if (!who) who = pgo.lastPlayerGrabbing;

            // the reported damage is clamped to a bound derived from the
            // object's mass and hurt multiplier.
            if (applyDamage)
            {
                // For example, mass 3 gives a MassBound of 6, and with multiplier 1 this is
                // ceil(7.5*6*1)+1 = 46, so a report of 100 is clamped to 46.
                int hurtMax = Mathf.CeilToInt(7.5f * MassBound(pgo) * Mathf.Max(1f, d.playerHurtMultiplier)) + 1;
                int hurt = Mathf.Clamp(damage, 0, hurtMax);
                int before = player.playerHealth.health;
                bool wasAlive = before > 0 && !player.deadSet;
                player.playerHealth.HurtOther(hurt, p, true, -1, false);
                // The credit call receives the damage capped at the health before the hit, plus a
                // flag saying whether the hit reached that health.
                if (wasAlive && who && who != player)
                    SemiFunc.PlayerShopKeeperPhysObjectHitPlayerHost(who, player, Mathf.Min(hurt, before), hurt >= before);
            }

            if (!tumbleBlock) return;
            // the client found a colliding player in its local overlap and chose
            // the tumble/freeze branch; replay that exact branch against the named
            // target instead of recomputing a host-side SphereOverlapAll.
            PlayerTumble tumble = player.tumble;
            if (tumble)
            {
                tumble.TumbleRequest(true, false);
                tumble.TumbleOverrideTime(2f);
                if (tumble.physGrabObject && player.PlayerVisionTarget && player.PlayerVisionTarget.VisionTransform && player.localCamera)
                {
                    // The push scales with level: level 0 gives no force and level 3 gives
                    // magnitude 12 toward the vision point; the torque is 5 times that magnitude.
                    Vector3 f = (player.PlayerVisionTarget.VisionTransform.position - p).normalized * 4f * safeLevel;
                    Vector3 c = Vector3.Cross((player.localCamera.GetOverrideTransform().position - p).normalized, player.transform.forward) * 5f * f.magnitude;
                    tumble.physGrabObject.FreezeForces(safeFreeze, f, c);
                }
            }
            player.playerHealth.HurtFreezeOverride(safeFreeze);
            // When no damage was applied, the credit call still runs with zero damage for a living
            // player.
            if (!applyDamage && who && who != player && !player.deadSet)
                SemiFunc.PlayerShopKeeperPhysObjectHitPlayerHost(who, player, 0, false);
        }

        /// <summary>
        /// Applies a reported object hit to an enemy after checking that the enemy can take object
        /// damage, that the object may hurt, and that the contact lies within 8 m (64 squared).
        /// </summary>
        private static void ApplyEnemyHit(PhysGrabObject pgo, PhysGrabObjectImpactDetector d,
            int targetView, int damage, int level, float minValue, Vector3 p)
        {
            PhotonView tv = PhotonView.Find(targetView);
            EnemyRigidbody er = tv ? tv.GetComponent<EnemyRigidbody>() : null;
            if (!er || !er.enemy || !er.physGrabObject)
            {
                ImpactStats.DropGone++;
                return;
            }
            Enemy enemy = er.enemy;
            if (!enemy.HasHealth || !enemy.Health || !enemy.Health.objectHurt || enemy.Health.objectHurtDisableTimer > 0f)
            {
                ImpactStats.DropRule++;
                return;
            }
            if (d.enemyInteractionTimer > 0f || d.playerHurtDisable || d.destroyDisable || d.isIndestructible)
            {
                ImpactStats.DropRule++;
                return;
            }
            if ((er.physGrabObject.centerPoint - p).sqrMagnitude > 64f)
            {
                ImpactStats.DropFar++;
                return;
            }
            int safeLevel = Mathf.Clamp(level, 0, 3);
            ImpactStats.AppEnemy++;

            // reconstruct the same enemy-condition impact force as
            // PhysGrabObjectHurtCollider, but only to clamp the supplied count.
            int hurtMax = Mathf.CeilToInt(15f * MassBound(pgo) * Mathf.Max(1f, enemy.Health.objectHurtMultiplier)) + 1;
            // Damage is clamped as for player hits but with factor 15; for example, mass 3 and
            // multiplier 1 give ceil(15*6)+1 = 91.
            enemy.Health.Hurt(Mathf.Clamp(damage, 0, hurtMax), -(er.physGrabObject.centerPoint - p).normalized);
            ValuableObject vo = d.isValuable ? d.valuableObject : null;
            // A non-negative minValue also applies a heavy break to a valuable, with minValue
            // clamped between 0 and the original value times 0.3 rounded up; an original of 1000
            // caps it at 300.
            if (vo && minValue >= 0f)
                d.BreakHeavy(p, false, Mathf.Clamp(minValue, 0f, Mathf.Ceil(vo.dollarValueOriginal * GraceSeconds)));
            if (enemy.Health.onObjectHurt != null)
            {
                // Hurt listeners see the object and player only while the object is held
                // (grabbedTimer positive); otherwise both fields are cleared before the invoke.
                if (pgo.grabbedTimer > 0f)
                {
                    enemy.Health.onObjectHurtPhysObject = pgo;
                    enemy.Health.onObjectHurtPlayer = pgo.lastPlayerGrabbing;
                }
                else
                {
                    enemy.Health.onObjectHurtPhysObject = null;
                    enemy.Health.onObjectHurtPlayer = null;
                }
                enemy.Health.onObjectHurt.Invoke();
            }
            if (er.rb)
            {
                // Impulse and torque both scale as 2 times level, so level 0 applies neither.
                Vector3 f = (er.physGrabObject.centerPoint - p).normalized * 2f * safeLevel;
                er.rb.AddForce(f, ForceMode.Impulse);
                er.rb.AddTorque(Vector3.Cross((er.physGrabObject.centerPoint - p).normalized, -er.rb.transform.up) * (2f * safeLevel), ForceMode.Impulse);
            }
            if (vo && enemy.HasStateStunned && enemy.StateStunned && enemy.Health.objectHurtStun)
            {
                float mass = vo.physAttributePreset ? vo.physAttributePreset.mass : 0f;
                // Below moon level 1 the mass thresholds drop by 1.5; a Medium enemy then needs
                // mass 0.5 instead of 2, and without a preset the mass counts as 0.
                float allow = SemiFunc.MoonLevel() >= 1 ? 0f : -1.5f;
                bool stun;
                switch (enemy.Type)
                {
                    case EnemyType.VeryLight: stun = mass >= 0.5f + allow; break;
                    case EnemyType.Light: stun = mass >= 1f + allow; break;
                    case EnemyType.Medium: stun = mass >= 2f + allow; break;
                    case EnemyType.Heavy: stun = mass >= 3.5f + allow; break;
                    case EnemyType.VeryHeavy: stun = mass >= 5f + allow; break;
                    default: stun = false; break;
                }
                if (stun) enemy.StateStunned.Set(2f);
            }
        }

        /// <summary>
        /// Takes the largest of 1, the rigidbody mass and the original mass, then doubles it, so a
        /// mass of 0.4 still yields 2.
        /// </summary>
        private static float MassBound(PhysGrabObject pgo)
        {
            float m = 1f;
            if (pgo.rb) m = Mathf.Max(m, pgo.rb.mass);
            m = Mathf.Max(m, pgo.massOriginal);
            return m * 2f;
        }

        /// <summary>
        /// Limits force to 0..10000, so a negative force becomes 0.
        /// </summary>
        private static float ClampForce(float f)
        {
            return Mathf.Clamp(f, 0f, MaxImpactForce);
        }

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// Logs only when the verbose option exists and is switched on.
        /// </summary>
        private static void Verbose(string msg)
        {
            if (Cfg.Verbose != null && Cfg.Verbose.Value) Plugin.Log.LogInfo("[impact] " + msg);
        }

        //
        // owner-change / handback handling
        //

        private static void OnOwnerChanged(Entry e, int oldOwner, int newOwner)
        {
            // On the host, records the transition for SenderMayReport and schedules an in-cart
            // resend when a client gave the object up. On a client, a newly owned object is queued
            // for release when forwarding is not Ready.
            if (e == null) return;
            if (PhotonNetwork.IsMasterClient)
            {
                // refreshed identity first: history is only the rare case of an
                // impact already framed toward the previous owner while the
                // ownership packet is still in flight
                int prevEpoch = History.TryGetValue(e.ViewId, out Hist h) ? h.Epoch : e.Epoch - 1;
                // The previous epoch comes from the last recorded transition; with no history it
                // is taken as the current epoch minus one.
                History[e.ViewId] = new Hist { Owner = newOwner, Epoch = e.Epoch, PrevOwner = oldOwner, PrevEpoch = prevEpoch, ChangedAt = Time.time };
                // No more than 256 resends are kept pending; beyond that no new one is queued.
                if (oldOwner != Session.MasterActor && e.Pgo && InCartResend.Count < 256)
                    InCartResend.Add(new Resend { Pgo = e.Pgo, Due = Time.unscaledTime + InCartResendDelay });
                return;
            }
            bool mine = newOwner == Session.LocalActor;
            if (mine && !Ready && e.Pgo) Defer(e.Pgo, true);
        }

        private static void OnHostGranted(Entry e, int actor, int reason)
        {
            // while impact forwarding is unavailable, the host takes a
            // granted object straight back.
            if (!Ready && e != null && e.Pgo) Defer(e.Pgo, false);
        }

        /// <summary>
        /// One queued handback, processed by ProcessHandback on the next tick.
        /// </summary>
        private struct Pending
        {
            public PhysGrabObject Pgo;
            public bool Release; // true = client takes it, false = host takes it
        }

        private static void Defer(PhysGrabObject pgo, bool release)
        {
            Deferred.Add(new Pending { Pgo = pgo, Release = release });
        }

        /// <summary>
        /// Reacts to this area or its bus event being disabled: marking the area off makes Ready
        /// false, and a full sweep is requested.
        /// </summary>
        private static void OnAreaDisabled(string area)
        {
            if (area != Area && area != ("bus." + EvImpact)) return;
            ImpactGates.AreaOff = true;
            handbackAll = true;
            Plugin.Log.LogWarning("[impact] impact forwarding switched off - handing every client-simulated object back to the host.");
        }

        /// <summary>
        /// Runs every frame through HandbackSystem; when authority is off it only discards pending
        /// work.
        /// </summary>
        private static void ProcessHandback()
        {
            if (!Auth.Enabled)
            {
                Deferred.Clear();
                handbackAll = false;
                return;
            }
            bool master = PhotonNetwork.IsMasterClient;
            if (handbackAll)
            {
                handbackAll = false;
                TmpEntries.Clear();
                // collect first, so a handback cannot change the set while
                // it is being enumerated
                foreach (Entry e in Auth.All) TmpEntries.Add(e);
                for (int i = 0; i < TmpEntries.Count; i++)
                {
                    Entry e = TmpEntries[i];
                    if (!e.Pgo) continue;
                    // The host reclaims every client-owned object, while a client releases every
                    // object it owns or is waiting to own.
                    if (master && e.Owner != Session.MasterActor) Defer(e.Pgo, false);
                    else if (!master && (e.PendingLocal || e.Owner == Session.LocalActor)) Defer(e.Pgo, true);
                }
                TmpEntries.Clear();
            }
            if (Deferred.Count == 0) return;
            // Only the entries present now are processed, because n fixes the count before any
            // call can append.
            int n = Deferred.Count;
            for (int i = 0; i < n; i++)
            {
                Pending p = Deferred[i];
                if (!p.Pgo) continue;
                try
                {
                    if (p.Release)
                    {
                        // Release acts only on a client still simulating the object, and reclaim
                        // only on the host for an object that is still client-owned, so a stale
                        // request does nothing.
                        if (!master && Auth.IsLocalSim(p.Pgo)) Auth.ReleaseNow(p.Pgo);
                    }
                    else if (master && Auth.IsClientOwned(p.Pgo))
                    {
                        Auth.HostReclaim(p.Pgo, "impact forwarding unavailable");
                    }
                }
                catch (Exception ex) { Safe.Report("impact.handback", ex); }
            }
            // keep any entry appended during this pass - the areas are off so
            // nothing should be appended, but never assume: re-process is
            // harmless and the release/reclaim above already happened.
            Deferred.RemoveRange(0, n);
        }

        /// <summary>
        /// Host only; the list is dropped when this peer is no longer host or has left the room.
        /// </summary>
        private static void ProcessInCartResend()
        {
            if (InCartResend.Count == 0) return;
            if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                InCartResend.Clear();
                return;
            }
            float now = Time.unscaledTime;
            // Walks backwards so RemoveAt does not skip entries. Destroyed objects are removed at
            // once and others once due, and the in-cart flag is sent only while the host owns the
            // object.
            for (int i = InCartResend.Count - 1; i >= 0; i--)
            {
                Resend r = InCartResend[i];
                if (!r.Pgo || now >= r.Due)
                {
                    InCartResend.RemoveAt(i);
                    PhysGrabObject pgo = r.Pgo;
                    if (pgo && pgo.impactDetector && pgo.photonView && !Auth.IsClientOwned(pgo))
                        pgo.photonView.RPC("InCartRPC", RpcTarget.Others, pgo.impactDetector.inCart);
                }
            }
        }

        private static void PruneHistory()
        {
            // At most once every 10 s, removes transitions older than 5 s, far beyond the 0.3 s
            // grace window.
            if (History.Count == 0 || Time.time < nextHistoryPrune) return;
            nextHistoryPrune = Time.time + 10f;
            float now = Time.time;
            TmpKeys.Clear();
            foreach (KeyValuePair<int, Hist> kv in History)
            {
                if (now - kv.Value.ChangedAt > 5f) TmpKeys.Add(kv.Key);
            }
            for (int i = 0; i < TmpKeys.Count; i++) History.Remove(TmpKeys[i]);
            TmpKeys.Clear();
        }

        /// <summary>
        /// Resets all shared state; old queue slots stay in the array but are ignored once
        /// queueCount is 0.
        /// </summary>
        private static void Clear()
        {
            queueCount = 0;
            History.Clear();
            Deferred.Clear();
            InCartResend.Clear();
            handbackAll = false;
            ImpactCtx.End();
        }

        public static void Init()
        {
            // The flag makes repeat calls do nothing, so each handler is subscribed and each
            // system registered only once.
            if (inited) return;
            inited = true;
            ImpactGates.ComputeReady();
            Bus.On(EvImpact, OnImpact);
            Auth.OwnerChanged += OnOwnerChanged;
            Auth.HostGranted += OnHostGranted;
            Safe.Disabled += OnAreaDisabled;
            Session.RoomLeft += Clear;
            Session.MasterSwitched += Clear;
            // Leaving the room, a master switch and deactivation all reset state, so queued
            // records and history are not carried into the new situation.
            Session.ActiveChanged += (bool active) => { if (!active) Clear(); };

            Runner.Register(new MainSystem());
            Runner.Register(new HandbackSystem());

            if (ImpactGates.Ready)
                Plugin.Log.LogInfo("[impact] impact forwarding ready.");
            else
                Plugin.Log.LogError("[impact] impact patches missing (game update?) - client-simulated objects will be handed back to the host.");
        }
        private static bool inited;
        /// <summary>
        /// Flushes on every peer each frame; only the host then handles resends and history
        /// pruning.
        /// </summary>
        private sealed class MainSystem : ISystem
        {
            public string Area { get { return ImpactForward.Area; } }
            public void Tick()
            {
                Flush();
                if (!PhotonNetwork.IsMasterClient) return;
                ProcessInCartResend();
                PruneHistory();
            }
            public void FixedTick() { }
            public void LateTick() { }
        }
        private sealed class HandbackSystem : ISystem
        {
            public string Area { get { return "impact.handback"; } }
            public void Tick()
            {
                ProcessHandback();
            }
            public void FixedTick() { }
            public void LateTick() { }
        }
    }
}
