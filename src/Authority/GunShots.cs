/*
 * Predicts one-shot gun fire and laser aim on a non-host owner, and checks and replays those
 * predictions on the host of a Photon room. On the shooter, OnLocalToggle raycasts each bullet,
 * sends the results to the host, and plays ShootRPC and ShootBulletRPC at once with the predicting
 * flag set. It also records per-gun counts so that ConsumeShootEcho and ConsumeBulletEcho can
 * swallow the matching RPCs the host sends back later. On the host, OnShotMsg checks the message
 * shape and the sender's ownership and stores one Result per gun. HostShootBegin takes and
 * validates that Result, HostBullet hands out its ends one call at a time, and HostShootEnd clears
 * it, so these three calls must bracket one shot. Laser aim follows the same split through
 * LaserAimTick, OnAimMsg and HostLaser, and Clear empties all the shared state when the room, the
 * master or the active flag changes.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using NetworkSync.Core;
using NetworkSync.Net;
using NetworkSync.Patches;

namespace NetworkSync.Authority
{
    internal static class GunShots
    {
        /// <summary>
        /// Key passed to Safe, both to switch this feature off (checked by Ready) and to tag the
        /// errors sent through Report.
        /// </summary>
        public const string Area = "guns.shot";

        /// <summary>
        /// The sender clamps to this cap and the host rejects anything above it, which bounds a
        /// shot message at 3+2*32=67 ints and 6+6*32=198 floats.
        /// </summary>
        private const int MaxBullets = 32;
        /// <summary>
        /// A stored Result older than this, in seconds, when HostShootBegin validates it is
        /// rejected with "result too old".
        /// </summary>
        private const float ResultMaxAge = 1f;
        private const float MaxOriginError = 4f;    // vs the host's own muzzle, metres
        /// <summary>
        /// Largest distance, in metres, that an anchored impact may move when the host re-resolves
        /// it against the anchor object.
        /// </summary>
        private const float MaxAnchorShift = 3f;
        private const float RangeSlack = 1f;
        /// <summary>
        /// Degrees added to half the gun's spread. For example, a spread of 10 gives an allowed
        /// angle of 5+3=8 degrees.
        /// </summary>
        private const float SpreadSlackDeg = 3f;

        /// <summary>
        /// Diagnostic counters. Only this class increments them, and Clear sets them back to zero.
        /// </summary>
        public static int Predicted;
        public static int Sent;
        public static int EchoSkipped;
        public static int Applied;
        public static int Rejected;
        public static int AimUsed;

        public static bool Ready
        {
            get { return GunPatches.ShotReady && !Safe.IsDisabled(Area); }
        }

        private static bool MasterServesShots()
        {
            // Clients predict only while the host's bits carry FeatGunShots. Otherwise every shot
            // goes the normal way.
            return (SpecialItems.MasterBits() & Proto.FeatGunShots) != 0;
        }

        // ------------------------------------------------ shooter: predict

        // Per gun: when we last mirrored a shot, and how many of its echoes are still to come.
        private sealed class Pred
        {
            public int ShootLeft;               // shootable echoes still to eat
            public int BulletsLeft;             // bullet echoes still to eat
            /// <summary>
            /// Set after each prediction. It blocks the next shot until OnStateSet sees the gun
            /// leave Idle, OnDryFire resets it, or the timeout in OnLocalToggle passes.
            /// </summary>
            public bool AwaitReload;
            /// <summary>
            /// Starts at -100 so the first timing checks treat the gun as having fired long ago.
            /// </summary>
            public float Time = -100f;
            public float CooldownUntil = -100f;
        }

        /// <summary>
        /// Keyed by the gun's PhotonView ID. Entries are only removed by Clear, so after a first
        /// shot Preds.Count stays nonzero.
        /// </summary>
        private static readonly Dictionary<int, Pred> Preds = new Dictionary<int, Pred>();
        /// <summary>
        /// Last send time per gun view ID. It throttles LaserAimTick to one aim per AimInterval.
        /// </summary>
        private static readonly Dictionary<int, float> AimSentAt = new Dictionary<int, float>();

        /// <summary>
        /// True only while OnLocalToggle replays its own shot. The echo consumers return false
        /// during that replay so the local calls are not counted as echoes.
        /// </summary>
        public static bool Predicting
        {
            get { return predicting; }
        }

        private static bool predicting;

        /// <summary>
        /// Returns the authority entry only when this machine is a non-host multiplayer client with
        /// authority on, the gun feature live and the host advertising FeatGunShots. The entry must
        /// also be a Gun owned by the local actor. A null result means the caller falls back to
        /// normal handling.
        /// </summary>
        private static Entry OwnedGun(ItemGun gun)
        {
            if (gun == null) { return null; }
            if (PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer() || !Auth.Enabled) { return null; }
            if (AuthorityCore.Broken) { return null; }
            if (!Ready) { return null; }
            if (!SpecialItems.FeatureLive(EligKind.Gun)) { return null; }
            if (!MasterServesShots()) { return null; }
            Entry e = AuthorityCore.Find(gun.physGrabObject);
            if (e == null || e.Kind != EligKind.Gun) { return null; }
            if (e.Owner != Session.LocalActor) { return null; }   // borrowed / returning / unclaimed: the host decides
            return e;
        }

        public static void OnLocalToggle(ItemToggle toggle, int player)
        {
            // Acts only for the local player's own toggle.
            if (toggle == null || player < 0 || player != SemiFunc.PhotonViewIDPlayerAvatarLocal()) { return; }
            ItemGun gun = toggle.GetComponent<ItemGun>();
            if (gun == null) { return; }
            // Revolvers, and guns missing the one-shot flag, muzzle, bullet prefab, battery or
            // view, stay on the normal path.
            if (gun.itemGunRevolver) { return; }
            if (!gun.hasOneShot || gun.gunMuzzle == null || gun.bulletPrefab == null
                || gun.itemBattery == null || gun.photonView == null) { return; }

            Entry e = OwnedGun(gun);
            if (e == null) { return; }
            PhysGrabObject phys = gun.physGrabObject;
            if (phys == null || !phys.grabbedLocal || phys.dead) { return; }
            // Predicts only from Idle and only with battery charge left.
            if (gun.stateCurrent != ItemGun.State.Idle || gun.itemBattery.batteryLifeInt <= 0) { return; }

            float now = Time.unscaledTime;
            Pred pred;
            Preds.TryGetValue(e.ViewId, out pred);
            if (pred != null)
            {
                if (now < pred.CooldownUntil) { return; }   // rapid-fire packs fire every frame once ready
                // While a predicted shot has not yet been seen leaving Idle, waits at least max(1,
                // shootCooldown+0.5) seconds. For example, a shootCooldown of 2 gives 2.5 s.
                if (pred.AwaitReload && now - pred.Time < Mathf.Max(1f, gun.shootCooldown + 0.5f)) { return; }
            }

            // For example, a numberOfBullets of 0 becomes 1 and a value of 50 becomes 32.
            int n = Mathf.Clamp(gun.numberOfBullets, 1, MaxBullets);
            Vector3 muzzlePos = gun.gunMuzzle.position;
            Vector3 fwd = gun.gunMuzzle.forward;   // un-jittered, so our predicted bullets land where our gun looks
            float range = gun.gunRange;
            // Bullets stop on vision obstructions and on the Enemy layer. The laser trace in
            // HostLaser uses only the obstruction mask.
            int mask = SemiFunc.LayerMaskGetVisionObstruct() + LayerMask.GetMask("Enemy");

            Vector3[] ends = new Vector3[n];
            bool[] haveEnd = new bool[n];
            bool[] surfaceEnd = new bool[n];

            // Wire layout: ints hold viewId, epoch and n, then flags and anchor for each bullet.
            // Floats hold origin xyz and forward xyz, then end xyz and anchor-local xyz for each
            // bullet. For n=2 that gives 7 ints and 18 floats, exactly the sizes OnShotMsg
            // demands.
            int[] ints = new int[3 + 2 * n];
            float[] floats = new float[6 + 6 * n];
            ints[0] = e.ViewId;
            ints[1] = e.Epoch;
            ints[2] = n;
            Put(floats, 0, muzzlePos);
            Put(floats, 3, fwd);

            for (int b = 0; b < n; b++)
            {
                Vector3 dir = fwd;
                // Tilts the aim by a random angle up to half the spread about a random
                // perpendicular axis, then rolls the result a random amount around the aim.
                if (gun.gunRandomSpread > 0f)
                {
                    float ang = UnityEngine.Random.Range(0f, gun.gunRandomSpread / 2f);
                    float rot = UnityEngine.Random.Range(0f, 360f);
                    Vector3 axis = Vector3.Cross(dir, UnityEngine.Random.onUnitSphere).normalized;
                    dir = (Quaternion.AngleAxis(rot, dir) * Quaternion.AngleAxis(ang, axis) * dir).normalized;
                }

                // Flag bits: 1 means shootable, 2 means it hit a surface, and 4 means it is
                // anchored to another networked object.
                int flags = 1;            // shootable
                int anchor = 0;
                Vector3 anchorPt = Vector3.zero;

                Vector3 end;
                RaycastHit hit;
                if (Physics.Raycast(muzzlePos, dir, out hit, range, mask))
                {
                    end = hit.point;
                    flags |= 2;
                    surfaceEnd[b] = true;
                    PhotonView pv = hit.collider != null
                        ? hit.collider.GetComponentInParent<PhotonView>() : null;
                    // Anchors only to a view other than the gun itself. The point is stored in
                    // that object's local space so the host can place it where the object is now.
                    if (pv != null && pv.ViewID != 0 && pv.ViewID != e.ViewId)
                    {
                        anchor = pv.ViewID;
                        anchorPt = pv.transform.InverseTransformPoint(end);
                        flags |= 4;
                    }
                }
                else
                {
                    // A miss ends along the unspread forward at full range, which is the same
                    // point HostBullet computes for bullets without flag 2.
                    end = muzzlePos + fwd * range;
                }

                ends[b] = end;
                haveEnd[b] = true;

                ints[3 + 2 * b] = flags;
                ints[4 + 2 * b] = anchor;
                Put(floats, 6 + 6 * b, end);
                Put(floats, 9 + 6 * b, anchorPt);
            }

            // Sent before the local replay, on the reliable path.
            Bus.ToMaster(Proto.EvGunShot, new object[] { ints, floats });
            Sent++;

            // Expects one shoot echo and n bullet echoes from the host for this shot.
            if (pred == null) { pred = Preds[e.ViewId] = new Pred(); }
            pred.Time = now;
            pred.ShootLeft = 1;
            pred.BulletsLeft = n;
            // Keeps a cooldown of at least 0.1 s even when shootCooldown is zero.
            pred.CooldownUntil = now + Mathf.Max(0.1f, gun.shootCooldown);
            pred.AwaitReload = true;

            // Play it on OUR clock, then consume the echoes our own RPCs bounce back.
            PhotonMessageInfo info = new PhotonMessageInfo(
                PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, gun.photonView);
            // Passes the avatar's view ID, not the actor number, or -1 when there is no avatar.
            PlayerAvatar self = PlayerAvatar.instance;
            int actorId = self != null && self.photonView != null ? self.photonView.ViewID : -1;

            // The finally block clears the flag even if an RPC throws, so later echoes are not
            // wrongly passed through.
            predicting = true;
            try
            {
                gun.ShootRPC(info);
                for (int i = 0; i < n; i++) { gun.ShootBulletRPC(ends[i], haveEnd[i], actorId, surfaceEnd[i], info); }
            }
            finally
            {
                predicting = false;
            }
            Predicted++;
            Verbose("predicted shot " + phys.name + " (" + e.ViewId + ") bullets " + n);
        }

        /// <summary>
        /// Returns true when the caller should skip a host-sent ShootRPC because it matches a
        /// predicted shot, and uses up that one expected echo.
        /// </summary>
        public static bool ConsumeShootEcho(ItemGun gun, PhotonMessageInfo info)
        {
            if (predicting) { return false; }
            if (Preds.Count == 0) { return false; }        // the overwhelming common case: nobody's shooting
            // Only RPCs sent by the host count as echoes, and only on clients.
            if (!IsFromMaster(info)) { return false; }
            if (PhotonNetwork.IsMasterClient) { return false; }
            Pred pred = PredOf(gun);
            if (pred == null || pred.ShootLeft <= 0) { return false; }
            pred.ShootLeft--;
            EchoSkipped++;
            return true;
        }

        /// <summary>
        /// For example, with n=3, once the shoot echo has cleared ShootLeft the next three bullet
        /// echoes are eaten and a fourth passes through.
        /// </summary>
        public static bool ConsumeBulletEcho(ItemGun gun, PhotonMessageInfo info)
        {
            if (predicting) { return false; }
            if (Preds.Count == 0) { return false; }
            if (!IsFromMaster(info)) { return false; }
            if (PhotonNetwork.IsMasterClient) { return false; }
            Pred pred = PredOf(gun);
            // ShootRPC always precedes its own bullets, so bullets arriving before
            // our shoot echo are not ours to eat.
            if (pred == null || pred.BulletsLeft <= 0 || pred.ShootLeft > 0) { return false; }
            pred.BulletsLeft--;
            return true;
        }

        public static void OnDryFire(ItemGun gun)
        {
            // No RPCs fired at all: without this every clip would swallow one real shot.
            Pred pred = Preds.Count == 0 ? null : PredOf(gun);
            if (pred == null) { return; }
            // Also clears AwaitReload and the cooldown so the next trigger pull is not blocked.
            pred.ShootLeft = 0;
            pred.BulletsLeft = 0;
            pred.AwaitReload = false;
            pred.CooldownUntil = -100f;
        }

        public static void OnStateSet(ItemGun gun)
        {
            if (Preds.Count == 0) { return; }
            // Once the gun leaves idle the shot has been accounted for, so it is safe to shoot again.
            if (gun == null || gun.stateCurrent == ItemGun.State.Idle) { return; }
            Pred pred = PredOf(gun);
            if (pred != null) { pred.AwaitReload = false; }
        }

        /// <summary>
        /// Looks up the prediction for the gun's view. Once it is older than PredictMaxAge, it
        /// zeroes the echo counts and AwaitReload but keeps the entry and CooldownUntil, so a stale
        /// count cannot swallow a later real shot.
        /// </summary>
        private static Pred PredOf(ItemGun gun)
        {
            PhotonView pv = gun != null ? gun.photonView : null;
            Pred pred;
            if (pv == null || !Preds.TryGetValue(pv.ViewID, out pred)) { return null; }
            if (Time.unscaledTime - pred.Time > PredictMaxAge)
            {
                pred.ShootLeft = 0;            // anything older than this is not coming back
                pred.BulletsLeft = 0;
                pred.AwaitReload = false;
            }
            return pred;
        }

        /// <summary>
        /// Seconds after a prediction that its echoes are still expected.
        /// </summary>
        private const float PredictMaxAge = 1.2f;

        private static bool IsFromMaster(PhotonMessageInfo info)
        {
            return info.Sender != null && info.Sender.IsMasterClient;
        }

        // ------------------------------------------------ shooter: laser aim

        private const float AimInterval = 0.05f;   // one aim per muzzle, at most

        /// <summary>
        /// Sends at most one aim per gun every 0.05 s, about 20 per second, tagged with the entry's
        /// epoch so the host can match ownership.
        /// </summary>
        public static void LaserAimTick(ItemGunLaser laser)
        {
            if (laser == null || laser.muzzleTransform == null) { return; }
            Entry e = OwnedGun(laser.itemGun);
            if (e == null) { return; }
            if (!GunPatches.LaserReady) { return; }
            float now = Time.unscaledTime;
            float last;
            if (AimSentAt.TryGetValue(e.ViewId, out last) && now - last < AimInterval) { return; }
            AimSentAt[e.ViewId] = now;
            Transform aimMuzzle = laser.muzzleTransform;
            Vector3 o = aimMuzzle.position;
            Vector3 f = aimMuzzle.forward;
            // Unreliable delivery: a lost packet only delays the aim, and the host stops using an
            // aim after AimMaxAge anyway.
            Bus.ToMasterUnreliable(Proto.EvGunAim, new object[]
            {
                new int[] { e.ViewId, e.Epoch },
                new float[] { o.x, o.y, o.z, f.x, f.y, f.z },
            });
        }

        // ------------------------------------------------ host: serve

        private sealed class Result
        {
            public int ViewId;
            public int Actor;
            public int Epoch;
            public int N;
            /// <summary>
            /// The host's receive time, checked against ResultMaxAge.
            /// </summary>
            public float Time;
            public Vector3 Origin;
            public Vector3 Fwd;
            public Vector3[] End;
            /// <summary>
            /// Anchor-local impact points, used only when flag 4 is set.
            /// </summary>
            public Vector3[] Local;
            public int[] Flags;
            public int[] Anchor;
        }

        /// <summary>
        /// One pending shot per gun view ID. A newer message overwrites an older one that was never
        /// played.
        /// </summary>
        private static readonly Dictionary<int, Result> Results = new Dictionary<int, Result>();
        /// <summary>
        /// The Result being played between HostShootBegin and HostShootEnd, and the index of the
        /// next bullet HostBullet hands out.
        /// </summary>
        private static Result active;
        private static int activeIndex;

        /// <summary>
        /// True only on the master with authority on, the core healthy, the feature ready and gun
        /// serving ready.
        /// </summary>
        private static bool HostServes
        {
            get
            {
                return PhotonNetwork.IsMasterClient && Auth.Enabled && !AuthorityCore.Broken
                    && Ready && SpecialItems.ServeReady(EligKind.Gun);
            }
        }

        private static void OnShotMsg(int sender, object data)
        {
            if (!HostServes) { return; }
            if (sender == Session.MasterActor) { return; }   // the host's own sends bounce back

            object[] parts = data as object[];
            int[] ii = parts != null && parts.Length >= 2 ? parts[0] as int[] : null;
            float[] ff = parts != null && parts.Length >= 2 ? parts[1] as float[] : null;
            // Malformed payloads are counted as rejected without a log line.
            if (ii == null || ff == null || ii.Length < 3) { Rejected++; return; }

            int viewId = ii[0];
            int epoch = ii[1];
            int n = ii[2];
            // The lengths must match n exactly. For example, n=2 needs 7 ints and 18 floats.
            if (n < 1 || n > MaxBullets || ii.Length != 3 + 2 * n || ff.Length != 6 + 6 * n) { Rejected++; return; }
            // Any NaN or infinity anywhere rejects the whole shot.
            for (int i = 0; i < ff.Length; i++) { if (!Fin(ff[i])) { Rejected++; return; } }

            PhotonView pv = PhotonView.Find(viewId);
            ItemGun gun = pv != null ? pv.GetComponent<ItemGun>() : null;
            PhysGrabObject phys = gun != null ? gun.physGrabObject : null;
            // n may not exceed the gun's own bullet count, taken as at least 1.
            if (gun == null || phys == null || phys.dead || gun.itemGunRevolver || !gun.hasOneShot || n > Mathf.Max(1, gun.numberOfBullets))
            {
                Reject(viewId, "not a one-shot gun / too many bullets"); return;
            }

            // The sender must be the current owner at the current epoch, so shots sent before an
            // ownership change are dropped.
            Entry e = Auth.Get(phys);
            if (e == null || e.Owner != sender || e.Epoch != epoch)
            {
                Reject(viewId, "sender " + sender + " epoch " + epoch + " is not the owner"); return;
            }

            Result r = new Result
            {
                ViewId = viewId, Actor = sender, Epoch = epoch, N = n,
                Time = Time.unscaledTime,
                Origin = Get(ff, 0), Fwd = Get(ff, 3),
                End = new Vector3[n], Local = new Vector3[n],
                Flags = new int[n], Anchor = new int[n],
            };
            // The forward vector must be close to unit length (0.5 to 1.5) and is then normalised.
            float fm = r.Fwd.magnitude;
            if (fm < 0.5f || fm > 1.5f) { Reject(viewId, "bad direction"); return; }
            r.Fwd /= fm;

            for (int i = 0; i < n; i++)
            {
                r.Flags[i] = ii[3 + 2 * i];
                r.Anchor[i] = ii[4 + 2 * i];
                r.End[i] = Get(ff, 6 + 6 * i);
                r.Local[i] = Get(ff, 9 + 6 * i);
            }
            // Stored, not applied. It is used only when the host's own shoot runs HostShootBegin.
            Results[viewId] = r;
        }

        // The host plays the bullets from the shooter's checked result; anchored impacts
        // are still resolved on the host in HostBullet.
        public static void HostShootBegin(ItemGun gun)
        {
            // Resets first so a failed lookup never leaves an earlier result active.
            active = null;
            activeIndex = 0;
            if (Results.Count == 0 || gun == null || !PhotonNetwork.IsMasterClient) { return; }
            PhotonView pv = gun.photonView;
            Result r;
            if (pv == null || !Results.TryGetValue(pv.ViewID, out r)) { return; }
            // Removed before validation so a rejected result is not tried again.
            Results.Remove(pv.ViewID);

            string why = Validate(gun, r);
            // With active left null, HostBullet leaves the host's own bullet values untouched.
            if (why != null) { Reject(r.ViewId, why); return; }
            active = r;
        }

        public static void HostShootEnd()
        {
            if (active != null)
            {
                Applied++;
                Verbose("applied shooter's shot (" + active.ViewId + "), bullets " + activeIndex + "/" + active.N);
            }
            active = null;
            activeIndex = 0;
        }

        /// <summary>
        /// Returns null when the shot may be used, otherwise a short reason for Reject.
        /// </summary>
        private static string Validate(ItemGun gun, Result r)
        {
            if (!HostServes) { return "off"; }
            if (Time.unscaledTime - r.Time > ResultMaxAge) { return "result too old"; }

            PhysGrabObject phys = gun.physGrabObject;
            if (phys == null || !phys.grabbed) { return "not held"; }

            Entry e = Auth.Get(phys);
            if (e == null || e.Owner != r.Actor || e.Epoch != r.Epoch) { return "owner changed"; }

            // The player whose photon ID is on the toggle must belong to the shooter's actor.
            PlayerAvatar holder = gun.itemToggle != null
                ? SemiFunc.PlayerAvatarGetFromPhotonID(gun.itemToggle.playerTogglePhotonID) : null;
            if (holder == null
                || holder.photonView == null || holder.photonView.Owner == null
                || holder.photonView.Owner.ActorNumber != r.Actor) { return "someone else pulled the trigger"; }

            if (gun.gunMuzzle == null) { return "no muzzle"; }
            // Compares squared distances, so the limit here is 16 for 4 m.
            if ((gun.gunMuzzle.position - r.Origin).sqrMagnitude > MaxOriginError * MaxOriginError)
            {
                return "muzzle too far from our copy";
            }

            // For example, a range of 20 and a spread of 10 allow impacts up to 21 m away and up
            // to 8 degrees off the aim.
            float maxLen = gun.gunRange + RangeSlack;
            float maxAngle = gun.gunRandomSpread * 0.5f + SpreadSlackDeg;
            for (int i = 0; i < r.N; i++)
            {
                if ((r.Flags[i] & 2) == 0) { continue; }   // no impact claim: nothing to check
                Vector3 d = r.End[i] - r.Origin;
                if (d.sqrMagnitude > maxLen * maxLen) { return "hit out of range"; }
                // 0.25 is 0.5 m squared.
                if (d.sqrMagnitude > 0.25f)   // right at the muzzle a cone is meaningless
                {
                    if (Vector3.Angle(d, r.Fwd) > maxAngle) { return "hit outside the spread"; }
                }
            }
            return null;
        }

        // One call per bullet, in order, returning the point to hand the cosmetic and its surface flag.
        public static void HostBullet(ItemGun gun, ref Vector3 end, ref bool hit, ref bool surfaceHit)
        {
            // Returns with the ref arguments unchanged when no result is active, the gun differs,
            // or there are more calls than bullets.
            Result r = active;
            if (r == null || gun == null || gun.photonView == null
                || gun.photonView.ViewID != r.ViewId || activeIndex >= r.N) { return; }

            // The post-increment uses up one bullet per call, in sender order.
            int i = activeIndex++;
            if ((r.Flags[i] & 2) == 0)
            {
                // Hitting nothing means the far point along the aim.
                end = r.Origin + r.Fwd * gun.gunRange;
                hit = true;
                surfaceHit = false;
                return;
            }
            Vector3 point = r.End[i];
            // Anchored impacts need both flag 4 and a nonzero anchor ID, and fall back to the
            // claimed point if the object is gone.
            if ((r.Flags[i] & 4) != 0 && r.Anchor[i] != 0)
            {
                // Resolve where that object is NOW, on the host - never where the sender says.
                PhotonView av = PhotonView.Find(r.Anchor[i]);
                if (av != null)
                {
                    // Only x is checked for finiteness before the distance test.
                    Vector3 world = av.transform.TransformPoint(r.Local[i]);
                    // Within shifting range of the claimed contact, or don't trust it at all.
                    if (Fin(world.x) && (world - point).sqrMagnitude <= MaxAnchorShift * MaxAnchorShift)
                    {
                        point = world;
                    }
                }
            }
            end = point;
            hit = true;
            surfaceHit = true;
        }

        // ------------------------------------------------ host: laser

        private struct Aim
        {
            public int Actor;
            public int Epoch;
            public float Time;
            public Vector3 Origin;
            public Vector3 Fwd;
        }

        /// <summary>
        /// Latest aim per gun view ID, overwritten by each packet.
        /// </summary>
        private static readonly Dictionary<int, Aim> Aims = new Dictionary<int, Aim>();

        /// <summary>
        /// Checks only the shape and direction here. Ownership and epoch are checked when HostLaser
        /// uses the aim.
        /// </summary>
        private static void OnAimMsg(int sender, object data)
        {
            if (!HostServes) { return; }
            if (sender == Session.MasterActor) { return; }

            object[] parts = data as object[];
            int[] ii = parts != null && parts.Length >= 2 ? parts[0] as int[] : null;
            float[] ff = parts != null && parts.Length >= 2 ? parts[1] as float[] : null;

            if (ii == null || ff == null || ii.Length != 2 || ff.Length != 6) { return; }
            for (int i = 0; i < 6; i++) { if (!Fin(ff[i])) { return; } }

            Vector3 f = new Vector3(ff[3], ff[4], ff[5]);
            float m = f.magnitude;
            // The aim direction is stored normalised. Rejected packets are dropped silently.
            if (m < 0.5f || m > 1.5f) { return; }

            Aims[ii[0]] = new Aim
            {
                Actor = sender, Epoch = ii[1], Time = Time.unscaledTime,
                Origin = new Vector3(ff[0], ff[1], ff[2]), Fwd = f / m,
            };
        }

        /// <summary>
        /// Seconds without an aim packet before the stored aim is dropped.
        /// </summary>
        private const float AimMaxAge = 0.30f;   // ~six aim packets of silence before the host takes it back

        // true = the host traces it as before (nobody is aiming this gun, or authority is off).
        public static bool HostLaser(ItemGunLaser laser)
        {
            // Returning true lets the caller run its own trace. Returning false means the laser
            // was drawn here from the shooter's aim.
            if (Aims.Count == 0 || laser == null) { return true; }
            if (!PhotonNetwork.IsMasterClient) { return true; }
            // Skips all lookups when no client owns anything.
            if (AuthorityCore.ClientOwnedCount == 0) { return true; }

            ItemGun gun = laser.itemGun;
            PhysGrabObject phys = gun != null ? gun.physGrabObject : null;
            PhotonView pv = gun != null ? gun.photonView : null;
            if (phys == null || pv == null || laser.muzzleTransform == null || laser.semiLaser == null) { return true; }
            if (!HostServes) { return true; }

            Aim aim;
            if (!Aims.TryGetValue(pv.ViewID, out aim)) { return true; }
            // A stale aim is removed so the next call returns early.
            if (Time.unscaledTime - aim.Time > AimMaxAge) { Aims.Remove(pv.ViewID); return true; }

            Entry e = Auth.Get(phys);
            // The aim must come from the current owner at the current epoch.
            if (e == null || e.Owner != aim.Actor || e.Epoch != aim.Epoch) { return true; }
            if (e.Owner == Session.MasterActor) { return true; }   // host-owned: traced as before

            // The host's own muzzle must be within MaxOriginError of the claimed origin, otherwise
            // the host traces it itself.
            if ((laser.muzzleTransform.position - aim.Origin).sqrMagnitude > MaxOriginError * MaxOriginError)
            {
                return true;
            }

            float range = gun.gunRange;
            Vector3 o = aim.Origin;
            Vector3 end = o + aim.Fwd * range;
            bool onObstacle = false;
            RaycastHit hit;
            // The trace starts at the client's origin but hits the host's colliders.
            if (Physics.Raycast(o, aim.Fwd, out hit, range, SemiFunc.LayerMaskGetVisionObstruct()))
            {
                end = hit.point;
                onObstacle = true;
            }

            laser.semiLaser.LaserActive(o, end, onObstacle, 3f, 6f, 2f);
            // Counted in AimUsed each time the host draws from a client's aim.
            laser.shootImpulseTimer = 0.1f;
            AimUsed++;
            return false;
        }

        // ------------------------------------------------ misc

        private static void Reject(int viewId, string why)
        {
            // Every rejection is counted, and it is logged only when verbose logging is on.
            Rejected++;
            Verbose("shot for " + viewId + " rejected: " + why + " (host raycast used)");
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Fin(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        /// <summary>
        /// Put and Get share the three-float layout used by the shot message.
        /// </summary>
        private static void Put(float[] a, int i, Vector3 v) { a[i] = v.x; a[i + 1] = v.y; a[i + 2] = v.z; }
        private static Vector3 Get(float[] a, int i) { return new Vector3(a[i], a[i + 1], a[i + 2]); }

        /// <summary>
        /// Sends an exception to Safe under this feature's area key.
        /// </summary>
        internal static void Report(Exception ex) { Safe.Report(Area, ex); }

        private static void Verbose(string msg)
        {
            if (Cfg.Verbose != null && Cfg.Verbose.Value) { Plugin.Log.LogInfo("[gun] " + msg); }
        }

        private static void Clear()
        {
            // Empties every shared table and the active shot, so nothing from the previous room or
            // master carries over.
            Preds.Clear();
            AimSentAt.Clear();
            Results.Clear();
            Aims.Clear();
            active = null;
            activeIndex = 0;
            predicting = false;
            // Zeroes all six counters.
            AimUsed = Rejected = Applied = EchoSkipped = Sent = Predicted = 0;
        }

        private static bool inited;

        public static void Init()
        {
            // Guards against registering the handlers and events twice.
            if (inited) { return; }
            inited = true;
            // Each handler runs inside Safe.Run under Area, so a throw is caught there and not
            // inside Bus.
            Bus.On(Proto.EvGunShot, delegate(int s, object d) { Safe.Run(Area, delegate { OnShotMsg(s, d); }); });
            Bus.On(Proto.EvGunAim, delegate(int s, object d) { Safe.Run(Area, delegate { OnAimMsg(s, d); }); });
            Session.RoomLeft += Clear;
            Session.MasterSwitched += Clear;
            // Clears only when the session becomes inactive.
            Session.ActiveChanged += delegate(bool a) { if (!a) { Clear(); } };
        }
    }
}
