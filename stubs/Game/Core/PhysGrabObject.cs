// Stand-in for the game's PhysGrabObject: a grabbable body with plain grab forces, timed overrides and the grab RPCs, no effects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Moves a Photon-synced Rigidbody that players grab. On the master or in single player,
/// FixedUpdate either pins a frozen body and then applies its stored impulses, or pulls it toward
/// each grabber's puller; other peers copy the streamed velocity while it is held. Grabbing runs
/// GrabStarted, then GrabLinkRPC on every peer, then the master's GrabPlayerAddRPC broadcast.
/// Letting go runs GrabEnded, then GrabEndedRPC on the master, which throws and broadcasts
/// GrabPlayerRemoveRPC. The playerGrabbing list they keep sets grabbed, each grabber's share of the
/// force and the sync divisor, and the Override methods start timers that OverrideTimersTick counts
/// down on the master.
/// </summary>
public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    public PhotonTransformView photonTransformView;
    public PhysGrabObjectImpactDetector impactDetector;
    public bool hasImpactDetector;
    public PhysGrabHinge hinge;
    public bool hasHinge;
    public bool isValuable, isCart, isEnemy, isPlayer, isGun, isMelee;
    // Whether this peer simulates the body (the master, or single player).
    public bool isMaster;
    public bool spawned;
    public bool dead;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;
    public bool grabbedLocal;
    public float grabbedTimer;
    public PlayerAvatar lastPlayerGrabbing;
    public Vector3 centerPoint;
    public Vector3 rbVelocity;
    public Vector3 rbAngularVelocity;
    public bool isKinematic;
    public float massOriginal = 1f;
    public float enemyInteractTimer;
    public bool physRidingDisabled;
    public bool frozen;
    public float frozenTimer;
    public Vector3 frozenForce;
    public Vector3 frozenTorque;
    // Impacts raised by scripts on the object (doors...), turned into impacts by the detector.
    public bool lightImpactImpulse, mediumImpactImpulse, heavyImpactImpulse;
    public float impactHappenedTimer, impactLightTimer, impactMediumTimer, impactHeavyTimer;
    public float overrideDisableBreakEffectsTimer;
    public float timerAlterMass, timerAlterDrag, timerAlterAngularDrag, timerZeroGravity, timerAlterMaterial;
    public float timerAlterIndestructible, timerAlterFragility, timerAlterKinematic;
    // -123 means not deactivated.
    public float timerAlterDeactivate = -123f;
    public float alterDrag, alterAngularDrag;
    public Object alterMaterial;

    private void Awake()
    {
        Wire();
    }

    // The prefab's parts: the body, its view and sync, and the scripts that make it a kind of object.
    private void Wire()
    {
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!photonTransformView) photonTransformView = GetComponent<PhotonTransformView>();
        if (!impactDetector) impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        if (!hinge) hinge = GetComponent<PhysGrabHinge>();
        hasImpactDetector = impactDetector;
        hasHinge = hinge;
        isValuable = GetComponent<ValuableObject>();
        isCart = GetComponent<PhysGrabCart>();
        isEnemy = GetComponent<EnemyRigidbody>();
        isPlayer = GetComponent<PlayerTumble>();
        isGun = GetComponent<ItemGun>();
        isMelee = GetComponent<ItemMelee>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Wire();
        massOriginal = rb ? rb.mass : 1f;
        isMaster = SemiFunc.IsMasterClientOrSingleplayer();
        centerPoint = rb ? rb.worldCenterOfMass : transform.position;
        spawned = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (PhysGrabber g in playerGrabbing)
        {
            if (g && g.grabbedPhysGrabObject == this)
            {
                g.grabbed = false;
                g.grabbedPhysGrabObject = null;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        isMaster = SemiFunc.IsMasterClientOrSingleplayer();
        grabbed = playerGrabbing.Count > 0;
        float dt = Time.deltaTime;
        grabbedTimer = grabbed ? 0.5f : grabbedTimer - dt;
        enemyInteractTimer -= dt;
        impactHappenedTimer -= dt;
        impactLightTimer -= dt;
        impactMediumTimer -= dt;
        impactHeavyTimer -= dt;
        overrideDisableBreakEffectsTimer -= dt;
        centerPoint = rb ? rb.worldCenterOfMass : transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!rb) return;
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            if (frozen) FrozenTick();
            else if (playerGrabbing.Count > 0) PhysicsGrabbingManipulation();
            rbVelocity = rb.linearVelocity;
            rbAngularVelocity = rb.angularVelocity;
            isKinematic = rb.isKinematic;
        }
        else if (playerGrabbing.Count > 0) ClientVelocitySync();
        OverrideTimersTick();
    }

    // Held still while frozen; on release the forces gathered meanwhile are applied.
    private void FrozenTick()
    {
        frozenTimer -= Time.fixedDeltaTime;
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
        if (frozenTimer > 0f) return;
        frozen = false;
        rb.AddForce(frozenForce, ForceMode.Impulse);
        rb.AddTorque(frozenTorque, ForceMode.Impulse);
        frozenForce = Vector3.zero;
        frozenTorque = Vector3.zero;
    }

    // Each grabber pulls its grab point toward its puller, shared between the grabbers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysicsGrabbingManipulation()
    {
        if (!isMaster || !rb || rb.isKinematic || playerGrabbing.Count == 0) return;
        foreach (PhysGrabber g in playerGrabbing)
        {
            if (!g) continue;
            Vector3 from = g.physGrabPoint ? g.physGrabPoint.position : rb.position;
            Vector3 want = Vector3.ClampMagnitude(g.physGrabPointPullerPosition - from, g.forceMax) * 10f;
            rb.AddForce((want - rb.linearVelocity) / playerGrabbing.Count, ForceMode.VelocityChange);
        }
    }

    // A client copies the velocity the simulating peer streams, so a held object does not lag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClientVelocitySync()
    {
        PhotonTransformView ptv = photonTransformView;
        if (!rb || rb.isKinematic || !ptv || !ptv.receivedAny) return;
        rb.linearVelocity = ptv.receivedVelocity;
        rb.angularVelocity = ptv.receivedAngularVelocity;
    }

    // The timed overrides run out where the object is simulated.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideTimersTick()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !rb) return;
        float dt = Time.fixedDeltaTime;
        if (timerAlterMass > 0f && (timerAlterMass -= dt) <= 0f) rb.mass = massOriginal;
        if (timerAlterDrag > 0f)
        {
            timerAlterDrag -= dt;
            rb.linearVelocity *= Mathf.Clamp01(1f - alterDrag * dt);
        }
        if (timerAlterAngularDrag > 0f)
        {
            timerAlterAngularDrag -= dt;
            rb.angularVelocity *= Mathf.Clamp01(1f - alterAngularDrag * dt);
        }
        if (timerZeroGravity > 0f && (timerZeroGravity -= dt) <= 0f) rb.useGravity = true;
        if (timerAlterMaterial > 0f && (timerAlterMaterial -= dt) <= 0f) alterMaterial = null;
        if (timerAlterIndestructible > 0f && (timerAlterIndestructible -= dt) <= 0f && impactDetector)
            impactDetector.isIndestructible = false;
        if (timerAlterFragility > 0f && (timerAlterFragility -= dt) <= 0f && impactDetector) impactDetector.fragility = 1f;
        if (timerAlterKinematic > 0f && (timerAlterKinematic -= dt) <= 0f) rb.isKinematic = false;
        if (timerAlterDeactivate > 0f && (timerAlterDeactivate -= dt) <= 0f) OverrideDeactivateReset();
    }

    // Sync every frame while held or moving, else every fourth.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NetworkThrottleDivisorGet()
    {
        return playerGrabbing.Count > 0 || rb && !rb.IsSleeping() ? 1 : 4;
    }

    private static PhysGrabber Grabber(int photonViewID)
    {
        PhotonView view = PhotonView.Find(photonViewID);
        return view ? view.GetComponent<PhysGrabber>() : null;
    }

    // The local player takes hold: everyone links the grabber to the grab point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player)
    {
        if (!player || !player.photonView) return;
        grabbedLocal = true;
        Vector3 point = player.physGrabPoint ? player.physGrabPoint.position : transform.position;
        int revision = player.grabRevision + 1;
        if (SemiFunc.IsMultiplayer())
            photonView.RPC("GrabLinkRPC", RpcTarget.All, player.photonView.ViewID, point, revision);
        else GrabLinkRPC(player.photonView.ViewID, point, revision, default);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabLinkRPC(int playerPhotonID, Vector3 point, int _grabRevision, PhotonMessageInfo _info)
    {
        PhysGrabber g = Grabber(playerPhotonID);
        if (!g) return;
        g.grabbed = true;
        g.grabbedPhysGrabObject = this;
        g.grabRevision = _grabRevision;
        g.initialPressTimer = 0.2f;
        g.grabLocalPoint = transform.InverseTransformPoint(point);
        if (g.physGrabPoint) g.physGrabPoint.position = point;
        // The master lists the grabber for everyone.
        if (!SemiFunc.IsMultiplayer()) GrabPlayerAddRPC(playerPhotonID, _info);
        else if (PhotonNetwork.IsMasterClient) photonView.RPC("GrabPlayerAddRPC", RpcTarget.All, playerPhotonID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerAddRPC(int photonViewID, PhotonMessageInfo _info)
    {
        PhysGrabber g = Grabber(photonViewID);
        if (!g || playerGrabbing.Contains(g)) return;
        playerGrabbing.Add(g);
        grabbed = true;
        lastPlayerGrabbing = g.playerAvatar;
    }

    // The local player lets go: the master throws the object and delists the grabber.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabEnded(PhysGrabber player)
    {
        if (!player || !player.photonView) return;
        grabbedLocal = false;
        player.grabbed = false;
        player.grabbedPhysGrabObject = null;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("GrabEndedRPC", RpcTarget.MasterClient, player.photonView.ViewID);
        else GrabEndedRPC(player.photonView.ViewID, default);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabEndedRPC(int playerPhotonID, PhotonMessageInfo _info)
    {
        PhysGrabber g = Grabber(playerPhotonID);
        if (!g) return;
        if (playerGrabbing.Contains(g) && rb && !rb.isKinematic) Throw(g);
        if (!SemiFunc.IsMultiplayer()) GrabPlayerRemoveRPC(playerPhotonID, _info);
        else photonView.RPC("GrabPlayerRemoveRPC", RpcTarget.All, playerPhotonID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerRemoveRPC(int photonViewID, PhotonMessageInfo _info)
    {
        PhysGrabber g = Grabber(photonViewID);
        if (!g) return;
        playerGrabbing.Remove(g);
        grabbed = playerGrabbing.Count > 0;
        if (g.grabbedPhysGrabObject == this)
        {
            g.grabbed = false;
            g.grabbedPhysGrabObject = null;
        }
    }

    // The pull the grabber had on the object, boosted by its throw strength.
    public void Throw(PhysGrabber player)
    {
        if (!rb || rb.isKinematic || !player) return;
        Vector3 from = player.physGrabPoint ? player.physGrabPoint.position : rb.position;
        Vector3 velocity = Vector3.ClampMagnitude(player.physGrabPointPullerPosition - from, player.forceMax)
            * (0.5f + player.throwStrength);
        rb.AddForce(velocity * Mathf.Max(rb.mass, 1f), ForceMode.Impulse);
    }

    public void PhysRidingDisabledSet(bool _state)
    {
        physRidingDisabled = _state;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnemyInteractTimeSet()
    {
        enemyInteractTimer = 1f;
    }

    // Hidden: no collisions, no motion, its parts switched off, until the time runs out or a reset.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideDeactivate(float _time = 0.1f)
    {
        timerAlterDeactivate = _time;
        if (rb)
        {
            rb.isKinematic = true;
            rb.detectCollisions = false;
        }
        foreach (Transform child in transform) child.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideDeactivateReset()
    {
        timerAlterDeactivate = -123f;
        if (rb)
        {
            rb.isKinematic = false;
            rb.detectCollisions = true;
        }
        foreach (Transform child in transform) child.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideKinematic(float _time)
    {
        timerAlterKinematic = _time;
        if (rb) rb.isKinematic = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObject()
    {
        dead = true;
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeForces(float _time, Vector3 _force, Vector3 _torque)
    {
        frozen = true;
        frozenTimer = Mathf.Max(frozenTimer, _time);
        frozenForce += _force;
        frozenTorque += _torque;
    }

    public void OverrideMass(float _mass, float _time)
    {
        if (rb) rb.mass = _mass;
        timerAlterMass = _time;
    }

    // The engine stand-in's bodies have no drag: the override damps the velocity itself.
    public void OverrideDrag(float _drag, float _time)
    {
        alterDrag = _drag;
        timerAlterDrag = _time;
    }

    public void OverrideAngularDrag(float _drag, float _time)
    {
        alterAngularDrag = _drag;
        timerAlterAngularDrag = _time;
    }

    public void OverrideZeroGravity(float _time)
    {
        if (rb) rb.useGravity = false;
        timerZeroGravity = _time;
    }

    public void OverrideIndestructible(float _time)
    {
        if (impactDetector) impactDetector.isIndestructible = true;
        timerAlterIndestructible = _time;
    }

    public void OverrideFragility(float _fragility)
    {
        if (impactDetector) impactDetector.fragility = _fragility;
        timerAlterFragility = 0.1f;
    }

    public void OverrideMaterial(Object _material, float _time)
    {
        alterMaterial = _material;
        timerAlterMaterial = _time;
    }
}
