/*
 * Lets a non-host client start and end its own tumble at once and then reconcile with the host's
 * verdict. On a tumble request the client sends the host a launch hint carrying pose, velocity,
 * view forward and a tid. It then applies the tumble state locally and waits in Starting until the
 * host's set RPC or the host's transform stream confirms or contradicts it. A confirmed start
 * either becomes Owned, when the host grants the body and the client streams its rigidbody state
 * to the host, or Blending, which eases the body onto the host stream before vanilla sync takes
 * over. On the host, hints reposition and redirect the launch, and granted bodies are kept in
 * Follows and driven from the client's buffered states until released or reclaimed. Tick and
 * FixedTick, run through the registered Sys, drive both sides from shared static state, and only
 * one local tumble is predicted at a time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using NetworkSync.Core;
using NetworkSync.Net;
using NetworkSync.Patches;
using NetworkSync.Sync;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Prediction
{
    // Instant tumble. The host decides every tumble, so vanilla makes a client wait a
    // full round trip before flailing. Instead the client visibly starts/ends it at
    // once; the host confirms and everything blends. With a launch hint the host may
    // also hand the tumbling body to the client, so exactly one side ever writes it.
    internal static class TumblePrediction
    {
        /// <summary>
        /// Key for Safe's per-area kill switch and the value Sys reports as its area; Safe.Disabled
        /// firing with this key resets all tumble state through Reset.
        /// </summary>
        public const string Area = "tumble";

        // Ease from local motion onto the host stream; large offsets never lerp.
        private const float BlendSeconds = 0.3f;                // finish window
        /// <summary>
        /// Measured from the blend's phase start in FixedTick; once it passes, the blend ends with
        /// a handover even if the body has not come within HandoverDistance of the host.
        /// </summary>
        private const float BlendMaxSeconds = 2.0f;             // overall cap (slow convergence)
        /// <summary>
        /// Counted from entering Confirmed; Tick ends the prediction with a handover when no
        /// non-kinematic host packet has started the blend by then.
        /// </summary>
        private const float StreamWaitSeconds = 1.0f;           // confirmed but host stream never tumbling -> give up
        /// <summary>
        /// Turns a position or angle error into a corrective velocity: a 0.2 m offset adds 2 m/s,
        /// and a 10 degree error adds about 1.75 rad/s.
        /// </summary>
        private const float FollowStrength = 10f;               // divergence applied as velocity (1/s)
        /// <summary>
        /// Compared against squared distances; a 5 m reachable offset (25 &gt; 16) teleports the
        /// body to the host pose and ends the blend instead of lerping.
        /// </summary>
        private const float SnapDistance = 4.0f;                // beyond this, snap, never lerp
        /// <summary>
        /// Caps both hostLag and the per-frame lead: a packet 0.2 s old plus 0.2 s of host lag
        /// gives 0.4 s, which is cut to 0.3 s of extrapolation along the received velocity.
        /// </summary>
        private const float MaxLead = 0.3f;                     // never extrapolate the stream further
        /// <summary>
        /// Only tested once the blend weight has reached 1 and the reachable offset is under 0.35
        /// m.
        /// </summary>
        private const float HandoverDistance = 0.5f;            // close enough -> hand back to vanilla
        /// <summary>
        /// Starting rolls back after this many seconds even if no standing host packet has arrived
        /// to prove the start was refused.
        /// </summary>
        private const float StartHardCap = 3.0f;                // start timeout before rolling back regardless
        // Host processing + queueing allowance before a standing stream proves a rejected start.
        private const int ReachMarginMs = 140;
        // Launch hint: only believed when the sent spot is near where the host has the player.
        private const float HintMaxDistance = 3f;
        /// <summary>
        /// Compared against Time.unscaledTime at the host when the hint is used, so the age
        /// includes network delay plus the wait for the host's set RPC.
        /// </summary>
        private const float HintMaxAge = 1.5f;                  // seconds unscaled
        /// <summary>
        /// Also limits the linear velocity of streamed owner states in HostOnState.
        /// </summary>
        private const float HintMaxSpeed = 100f;                // clamp on hinted velocities
        /// <summary>
        /// A hinted velocity left in PendingVels longer than this is dropped by HostBeforeUpdate
        /// instead of being swapped in.
        /// </summary>
        private const float PendingVelMaxAge = 1f;              // hinted launch velocity unused after this
        // Speed caps for the locally simulated body.
        private const float MaxSpeed = 40f;
        /// <summary>
        /// In radians per second, as Rigidbody.angularVelocity is.
        /// </summary>
        private const float MaxAngSpeed = 30f;
        // Sphere cast that keeps the blend from pulling the body through walls.
        private const float CastRadius = 0.1f;
        /// <summary>
        /// Kept between the blocked point and the hit surface so the clamped target does not start
        /// inside the wall.
        /// </summary>
        private const float CastSkin = 0.05f;

        // ---- body ownership messages ---------------------------------------------------
        private const int KState = 1;       // client->host {view, tid} + time + [float x13]
        /// <summary>
        /// lagMs is the host's render delay for that body, clamped to 0..1000; the client turns it
        /// into the blend lag when the lease is revoked.
        /// </summary>
        private const int KOwner = 2;       // host->client {view, tid, on, lagMs}
        /// <summary>
        /// Without the float array the host only drops the lease; with it the host may also move
        /// the body to the sent pose.
        /// </summary>
        private const int KRelease = 3;     // client->host {view, tid} + optional [float x13] final state
        /// <summary>
        /// Roughly 30 state messages per second, timed on unscaled time so time scale changes do
        /// not alter the rate.
        /// </summary>
        private const float StreamInterval = 1f / 30f;
        /// <summary>
        /// After the start is confirmed, FixedTick holds off the fallback blend only this long
        /// while a grant may still arrive.
        /// </summary>
        private const float GrantWaitSeconds = 0.5f;            // confirmed but no grant answer -> blend fallback
        /// <summary>
        /// Measured on the host from the last KState received for that follow, in unscaled seconds.
        /// </summary>
        private const float HostSilentSeconds = 0.75f;          // no state from the owner -> host takes its body back
        /// <summary>
        /// Compared squared against the offset between the sampled owner pose and the host's own
        /// rigidbody.
        /// </summary>
        private const float HostDivergeDistance = 4f;           // client further than this from the host body -> take it back
        /// <summary>
        /// PurgeHints applies this age to Hints, PendingVels and Pres alike, checking about once
        /// per second.
        /// </summary>
        private const float PreMaxAge = 5f;                     // host: stale hints, velocities and early states dropped after this
        private const float HandbackMaxSeconds = 1.0f;          // hand-back: wait for the host stream at most this long
        /// <summary>
        /// Also caps the corrective speed HostFollowFixed adds on top of the owner's streamed
        /// velocity.
        /// </summary>
        private const float HostMaxCorrection = 4f;             // largest correction the host accepts from the owner
        /// <summary>
        /// An offset between 1.2 and 4 m starts the FarSince clock; dropping back under 1.2 m
        /// clears it.
        /// </summary>
        private const float HostSoftDiverge = 1.2f;             // between this and 4 m: delayed take-back
        private const float HostSoftDivergeSeconds = 0.25f;     // seconds the soft threshold must hold before the take-back
        /// <summary>
        /// A final pose 0.2 m off only takes the velocities; 1 m off also teleports; past
        /// HostMaxCorrection nothing is applied.
        /// </summary>
        private const float HostPlaceMin = 0.3f;                // final state closer than this only sets velocity

        // ---- static wiring ---------------------------------------------------------
        private static bool inited;
        /// <summary>
        /// True only when all four PhotonTransformView fields were found and every tumble patch
        /// applied; every enable check depends on it.
        /// </summary>
        private static bool fieldsOk;
        /// <summary>
        /// The single prediction state machine; everything below that mentions tumble, HeldPtv or
        /// the timers belongs to the phase stored here.
        /// </summary>
        private static Phase phase = Phase.None;
        /// <summary>
        /// The local player's tumble being predicted; null whenever phase is None.
        /// </summary>
        private static PlayerTumble tumble;
        /// <summary>
        /// Set by Enter and cleared by End, so other code can tell which transform view is
        /// currently driven by this prediction.
        /// </summary>
        internal static PhotonTransformView HeldPtv;            // the tumble body's PhotonTransformView

        /// <summary>
        /// Time.time at the last Enter; phase timeouts, the blend ramp and the hand-back limit all
        /// count from here.
        /// </summary>
        private static float phaseStart;
        /// <summary>
        /// Derived from ping in Enter and reused as the confirm window for both Starting and
        /// Exiting.
        /// </summary>
        private static float timeout;                           // expected confirm window
        /// <summary>
        /// Reset by every Enter, so it marks the start of the current phase, not of the whole
        /// tumble.
        /// </summary>
        private static int phaseServerTs;                       // server timestamp at phase entry
        /// <summary>
        /// The sender's server timestamp on the confirming set RPC; the blend lag is this minus
        /// startTs.
        /// </summary>
        private static int confirmTs;                           // host timestamp that confirmed the start
        private static int startTs;                             // server timestamp at the start frame
        /// <summary>
        /// Used as the blend lag when only the stream confirms the start, and as the base of
        /// hostReachMs.
        /// </summary>
        private static int oneWayMs;                            // estimated client->host age, sampled at start
        /// <summary>
        /// A standing host packet stamped earlier than startTs plus this is not taken as proof the
        /// host refused the start.
        /// </summary>
        private static int hostReachMs;                         // tolerance for host processing + queueing (start rollback)
        /// <summary>
        /// Always within 0..MaxLead seconds; added to the stream packet age to decide how far ahead
        /// of the host pose the blend aims.
        /// </summary>
        private static float hostLag;                           // host-side delay the blend targets
        /// <summary>
        /// Zero when there is no launch upgrade or once the impulse has been applied.
        /// </summary>
        private static Vector3 launchImpulse;                   // launch boost, applied shortly after the start
        private static float launchAt;                          // not before this fixed time

        /// <summary>
        /// OnSetRpc returns true at once while this is set, so the local call of the game's set RPC
        /// is not taken for a host message.
        /// </summary>
        private static bool applyingLocal;                      // set while WE apply our guesses

        // ---- body ownership ---------------------------------------------------------
        private static int nextTid;             // local generator, 1..4194304
        /// <summary>
        /// Reset to 0 at the top of SendHint, so a start only inherits a tid from a hint sent for
        /// that same request.
        /// </summary>
        private static int hintTid;             // tid sent with the last launch hint
        /// <summary>
        /// Zero means no lease is involved; ownership messages whose tid differs from this are not
        /// treated as ours.
        /// </summary>
        private static int curTid;              // live launch: awaiting or owning
        /// <summary>
        /// Holds a grant that arrived while still Starting; OnSetRpc turns it into Owned once the
        /// start is confirmed.
        /// </summary>
        private static int pendingGrantTid;     // KOwner before our start confirmation landed
        /// <summary>
        /// True from a start sent with a tid until a grant, a denial, the blend or End clears it.
        /// </summary>
        private static bool awaitingGrant;
        /// <summary>
        /// Time.time of the confirming set RPC; WaitingForGrant measures its grace period from
        /// here.
        /// </summary>
        private static float confirmTime;
        /// <summary>
        /// Unscaled time before which Tick does not send another KState.
        /// </summary>
        private static float nextSend;
        /// <summary>
        /// Server timestamp the host stream must reach before a non-kinematic packet counts as the
        /// host having resumed the body.
        /// </summary>
        private static int handbackTs;

        // impact hurt window kept alive while we own the body
        private static int hurtDamage;
        /// <summary>
        /// Time.time until which the re-armed hurt window stays open.
        /// </summary>
        private static float hurtUntil;
        /// <summary>
        /// Allows only one re-arm per captured hit.
        /// </summary>
        private static bool hurtRearmed;

        /// <summary>
        /// The rigidbody whose collision mode was switched to continuous, so RestoreCcd can put
        /// back the mode it had before.
        /// </summary>
        private static Rigidbody ccdRb;
        private static CollisionDetectionMode ccdPrevMode;

        /// <summary>
        /// -1 means the layer mask has not been computed yet.
        /// </summary>
        private static int worldMask = -1;

        // diagnostics
        public static int Starts;
        public static int StartConfirms;
        public static int StartRollbacks;
        public static int Exits;
        public static int ExitConfirms;
        public static int ExitRollbacks;
        public static int Overridden;
        public static int HintsUsed;            // host: launch hint applied
        public static int HintsRejected;        // host: hint too old or too far from the player
        public static int HintVelUsed;          // host: launch velocity applied
        public static int BodyGrants;           // client side: host handed over the body
        public static int BodyDenies;           // client side: host kept the body
        public static int BodyRevokes;          // client side: lease revoked by the host
        public static int BodyReleases;         // client side: lease given back
        public static int HostFollowsStarted;
        public static int HostReclaims;
        public static string LastEvent = "-";
        public static string LastHostReclaim = "-";

        // ---- typed field access ------------------------------------------------------
        private static AccessTools.FieldRef<PhotonTransformView, bool> fTeleport;
        private static AccessTools.FieldRef<PhotonTransformView, float> fThrottleDisable;
        private static AccessTools.FieldRef<PhotonTransformView, float> fExtrapolate;
        private static AccessTools.FieldRef<PhotonTransformView, float> fKinForced;

        // Optional NajRoles support: its launch values replace the vanilla ones when present.
        private static bool najChecked;
        /// <summary>
        /// Null when the plugin or its method is absent, or after any call to it has thrown.
        /// </summary>
        private static Func<PlayerTumble, float> najLaunch;
        private static Func<PlayerTumble, int> najUnlock;

        /// <summary>
        /// Unscaled time of the next host purge pass over the three dictionaries.
        /// </summary>
        private static float nextHintPurge;

        /// <summary>
        /// Host side: the latest launch hint per tumble view ID; a newer hint from the same view
        /// replaces the older one.
        /// </summary>
        private static readonly Dictionary<int, Hint> Hints = new Dictionary<int, Hint>();
        /// <summary>
        /// Host side: hinted launch velocities waiting for the first tumbling update of that body.
        /// </summary>
        private static readonly Dictionary<int, PendingVel> PendingVels = new Dictionary<int, PendingVel>();
        /// <summary>
        /// Host side: bodies currently leased to the client that owns them, keyed by tumble view
        /// ID.
        /// </summary>
        private static readonly Dictionary<int, Follow> Follows = new Dictionary<int, Follow>();
        /// <summary>
        /// Host side: states streamed by a client before its lease exists; HostGrant adopts the
        /// buffer when tid and actor match.
        /// </summary>
        private static readonly Dictionary<int, Pre> Pres = new Dictionary<int, Pre>();
        /// <summary>
        /// Copy of follows to iterate while HostReclaim or Remove change the dictionary; shared by
        /// HostFollowFixed and OnPlayerLeft.
        /// </summary>
        private static readonly List<Follow> FollowScratch = new List<Follow>();

        // ---- enable / status ---------------------------------------------------

        public static bool Enabled
        {
            // Client-side switch: also needs the config option, while the host side uses
            // HostEnabled and serves clients whatever its own config says.
            get
            {
                return fieldsOk && Cfg.InstantTumble != null && Cfg.InstantTumble.Value
                    && Session.Active && !Safe.IsDisabled(Area);
            }
        }

        /// <summary>
        /// Host-side switch without the config check, so a host still processes hints and leases
        /// with its own instant tumble turned off.
        /// </summary>
        private static bool HostEnabled
        {
            get { return fieldsOk && Session.Active && !Safe.IsDisabled(Area); }
        }

        /// <summary>
        /// These four read-only checks expose whether host-side hints, pending velocities or
        /// follows exist and whether any phase is active.
        /// </summary>
        internal static bool HasHints
        {
            get { return Hints.Count > 0; }
        }

        internal static bool HasPendingVel
        {
            get { return PendingVels.Count > 0; }
        }

        internal static bool HasFollows
        {
            get { return Follows.Count > 0; }
        }

        internal static bool Busy
        {
            get { return phase != Phase.None; }
        }

        public static string Status
        {
            // Checks run in order, so the first failing condition names the reason; the long
            // string appears only when fully active.
            get
            {
                if (!fieldsOk)
                {
                    return "off (game changed)";
                }
                if (Cfg.InstantTumble == null || !Cfg.InstantTumble.Value)
                {
                    return "off (config)";
                }
                if (Safe.IsDisabled(Area))
                {
                    return "off (crashed)";
                }
                if (!Session.Active)
                {
                    return "inactive (host has no NetworkSync)";
                }
                return string.Format("{0} | starts {1} ok {2} back {3} | own body {4} denied {5} host took back {6} gave back {7} | getup {8} ok {9} back {10} | overridden {11} | hints used {12} (vel {13}) rej {14} | last: {15}",
                    new object[]
                    {
                        phase.ToString().ToLowerInvariant(), Starts, StartConfirms, StartRollbacks,
                        BodyGrants, BodyDenies, BodyRevokes, BodyReleases,
                        Exits, ExitConfirms, ExitRollbacks, Overridden,
                        HintsUsed, HintVelUsed, HintsRejected, LastEvent
                    });
            }
        }

        public static string HostStatus
        {
            // Host-side counters: live follows, leases granted and leases taken back with the last
            // reason.
            get
            {
                return string.Format("following {0} | started {1} | took back {2} (last: {3})",
                    Follows.Count, HostFollowsStarted, HostReclaims, LastHostReclaim);
            }
        }

        public static void Init()
        {
            // Repeat calls return early, so handlers are not subscribed twice.
            if (inited)
            {
                return;
            }
            inited = true;
            try
            {
                // Resolved before the patch check so a changed PhotonTransformView lands in the
                // catch and disables the feature with its own log message.
                fTeleport = Ref<bool>("teleport");
                fThrottleDisable = Ref<float>("throttleDisableTimer");
                fExtrapolate = Ref<float>("overrideExtrapolateTimer");
                fKinForced = Ref<float>("kinematicClientForcedTimer");
                string missing;
                fieldsOk = TumblePatches.AllApplied(out missing);
                if (!fieldsOk)
                {
                    Plugin.Log.LogError("[tumble] instant tumble off: patch missing (" + missing + ").");
                }
            }
            catch (Exception e)
            {
                fieldsOk = false;
                Plugin.Log.LogError("[tumble] instant tumble off: PhotonTransformView layout changed (" + e.Message + ").");
            }
            // Handlers and Sys are registered even when fieldsOk is false; the Enabled and
            // HostEnabled checks then keep them inert.
            Bus.On(Proto.EvTumbleHint, OnHintMsg);
            Bus.On(Proto.EvTumbleBody, OnBodyMsg);
            // Any room change, master switch, inactive session or area shutdown clears host state
            // and undoes or hands over a local prediction.
            Session.RoomLeft += () => Reset("left room");
            Session.MasterSwitched += () => Reset("master switched");
            Session.ActiveChanged += active =>
            {
                if (!active)
                {
                    Reset("session inactive");
                }
            };
            Session.PlayerLeft += OnPlayerLeft;
            Safe.Disabled += area =>
            {
                if (area == Area)
                {
                    Reset("area off");
                }
            };
            Runner.Register(new Sys());
            if (fieldsOk)
            {
                Plugin.Log.LogInfo("[tumble] instant tumble ready.");
            }
        }

        /// <summary>
        /// Fails loudly instead of returning an accessor for a missing field, so Init can catch a
        /// layout change in one place.
        /// </summary>
        private static AccessTools.FieldRef<PhotonTransformView, T> Ref<T>(string name)
        {
            if (AccessTools.Field(typeof(PhotonTransformView), name) == null)
            {
                throw new MissingFieldException("PhotonTransformView", name);
            }
            return AccessTools.FieldRefAccess<PhotonTransformView, T>(name);
        }

        internal static bool SimulatesLocally(PlayerTumble t)
        {
            // True only in the phases where this client drives the rigidbody itself; Blending and
            // Exiting are excluded, and only the predicted tumble matches.
            if (phase == Phase.Starting || phase == Phase.Confirmed || phase == Phase.Owned || phase == Phase.Handback)
            {
                if (t != null)
                {
                    return object.ReferenceEquals(t, tumble);
                }
            }
            return false;
        }

        internal static bool SimulatesPgo(PhysGrabObject pgo)
        {
            // Same phase test as SimulatesLocally, matched against the predicted tumble's
            // PhysGrabObject instead.
            if (phase == Phase.Starting || phase == Phase.Confirmed || phase == Phase.Owned || phase == Phase.Handback)
            {
                if (tumble != null)
                {
                    return object.ReferenceEquals(pgo, tumble.physGrabObject);
                }
            }
            return false;
        }

        // ---- launch hint + local request (client side) ------------------------------

        internal static bool WillSend(PlayerTumble t, bool isTumbling, bool playerInput)
        {
            // Only a non-host client's own input-driven request that actually changes the tumble
            // state qualifies.
            if (!playerInput || t == null || PhotonNetwork.IsMasterClient || !Enabled)
            {
                return false;
            }
            if (SemiFunc.MenuLevel() || t.isTumbling == isTumbling)
            {
                return false;
            }
            if (t.playerAvatar == null || !t.playerAvatar.isLocal)
            {
                return false;
            }
            // A request already pending with the same state and input flag would be a duplicate,
            // so no second hint is sent for it.
            if (t.tumbleRequestTimer > 0f && t.tumbleRequestIsTumbling == isTumbling && t.tumbleRequestPlayerInput == playerInput)
            {
                return false;
            }
            return true;
        }

        internal static void SendHint(PlayerTumble t)
        {
            // Cleared first so any early return leaves no tid for BeginStart to pick up.
            hintTid = 0;
            if (phase != Phase.None || !CanPredict(t))
            {
                return;
            }
            Transform body = t.playerAvatar.transform;
            // Raised 0.3 m to match the spot HostApplyHint compares against, which uses the same
            // offset above the avatar.
            Vector3 pos = body.position + Vector3.up * 0.3f;
            Quaternion rot = body.rotation;
            Vector3 vel, fwd;
            StartInputs(t, out vel, out fwd);
            // Every hint gets a fresh tid, which the host echoes in grants, denials and revokes so
            // stale answers can be told apart.
            nextTid = nextTid >= 4194304 ? 1 : nextTid + 1;
            hintTid = nextTid;
            // Fourteen floats: position, rotation, velocity, view forward and the tid; the host
            // accepts shorter arrays and skips the missing parts.
            Bus.ToMaster(Proto.EvTumbleHint, new object[]
            {
                t.photonView.ViewID,
                new float[] { pos.x, pos.y, pos.z, rot.x, rot.y, rot.z, rot.w, vel.x, vel.y, vel.z, fwd.x, fwd.y, fwd.z, hintTid }
            });
        }

        internal static void OnRequestSent(PlayerTumble t, bool isTumbling)
        {
            if (!CanPredict(t))
            {
                return;
            }
            // Returns unless the request timer is at least 0.45 and the pending request matches
            // isTumbling.
            if (t.tumbleRequestTimer < 0.45f || t.tumbleRequestIsTumbling != isTumbling)
            {
                return;
            }
            // A get-up request first ends an owned, handed-back or blending tumble, which leaves
            // phase None so BeginExit below can run.
            if (!isTumbling)
            {
                if (phase == Phase.Owned)
                {
                    // The release carries the current rigidbody state so the host can place the
                    // body where the client last had it.
                    SendRelease(t, curTid);
                    End(true);
                    Note("own body ended by get-up");
                }
                else if (phase == Phase.Handback)
                {
                    End(true);
                    Note("hand-back ended by get-up");
                }
                else if (phase == Phase.Blending)
                {
                    End(true);
                    Note("blend ended by get-up");
                }
            }
            // Any other phase still running blocks a new start or exit.
            if (phase != Phase.None)
            {
                return;
            }
            if (isTumbling)
            {
                BeginStart(t);
                return;
            }
            BeginExit(t);
        }

        private static bool CanPredict(PlayerTumble t)
        {
            // Each reference the prediction touches later is checked here once, so the phase code
            // can skip its own null checks.
            if (t == null || !t.setup || t.rb == null || t.photonView == null || t.physGrabObject == null)
            {
                return false;
            }
            if (t.physGrabObject.photonTransformView == null || !t.physGrabObject.spawned)
            {
                return false;
            }
            PlayerAvatar avatar = t.playerAvatar;
            if (avatar == null || !avatar.isLocal || avatar.isDisabled || avatar.playerHealth == null)
            {
                return false;
            }
            // Host and offline play are excluded: the host already decides tumbles itself.
            if (PlayerController.instance == null || PhotonNetwork.MasterClient == null || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            {
                return false;
            }
            return !SemiFunc.MenuLevel();
        }

        private static void StartInputs(PlayerTumble t, out Vector3 v0, out Vector3 fwd)
        {
            PlayerController controller = PlayerController.instance;
            // The player controller's velocity at the moment of the request becomes the tumble
            // body's starting velocity.
            v0 = controller != null && controller.rb != null ? controller.rb.linearVelocity : Vector3.zero;
            // Prefers the camera's override transform so the launch follows where the player is
            // looking.
            Transform view = t.playerAvatar.localCamera != null ? t.playerAvatar.localCamera.GetOverrideTransform() : null;
            fwd = view != null ? view.forward : t.playerAvatar.transform.forward;
        }

        private static void BeginStart(PlayerTumble t)
        {
            // Already tumbling means nothing to predict.
            if (t.isTumbling)
            {
                return;
            }
            Vector3 v0, fwd;
            StartInputs(t, out v0, out fwd);
            // Inputs are read before ApplyLocal because applying the tumble may change the
            // controller and camera; the state is checked again since the game can refuse it.
            if (!ApplyLocal(t, true, true) || !t.isTumbling)
            {
                return;
            }
            Rigidbody rb = t.rb;
            rb.isKinematic = false;
            EnsureCcd(rb);
            // Spins about an axis across the motion: v0 (0,0,5) gives spin (5,0,0) and angular
            // velocity (10,0,0); standing still or moving straight up or down gives zero, hence a
            // random axis.
            Vector3 spin = Vector3.Cross(Vector3.up, v0);
            if (spin.magnitude <= 0f)
            {
                spin = UnityEngine.Random.insideUnitSphere.normalized;
            }
            rb.linearVelocity = v0;
            rb.angularVelocity = spin * 2f;
            rb.WakeUp();
            launchImpulse = Vector3.zero;
            int unlock;
            float level;
            LaunchValues(t, out unlock, out level);
            // Only with a launch upgrade: a level of 2 gives an impulse of 6 along the view
            // direction, applied by FixedTick about 0.1 s later.
            if (unlock > 0 && level > 0f)
            {
                launchImpulse = fwd * (3f * level);
            }
            launchAt = Time.fixedTime + 0.1f;
            Starts++;
            // Enter stamps phaseServerTs, which startTs copies as the start reference for confirm
            // lag and rollback checks.
            Enter(Phase.Starting, t);
            startTs = phaseServerTs;
            oneWayMs = OneWayToHostMs();
            hostReachMs = oneWayMs + ReachMarginMs;
            // The hint's tid becomes the live lease id, and a grant is expected only when a tid
            // was sent.
            curTid = hintTid;
            hintTid = 0;
            awaitingGrant = curTid > 0;
            pendingGrantTid = 0;
            nextSend = 0f;
            Note(string.Format("start predicted ({0:0.0} m/s)", v0.magnitude));
        }

        private static void BeginExit(PlayerTumble t)
        {
            // A get-up from a body that is not tumbling is ignored.
            if (!t.isTumbling)
            {
                return;
            }
            PhotonTransformView ptv = t.physGrabObject.photonTransformView;
            // Held, overridden or cocooned tumbles are left to the host.
            if (t.tumbleOverride || t.physGrabObject.playerGrabbing.Count > 0 || t.CocoonHeld())
            {
                return;
            }
            // Requires that the host stream has arrived and is still non-kinematic, meaning the
            // host still has the body tumbling.
            if (!ptv.receivedAny || ptv.receivedRigidbodyKinematic)
            {
                return;
            }
            // Counts only when the game actually stood the player up.
            if (!ApplyLocal(t, false, true) || t.isTumbling)
            {
                return;
            }
            Exits++;
            Enter(Phase.Exiting, t);
            Note("get-up predicted");
        }

        private static bool ApplyLocal(PlayerTumble t, bool isTumbling, bool playerInput)
        {
            // Builds a message that claims the master as sender, so the game's set RPC accepts it
            // as a host decision.
            Photon.Realtime.Player master = PhotonNetwork.MasterClient;
            if (master == null)
            {
                return false;
            }
            applyingLocal = true;
            try
            {
                // The current revision is passed so the call counts as the latest state.
                t.TumbleSetRPC(isTumbling, playerInput, t.tumbleStateRevision,
                    new PhotonMessageInfo(master, PhotonNetwork.ServerTimestamp, t.photonView));
            }
            finally
            {
                // Cleared in finally so a throwing RPC does not leave OnSetRpc ignoring host
                // messages.
                applyingLocal = false;
            }
            return true;
        }

        private static void UndoGetUp(PlayerTumble t)
        {
            // Launch is zeroed during the call so re-entering the tumble does not relaunch the
            // player; the value comes back in finally even if the call throws.
            int launch = t.tumbleLaunch;
            t.tumbleLaunch = 0;
            try
            {
                ApplyLocal(t, true, true);
            }
            finally
            {
                t.tumbleLaunch = launch;
            }
        }

        private static void Enter(Phase p, PlayerTumble t)
        {
            // Reset on each phase change: start time, server timestamp and confirm window.
            phase = p;
            tumble = t;
            HeldPtv = t != null ? t.physGrabObject.photonTransformView : null;
            phaseStart = Time.time;
            phaseServerTs = PhotonNetwork.ServerTimestamp;
            float ping = Mathf.Max(0, PhotonNetwork.GetPing()) * 0.001f;
            // Timeout grows with ping: 100 ms gives 0.6 s, 300 ms gives 1.2 s, and 800 ms gives
            // 2.7 s, capped to 2 s.
            timeout = Mathf.Clamp(0.3f + 3f * ping, 0.6f, 2f);
        }

        private static void BeginBlend(PlayerTumble t, int hostStartTs)
        {
            // Lag is the host's confirm stamp minus our start stamp: 120 ms apart gives 0.12 s,
            // later clamped to MaxLead.
            BeginBlendLag(t, (hostStartTs - startTs) * 0.001f);
        }

        private static void BeginBlendLag(PlayerTumble t, float lag)
        {
            // Entering a blend ends any grant wait, so a late grant no longer finds a waiting
            // start.
            awaitingGrant = false;
            hostLag = Mathf.Clamp(lag, 0f, MaxLead);
            Enter(Phase.Blending, t);
        }

        private static void BeginHandback(PlayerTumble t)
        {
            // Aims one estimated trip ahead, so only stream packets sent after the host likely saw
            // the release count as it resuming the body.
            handbackTs = PhotonNetwork.ServerTimestamp + OneWayToHostMs();
            Enter(Phase.Handback, t);
        }

        private static void EnterOwned(PlayerTumble t)
        {
            // Clears both grant markers so Reset and ClientOnOwner see a settled lease.
            awaitingGrant = false;
            pendingGrantTid = 0;
            BodyGrants++;
            Enter(Phase.Owned, t);
            Note("own body (host follows)");
        }

        private static int OneWayToHostMs()
        {
            // Averages our ping with the master avatar's reported ping: 80 and 40 give 60 ms.
            // Without a master avatar or a positive reported ping, our own ping is used twice.
            int ping = Mathf.Max(0, PhotonNetwork.GetPing());
            int masterPing = ping;
            Photon.Realtime.Player master = PhotonNetwork.MasterClient;
            List<PlayerAvatar> players = master != null ? SemiFunc.PlayerGetList() : null;
            if (players != null)
            {
                foreach (PlayerAvatar avatar in players)
                {
                    if (avatar == null || avatar.photonView == null || avatar.photonView.OwnerActorNr != master.ActorNumber)
                    {
                        continue;
                    }
                    if (avatar.playerPing > 0)
                    {
                        masterPing = avatar.playerPing;
                    }
                    break;
                }
            }
            // Clamped to 0..1000 ms before it feeds timestamps and blend lag.
            return Mathf.Clamp((ping + masterPing) / 2, 0, 1000);
        }

        private static void End(bool handover)
        {
            // Only on a handover is the view's private teleport flag cleared before vanilla sync
            // resumes on it.
            if (handover && HeldPtv != null)
            {
                fTeleport(HeldPtv) = false;
            }
            // The collision mode goes back before the references are dropped, while ccdRb still
            // points at the body.
            RestoreCcd();
            phase = Phase.None;
            tumble = null;
            HeldPtv = null;
            launchImpulse = Vector3.zero;
            awaitingGrant = false;
            pendingGrantTid = 0;
            hurtDamage = 0;
            hurtRearmed = false;
        }

        private static void Reset(string why)
        {
            // Host data is cleared first; each follower is told its lease is off so a client does
            // not keep simulating a body no one follows.
            Hints.Clear();
            PendingVels.Clear();
            Pres.Clear();
            if (Follows.Count > 0)
            {
                try
                {
                    if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                    {
                        foreach (Follow follow in Follows.Values)
                        {
                            SendOwner(follow.Actor, follow.View, follow.Tid, false, 0);
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[tumble] reset: body hand-back failed: " + e.Message);
                }
                Follows.Clear();
            }
            // Nothing more to undo without a local prediction.
            if (phase == Phase.None)
            {
                return;
            }
            try
            {
                if (tumble != null && PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null)
                {
                    if (curTid > 0 && tumble.photonView != null)
                    {
                        // A release is sent only when the host may hold or be about to give a
                        // lease for this tid.
                        if (phase == Phase.Owned || awaitingGrant || pendingGrantTid > 0)
                        {
                            SendRelease(tumble, curTid);
                        }
                    }
                    // An unconfirmed start is reversed to standing and an unconfirmed get-up back
                    // to tumbling, so the client does not keep a state the host never accepted.
                    if (phase == Phase.Starting && tumble.isTumbling)
                    {
                        ApplyLocal(tumble, false, false);
                    }
                    else if (phase == Phase.Exiting && !tumble.isTumbling)
                    {
                        UndoGetUp(tumble);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[tumble] reset undo failed: " + e.Message);
            }
            // Only owned and handed-back bodies count as a handover; the other phases end without
            // it.
            End(phase == Phase.Owned || phase == Phase.Handback);
            Note("reset: " + why);
        }

        private static void OnPlayerLeft(int actor)
        {
            // All early states are dropped, whoever sent them; follows of the leaving actor are
            // removed without any message.
            Pres.Clear();
            if (Follows.Count == 0)
            {
                return;
            }
            FollowScratch.Clear();
            foreach (Follow follow in Follows.Values)
            {
                if (follow.Actor == actor)
                {
                    FollowScratch.Add(follow);
                }
            }
            foreach (Follow follow in FollowScratch)
            {
                Follows.Remove(follow.View);
            }
            FollowScratch.Clear();
        }

        // ---- math ------------------------------------------------------------

        private static void EnsureCcd(Rigidbody rb)
        {
            // The mode is saved only when a new body is taken over, so repeat calls do not save
            // the continuous mode as the original.
            if (rb == null)
            {
                return;
            }
            if (!object.ReferenceEquals(ccdRb, rb))
            {
                RestoreCcd();
                ccdRb = rb;
                ccdPrevMode = rb.collisionDetectionMode;
            }
            if (rb.collisionDetectionMode != CollisionDetectionMode.ContinuousDynamic)
            {
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            }
        }

        private static void RestoreCcd()
        {
            // Cleared before the restore so a failure does not leave a stale reference.
            Rigidbody rb = ccdRb;
            ccdRb = null;
            if (rb == null)
            {
                return;
            }
            try
            {
                if (rb.collisionDetectionMode != ccdPrevMode)
                {
                    rb.collisionDetectionMode = ccdPrevMode;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[tumble] collision mode restore failed: " + e.Message);
            }
        }

        private static void ClampSpeed(Rigidbody rb)
        {
            // Squared compares avoid square roots; only speeds over the caps are rescaled, keeping
            // direction.
            Vector3 vel = rb.linearVelocity;
            if (vel.sqrMagnitude > MaxSpeed * MaxSpeed)
            {
                rb.linearVelocity = Vector3.ClampMagnitude(vel, MaxSpeed);
            }
            Vector3 ang = rb.angularVelocity;
            if (ang.sqrMagnitude > MaxAngSpeed * MaxAngSpeed)
            {
                rb.angularVelocity = Vector3.ClampMagnitude(ang, MaxAngSpeed);
            }
        }

        private static void SyncPgoVelocity(PlayerTumble t, Rigidbody rb)
        {
            // Copies the rigidbody's motion into the grab object's cached fields, and the sliding
            // flag from the last received stream packet.
            PhysGrabObject pgo = t.physGrabObject;
            pgo.rbVelocity = rb.linearVelocity;
            pgo.rbAngularVelocity = rb.angularVelocity;
            pgo.isKinematic = rb.isKinematic;
            PhotonTransformView ptv = pgo.photonTransformView;
            if (pgo.impactDetector != null && ptv != null)
            {
                pgo.impactDetector.isSliding = ptv.receivedSliding;
            }
        }

        private static int WorldMask()
        {
            // Falls back to layer mask 1, the Default layer bit, when neither named layer exists.
            if (worldMask == -1)
            {
                int mask = LayerMask.GetMask(new string[] { "Default", "StaticGrabObject" });
                worldMask = mask != 0 ? mask : 1;
            }
            return worldMask;
        }

        private static bool Blocked(Vector3 from, Vector3 to, out Vector3 clamped)
        {
            clamped = to;
            Vector3 delta = to - from;
            float dist = delta.magnitude;
            // Moves under 1 cm are never treated as blocked.
            if (dist < 0.01f)
            {
                return false;
            }
            Vector3 dir = delta / dist;
            RaycastHit hit;
            if (!Physics.SphereCast(from, CastRadius, dir, out hit, dist, WorldMask(), QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // A hit at 1.2 m on a 2 m move clamps the target to 1.15 m along the way; a hit within
            // the skin clamps to the start.
            clamped = from + dir * Mathf.Max(0f, hit.distance - CastSkin);
            return true;
        }

        // ================= logging ==================================================

        private static void Note(string s)
        {
            // Always keeps the last event for Status; logs only with verbose output on.
            LastEvent = s;
            if (Cfg.Verbose != null && Cfg.Verbose.Value)
            {
                Plugin.Log.LogInfo("[tumble] " + s);
            }
        }

        // ---- incoming set rpc ------------------------------------------------------

        internal static bool OnSetRpc(PlayerTumble t, bool isTumbling, bool playerInput, int revision, PhotonMessageInfo info)
        {
            // Returns true, leaving the message alone, unless it is a host message for the tumble
            // now being predicted; the local ApplyLocal call is excluded.
            if (applyingLocal || phase == Phase.None || !object.ReferenceEquals(t, tumble))
            {
                return true;
            }
            if (info.Sender == null || !object.ReferenceEquals(info.Sender, PhotonNetwork.MasterClient))
            {
                return true;
            }
            // The host agrees with the predicted start: its revision and request timer are adopted
            // and false is returned as the state is already applied.
            if (phase == Phase.Starting && isTumbling && playerInput)
            {
                t.tumbleStateRevision = revision;
                t.tumbleRequestTimer = 0f;
                confirmTs = info.SentServerTimestamp;
                confirmTime = Time.time;
                StartConfirms++;
                Enter(Phase.Confirmed, t);
                Note("start confirmed");
                // A grant that arrived while Starting is honoured now that the start is confirmed.
                if (pendingGrantTid > 0 && pendingGrantTid == curTid)
                {
                    EnterOwned(t);
                }
                return false;
            }
            // The host agrees with the predicted get-up, so the prediction ends there without a
            // handover.
            if (phase == Phase.Exiting && !isTumbling)
            {
                t.tumbleStateRevision = revision;
                t.tumbleRequestTimer = 0f;
                ExitConfirms++;
                End(false);
                Note("get-up confirmed");
                return false;
            }
            // Any other host message ends the prediction and returns true; only Starting, Exiting
            // and Owned count it as overridden.
            if (phase == Phase.Starting || phase == Phase.Exiting || phase == Phase.Owned)
            {
                Overridden++;
                Note(string.Format("host overrode ({0}, input {1})", isTumbling ? "tumble" : "stand", playerInput));
            }
            End(false);
            return true;
        }

        internal static RbState SaveRb()
        {
            // Captures the predicted body's rigidbody state; velocities are recorded as zero when
            // kinematic, and sleep only when dynamic.
            Rigidbody rb = tumble != null ? tumble.rb : null;
            if (rb == null)
            {
                return default(RbState);
            }
            return new RbState
            {
                Valid = true,
                Kinematic = rb.isKinematic,
                Sleeping = !rb.isKinematic && rb.IsSleeping(),
                Vel = rb.isKinematic ? Vector3.zero : rb.linearVelocity,
                AngVel = rb.isKinematic ? Vector3.zero : rb.angularVelocity
            };
        }

        internal static void RestoreRb(RbState s)
        {
            // Puts back a state from SaveRb: a sleeping body is put to sleep again, a moving one
            // gets its velocities back.
            Rigidbody rb = tumble != null ? tumble.rb : null;
            if (!s.Valid || rb == null)
            {
                return;
            }
            if (rb.isKinematic != s.Kinematic)
            {
                rb.isKinematic = s.Kinematic;
            }
            if (s.Kinematic)
            {
                return;
            }
            if (s.Sleeping)
            {
                if (!rb.IsSleeping())
                {
                    rb.Sleep();
                }
                return;
            }
            rb.WakeUp();
            rb.linearVelocity = s.Vel;
            rb.angularVelocity = s.AngVel;
        }

        internal static void TickHeldPtvTimers(PhotonTransformView p)
        {
            // Counts down three private timers by the frame delta; the first two may go slightly
            // below zero, kinForced stops at zero.
            float dt = Time.deltaTime;
            ref float throttle = ref fThrottleDisable(p);
            if (throttle > 0f)
            {
                throttle = throttle - dt;
            }
            ref float extrapolate = ref fExtrapolate(p);
            if (extrapolate > 0f)
            {
                extrapolate = extrapolate - dt;
            }
            ref float kinForced = ref fKinForced(p);
            if (kinForced > 0f)
            {
                kinForced = Mathf.Max(0f, kinForced - dt);
            }
        }

        // ---- simulation layer --------------------------------------------------

        private static void FixedTick()
        {
            // Host follows run every physics step, even with no local prediction.
            if (Follows.Count > 0)
            {
                HostFollowFixed();
            }
            if (phase == Phase.None)
            {
                return;
            }
            PlayerTumble t = tumble;
            // Lost references end the prediction silently.
            if (t == null || t.rb == null || t.physGrabObject == null || HeldPtv == null)
            {
                End(false);
                return;
            }
            // A mid-tumble disable undoes or hands over like any other reset.
            if (!Enabled)
            {
                Reset("switched off");
                return;
            }
            // A predicted get-up only needs its continuous collision mode restored.
            if (phase == Phase.Exiting)
            {
                RestoreCcd();
                return;
            }
            // The game stood the player up through some other path, so the prediction is dropped.
            if (!t.isTumbling)
            {
                End(false);
                Note("tumble ended elsewhere");
                return;
            }
            Rigidbody rb = t.rb;
            PhotonTransformView ptv = HeldPtv;
            // Once any grant wait has passed and the host stream shows a non-kinematic packet
            // stamped at or after the confirm, the blend starts using the confirm lag.
            if (phase == Phase.Confirmed && !WaitingForGrant() && HostStreamTumbling(ptv, confirmTs))
            {
                BeginBlend(t, confirmTs);
            }
            // The body must stay dynamic while this client simulates or blends it.
            if (rb.isKinematic)
            {
                rb.isKinematic = false;
            }
            EnsureCcd(rb);
            // The launch impulse waits for launchAt and is held back while the player is
            // hurt-frozen.
            if (launchImpulse != Vector3.zero && Time.fixedTime >= launchAt && !t.playerAvatar.playerHealth.hurtFreeze)
            {
                rb.AddForce(launchImpulse, ForceMode.Impulse);
                launchImpulse = Vector3.zero;
            }

            // Local simulation only clamps and mirrors velocities; the host stream is not used
            // while Starting, Confirmed or Owned.
            if (phase == Phase.Starting || phase == Phase.Confirmed || phase == Phase.Owned || phase == Phase.Handback)
            {
                ClampSpeed(rb);
                SyncPgoVelocity(t, rb);
                string why;
                // A local reason to stop owning gives the lease back with the final state and
                // waits for the host stream.
                if (phase == Phase.Owned && LocalWantsRelease(t, out why))
                {
                    BodyReleases++;
                    SendRelease(t, curTid);
                    BeginHandback(t);
                    Note("own body given back (" + why + ")");
                    return;
                }
                if (phase == Phase.Handback)
                {
                    // A host packet stamped after handbackTs means the host runs the body again,
                    // so the client blends onto it using one-way delay as lag.
                    if (HostStreamTumbling(ptv, handbackTs))
                    {
                        BeginBlendLag(t, OneWayToHostMs() * 0.001f);
                        Note("hand-back: easing onto host");
                        return;
                    }
                    if (Time.time - phaseStart > HandbackMaxSeconds)
                    {
                        End(true);
                        Note("hand-back: no host stream - vanilla takes over");
                    }
                }
                return;
            }

            // Blending: ease from local motion onto the host stream.
            float blend = Mathf.Clamp01((Time.time - phaseStart) / BlendSeconds);
            if (blend < 1f)
            {
                AddCustomGravity(t, rb, 1f - blend);
            }
            Vector3 hostPos = ptv.NetworkPositionGet();
            Quaternion hostRot = ptv.NetworkRotationGet();
            // Lead is the packet's age plus hostLag, clamped: 50 ms old plus 0.1 s lag
            // extrapolates 0.15 s along the received velocity.
            float lead = Mathf.Clamp((PhotonNetwork.ServerTimestamp - ptv.receivedServerTimestamp) * 0.001f + hostLag, 0f, MaxLead);
            Vector3 target = hostPos + ptv.receivedVelocity * lead;
            Quaternion targetRot = hostRot;
            // Rotation is led the same way, at most 25 degrees, around the received spin axis.
            float leadAngle = Mathf.Min(ptv.receivedAngularVelocity.magnitude * Mathf.Rad2Deg * lead, 25f);
            if (leadAngle > 0.01f)
            {
                targetRot = Quaternion.AngleAxis(leadAngle, ptv.receivedAngularVelocity.normalized) * hostRot;
            }
            Vector3 pos = rb.position;
            Vector3 reachable;
            // The target is clamped at walls; a body more than SnapDistance from the host that
            // cannot reach it directly is snapped.
            bool blocked = Blocked(pos, target, out reachable);
            Vector3 offset = reachable - pos;
            Vector3 unused;
            float hostDist = (hostPos - pos).magnitude;
            if (offset.sqrMagnitude > SnapDistance * SnapDistance
                || (blocked && hostDist > SnapDistance && Blocked(pos, hostPos, out unused)))
            {
                // The snap copies the host pose and velocities, then hands over.
                rb.position = hostPos;
                rb.rotation = hostRot;
                rb.linearVelocity = ptv.receivedVelocity;
                rb.angularVelocity = ptv.receivedAngularVelocity;
                End(true);
                Note("blend snapped (far off)");
                return;
            }
            // Velocity moves toward the host velocity plus a pull toward the target, weighted by
            // the ramp; a 0.3 m offset pulls 3 m/s.
            rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, ptv.receivedVelocity + offset * FollowStrength, blend);
            Vector3 angTarget = ptv.receivedAngularVelocity;
            float angle;
            Vector3 axis;
            (targetRot * Quaternion.Inverse(rb.rotation)).ToAngleAxis(out angle, out axis);
            // ToAngleAxis yields 0..360 degrees, so 270 becomes -90 and the shorter turn is used.
            if (angle > 180f)
            {
                angle -= 360f;
            }
            // A near-zero angle can give a NaN or infinite axis, so the correction is skipped
            // then.
            if (Mathf.Abs(angle) > 0.01f && !float.IsNaN(axis.x) && !float.IsInfinity(axis.x))
            {
                angTarget += axis * (angle * Mathf.Deg2Rad * FollowStrength);
            }
            rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, angTarget, blend);
            ClampSpeed(rb);
            // Hands over only after the full ramp with both the reachable offset and the true host
            // distance small.
            if (blend >= 1f && offset.magnitude < 0.35f && hostDist < HandoverDistance)
            {
                End(true);
                Note(string.Format("blended onto host ({0:0.00} m)", hostDist));
                return;
            }
            if (Time.time - phaseStart > BlendMaxSeconds)
            {
                End(true);
                Note(string.Format("blend time cap, vanilla takes over ({0:0.00} m)", hostDist));
            }
        }

        private static void AddCustomGravity(PlayerTumble t, Rigidbody rb, float scale)
        {
            // Adds the body's custom downward force scaled by the fading ramp, unless it is held
            // or its gravity is overridden.
            if (rb.useGravity && t.physGrabObject.playerGrabbing.Count <= 0 && t.customGravityOverrideTimer <= 0f)
            {
                rb.AddForce(-Vector3.up * (t.customGravity * scale), ForceMode.Force);
            }
        }

        // Keeps the impact hurt window open long enough for the host to see the same hit.
        private static void HurtWindowTick(PlayerTumble t)
        {
            // While the game's hurt timer runs, the first tick records the damage and a deadline
            // stretched by ping plus 0.25 s, clamped 0.2..1 s: 100 ms ping adds 0.35 s.
            float timer = t.impactHurtTimer;
            if (timer > 0f)
            {
                if (!hurtRearmed)
                {
                    hurtDamage = t.impactHurtDamage;
                    float extra = Mathf.Clamp(Mathf.Max(0, PhotonNetwork.GetPing()) * 0.001f + 0.25f, 0.2f, 1f);
                    hurtUntil = Time.time + timer + extra;
                }
                return;
            }
            if (hurtDamage <= 0)
            {
                return;
            }
            // Once the window has been re-armed, lapsed, or the timer sits exactly at zero or a
            // cocoon holds the player, the stored hit is dropped.
            if (hurtRearmed || timer == 0f || Time.time >= hurtUntil || t.CocoonHeld())
            {
                hurtDamage = 0;
                hurtRearmed = false;
                return;
            }
            // Reopens the game's window once with the remaining time and the same damage, so a hit
            // seen late at the host still hurts.
            t.impactHurtTimer = hurtUntil - Time.time;
            t.impactHurtDamage = hurtDamage;
            hurtRearmed = true;
        }

        private static bool WaitingForGrant()
        {
            // True only during the first GrantWaitSeconds after the confirm, and only while a
            // grant is still expected.
            return awaitingGrant && Time.time - confirmTime < GrantWaitSeconds;
        }

        private static bool LocalWantsRelease(PlayerTumble t, out string why)
        {
            // The reason strings matter: ClientOnOwner treats held and grabbing differently from
            // the rest.
            PlayerAvatar avatar = t.playerAvatar;
            if (avatar == null || avatar.isDisabled || avatar.deadSet)
            {
                why = "player";
                return true;
            }
            if (avatar.physGrabber != null && avatar.physGrabber.grabbed)
            {
                why = "grabbing";
                return true;
            }
            if (t.physGrabObject.playerGrabbing.Count > 0)
            {
                why = "held";
                return true;
            }
            if (t.tumbleOverride)
            {
                why = "override";
                return true;
            }
            if (t.CocoonHeld())
            {
                why = "cocoon";
                return true;
            }
            why = null;
            return false;
        }

        private static bool HostStreamTumbling(PhotonTransformView ptv, int sinceTs)
        {
            // Timestamps are compared by difference so int wraparound of the server clock does not
            // flip the result.
            return ptv.receivedAny && !ptv.receivedRigidbodyKinematic && ptv.receivedServerTimestamp - sinceTs >= 0;
        }

        private static bool HostStreamStanding(PhotonTransformView ptv, int sinceTs)
        {
            return ptv.receivedAny && ptv.receivedRigidbodyKinematic && ptv.receivedServerTimestamp - sinceTs >= 0;
        }

        private static void Tick()
        {
            // Host purges run at most once a second and only when there is host data.
            if (PhotonNetwork.IsMasterClient)
            {
                if (Hints.Count > 0 || PendingVels.Count > 0 || Pres.Count > 0)
                {
                    if (Time.unscaledTime >= nextHintPurge)
                    {
                        PurgeHints();
                    }
                }
            }
            if (phase == Phase.None)
            {
                return;
            }
            PlayerTumble t = tumble;
            if (t == null || HeldPtv == null)
            {
                End(false);
                return;
            }
            if (phase == Phase.Starting || phase == Phase.Confirmed || phase == Phase.Owned)
            {
                // States are streamed while a lease is expected or held, before a grant arrives
                // too, so the host can fill its early buffer.
                if (curTid > 0 && Time.unscaledTime >= nextSend)
                {
                    nextSend = Time.unscaledTime + StreamInterval;
                    SendState(t);
                }
            }
            // The hurt window is kept open only while this client owns the body.
            if (phase == Phase.Owned)
            {
                HurtWindowTick(t);
            }
            float elapsed = Time.time - phaseStart;
            switch (phase)
            {
                case Phase.Starting:
                    // A stream packet since entering Starting that shows the body non-kinematic
                    // confirms the start, lagged by the one-way estimate.
                    if (elapsed < timeout)
                    {
                        return;
                    }
                    if (HostStreamTumbling(HeldPtv, phaseServerTs))
                    {
                        StartConfirms++;
                        BeginBlend(t, startTs + oneWayMs);
                        Note("start confirmed by stream");
                        return;
                    }
                    // Until the hard cap, only a kinematic packet stamped at least hostReachMs
                    // after the start proves a refusal: 60 ms one-way waits for packets past 200
                    // ms.
                    if (elapsed < StartHardCap && !HostStreamStanding(HeldPtv, startTs + hostReachMs))
                    {
                        return;
                    }
                    StartRollbacks++;
                    if (t.isTumbling)
                    {
                        ApplyLocal(t, false, false);
                    }
                    End(false);
                    Note("start rolled back (host did not confirm)");
                    return;
                case Phase.Exiting:
                    // After the window, a kinematic host packet since entering Exiting confirms
                    // the get-up; otherwise the get-up is reversed.
                    if (elapsed < timeout)
                    {
                        return;
                    }
                    if (HostStreamStanding(HeldPtv, phaseServerTs))
                    {
                        ExitConfirms++;
                        End(false);
                        Note("get-up confirmed by stream");
                        return;
                    }
                    ExitRollbacks++;
                    if (!t.isTumbling)
                    {
                        UndoGetUp(t);
                    }
                    End(false);
                    Note("get-up rolled back (host kept us tumbling)");
                    return;
                case Phase.Confirmed:
                    // Handles a confirmed start whose host stream never showed tumbling: after
                    // StreamWaitSeconds vanilla sync takes the body.
                    if (elapsed > StreamWaitSeconds)
                    {
                        End(true);
                        Note("no host tumble stream - vanilla takes over");
                    }
                    return;
            }
        }

        // ---- body messages ----------------------------------------------------------

        private static void SendState(PlayerTumble t)
        {
            // Unreliable on purpose: a lost state is replaced by the next one about 33 ms later;
            // PhotonNetwork.Time stamps it for the host buffer.
            Rigidbody rb = t.rb;
            if (rb == null || t.photonView == null)
            {
                return;
            }
            Vector3 pos = rb.position;
            Vector3 vel = rb.linearVelocity;
            Vector3 ang = rb.angularVelocity;
            Quaternion rot = rb.rotation;
            Bus.ToMasterUnreliable(Proto.EvTumbleBody, new object[]
            {
                KState,
                new int[] { t.photonView.ViewID, curTid },
                PhotonNetwork.Time,
                new float[] { pos.x, pos.y, pos.z, rot.x, rot.y, rot.z, rot.w, vel.x, vel.y, vel.z, ang.x, ang.y, ang.z }
            });
        }

        private static void SendRelease(int view, int tid)
        {
            // No tid means no lease to give back.
            if (tid <= 0)
            {
                return;
            }
            Bus.ToMaster(Proto.EvTumbleBody, new object[] { KRelease, new int[] { view, tid } });
        }

        private static void SendRelease(PlayerTumble t, int tid)
        {
            if (tid <= 0 || t == null || t.photonView == null)
            {
                return;
            }
            Rigidbody rb = t.rb;
            // A kinematic or missing rigidbody sends a bare release without a final state.
            if (rb == null || rb.isKinematic)
            {
                SendRelease(t.photonView.ViewID, tid);
                return;
            }
            Vector3 pos = rb.position;
            Vector3 vel = rb.linearVelocity;
            Vector3 ang = rb.angularVelocity;
            Quaternion rot = rb.rotation;
            Bus.ToMaster(Proto.EvTumbleBody, new object[]
            {
                KRelease,
                new int[] { t.photonView.ViewID, tid },
                new float[] { pos.x, pos.y, pos.z, rot.x, rot.y, rot.z, rot.w, vel.x, vel.y, vel.z, ang.x, ang.y, ang.z }
            });
        }

        private static void SendOwner(int actor, int view, int tid, bool on, int lagMs = 0)
        {
            // Sent reliably to one actor; the on flag and lag travel as ints.
            Bus.ToActorReliable(actor, Proto.EvTumbleBody, new object[] { KOwner, new int[] { view, tid, on ? 1 : 0, lagMs } });
        }

        private static void OnBodyMsg(int sender, object data)
        {
            // Messages are checked for shape before any cast, and malformed ones are dropped.
            object[] msg = data as object[];
            if (msg == null || msg.Length < 2 || !(msg[0] is int))
            {
                return;
            }
            int kind = (int)msg[0];
            int[] ids = msg[1] as int[];
            if (ids == null)
            {
                return;
            }
            if (PhotonNetwork.IsMasterClient)
            {
                // The host handles states and releases from other actors; its own loopback
                // messages are skipped.
                if (!HostEnabled || sender == Session.LocalActor)
                {
                    return;
                }
                // A state needs the ids, a double timestamp and 13 finite floats, else it is
                // ignored.
                if (kind == KState && ids.Length >= 2 && msg.Length >= 4 && msg[2] is double)
                {
                    float[] state = msg[3] as float[];
                    if (state != null && state.Length >= 13)
                    {
                        HostOnState(sender, ids[0], ids[1], (double)msg[2], state);
                        return;
                    }
                }
                if (kind == KRelease && ids.Length >= 2)
                {
                    HostOnRelease(sender, ids[0], ids[1], msg.Length >= 3 ? msg[2] as float[] : null);
                }
                return;
            }
            // Clients accept ownership answers only from the master.
            if (kind == KOwner && ids.Length >= 3 && sender == Session.MasterActor)
            {
                ClientOnOwner(ids[0], ids[1], ids[2] != 0, ids.Length >= 4 ? ids[3] : 0);
            }
        }

        private static void ClientOnOwner(int view, int tid, bool on, int lagMs)
        {
            // An answer counts as ours only for the predicted body, the current tid and a tid
            // above zero.
            bool mine = tumble != null && tumble.photonView != null && tumble.photonView.ViewID == view
                && tid == curTid && tid > 0;
            if (on)
            {
                if (mine && phase == Phase.Owned)
                {
                    return;
                }
                // A grant after the confirm takes ownership at once; before the confirm it is
                // parked in pendingGrantTid.
                if (mine && Enabled && phase == Phase.Confirmed)
                {
                    EnterOwned(tumble);
                    return;
                }
                if (mine && Enabled && phase == Phase.Starting)
                {
                    pendingGrantTid = tid;
                    return;
                }
                // An unwanted grant is released at once so the host does not keep following a body
                // this client does not drive.
                SendRelease(view, tid);
                return;
            }
            if (!mine)
            {
                return;
            }
            // Revoked while owning: the lease id is dropped, and a held or grabbing player ends at
            // once, else the body eases onto the host with its reported lag.
            if (phase == Phase.Owned)
            {
                BodyRevokes++;
                curTid = 0;
                string why;
                if (LocalWantsRelease(tumble, out why))
                {
                    if (why == "held" || why == "grabbing")
                    {
                        End(true);
                        Note("host took the body back (" + why + ")");
                        return;
                    }
                }
                BeginBlendLag(tumble, Mathf.Clamp(lagMs, 0, 1000) * 0.001f);
                Note("host took the body back - easing onto host");
                return;
            }
            // A refusal before any grant leaves the prediction to blend once the stream confirms.
            if (awaitingGrant || pendingGrantTid > 0)
            {
                BodyDenies++;
                awaitingGrant = false;
                pendingGrantTid = 0;
                curTid = 0;
                Note("host keeps the body (fallback blend)");
            }
        }

        // ---- host: body ownership lease ----------------------------------------------

        private static PlayerTumble TumbleOf(int view, int actor)
        {
            // The view must be a tumble whose avatar belongs to the sender, so one client cannot
            // steer another player's body.
            PhotonView pv = PhotonView.Find(view);
            PlayerTumble t = pv != null ? pv.GetComponent<PlayerTumble>() : null;
            if (t == null || t.playerAvatar == null || t.playerAvatar.photonView == null || t.playerAvatar.photonView.OwnerActorNr != actor)
            {
                return null;
            }
            return t;
        }

        private static void HostOnState(int sender, int view, int tid, double time, float[] f)
        {
            // Rejects a missing tid, any non-finite number, and rotations whose length is under
            // 0.5 before normalising them.
            if (tid <= 0 || !Finite(f, 0, 13) || double.IsNaN(time) || double.IsInfinity(time))
            {
                return;
            }
            Quaternion rot = new Quaternion(f[3], f[4], f[5], f[6]);
            float norm = Mathf.Sqrt(rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w);
            if (norm < 0.5f)
            {
                return;
            }
            Snapshot snap = new Snapshot
            {
                Time = time,
                Pos = new Vector3(f[0], f[1], f[2]),
                Rot = new Quaternion(rot.x / norm, rot.y / norm, rot.z / norm, rot.w / norm),
                Vel = Vector3.ClampMagnitude(new Vector3(f[7], f[8], f[9]), HintMaxSpeed),
                AngVel = Vector3.ClampMagnitude(new Vector3(f[10], f[11], f[12]), 50f)
            };
            double now = PhotonNetwork.Time;
            Follow follow;
            // A followed body only accepts states from its lease owner with the matching tid.
            if (Follows.TryGetValue(view, out follow))
            {
                if (follow.Actor != sender || follow.Tid != tid)
                {
                    return;
                }
                follow.Buf.Add(in snap, now);
                follow.LastRecv = Time.unscaledTime;
                return;
            }
            Pre pre;
            // Before a grant, states go into a per-view early buffer; a new tid or sender restarts
            // it, which TumbleOf checks again.
            if (!Pres.TryGetValue(view, out pre) || pre.Tid != tid || pre.Actor != sender)
            {
                if (TumbleOf(view, sender) == null)
                {
                    return;
                }
                pre = new Pre { Tid = tid, Actor = sender };
                Pres[view] = pre;
            }
            pre.Buf.Add(in snap, now);
            pre.Time = Time.unscaledTime;
        }

        private static void HostOnRelease(int sender, int view, int tid, float[] fin)
        {
            Pre pre;
            // The release drops any early buffer for that lease, then ends the follow only when
            // actor and tid match.
            if (Pres.TryGetValue(view, out pre) && pre.Actor == sender && pre.Tid == tid)
            {
                Pres.Remove(view);
            }
            Follow follow;
            if (!Follows.TryGetValue(view, out follow) || follow.Actor != sender || follow.Tid != tid)
            {
                return;
            }
            Follows.Remove(view);
            PlayerTumble t = follow.T;
            Rigidbody rb = t != null ? t.rb : null;
            PhotonTransformView ptv = t != null && t.physGrabObject != null ? t.physGrabObject.photonTransformView : null;
            // The final state is applied only while the host body still tumbles dynamically.
            if (fin != null && fin.Length >= 13 && Finite(fin, 0, 13) && rb != null && ptv != null && t.isTumbling && !rb.isKinematic)
            {
                Vector3 pos = new Vector3(fin[0], fin[1], fin[2]);
                Quaternion rot = new Quaternion(fin[3], fin[4], fin[5], fin[6]);
                float norm = Mathf.Sqrt(rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w);
                float dist = (pos - rb.position).magnitude;
                // A final pose within 4 m is applied: over 0.3 m it is teleported, below that only
                // velocities change, both clamped to the local caps.
                if (norm > 0.5f && dist <= HostMaxCorrection)
                {
                    if (dist > HostPlaceMin)
                    {
                        ptv.Teleport(pos, new Quaternion(rot.x / norm, rot.y / norm, rot.z / norm, rot.w / norm));
                    }
                    rb.linearVelocity = Vector3.ClampMagnitude(new Vector3(fin[7], fin[8], fin[9]), MaxSpeed);
                    rb.angularVelocity = Vector3.ClampMagnitude(new Vector3(fin[10], fin[11], fin[12]), MaxAngSpeed);
                }
            }
            Note("host: owner gave its body back");
        }

        private static bool HostBlocked(PlayerTumble t, out string why)
        {
            // Returns the first reason, in this order, why the host must keep or take back the
            // body; null means none applies.
            PhysGrabObject pgo = t.physGrabObject;
            PlayerAvatar avatar = t.playerAvatar;
            why = null;
            if (pgo == null || avatar == null || t.rb == null)
            {
                why = "gone";
            }
            else if (avatar.isDisabled || avatar.deadSet)
            {
                why = "player";
            }
            else if (pgo.playerGrabbing.Count > 0)
            {
                why = "held";
            }
            else if (avatar.physGrabber != null && avatar.physGrabber.grabbed)
            {
                why = "grabbing";
            }
            else if (t.tumbleOverride || t.tumbleOverrideTimer > 0f || t.tumbleStunTimer > 0f)
            {
                why = "override";
            }
            else if (t.CocoonHeld())
            {
                why = "cocoon";
            }
            else if (pgo.frozen || pgo.frozenTimer > 0f)
            {
                why = "freeze";
            }
            else if (pgo.timerZeroGravity > 0f || pgo.timerAlterMass > 0f || pgo.timerAlterDrag > 0f
                || pgo.timerAlterAngularDrag > 0f || pgo.timerAlterMaterial > 0f)
            {
                why = "physics override";
            }
            else if (t.customGravityOverrideTimer > 0f)
            {
                why = "gravity override";
            }
            else if (pgo.enemyInteractTimer > 0f)
            {
                why = "enemy";
            }
            else if (pgo.impactDetector != null && pgo.impactDetector.inCart)
            {
                why = "cart";
            }
            else if (avatar.upgradeTumbleWings > 0f)
            {
                why = "wings";
            }
            return why != null;
        }

        private static void HostFollowFixed()
        {
            // Works on a copy since reclaims and removals change Follows inside the loop.
            FollowScratch.Clear();
            FollowScratch.AddRange(Follows.Values);
            bool hostOk = PhotonNetwork.IsMasterClient && HostEnabled;
            float now = Time.unscaledTime;
            double backMin = Cfg.InterpBackTimeMin != null ? Cfg.InterpBackTimeMin.Value : 0.05;
            // Render delay bounds come from config, the maximum never below the minimum; 0.05 and
            // 0.25 s apply without config.
            double backMax = Cfg.InterpBackTimeMax != null ? Mathf.Max(Cfg.InterpBackTimeMax.Value, (float)backMin) : 0.25;
            foreach (Follow follow in FollowScratch)
            {
                PlayerTumble t = follow.T;
                if (!hostOk)
                {
                    HostReclaim(follow, "host off");
                    continue;
                }
                // A body that stopped tumbling is dropped without a message.
                if (t == null || !t.isTumbling)
                {
                    Follows.Remove(follow.View);
                    continue;
                }
                string why;
                if (HostBlocked(t, out why))
                {
                    HostReclaim(follow, why);
                    continue;
                }
                // No state within HostSilentSeconds makes the host take the body back.
                if (now - follow.LastRecv > HostSilentSeconds)
                {
                    HostReclaim(follow, "silent");
                    continue;
                }
                Rigidbody rb = t.rb;
                Vector3 pos, vel, angVel;
                Quaternion rot;
                // Samples the owner's stream one render delay in the past; an empty buffer, a
                // kinematic body or a failed sample skips this step.
                if (follow.Buf.Count == 0 || rb.isKinematic
                    || !follow.Buf.Sample(PhotonNetwork.Time - follow.Buf.RenderDelay(backMin, backMax), out pos, out rot, out vel, out angVel))
                {
                    continue;
                }
                Vector3 offset = pos - rb.position;
                float sq = offset.sqrMagnitude;
                // Beyond 4 m the body is taken back now; past 1.2 m for over 0.25 s it is taken
                // back too.
                if (sq > HostDivergeDistance * HostDivergeDistance)
                {
                    HostReclaim(follow, "diverged");
                    continue;
                }
                if (sq > HostSoftDiverge * HostSoftDiverge)
                {
                    if (follow.FarSince < 0f)
                    {
                        follow.FarSince = now;
                    }
                    else if (now - follow.FarSince > HostSoftDivergeSeconds)
                    {
                        HostReclaim(follow, "diverged");
                        continue;
                    }
                }
                else
                {
                    follow.FarSince = -1f;
                }
                rb.WakeUp();
                // The owner's velocity plus a pull toward its pose, capped at 4 m/s: a 1 m offset
                // asks for 10 and gets 4.
                rb.linearVelocity = vel + Vector3.ClampMagnitude(offset * FollowStrength, HostMaxCorrection);
                float angle;
                Vector3 axis;
                (rot * Quaternion.Inverse(rb.rotation)).ToAngleAxis(out angle, out axis);
                if (angle > 180f)
                {
                    angle -= 360f;
                }
                Vector3 correction = Vector3.zero;
                if (Mathf.Abs(angle) > 0.01f && !float.IsNaN(axis.x) && !float.IsInfinity(axis.x))
                {
                    correction = axis * (angle * Mathf.Deg2Rad * FollowStrength);
                }
                rb.angularVelocity = angVel + correction;
            }
            FollowScratch.Clear();
        }

        private static void HostReclaim(Follow f, string why)
        {
            // The follow goes before the message, so the body is host-driven even if sending
            // fails.
            Follows.Remove(f.View);
            HostReclaims++;
            LastHostReclaim = why;
            try
            {
                double backMin = Cfg.InterpBackTimeMin != null ? Cfg.InterpBackTimeMin.Value : 0.05;
                double backMax = Cfg.InterpBackTimeMax != null ? Mathf.Max(Cfg.InterpBackTimeMax.Value, (float)backMin) : 0.25;
                // Tells the client how far behind the host renders: a 0.12 s render delay sends
                // 120 ms, clamped 0..1000.
                int lagMs = f.Buf.Count > 0 ? Mathf.Clamp((int)(f.Buf.RenderDelay(backMin, backMax) * 1000d), 0, 1000) : 0;
                SendOwner(f.Actor, f.View, f.Tid, false, lagMs);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[tumble] take-back message failed: " + e.Message);
            }
            Note("host: took a tumble body back (" + why + ")");
        }

        // ---- external host reclaims ----------------------------------------------------

        internal static void HostReclaimTumble(PlayerTumble t, string why)
        {
            // Called from outside this class when host-side code takes over a body; no-op unless
            // it is currently followed.
            if (t == null || t.photonView == null || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            Follow follow;
            if (Follows.TryGetValue(t.photonView.ViewID, out follow))
            {
                HostReclaim(follow, why);
            }
        }

        internal static void HostOnTumbleSet(PlayerTumble t, bool isTumbling)
        {
            // A host decision to stand the player up just ends the follow; a new tumble decision
            // takes the body back.
            if (t == null || t.photonView == null || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            Follow follow;
            if (!Follows.TryGetValue(t.photonView.ViewID, out follow))
            {
                return;
            }
            if (!isTumbling)
            {
                Follows.Remove(follow.View);
                return;
            }
            HostReclaim(follow, "tumble set");
        }

        internal static void HostReclaimPgo(PhysGrabObject pgo, string why)
        {
            // Finds the follow by grab object, for player grab objects only; the first match is
            // reclaimed.
            if (pgo == null || !pgo.isPlayer || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            foreach (Follow follow in Follows.Values)
            {
                if (follow.T != null && object.ReferenceEquals(follow.T.physGrabObject, pgo))
                {
                    HostReclaim(follow, why);
                    return;
                }
            }
        }

        internal static void HostReclaimPtv(PhotonTransformView ptv, string why)
        {
            // Same as HostReclaimPgo but matched by transform view.
            if (ptv == null || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            foreach (Follow follow in Follows.Values)
            {
                if (follow.T != null && follow.T.physGrabObject != null
                    && object.ReferenceEquals(follow.T.physGrabObject.photonTransformView, ptv))
                {
                    HostReclaim(follow, why);
                    return;
                }
            }
        }

        private static bool HostGrant(PlayerTumble t, Hint h)
        {
            int view = t.photonView.ViewID;
            // Hints without a tid never lease the body.
            if (h.Tid <= 0)
            {
                return false;
            }
            string why;
            // A blocked body is refused with an off message carrying the hint's tid.
            if (HostBlocked(t, out why))
            {
                SendOwner(h.Actor, view, h.Tid, false, 0);
                Note("host: body stays here (" + why + ")");
                return false;
            }
            Follow follow = new Follow
            {
                T = t,
                View = view,
                Actor = h.Actor,
                Tid = h.Tid,
                LastRecv = Time.unscaledTime,
                Since = Time.unscaledTime
            };
            Pre pre;
            // States streamed before the grant are kept when actor and tid match, so sampling can
            // start at once; a mismatched early buffer is discarded.
            if (Pres.TryGetValue(view, out pre))
            {
                if (pre.Tid == h.Tid && pre.Actor == h.Actor)
                {
                    follow.Buf = pre.Buf;
                    follow.LastRecv = Mathf.Max(follow.LastRecv, pre.Time);
                }
                Pres.Remove(view);
            }
            Follows[view] = follow;
            HostFollowsStarted++;
            // The grant goes out only after the follow is stored, so early states arriving later
            // land in the follow.
            SendOwner(h.Actor, view, h.Tid, true, 0);
            Note("host: client simulates its tumble body");
            return true;
        }

        // ---- launch values ----------------------------------------------------------

        private static void LaunchValues(PlayerTumble t, out int unlock, out float level)
        {
            // Vanilla unlock and level both come from tumbleLaunch; an optional plugin found by
            // its GUID may replace either through cached delegates.
            unlock = t.tumbleLaunch;
            level = t.tumbleLaunch;
            if (!najChecked)
            {
                najChecked = true;
                try
                {
                    BepInEx.PluginInfo info;
                    if (Chainloader.PluginInfos.TryGetValue("com.najvlad.najroles", out info) && info.Instance != null)
                    {
                        Type patches = info.Instance.GetType().Assembly.GetType("NuageRoles.Roles.Patches.RegularUpgradePatches");
                        MethodInfo launch = patches != null ? AccessTools.Method(patches, "TumbleLaunch", new Type[] { typeof(PlayerTumble) }, null) : null;
                        MethodInfo unlockMethod = patches != null ? AccessTools.Method(patches, "TumbleLaunchUnlock", new Type[] { typeof(PlayerTumble) }, null) : null;
                        if (launch != null && launch.ReturnType == typeof(float))
                        {
                            najLaunch = (Func<PlayerTumble, float>)Delegate.CreateDelegate(typeof(Func<PlayerTumble, float>), launch);
                        }
                        if (unlockMethod != null && unlockMethod.ReturnType == typeof(int))
                        {
                            najUnlock = (Func<PlayerTumble, int>)Delegate.CreateDelegate(typeof(Func<PlayerTumble, int>), unlockMethod);
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[tumble] NajRoles launch values not readable (vanilla values used): " + e.Message);
                }
            }
            // If a plugin call throws, both delegates are dropped for the rest of the session and
            // vanilla values stand.
            try
            {
                if (najUnlock != null)
                {
                    unlock = najUnlock(t);
                }
                if (najLaunch != null)
                {
                    level = najLaunch(t);
                }
            }
            catch
            {
                najUnlock = null;
                najLaunch = null;
            }
        }

        private static bool Finite(float[] f, int from, int to)
        {
            // Checks the half-open range from..to; callers check the array length first.
            for (int i = from; i < to; i++)
            {
                if (float.IsNaN(f[i]) || float.IsInfinity(f[i]))
                {
                    return false;
                }
            }
            return true;
        }

        // ---- host: launch hints ------------------------------------------------------

        private static void OnHintMsg(int sender, object data)
        {
            // Hints are honoured only on an enabled host, and only for a tumble the sender owns.
            if (!PhotonNetwork.IsMasterClient || !HostEnabled)
            {
                return;
            }
            object[] msg = data as object[];
            if (msg == null || msg.Length < 2 || !(msg[0] is int))
            {
                return;
            }
            int view = (int)msg[0];
            float[] c = msg[1] as float[];
            if (c == null || c.Length < 7)
            {
                return;
            }
            if (!Finite(c, 0, 7))
            {
                return;
            }
            if (TumbleOf(view, sender) == null)
            {
                return;
            }
            // The rotation must have length 0.5 or more and is normalised before use.
            Quaternion rot = new Quaternion(c[3], c[4], c[5], c[6]);
            float norm = Mathf.Sqrt(rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w);
            if (norm < 0.5f)
            {
                return;
            }
            rot = new Quaternion(rot.x / norm, rot.y / norm, rot.z / norm, rot.w / norm);
            Hint hint = new Hint
            {
                Pos = new Vector3(c[0], c[1], c[2]),
                Rot = rot,
                Time = Time.unscaledTime,
                Actor = sender
            };
            // Velocity, forward and tid are optional tails, each used only when present and
            // finite.
            if (c.Length >= 10 && Finite(c, 7, 10))
            {
                hint.Vel = Vector3.ClampMagnitude(new Vector3(c[7], c[8], c[9]), HintMaxSpeed);
                hint.HasVel = true;
            }
            if (c.Length >= 13 && Finite(c, 10, 13))
            {
                Vector3 fwd = new Vector3(c[10], c[11], c[12]);
                float len = fwd.magnitude;
                // A forward outside 0.5..1.5 in length is treated as unusable rather than
                // rescaled.
                if (len > 0.5f && len < 1.5f)
                {
                    hint.Fwd = fwd / len;
                    hint.HasFwd = true;
                }
            }
            // A tid outside 1..4194304 leaves Tid at 0, which means no lease.
            if (c.Length >= 14 && Finite(c, 13, 14) && c[13] >= 1f && c[13] <= 4194304f)
            {
                hint.Tid = (int)c[13];
            }
            // Replaces any older hint for the same view.
            Hints[view] = hint;
        }

        internal static HostSetState HostBeforeSet(PlayerTumble t)
        {
            // Captures revision and tumble force before the game's set handler runs; invalid when
            // not an enabled host.
            if (t == null || !PhotonNetwork.IsMasterClient || !HostEnabled)
            {
                return default(HostSetState);
            }
            return new HostSetState { Valid = true, Rev = t.tumbleStateRevision, Force = t.tumbleForce };
        }

        internal static void HostAfterSet(PlayerTumble t, HostSetState before)
        {
            // Acts only when the set really changed the revision and left the body tumbling.
            if (t == null || !before.Valid || t.tumbleStateRevision == before.Rev || !t.isTumbling)
            {
                return;
            }
            Hint hint;
            if (!HostApplyHint(t, out hint))
            {
                return;
            }
            if (hint.HasVel)
            {
                // The hinted velocity waits for the body's first tumbling update, where
                // HostBeforeUpdate swaps it in.
                PendingVels[t.photonView.ViewID] = new PendingVel { Vel = hint.Vel, Time = Time.unscaledTime };
            }
            if (HostGrant(t, hint))
            {
                // A leased body gets the force it had before the set, so the host adds no launch
                // of its own to a body the client drives.
                t.tumbleForce = before.Force;
                return;
            }
            // Otherwise the added launch force keeps its size but points along the hinted view:
            // (0,0,6) added with forward (1,0,0) becomes (6,0,0).
            if (hint.HasFwd)
            {
                Vector3 added = t.tumbleForce - before.Force;
                float size = added.magnitude;
                if (size > 0.0001f)
                {
                    t.tumbleForce = before.Force + hint.Fwd * size;
                }
            }
        }

        private static bool HostApplyHint(PlayerTumble t, out Hint h)
        {
            h = default(Hint);
            if (t == null || t.photonView == null || t.physGrabObject == null || t.playerAvatar == null)
            {
                return false;
            }
            if (!Hints.TryGetValue(t.photonView.ViewID, out h))
            {
                return false;
            }
            // A hint is used at most once, whether accepted or not.
            Hints.Remove(t.photonView.ViewID);
            PhotonTransformView ptv = t.physGrabObject.photonTransformView;
            Vector3 expected = t.playerAvatar.transform.position + Vector3.up * 0.3f;
            // Rejected when older than HintMaxAge, more than 3 m from where the host has the
            // player, or not from the avatar's owner; a tid gets an explicit refusal.
            if (ptv == null || Time.unscaledTime - h.Time > HintMaxAge
                || (h.Pos - expected).sqrMagnitude > HintMaxDistance * HintMaxDistance
                || t.playerAvatar.photonView == null || t.playerAvatar.photonView.OwnerActorNr != h.Actor)
            {
                HintsRejected++;
                if (h.Tid > 0)
                {
                    SendOwner(h.Actor, t.photonView.ViewID, h.Tid, false, 0);
                }
                return false;
            }
            // An accepted hint teleports the host body to the client's spot.
            ptv.Teleport(h.Pos, h.Rot);
            HintsUsed++;
            return true;
        }

        internal static UpdateSwap HostBeforeUpdate(PlayerTumble t)
        {
            if (t == null || t.photonView == null)
            {
                return default(UpdateSwap);
            }
            int view = t.photonView.ViewID;
            PendingVel pending;
            if (!PendingVels.TryGetValue(view, out pending))
            {
                return default(UpdateSwap);
            }
            // Drops the velocity when stale or when this is not the first tumbling update.
            if (!PhotonNetwork.IsMasterClient || !HostEnabled || Time.unscaledTime - pending.Time > PendingVelMaxAge
                || !t.isTumbling || t.isTumblingPrevious || t.playerAvatar == null)
            {
                PendingVels.Remove(view);
                return default(UpdateSwap);
            }
            // In the lobby menu or before spawn the velocity is kept for a later update.
            if (SemiFunc.RunIsLobbyMenu() || t.physGrabObject == null || !t.physGrabObject.spawned)
            {
                return default(UpdateSwap);
            }
            PendingVels.Remove(view);
            PlayerAvatar avatar = t.playerAvatar;
            // The avatar's raw velocity is swapped for one update; HostAfterUpdate puts the saved
            // value back.
            UpdateSwap swap = new UpdateSwap { Av = avatar, Old = avatar.rbVelocityRaw };
            avatar.rbVelocityRaw = pending.Vel;
            HintVelUsed++;
            return swap;
        }

        internal static void HostAfterUpdate(UpdateSwap s)
        {
            // A default swap has no avatar, so nothing is restored.
            if (s.Av != null)
            {
                s.Av.rbVelocityRaw = s.Old;
            }
        }

        private static void PurgeHints()
        {
            // Runs at most once a second; the same stale list is reused for all three
            // dictionaries.
            nextHintPurge = Time.unscaledTime + 1f;
            List<int> stale = null;
            foreach (KeyValuePair<int, Hint> kv in Hints)
            {
                if (Time.unscaledTime - kv.Value.Time > PreMaxAge)
                {
                    if (stale == null)
                    {
                        stale = new List<int>();
                    }
                    stale.Add(kv.Key);
                }
            }
            if (stale != null)
            {
                foreach (int key in stale)
                {
                    Hints.Remove(key);
                }
                stale.Clear();
            }
            foreach (KeyValuePair<int, PendingVel> kv in PendingVels)
            {
                if (Time.unscaledTime - kv.Value.Time > PreMaxAge)
                {
                    if (stale == null)
                    {
                        stale = new List<int>();
                    }
                    stale.Add(kv.Key);
                }
            }
            if (stale != null)
            {
                foreach (int key in stale)
                {
                    PendingVels.Remove(key);
                }
                stale.Clear();
            }
            foreach (KeyValuePair<int, Pre> kv in Pres)
            {
                if (Time.unscaledTime - kv.Value.Time > PreMaxAge)
                {
                    if (stale == null)
                    {
                        stale = new List<int>();
                    }
                    stale.Add(kv.Key);
                }
            }
            if (stale != null)
            {
                foreach (int key in stale)
                {
                    Pres.Remove(key);
                }
            }
        }

        // ---- nested types ------------------------------------------------------------

        private sealed class Follow
        {
            /// <summary>
            /// The leased body; HostFollowFixed drops the follow once it is null or no longer
            /// tumbling.
            /// </summary>
            public PlayerTumble T;
            public int View;
            public int Actor;
            /// <summary>
            /// Must match the tid of every state and release for this follow.
            /// </summary>
            public int Tid;
            /// <summary>
            /// Unscaled time of the last state from the owner; starts at grant time or the early
            /// buffer's last state.
            /// </summary>
            public float LastRecv;
            public float Since;
            /// <summary>
            /// Owner states sampled with a render delay by HostFollowFixed.
            /// </summary>
            public SnapshotBuffer Buf = new SnapshotBuffer();
            /// <summary>
            /// Negative while within HostSoftDiverge; otherwise the unscaled time the body first
            /// drifted past it.
            /// </summary>
            public float FarSince = -1f;
        }

        private sealed class Pre
        {
            /// <summary>
            /// States buffered before the grant for one tid and actor.
            /// </summary>
            public int Tid;
            public int Actor;
            /// <summary>
            /// Unscaled time of the last state added, used by PurgeHints.
            /// </summary>
            public float Time;
            public SnapshotBuffer Buf = new SnapshotBuffer();
        }

        private sealed class Sys : ISystem
        {
            /// <summary>
            /// Connects the static Tick and FixedTick to the Runner; LateTick has nothing to do.
            /// </summary>
            public string Area
            {
                get { return TumblePrediction.Area; }
            }

            public void Tick()
            {
                TumblePrediction.Tick();
            }

            public void FixedTick()
            {
                TumblePrediction.FixedTick();
            }

            public void LateTick()
            {
            }
        }

        private struct Hint
        {
            public Vector3 Pos;
            public Quaternion Rot;
            /// <summary>
            /// Host unscaled time when the hint arrived, not when it was sent.
            /// </summary>
            public float Time;
            public int Actor;
            public bool HasVel;
            public Vector3 Vel;
            public bool HasFwd;
            public Vector3 Fwd;
            /// <summary>
            /// 0 when the hint carried no valid tid.
            /// </summary>
            public int Tid;
        }

        internal struct HostSetState
        {
            /// <summary>
            /// Valid only when taken on an enabled host; HostAfterSet ignores the rest otherwise.
            /// </summary>
            public bool Valid;
            public int Rev;
            public Vector3 Force;
        }

        private struct PendingVel
        {
            public Vector3 Vel;
            public float Time;
        }

        private enum Phase
        {
            /// <summary>
            /// None means no prediction; only Starting through Handback simulate locally.
            /// </summary>
            None = 0,
            Starting = 1,
            Confirmed = 2,
            Owned = 3,
            Handback = 4,
            Blending = 5,
            Exiting = 6
        }

        internal struct RbState
        {
            /// <summary>
            /// Valid is false for a default value, which RestoreRb ignores.
            /// </summary>
            public bool Valid;
            public bool Kinematic;
            public bool Sleeping;
            public Vector3 Vel;
            public Vector3 AngVel;
        }

        internal struct UpdateSwap
        {
            /// <summary>
            /// Null when no velocity was swapped in.
            /// </summary>
            public PlayerAvatar Av;
            public Vector3 Old;
        }
    }
}
