// Stand-in for the game's player scripts (avatar, grabber, tumble, controller, health, death head): plain state, poses and the tumble RPCs, no input or animation.
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    // The local player's avatar.
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PhysGrabber physGrabber;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerLocalCamera localCamera;
    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public bool isTumbling;
    public bool clientPhysRiding;
    public int clientPhysRidingID = -1;
    // The pose received from the owner, and the one shown, which follows it.
    public Vector3 clientPosition;
    public Quaternion clientRotation = Quaternion.identity;
    public Vector3 clientPositionCurrent;
    public Quaternion clientRotationCurrent = Quaternion.identity;
    public Vector3 rbVelocityRaw;
    public int playerPing;
    public float upgradeTumbleWings;

    private void Awake()
    {
        Wire();
    }

    private void Wire()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!physGrabber) physGrabber = GetComponentInChildren<PhysGrabber>();
        if (!playerHealth) playerHealth = GetComponentInChildren<PlayerHealth>();
        if (!tumble) tumble = GetComponentInChildren<PlayerTumble>();
        if (!PlayerVisionTarget) PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>();
        if (!localCamera) localCamera = GetComponentInChildren<PlayerLocalCamera>();
    }

    private void Start()
    {
        Wire();
        isLocal = !SemiFunc.IsMultiplayer() || photonView && photonView.IsMine;
        if (isLocal) instance = this;
        clientPosition = clientPositionCurrent = transform.position;
        clientRotation = clientRotationCurrent = transform.rotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting)
        {
            stream.SendNext(transform.position);
            stream.SendNext(transform.rotation);
            stream.SendNext(rbVelocityRaw);
            stream.SendNext(clientPhysRidingID);
        }
        else
        {
            clientPosition = (Vector3)stream.ReceiveNext();
            clientRotation = (Quaternion)stream.ReceiveNext();
            rbVelocityRaw = (Vector3)stream.ReceiveNext();
            clientPhysRidingID = (int)stream.ReceiveNext();
            clientPhysRiding = clientPhysRidingID != -1;
        }
    }

    // A remote avatar stands at the pose shown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (isLocal) return;
        transform.position = clientPositionCurrent;
        transform.rotation = clientRotationCurrent;
    }

    // The pose shown eases toward the pose received.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (isLocal) return;
        float t = Mathf.Clamp01(Time.deltaTime * 15f);
        clientPositionCurrent = Vector3.Lerp(clientPositionCurrent, clientPosition, t);
        clientRotationCurrent = Quaternion.Slerp(clientRotationCurrent, clientRotation, t);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRPC(Vector3 position, Quaternion rotation)
    {
        transform.position = clientPosition = clientPositionCurrent = position;
        transform.rotation = clientRotation = clientRotationCurrent = rotation;
        isDisabled = false;
        deadSet = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveRPC(bool _revivedByTruck)
    {
        isDisabled = false;
        deadSet = false;
        if (playerHealth && playerHealth.health <= 0) playerHealth.health = 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

// Where a player looks from.
public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;

    private void Awake()
    {
        if (!VisionTransform) VisionTransform = transform;
    }
}

// The local player's camera; a scripted view may take it over.
public class PlayerLocalCamera : MonoBehaviour
{
    public Transform overrideTransform;

    public Transform GetOverrideTransform() => overrideTransform ? overrideTransform : transform;
}

public class PhysGrabber : MonoBehaviour
{
    public enum GrabState { None, Grab, Stick }

    // The local player's grabber.
    public static PhysGrabber instance;
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public bool isLocal;
    public bool grabbed;
    public GrabState grabState;
    public PhysGrabObject grabbedPhysGrabObject;
    public int grabRevision;
    // The point held on the object (kept on it through grabLocalPoint) and the puller it is drawn to.
    public Transform physGrabPoint;
    public Transform physGrabPointPuller;
    public Vector3 physGrabPointPullerPosition;
    public Vector3 grabLocalPoint;
    public float forceMax = 4f;
    public float throwStrength;
    public float initialPressTimer;
    public float grabDisableTimer;
    public float grabBeamAlpha = 1f;
    public float overrideGrabTimer;
    public bool overrideGrabRelease;

    private void Awake()
    {
        if (!photonView) photonView = GetComponentInParent<PhotonView>();
        if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
        if (!physGrabPoint) physGrabPoint = Child("physGrabPoint");
        if (!physGrabPointPuller) physGrabPointPuller = Child("physGrabPointPuller");
    }

    private Transform Child(string childName)
    {
        Transform t = new GameObject(childName).transform;
        t.SetParent(transform, false);
        return t;
    }

    private void Start()
    {
        isLocal = !SemiFunc.IsMultiplayer() || photonView && photonView.IsMine;
        if (isLocal) instance = this;
    }

    // The local puller is where the player aims; a remote one is where the stream puts it.
    private void Follow()
    {
        if (isLocal) physGrabPointPullerPosition = physGrabPointPuller.position;
        else physGrabPointPuller.position = physGrabPointPullerPosition;
        if (grabbed && grabbedPhysGrabObject)
            physGrabPoint.position = grabbedPhysGrabObject.transform.TransformPoint(grabLocalPoint);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        Follow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float dt = Time.deltaTime;
        initialPressTimer -= dt;
        grabDisableTimer -= dt;
        if (overrideGrabTimer > 0f && (overrideGrabTimer -= dt) <= 0f && overrideGrabRelease && grabbed)
            ReleaseObject(-1, 0.1f);
        Follow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting) stream.SendNext(physGrabPointPullerPosition);
        else physGrabPointPullerPosition = (Vector3)stream.ReceiveNext();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (grabbed && grabbedPhysGrabObject) grabbedPhysGrabObject.GrabEnded(this);
        if (instance == this) instance = null;
    }

    // The game makes the player hold the object for a while (release: let go when the time is up).
    public void OverrideGrab(PhysGrabObject target, float _time, bool _release)
    {
        if (!target) return;
        if (grabbed && grabbedPhysGrabObject != target) ReleaseObject(-1, 0f);
        if (!grabbed) target.GrabStarted(this);
        overrideGrabTimer = _time;
        overrideGrabRelease = _release;
    }

    // Lets go of the held object (of that view only, unless -1) and may not grab again for a while.
    public void ReleaseObject(int photonViewID, float _disableTimer)
    {
        PhysGrabObject held = grabbedPhysGrabObject;
        if (!grabbed || !held) return;
        if (photonViewID != -1 && held.photonView && held.photonView.ViewID != photonViewID) return;
        held.GrabEnded(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabDisableTimer = _disableTimer;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public bool setup;
    public bool isTumbling;
    public bool isTumblingPrevious;
    // Held tumbling by the game for a while (tumbleOverrideTimer), or by a cocoon.
    public bool tumbleOverride;
    public float tumbleOverrideTimer;
    public bool cocoonHeld;
    public float tumbleStunTimer;
    public float customGravity = 10f;
    public float customGravityOverrideTimer;
    public int impactHurtDamage;
    public float impactHurtTimer;
    // Push the simulating peer gives the body at its next step.
    public Vector3 tumbleForce;
    // Tumble-launch upgrade level.
    public int tumbleLaunch;
    public bool tumbleRequestIsTumbling;
    public bool tumbleRequestPlayerInput;
    public float tumbleRequestTimer;
    public int tumbleStateRevision;

    private void Awake()
    {
        Wire();
    }

    private void Wire()
    {
        if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!rb) rb = GetComponent<Rigidbody>();
    }

    private void Start()
    {
        Wire();
        if (rb) rb.isKinematic = !isTumbling;
        setup = playerAvatar && photonView && physGrabObject && rb;
    }

    public bool CocoonHeld() => cocoonHeld;

    // Only the master sets the tumble; a player asks it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        if (isTumbling == _isTumbling) return;
        if (tumbleRequestTimer > 0f && tumbleRequestIsTumbling == _isTumbling && tumbleRequestPlayerInput == _playerInput) return;
        tumbleRequestIsTumbling = _isTumbling;
        tumbleRequestPlayerInput = _playerInput;
        tumbleRequestTimer = 0.5f;
        if (SemiFunc.IsMasterClientOrSingleplayer()) TumbleSet(_isTumbling, _playerInput);
        else photonView.RPC("TumbleRequestRPC", RpcTarget.MasterClient, _isTumbling, _playerInput);
    }

    public void TumbleRequestRPC(bool _isTumbling, bool _playerInput, PhotonMessageInfo _info)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) TumbleSet(_isTumbling, _playerInput);
    }

    // Master: a new state revision for everyone; a player's own tumble gets its launch push.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool _isTumbling, bool _playerInput)
    {
        if (isTumbling == _isTumbling) return;
        tumbleStateRevision++;
        if (_isTumbling && _playerInput && tumbleLaunch > 0 && playerAvatar)
            tumbleForce += playerAvatar.transform.forward * (3f * tumbleLaunch);
        if (SemiFunc.IsMultiplayer())
            photonView.RPC("TumbleSetRPC", RpcTarget.All, _isTumbling, _playerInput, tumbleStateRevision);
        else TumbleSetRPC(_isTumbling, _playerInput, tumbleStateRevision, default);
    }

    // The body takes over from the avatar while tumbling and hands back on getting up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSetRPC(bool _isTumbling, bool _playerInput, int _stateRevision, PhotonMessageInfo _info)
    {
        if (!SemiFunc.MasterOnlyRPC(_info)) return;
        tumbleStateRevision = _stateRevision;
        tumbleRequestTimer = 0f;
        isTumbling = _isTumbling;
        if (playerAvatar)
        {
            playerAvatar.isTumbling = _isTumbling;
            if (_isTumbling) transform.position = playerAvatar.transform.position;
            else playerAvatar.transform.position = transform.position;
        }
        if (rb) rb.isKinematic = !_isTumbling;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float dt = Time.deltaTime;
        tumbleRequestTimer -= dt;
        tumbleOverrideTimer -= dt;
        tumbleStunTimer -= dt;
        customGravityOverrideTimer -= dt;
        impactHurtTimer -= dt;
        tumbleOverride = tumbleOverrideTimer > 0f;
        // The body starts off with the avatar's speed.
        if (isTumbling && !isTumblingPrevious && rb && !rb.isKinematic && playerAvatar)
            rb.linearVelocity = playerAvatar.rbVelocityRaw;
        isTumblingPrevious = isTumbling;
    }

    // The simulating peer pushes the tumbling body and adds the extra gravity while nobody holds it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!setup || !isTumbling || rb.isKinematic) return;
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
        {
            if (tumbleForce != Vector3.zero) rb.AddForce(tumbleForce, ForceMode.Impulse);
            tumbleForce = Vector3.zero;
            if (rb.useGravity && physGrabObject.playerGrabbing.Count <= 0 && customGravityOverrideTimer <= 0f)
                rb.AddForce(-Vector3.up * customGravity, ForceMode.Force);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleForceRPC(Vector3 _force)
    {
        tumbleForce += _force;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleTorqueRPC(Vector3 _torque)
    {
        if (rb) rb.AddTorque(_torque, ForceMode.Impulse);
    }

    // Keeps the player tumbling for at least this long.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleOverrideTime(float _time)
    {
        tumbleOverrideTimer = Mathf.Max(tumbleOverrideTimer, _time);
        tumbleOverride = true;
    }
}

// The local player's body.
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    // Speed of a body that knocks the player over.
    public float tumbleImpactSpeed = 8f;

    private void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision other)
    {
        PlayerAvatar me = PlayerAvatar.instance;
        if (other.rigidbody && other.relativeVelocity.magnitude > tumbleImpactSpeed && me && me.tumble)
            me.tumble.TumbleRequest(true, false);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100;
    public bool hurtFreeze;
    public float hurtFreezeTimer;

    private void Awake()
    {
        if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    private void Update()
    {
        if (hurtFreeze && (hurtFreezeTimer -= Time.deltaTime) <= 0f) hurtFreeze = false;
    }

    // Hurt by another player or an object; saving grace leaves a living player at 1.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool _hurtFreeze)
    {
        int floor = savingGrace && health > 1 ? 1 : 0;
        health = Math.Max(floor, health - damage);
        if (health <= 0 && playerAvatar) playerAvatar.deadSet = true;
        if (_hurtFreeze) HurtFreezeOverride(0.1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtFreezeOverride(float _time)
    {
        hurtFreeze = true;
        hurtFreezeTimer = Mathf.Max(hurtFreezeTimer, _time);
    }
}

// A dead player's head: a grabbable body the spectating player can make jump.
public class PlayerDeathHead : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool triggered;
    public float triggeredTimer;
    public bool overrideSpectated;
    public float overridePositionRotationTimer;
    public float spectatedJumpChargeAmountMax = 10f;
    public float spectatedJumpForce;
    public float spectatedJumpedTimer;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    private void Start() => Awake();

    private void Update()
    {
        triggeredTimer -= Time.deltaTime;
        overridePositionRotationTimer -= Time.deltaTime;
    }

    // The master makes the head jump with the force the spectator asked for.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!triggered || !physGrabObject || !physGrabObject.rb) return;
        // The pause between jumps runs where the head is hosted; the jump itself is the master's.
        if (spectatedJumpedTimer > 0f)
        {
            if (PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer()) spectatedJumpedTimer -= Time.fixedDeltaTime;
        }
        else if (spectatedJumpForce > 0f && SemiFunc.IsMasterClient())
        {
            physGrabObject.rb.AddForce(Vector3.up * spectatedJumpForce, ForceMode.Impulse);
            spectatedJumpForce = 0f;
            spectatedJumpedTimer = 1f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpectatedJumpSpinRPC(float _force, PhotonMessageInfo _info)
    {
        if (!SemiFunc.MasterOnlyRPC(_info)) return;
        spectatedJumpForce = Mathf.Min(_force, spectatedJumpChargeAmountMax);
    }
}
