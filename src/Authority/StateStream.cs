/*
 * Streams rigidbody state from each non-host owner to the other players, and drives followed
 * objects from the snapshots it receives. OwnerTick picks the owned, locally simulated objects
 * that moved or are due a keep-alive. It orders riders after their carts and packs them in batches
 * with one network-time stamp, writing each rider's state relative to its cart. Receive validates
 * each payload, turns carrier-relative state back into world space and fills per-entry snapshot
 * buffers. FollowFixed then moves kinematic followers every physics step, non-riders first.
 * OwnerTick and FollowFixed do nothing until TickClock has run once; the PhotonTransformView
 * helpers only act when InitPtvFields has succeeded.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using NetworkSync.Core;
using NetworkSync.Net;
using NetworkSync.Sync;

namespace NetworkSync.Authority
{
    // Owner → all. Rigidbody-direct:
    // owner reads rb, non-owner MovePosition/MoveRotation per
    // FixedUpdate, kinematic.
    internal static class StateStream
    {
        /// <summary>
        /// Objects per packet; a larger send set is split into several packets of at most this many
        /// entries.
        /// </summary>
        const int MaxPerPacket = 16;
        /// <summary>
        /// A sleeping, unmoved object is still resent once this many seconds have passed since its
        /// last send, so receivers keep hearing from it.
        /// </summary>
        const float KeepAliveInterval = 0.5f;
        /// <summary>
        /// Used both to flag a send as a jump (flag bit 2) when the object moved this far since its
        /// last send, and on followers to snap instead of moving.
        /// </summary>
        const float SnapDistanceSqr = 16f;   // 4 m
        /// <summary>
        /// Length of the smoothstep blend used in FollowOne.
        /// </summary>
        const float BlendSeconds = 0.2f;
        /// <summary>
        /// Starts far in the past so the first OwnerTick passes the rate check.
        /// </summary>
        static float lastSendTime = -100f;

        /// <summary>
        /// Smoothed difference between Photon network time and Unity local time; adding it to local
        /// physics time puts stamps on the shared network timeline.
        /// </summary>
        static double clockOffset;
        static bool clockInit;
        /// <summary>
        /// An object counts as awake for this many seconds after its last packet without the
        /// sleeping bit; only awake objects steer the render delay and the extrapolation counter.
        /// </summary>
        const float AwakeWindow = 0.5f;

        /// <summary>
        /// Serves as the jump threshold in TickClock (0.1 s) and as the slew rate, in seconds of
        /// delay per second, in UpdateClocks.
        /// </summary>
        const double DelaySlew = 0.1;

        /// <summary>
        /// Incremented once per FollowFixed call; marks which step a render pose belongs to and
        /// ages out unused owner clocks.
        /// </summary>
        static int followStep;

        /// <summary>
        /// Seconds a rider keeps its last recorded cart after nothing has reported it riding.
        /// </summary>
        const float RideHold = 0.6f;
        /// <summary>
        /// Received carrier-relative positions farther than 20 m from the carrier are rejected.
        /// </summary>
        const float MaxRideDistSqr = 400f;
        static readonly List<Entry> SendList = new List<Entry>(64);
        /// <summary>
        /// Send order built by OrderAndMarkRiders; these lists are reused every tick to avoid
        /// per-tick allocation.
        /// </summary>
        static readonly List<Entry> SendOrdered = new List<Entry>(64);
        static readonly List<Entry> SendCarrierOf = new List<Entry>(64);   // parallel to SendOrdered
        static readonly List<Entry> TmpRiders = new List<Entry>(32);
        static readonly List<Entry> TmpRiderCarriers = new List<Entry>(32);   // parallel to TmpRiders

        /// <summary>
        /// Per-owner render delay kept by UpdateClocks: Target is the largest delay over awake
        /// objects this step, AllMax the largest over all followed ones, and Delay the slewed
        /// value, NaN until first set.
        /// </summary>
        sealed class OwnerClock
        {
            public int Actor;
            public double Target, AllMax;
            public double Delay = double.NaN;
            public bool Seen, Active;
            public int LastStep;
        }
        static readonly List<OwnerClock> Clocks = new List<OwnerClock>(4);

        /// <summary>
        /// Keeps clockOffset near the current sample. With an offset of 10.00 and a sample of 10.05
        /// it moves 5% of the gap, to 10.0025; a sample of 10.30 is more than 0.1 away and replaces
        /// it outright.
        /// </summary>
        public static void TickClock()
        {
            double s = PhotonNetwork.Time - Time.timeAsDouble;
            if (!clockInit || Math.Abs(s - clockOffset) > DelaySlew)
            {
                clockOffset = s; clockInit = true;
            }
            else
            {
                clockOffset += (s - clockOffset) * 0.05;
            }
        }

        /// <summary>
        /// Gives the time of the latest physics state on the network timeline, used both for send
        /// stamps and for follower render time.
        /// </summary>
        static double PhysicsNow()
        {
            // Last physics tick rendered at
            // fixedTimeAsDouble + fixedDeltaTime. timeAsDouble lags it by up to one substep.
            return Time.fixedTimeAsDouble + Time.fixedDeltaTime + clockOffset;
        }

        /// <summary>
        /// Sends at most one batch per rate interval. Each entry must be owned here, simulated
        /// locally, not pending a local handoff and not hidden in an inventory; the host and
        /// single-player rooms send nothing.
        /// </summary>
        public static void OwnerTick(List<Entry> tracked, float now)
        {
            // Host never streams.
            if (PhotonNetwork.IsMasterClient || !clockInit) return;
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || room.PlayerCount <= 1) return;
            int rate = Mathf.Clamp(Cfg.StateRate.Value, 10, 60);
            // Interval at a rate of 30 is 0.0333 s; the 2 ms allowance keeps small frame-time
            // jitter from pushing each send a whole frame late.
            if (now - lastSendTime < (1f / rate) - 0.002f) return;
            int local = Session.LocalActor;
            SendList.Clear();
            for (int i = 0; i < tracked.Count; i++)
            {
                Entry e = tracked[i];
                if (e.Owner != local || e.PendingLocal || e.Role != Role.LocalSim || e.InvHidden) continue;
                PhysGrabObject p = e.Pgo;
                Rigidbody rb = e.Rb;
                if (p == null || rb == null || !p.isActiveAndEnabled) continue;
                bool sleeping = rb.IsSleeping();
                bool moved = (rb.position - e.LastSentPos).sqrMagnitude > 1e-6f;
                // Sleeping and unmoved objects are skipped unless the keep-alive interval has run
                // out since their last send.
                if (sleeping && !moved && now - e.LastSendTime < KeepAliveInterval) continue;
                SendList.Add(e);
            }
            if (SendList.Count == 0) return;
            lastSendTime = now;   // tick consumed even if every packet fails below.
            OrderAndMarkRiders(local, now);
            double stamp = PhysicsNow();   // hoisted, one value per batch
            for (int off = 0; off < SendOrdered.Count; off += MaxPerPacket)
            {
                int n = Math.Min(MaxPerPacket, SendOrdered.Count - off);
                // Two ints per object: ViewId then Epoch, which receivers match against their own
                // entry to drop stale state.
                int[] ids = new int[n * 2];
                // Per object: position (0-2), rotation xyzw (3-6), linear velocity (7-9), angular
                // velocity (10-12), in Proto.StateStride slots.
                float[] st = new float[n * Proto.StateStride];
                byte[] flags = new byte[n];
                int[] car = null;
                for (int i = 0; i < n; i++)
                {
                    Entry e = SendOrdered[off + i];
                    Entry carrier = SendCarrierOf[off + i];
                    Rigidbody rb = e.Rb;
                    Vector3 pos = rb.position;
                    Quaternion rot = rb.rotation;
                    // Kinematic bodies report zero velocity, since their rigidbody velocity does
                    // not describe their motion.
                    Vector3 vel = rb.isKinematic ? Vector3.zero : rb.linearVelocity;
                    Vector3 av = rb.isKinematic ? Vector3.zero : rb.angularVelocity;
                    byte f = 0;
                    if (rb.IsSleeping()) f |= 1;
                    // Bit 1 marks sleeping; bit 2 marks a jump, set only after a previous send and
                    // when the object moved more than 4 m since then, so receivers drop their
                    // history.
                    if (e.LastSendTime > 0f && (pos - e.LastSentPos).sqrMagnitude > SnapDistanceSqr) f |= 2;
                    e.LastSentPos = pos;
                    e.LastSendTime = now;
                    // Rider state is rewritten in the cart's local frame so receivers can place it
                    // on their own view of the cart.
                    if (carrier != null)
                    {
                        Rigidbody cb = carrier.Rb;
                        Quaternion inv = Quaternion.Inverse(cb.rotation);
                        bool physCarrier = !cb.isKinematic;
                        // A kinematic carrier is treated as still; a physics carrier contributes
                        // its velocity at the rider's point, which includes its spin.
                        Vector3 cvel = physCarrier ? cb.GetPointVelocity(pos) : Vector3.zero;
                        Vector3 cav = physCarrier ? cb.angularVelocity : Vector3.zero;
                        pos = inv * (pos - cb.position);
                        rot = AuthorityCore.Normalize(inv * rot);
                        vel = inv * (vel - cvel);
                        av = inv * (av - cav);
                        // The carrier array is allocated only when the packet holds a rider, so
                        // receivers tell the two formats apart by payload length 4 or 5.
                        if (car == null) car = new int[n];
                        car[i] = carrier.ViewId;
                        NetStats.RelOut++;
                    }
                    ids[2 * i] = e.ViewId;
                    ids[2 * i + 1] = e.Epoch;
                    int o = i * Proto.StateStride;
                    st[o + 0] = pos.x; st[o + 1] = pos.y; st[o + 2] = pos.z;
                    st[o + 3] = rot.x; st[o + 4] = rot.y; st[o + 5] = rot.z; st[o + 6] = rot.w;
                    st[o + 7] = vel.x; st[o + 8] = vel.y; st[o + 9] = vel.z;
                    st[o + 10] = av.x; st[o + 11] = av.y; st[o + 12] = av.z;
                    flags[i] = f;
                }
                Bus.StateToOthers(car != null ? new object[] { stamp, ids, st, flags, car } : new object[] { stamp, ids, st, flags });
                NetStats.StatePacketsOut++;
                NetStats.StateObjsOut += n;
            }
            SendList.Clear();
            SendOrdered.Clear();
            SendCarrierOf.Clear();
        }

        // Regroups SendList: non-riders first, then each item riding a sending cart together with that cart.
        static void OrderAndMarkRiders(int local, float now)
        {
            SendOrdered.Clear();
            SendCarrierOf.Clear();
            TmpRiders.Clear();
            TmpRiderCarriers.Clear();
            for (int i = 0; i < SendList.Count; i++)
            {
                Entry ce = SendList[i];
                PhysGrabCart cart = CartOf(ce);
                if (cart == null) continue;
                List<PhysGrabObject> items = cart.itemsInCart;
                for (int k = 0; k < items.Count; k++)
                {
                    Entry we = AuthorityCore.Find(items[k]);
                    if (we == null || we == ce || we.Pgo == null || we.Pgo.isCart) continue;
                    we.RideView = ce.ViewId; we.RideSeen = now;
                }
            }
            for (int i = 0; i < SendList.Count; i++)
            {
                Entry e = SendList[i];
                Entry carrier = null;
                if (!e.Pgo.isCart)
                {
                    PhysGrabObjectImpactDetector det = e.Pgo.impactDetector;
                    PhysGrabCart live = det != null ? det.currentCart : null;
                    if (live != null && live.physGrabObject != null)
                    {
                        Entry ce = AuthorityCore.Find(live.physGrabObject);
                        if (ce != null && ce != e) { e.RideView = ce.ViewId; e.RideSeen = now; }
                    }
                    // Rides while the last record is within RideHold; seen at 10.0, an item still
                    // rides at 10.5 and stops at 10.7.
                    if (e.RideView != 0 && now - e.RideSeen <= RideHold)
                    {
                        Entry ce = AuthorityCore.FindTracked(e.RideView);
                        if (ce != null && ce != e && Streams(ce, local)) carrier = ce;
                    }
                }
                if (carrier == null) { SendOrdered.Add(e); SendCarrierOf.Add(null); }
                else { TmpRiders.Add(e); TmpRiderCarriers.Add(carrier); }
            }
            for (int i = 0; i < TmpRiders.Count; i++)
            {
                SendOrdered.Add(TmpRiders[i]);
                SendCarrierOf.Add(TmpRiderCarriers[i]);
            }
            TmpRiders.Clear();
            TmpRiderCarriers.Clear();
        }

        /// <summary>
        /// True when this client could stream the entry as a cart: owned, locally simulated, not
        /// pending, active and a cart.
        /// </summary>
        static bool Streams(Entry ce, int local)
        {
            return ce.Owner == local && !ce.PendingLocal && ce.Role == Role.LocalSim
                && ce.Pgo != null && ce.Rb != null && ce.Pgo.isCart && ce.Pgo.isActiveAndEnabled;
        }

        /// <summary>
        /// Returns the cart component for a cart entry via its impact detector, or null for any
        /// other object.
        /// </summary>
        static PhysGrabCart CartOf(Entry e)
        {
            PhysGrabObject p = e.Pgo;
            if (p == null || !p.isCart) return null;
            PhysGrabObjectImpactDetector d = p.impactDetector;
            return d != null ? d.cart : null;
        }

        // Receive.
        public static void OnState(int sender, object data)
        {
            // Exceptions from a malformed payload are reported instead of propagating to the
            // network event handler.
            try { Receive(sender, data); }
            catch (Exception ex) { Safe.Report(Auth.Area, ex); }
        }

        static void Receive(int sender, object data)
        {
            if (!AuthorityCore.Enabled()) return;
            object[] args = data as object[];
            if (args == null || args.Length < 3) { NetStats.BadPayloads++; return; }
            double stamp;
            object d0 = args[0];
            // Stamp is accepted as double or float; any other type rejects the whole packet.
            if (d0 is double) stamp = (double)d0;
            else if (d0 is float) stamp = (float)d0;
            else { NetStats.BadPayloads++; return; }
            int[] ids = args[1] as int[];
            float[] st = args[2] as float[];
            if (ids == null || st == null) { NetStats.BadPayloads++; return; }
            byte[] flags = args.Length > 3 ? args[3] as byte[] : null;
            int[] car = null;
            // More than five elements is rejected, and a fifth element must be an int array of
            // carrier views.
            if (args.Length > 5 || (args.Length == 5 && (car = args[4] as int[]) == null))
            { NetStats.BadPayloads++; return; }
            int count = ids.Length / 2;
            // A packet must hold 1 to 64 objects with every array matching that count and a finite
            // stamp.
            if (count == 0 || count > 64 || ids.Length != count * 2 || st.Length != count * Proto.StateStride
                || (flags != null && flags.Length != count) || (car != null && car.Length != count)
                || double.IsNaN(stamp) || double.IsInfinity(stamp)) { NetStats.BadPayloads++; return; }
            // Own packets and packets from players without the mod are counted as bad and dropped.
            if (sender == Session.LocalActor || !Session.HasMod(sender)) { NetStats.BadPayloads++; return; }
            NetStats.StatePacketsIn++;
            NetStats.StateObjsIn += count;
            double recvTime = PhotonNetwork.Time;
            float now = Time.unscaledTime;
            for (int i = 0; i < count; i++)
            {
                Entry e = AuthorityCore.FindTracked(ids[2 * i]);
                // An entry must exist, be owned by the sender, match the sent epoch and not be
                // pending local ownership, or its state is stale.
                if (e == null || e.Owner != sender || e.Epoch != ids[2 * i + 1] || e.PendingLocal) { NetStats.StaleDropped++; continue; }
                int o = i * Proto.StateStride;
                // A NaN or infinite value in any field drops the object.
                bool ok = true;
                for (int k = 0; k < Proto.StateStride; k++)
                {
                    float v = st[o + k];
                    if (float.IsNaN(v) || float.IsInfinity(v)) { ok = false; break; }
                }
                if (!ok) { NetStats.BadPayloads++; continue; }
                Vector3 pv = new Vector3(st[o + 0], st[o + 1], st[o + 2]);
                Quaternion rv = new Quaternion(st[o + 3], st[o + 4], st[o + 5], st[o + 6]);
                Vector3 vel = new Vector3(st[o + 7], st[o + 8], st[o + 9]);
                Vector3 angv = new Vector3(st[o + 10], st[o + 11], st[o + 12]);
                // Accepts quaternion lengths between 0.9 and 1.1, positions within 10 km of
                // origin, and linear and angular speeds up to 1000.
                float qlen = rv.x * rv.x + rv.y * rv.y + rv.z * rv.z + rv.w * rv.w;
                if (qlen < 0.81f || qlen > 1.21f
                    || pv.sqrMagnitude > 1e8f || vel.sqrMagnitude > 1e6f || angv.sqrMagnitude > 1e6f)
                { NetStats.BadPayloads++; continue; }
                rv = AuthorityCore.Normalize(rv);
                int carView = car != null ? car[i] : 0;
                // A carrier view must be non-negative, not the object itself, and a rider must lie
                // within 20 m of it.
                if (carView < 0 || carView == e.ViewId || (carView != 0 && pv.sqrMagnitude > MaxRideDistSqr))
                { NetStats.BadPayloads++; continue; }
                Entry ce = null;
                // Keeps the carrier-relative values for the relative buffer before they are
                // converted to world space.
                Vector3 lp = pv; Vector3 lv = vel; Vector3 lav = angv; Quaternion lrv = rv;
                if (carView != 0)
                {
                    ce = AuthorityCore.FindTracked(carView);
                    if (ce == null || ce.Pgo == null || ce.Rb == null) { NetStats.StaleDropped++; continue; }
                    CarrierAt(ce, sender, stamp, out Vector3 cp, out Quaternion cr, out Vector3 cvel, out Vector3 cav);
                    pv = cp + cr * pv;
                    rv = AuthorityCore.Normalize(cr * rv);
                    // World velocity is the carrier's velocity plus its spin times the rider's
                    // offset from the carrier's world center of mass, plus the rotated relative
                    // velocity.
                    vel = cvel + Vector3.Cross(cav, pv - (cp + cr * ce.Rb.centerOfMass)) + cr * vel;
                    angv = cav + cr * angv;
                    if (!AuthorityCore.Finite(pv) || !AuthorityCore.Finite(vel) || !AuthorityCore.Finite(angv)) { NetStats.BadPayloads++; continue; }
                }
                SnapshotBuffer buf = e.Buffer ?? (e.Buffer = new SnapshotBuffer());
                // A stamp more than 5 s older than the newest buffered one means the owner's
                // timeline moved back, so history is dropped rather than mixed.
                if (buf.Count > 0 && stamp < buf.NewestTime - 5.0) { buf.Clear(); e.RelBuffer?.Clear(); }
                // One-shot discontinuity flag.
                if (flags != null && (flags[i] & 2) != 0) { buf.Clear(); e.RelBuffer?.Clear(); e.SnapPending = true; }
                // The world-space snapshot is stored even for riders, so FollowOne can fall back
                // to it when the relative path cannot draw.
                buf.Add(new Snapshot { Time = stamp, Pos = pv, Rot = rv, Vel = vel, AngVel = angv }, recvTime);
                if (carView != 0)
                {
                    SnapshotBuffer relBuf = e.RelBuffer ?? (e.RelBuffer = new SnapshotBuffer());
                    // A change of carrier empties the relative buffer, since its snapshots are in
                    // the old carrier's frame.
                    if (e.RelCarrier != carView) { relBuf.Clear(); e.RelCarrier = carView; }
                    relBuf.Add(new Snapshot { Time = stamp, Pos = lp, Rot = lrv, Vel = lv, AngVel = lav }, recvTime);
                    NetStats.RelIn++;
                }
                else if (e.RelCarrier != 0) { e.RelBuffer?.Clear(); e.RelCarrier = 0; }
                e.LastHeard = now;
                // Only packets without the sleeping bit refresh the awake time.
                if (flags == null || (flags[i] & 1) == 0) e.LastAwakeHeard = now;
                e.LastVel = vel; e.LastAngVel = angv;
            }
        }

        // Carrier pose at the stamp: sampled from its buffer if it follows the sender, else its rigidbody.
        static void CarrierAt(Entry ce, int sender, double stamp, out Vector3 p, out Quaternion r, out Vector3 v, out Vector3 w)
        {
            // Samples the carrier's own buffer when it follows the same sender, since the stamps
            // then share one timeline; otherwise, or if sampling fails, the live rigidbody is
            // used, with last received velocities when kinematic.
            SnapshotBuffer cb = ce.Buffer;
            if (ce.Role == Role.Follow && ce.Owner == sender && cb != null && cb.Count > 0
                && cb.Sample(stamp, out p, out r, out v, out w)) return;
            Rigidbody rb = ce.Rb;
            p = rb.position; r = rb.rotation;
            bool phys = !rb.isKinematic;
            v = phys ? rb.linearVelocity : ce.LastVel;
            w = phys ? rb.angularVelocity : ce.LastAngVel;
        }
        /// <summary>
        /// Runs per physics step. Pass 0 moves non-riders, pass 1 riders, so a rider's carrier has
        /// usually stored this step's render pose first. Each entry's failure is reported without
        /// stopping the others.
        /// </summary>
        public static void FollowFixed(List<Entry> tracked)
        {
            if (!clockInit) return;
            double min = Math.Max(0.0, Cfg.InterpBackTimeMin.Value);
            double max = Math.Max(min, Cfg.InterpBackTimeMax.Value);
            bool smooth = Cfg.SmoothRemote.Value;
            double now = PhysicsNow();
            float fnow = Time.fixedTime;
            followStep++;
            if (smooth) UpdateClocks(tracked, min, max);
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < tracked.Count; i++)
                {
                    Entry e = tracked[i];
                    if (e.Role != Role.Follow) continue;
                    bool rider = e.RelCarrier != 0 && e.RelBuffer != null && e.RelBuffer.Count > 0;
                    if ((pass == 1) != rider) continue;
                    try { FollowOne(e, rider, smooth, now, fnow, min, max); }
                    catch (Exception ex) { Safe.Report(Auth.Area, ex); }
                }
            }
        }

        /// <summary>
        /// Forces the follower kinematic, picks a render time, and draws from the relative buffer
        /// on the carrier when possible, else from the world buffer. Large gaps snap; otherwise the
        /// body is moved with optional blending and the result is stored for riders.
        /// </summary>
        static void FollowOne(Entry e, bool rider, bool smooth, double now, float fnow, double min, double max)
        {
            PhysGrabObject p = e.Pgo;
            Rigidbody rb = e.Rb;
            if (p == null || rb == null || !p.isActiveAndEnabled) return;
            if (!rb.isKinematic)
            {
                // The collision mode is set to Discrete before the body is made kinematic.
                if (rb.collisionDetectionMode != CollisionDetectionMode.Discrete) rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
                rb.isKinematic = true;
            }
            SnapshotBuffer buf = e.Buffer;
            if (buf == null || buf.Count == 0) return;
            // With smoothing, render time trails now by the owner's shared delay; without it, the
            // newest snapshot is shown.
            double tRender = smooth ? now - OwnerDelay(e.Owner, buf, min, max) : buf.NewestTime;
            bool relDrawn = false;
            Vector3 wp = default, wvel = default;
            Quaternion wrot = Quaternion.identity;
            if (rider)
            {
                SnapshotBuffer rel = e.RelBuffer;
                double tr = smooth ? tRender : rel.NewestTime;
                if (tr >= rel.OldestTime && CarrierRenderPose(e.RelCarrier, out Vector3 carP, out Quaternion carR,
                    out Vector3 carV, out Vector3 carW, out Vector3 carCom) && rel.SampleHold(tr, out Vector3 lp, out Quaternion lrt, out Vector3 lv, out bool held))
                {
                    if (held) NetStats.RelHeld++;
                    // On the first relative step of a blend, the current pose is captured in the
                    // carrier's frame so the blend start moves with the cart.
                    if (e.BlendActive && !e.SnapPending)
                    {
                        if (!e.BlendLocal)
                        {
                            Quaternion inv = Quaternion.Inverse(carR);
                            e.BlendPos = inv * (rb.position - carP); e.BlendRot = AuthorityCore.Normalize(inv * rb.rotation);
                            e.BlendLocal = true; e.BlendStart = fnow;
                        }
                        // Smoothstep weight: bt 0.25 gives 0.156, bt 0.5 gives 0.5, and bt 1 ends
                        // the blend.
                        float bt = (fnow - e.BlendStart) / BlendSeconds;
                        if (bt >= 1f) e.BlendActive = false;
                        else { float s = bt * bt * (3f - 2f * bt); lp = Vector3.Lerp(e.BlendPos, lp, s); lrt = Quaternion.Slerp(e.BlendRot, lrt, s); }
                    }
                    wp = carP + carR * lp;
                    wrot = AuthorityCore.Normalize(carR * lrt);
                    wvel = carV + Vector3.Cross(carW, wp - carCom) + carR * lv;
                    relDrawn = AuthorityCore.Finite(wp);
                }
            }
            if (!relDrawn)
            {
                // Counts extrapolation only when render time is past the newest snapshot and the
                // owner is still sending awake state.
                if (tRender > buf.NewestTime && Time.unscaledTime - e.LastAwakeHeard <= AwakeWindow) NetStats.FollowExtrap++;
                if (!buf.Sample(tRender, out wp, out wrot, out wvel)) return;
                if (!AuthorityCore.Finite(wp)) return;
                // A blend captured in carrier space cannot apply to a world-space pose, so it is
                // cancelled.
                if (e.BlendActive && e.BlendLocal) e.BlendActive = false;
            }
            // A pending snap or a gap over 4 m teleports the body and its transform instead of
            // moving through the distance.
            if (e.SnapPending || (wp - rb.position).sqrMagnitude > SnapDistanceSqr)
            {
                rb.position = wp; rb.rotation = wrot;
                p.transform.SetPositionAndRotation(wp, wrot);
                e.SnapPending = false; e.BlendActive = false; NetStats.Snaps++;
            }
            else
            {
                if (!relDrawn && e.BlendActive)
                {
                    // A negative start time means the blend has not begun; it starts on this step.
                    if (e.BlendStart < 0f) e.BlendStart = fnow;
                    float bt = (fnow - e.BlendStart) / BlendSeconds;
                    if (bt >= 1f) e.BlendActive = false;
                    else { float s = bt * bt * (3f - 2f * bt); wp = Vector3.Lerp(e.BlendPos, wp, s); wrot = Quaternion.Slerp(e.BlendRot, wrot, s); }
                }
                // Moving the kinematic body with MovePosition and MoveRotation lets physics treat
                // it as moving between steps.
                rb.MovePosition(wp);
                rb.MoveRotation(wrot);
            }
            // Same-tick carriers read what was just displayed, not last step's.
            e.RenderStep = followStep; e.RenderPos = wp; e.RenderRot = wrot; e.RenderVel = wvel;
            if (relDrawn) NetStats.RelDrawn++;
            // The displayed linear velocity and the last received angular velocity are handed to
            // the grab object.
            p.rbVelocity = wvel;
            p.rbAngularVelocity = e.LastAngVel;
        }
        // This-step display pose if the carrier has run; else its rigidbody.
        static bool CarrierRenderPose(int view, out Vector3 p, out Quaternion r, out Vector3 v, out Vector3 w, out Vector3 com)
        {
            p = default; r = Quaternion.identity; v = default; w = default; com = default;
            Entry ce = AuthorityCore.FindTracked(view);
            Rigidbody rb = ce != null ? ce.Rb : null;
            if (rb == null || ce.Pgo == null) return false;
            if (ce.RenderStep == followStep && ce.Role == Role.Follow) { p = ce.RenderPos; r = ce.RenderRot; v = ce.RenderVel; w = ce.LastAngVel; }
            else
            {
                p = rb.position; r = rb.rotation;
                bool phys = !rb.isKinematic;
                v = phys ? rb.linearVelocity : ce.LastVel;
                w = phys ? rb.angularVelocity : ce.LastAngVel;
            }
            // World-space center of mass, used to compute rider velocity from the carrier's spin.
            com = p + r * rb.centerOfMass;
            return AuthorityCore.Finite(p);
        }

        // One render delay per owner: the largest over its followed objects,
        // slewed toward the largest over its awake ones.
        static void UpdateClocks(List<Entry> tracked, double min, double max)
        {
            for (int i = 0; i < Clocks.Count; i++)
            { OwnerClock c = Clocks[i]; c.Seen = c.Active = false; c.Target = c.AllMax = 0.0; }
            float now = Time.unscaledTime;
            for (int i = 0; i < tracked.Count; i++)
            {
                Entry e = tracked[i];
                if (e.Role != Role.Follow || e.Buffer == null || e.Buffer.Count == 0) continue;
                OwnerClock c = Clock(e.Owner, true);
                double d = e.Buffer.RenderDelay(min, max);
                if (!c.Seen || d > c.AllMax) c.AllMax = d;
                c.Seen = true;
                if (now - e.LastAwakeHeard > AwakeWindow) continue;
                if (!c.Active || d > c.Target) c.Target = d;
                c.Active = true;
            }
            // With a 0.02 s physics step the delay may move at most 0.002 s per step.
            double slew = DelaySlew * Time.fixedDeltaTime;
            double maxOut = 0.0;
            for (int i = Clocks.Count - 1; i >= 0; i--)
            {
                OwnerClock c = Clocks[i];
                // An unseen clock keeps its delay; it is dropped after 1000 steps.
                if (!c.Seen) { if (followStep - c.LastStep > 1000) Clocks.RemoveAt(i); continue; }
                c.LastStep = followStep;
                // A new clock starts at its awake target, or at the overall maximum when nothing
                // is awake.
                if (double.IsNaN(c.Delay)) c.Delay = c.Active ? c.Target : c.AllMax;
                else if (c.Active)
                {
                    double err = c.Target - c.Delay;
                    // Target 0.15 with delay 0.10 moves the delay to 0.102; a gap under the limit
                    // is closed at once.
                    c.Delay += err > slew ? slew : err < -slew ? -slew : err;
                }
                // The reported delay is the largest among owners with awake objects, in
                // milliseconds.
                if (c.Active && c.Delay > maxOut) maxOut = c.Delay;
            }
            NetStats.RenderDelayMs = (float)(maxOut * 1000.0);
        }

        /// <summary>
        /// Linear lookup by actor; with create set, a missing clock is added and stamped with the
        /// current step.
        /// </summary>
        static OwnerClock Clock(int actor, bool create)
        {
            for (int i = 0; i < Clocks.Count; i++) if (Clocks[i].Actor == actor) return Clocks[i];
            if (!create) return null;
            OwnerClock c = new OwnerClock { Actor = actor, LastStep = followStep };
            Clocks.Add(c);
            return c;
        }

        /// <summary>
        /// Falls back to the buffer's own delay until the owner's clock exists, was seen this step
        /// and holds a value.
        /// </summary>
        static double OwnerDelay(int owner, SnapshotBuffer buf, double min, double max)
        {
            OwnerClock c = Clock(owner, false);
            if (c == null || !c.Seen || double.IsNaN(c.Delay)) return buf.RenderDelay(min, max);
            return c.Delay;
        }

        /// <summary>
        /// Accessors for private fields of PhotonTransformView, filled by InitPtvFields.
        /// </summary>
        static AccessTools.FieldRef<PhotonTransformView, Vector3> fNetPos, fSmoothPos, fRecvPos, fPrevPos;
        static AccessTools.FieldRef<PhotonTransformView, Quaternion> fNetRot, fSmoothRot, fRecvRot, fPrevRot;
        static AccessTools.FieldRef<PhotonTransformView, float> fDistance, fAngle;
        static AccessTools.FieldRef<PhotonTransformView, float> fThrottleDisable, fExtrapolate, fKinForced;
        static AccessTools.FieldRef<PhotonTransformView, bool> fSleeping, fTeleport;
        static AccessTools.FieldRef<PhotonTransformView, byte[]> fLastRecv;

        public static bool PtvFieldsOk { get; private set; }

        /// <summary>
        /// Binds every accessor; a missing field stops setup, logs an error and leaves PtvFieldsOk
        /// false, after which every helper below returns without acting.
        /// </summary>
        public static bool InitPtvFields()
        {
            try
            {
                fNetPos = Ref<Vector3>("m_NetworkPosition"); fSmoothPos = Ref<Vector3>("smoothedPosition");
                fRecvPos = Ref<Vector3>("receivedPosition"); fPrevPos = Ref<Vector3>("prevPosition");
                fNetRot = Ref<Quaternion>("m_NetworkRotation"); fSmoothRot = Ref<Quaternion>("smoothedRotation");
                fRecvRot = Ref<Quaternion>("receivedRotation"); fPrevRot = Ref<Quaternion>("prevRotation");
                fDistance = Ref<float>("m_Distance"); fAngle = Ref<float>("m_Angle");
                fThrottleDisable = Ref<float>("throttleDisableTimer");
                fExtrapolate = Ref<float>("overrideExtrapolateTimer");
                fKinForced = Ref<float>("kinematicClientForcedTimer");
                fSleeping = Ref<bool>("isSleeping"); fTeleport = Ref<bool>("teleport");
                fLastRecv = Ref<byte[]>("lastReceiveData");
                PtvFieldsOk = true;
            }
            catch (Exception ex)
            {
                PtvFieldsOk = false; Plugin.Log.LogError("[auth] PhotonTransformView layout changed: " + ex.Message);
            }
            return PtvFieldsOk;
        }

        /// <summary>
        /// Throws when the field does not exist, so InitPtvFields fails as a whole rather than
        /// leaving a null accessor.
        /// </summary>
        static HarmonyLib.AccessTools.FieldRef<PhotonTransformView, T> Ref<T>(string name)
        {
            if (AccessTools.Field(typeof(PhotonTransformView), name) == null)
                throw new MissingFieldException("PhotonTransformView", name);
            return AccessTools.FieldRefAccess<PhotonTransformView, T>(name)
                ?? throw new MissingFieldException("PhotonTransformView", name);
        }

        public static bool PtvSleeping(PhotonTransformView p) =>
            PtvFieldsOk && fSleeping(p);

        /// <summary>
        /// Counts down three timers by the frame time; only the kinematic timer is clamped at zero.
        /// </summary>
        public static void TickPtvTimers(PhotonTransformView p)
        {
            if (!PtvFieldsOk) return;
            float dt = Time.deltaTime;
            ref float a = ref fThrottleDisable(p); if (a > 0f) a -= dt;
            ref float b = ref fExtrapolate(p); if (b > 0f) b -= dt;
            ref float c = ref fKinForced(p); if (c > 0f) c = Mathf.Max(0f, c - dt);
        }

        /// <summary>
        /// Clears the teleport flag and last received data, then replays the held master packet
        /// through OnPhotonSerializeView, unless the entry still ignores the default sync.
        /// </summary>
        public static void ReturnToHostTruth(Entry e)
        {
            PhotonTransformView p = e.Ptv;
            if (!PtvFieldsOk || p == null) return;
            fTeleport(p) = false;
            fLastRecv(p) = null;
            byte[] held = e.IgnoredPacket;
            // The held packet is taken before replay, so it is used at most once even if replaying
            // throws.
            e.IgnoredPacket = null;
            Player master = PhotonNetwork.MasterClient;
            if (held == null || master == null || AuthorityCore.IgnoresVanilla(e)) return;
            try
            {
                // A reading PhotonStream makes the view treat the held bytes as an incoming update
                // from the master client.
                p.OnPhotonSerializeView(new PhotonStream(false, new object[] { held }),
                    new PhotonMessageInfo(master, e.IgnoredPacketTs, p.photonView));
            }
            catch (Exception ex) { Safe.Report(Auth.Area, ex); }
        }

        /// <summary>
        /// Sets the smoothed pose and recomputes distance and angle to the network target from that
        /// pose.
        /// </summary>
        public static void SeedSmoothed(Entry e, Vector3 pos, Quaternion rot)
        {
            PhotonTransformView p = e.Ptv;
            if (!PtvFieldsOk || p == null) return;
            fSmoothPos(p) = pos;
            fSmoothRot(p) = rot;
            fDistance(p) = Vector3.Distance(pos, fNetPos(p));
            fAngle(p) = Quaternion.Angle(rot, fNetRot(p));
        }

        /// <summary>
        /// Sets network, smoothed, received and previous pose to one value with zero distance and
        /// angle, so the view starts with nothing to interpolate; sleeping zeroes the received
        /// velocities.
        /// </summary>
        public static void SeedPtv(Entry e, Vector3 pos, Quaternion rot, Vector3 vel, Vector3 angVel, bool sleeping)
        {
            PhotonTransformView p = e.Ptv;
            if (!PtvFieldsOk || p == null) return;
            fNetPos(p) = pos;
            fSmoothPos(p) = pos; fRecvPos(p) = pos; fPrevPos(p) = pos;
            fNetRot(p) = rot;
            fSmoothRot(p) = rot; fRecvRot(p) = rot; fPrevRot(p) = rot;
            fDistance(p) = 0f;
            fAngle(p) = 0f;
            fSleeping(p) = sleeping;
            fTeleport(p) = false;
            fLastRecv(p) = null;
            p.receivedVelocity = sleeping ? Vector3.zero : vel;
            p.receivedAngularVelocity = sleeping ? Vector3.zero : angVel;
        }
    }
}
