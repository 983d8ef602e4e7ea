/*
 * Holds everything the authority code keeps about one networked physics object: its view id and
 * the game components found on it, who the host says simulates it and at which epoch, the local
 * role, and the follow, blend, carry, ride and render state. It also holds the time marks for
 * claims, releases, vetoes and locks, and the object's kind with its item-specific components. The
 * class has no methods and one computed property, CargoOnly. Other code reads and writes the
 * fields directly, so every rule about their values is kept by that code.
 */
using NetworkSync.Sync;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Authority
{
    // Per-object state.
    internal sealed class Entry
    {
        public int ViewId;
        public PhysGrabObject Pgo;
        public Rigidbody Rb;
        public PhotonTransformView Ptv;

        public int Owner;       // host view of the sim owner
        public int Epoch;       // host view epoch
        public bool PendingLocal; // we sent a claim and are waiting for the host
        public float PendingSince;
        public Role Role;
        public bool Tracked;
        public PhysGrabObject TrackedPgo;
        public PhotonTransformView TrackedPtv;

        public bool Saved;
        public bool SavedKinematic;
        public RigidbodyInterpolation SavedInterp;
        public CollisionDetectionMode SavedCcd;

        public SnapshotBuffer Buffer;  // when Role == Follow
        public float LastHeard;
        public bool SnapPending;
        public bool BlendActive;
        public float BlendStart;
        public Vector3 BlendPos;
        public Quaternion BlendRot;
        public Vector3 LastVel;
        public Vector3 LastAngVel;
        public float GrantTime;
        public bool ReleaseSent;
        public float ReleaseSentTime;
        public Vector3 LastSentPos;
        public bool WasGranted;
        /// <summary>
        /// The packet is kept together with its timestamp in IgnoredPacketTs.
        /// </summary>
        public byte[] IgnoredPacket;
        public int IgnoredPacketTs;
        public PhysGrabber LocalGrabberInserted; // the grabber the prefix put us in, if any
        public Vector3 LateThrow;          // late velocity impulse (throw after the host let go)
        /// <summary>
        /// Starts at -100 instead of the default 0, like most time marks below. LetGoTime,
        /// CalmSince, ForeignCartSince and BodyVetoSince start at -1 instead.
        /// </summary>
        public float LateThrowTime = -100f;

        public float LastAwakeHeard = -100f;

        public float LetGoTime = -1f;
        public float CalmSince = -1f;
        public float LastSendTime = -100f;
        public float LastClaimTime = -100f;
        public float GrabClaimTime = -100f;

        public bool StaleFollow;

        // carry: we push this object while simulating a cart that holds it
        public Entry Carrier;
        public Vector3 CarryPos;
        /// <summary>
        /// Starts at identity because a default Quaternion is all zeros, which is not a valid
        /// rotation. RenderRot and InvRot start the same way.
        /// </summary>
        public Quaternion CarryRot = Quaternion.identity;
        public float CarryUntil;
        public bool CarryCollideOff;

        // carrier-relative buffer (item pushed together with its cart)
        public SnapshotBuffer RelBuffer;
        /// <summary>
        /// An int, unlike Carrier, which holds the Entry itself.
        /// </summary>
        public int RelCarrier;

        public bool BlendLocal;
        public int RenderStep;
        public Vector3 RenderPos;
        public Quaternion RenderRot = Quaternion.identity;
        public Vector3 RenderVel;

        public int RideView;
        public float RideSeen = -100f;

        public float ForeignCartSince = -1f;

        public float HoldUntil = -100f;

        public float VetoUntil = -100f;

        public float LocalLetGoAt = -100f;
        public float HostTouchAt = -100f;

        public bool ContactClaimed;

        public sbyte HostInCart = -1;          // host cart query: -1 unknown, 1 yes, 0 no
        public float ContactRetryAt;
        public float HostOwnerSince;

        /// <summary>
        /// Internal rather than public, unlike the fields around it, though the class itself is
        /// internal.
        /// </summary>
        internal int ImpSimState;
        internal float ImpSimLast;

        public float HostLockUntil;
        /// <summary>
        /// A string that goes with the HostLockUntil time mark.
        /// </summary>
        public string HostLockWhy;

        public float BodyClaimTime = -100f;
        public bool BodyClaimOpen;
        public int BodyClaimEpoch;

        public float BodyPushAt = -100f;
        public float BodyBackoffUntil;
        public float BodyVetoSince = -1f;

        public bool InvHidden;
        public Vector3 InvPos;
        public Quaternion InvRot = Quaternion.identity;
        public float TakeoutUntil = -100f;

        /// <summary>
        /// Decides CargoOnly below. The component fields after it are set per object and can stay
        /// null.
        /// </summary>
        public EligKind Kind;
        public PhysGrabHinge Hinge;
        public ItemEquippable Equip;
        public ItemOrb Orb;
        public ItemMine Mine;
        public ItemTracker Tracker;
        public ItemToggle Toggle;
        public bool HingePointFixed;

        public ItemDrone ToolDrone;
        public ItemLadder ToolLadder;
        public ItemWalkieTalkie ToolWalkie;
        public ItemReviveItem ToolRevive;
        public ItemCartCannonMain ToolCannon;
        public ItemValuableBox ToolBox;
        public PlayerDeathHead ToolHead;
        public MonoBehaviour ValScript;
        /// <summary>
        /// Kind Cargo gives true. Kind CargoSpecial gives true while
        /// SpecialItems.FeatureLive(EligKind.CargoSpecial) returns false, so such an object counts
        /// as plain cargo until that feature is live. Every other Kind gives false.
        /// </summary>
        public bool CargoOnly => Kind == EligKind.Cargo
            || (Kind == EligKind.CargoSpecial && !SpecialItems.FeatureLive(EligKind.CargoSpecial));
    }
}
