// Stand-in for the game's enemy scripts: a root the master moves and streams, a body that follows it, health and stun, no AI.
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// How heavy an enemy is, for what it takes to stun it.
public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public class Enemy : MonoBehaviour
{
    public PhotonView photonView;
    public EnemyType Type = EnemyType.Medium;
    // Whether this peer runs the enemy (the master, or single player).
    public bool MasterClient;
    // Where the master has the enemy; other peers move the root toward it.
    public Vector3 PositionTarget;
    public EnemyHealth Health;
    public bool HasHealth;
    public EnemyStateStunned StateStunned;
    public bool HasStateStunned;
    public EnemyRigidbody Rigidbody;
    public bool HasRigidbody;

    private void Awake()
    {
        Wire();
    }

    private void Start()
    {
        Wire();
        PositionTarget = transform.position;
    }

    private void Wire()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!Health) Health = GetComponentInChildren<EnemyHealth>();
        if (!StateStunned) StateStunned = GetComponentInChildren<EnemyStateStunned>();
        if (!Rigidbody) Rigidbody = GetComponentInChildren<EnemyRigidbody>();
        HasHealth = Health;
        HasStateStunned = StateStunned;
        HasRigidbody = Rigidbody;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        MasterClient = SemiFunc.IsMasterClientOrSingleplayer();
        if (MasterClient) PositionTarget = transform.position;
        else transform.position = Vector3.Lerp(transform.position, PositionTarget, Time.deltaTime * 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting) stream.SendNext(PositionTarget);
        else PositionTarget = (Vector3)stream.ReceiveNext();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnemyTeleportedRPC(Vector3 teleportPosition, PhotonMessageInfo _info)
    {
        transform.position = PositionTarget = teleportPosition;
    }
}

public class EnemyHealth : MonoBehaviour
{
    public Enemy enemy;
    public int health = 100;
    public bool dead;
    // Whether thrown objects hurt (and stun) this enemy, and how much.
    public bool objectHurt = true;
    public float objectHurtDisableTimer;
    public float objectHurtMultiplier = 1f;
    public bool objectHurtStun = true;
    // Told when an object hurt the enemy, with the object and who held it.
    public Action onObjectHurt;
    public PhysGrabObject onObjectHurtPhysObject;
    public PlayerAvatar onObjectHurtPlayer;

    private void Awake()
    {
        if (!enemy) enemy = GetComponentInParent<Enemy>();
    }

    private void Update()
    {
        objectHurtDisableTimer -= Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead) return;
        health = Math.Max(0, health - _damage);
        dead = health == 0;
    }
}

// The enemy's physical body: the master drives it to the enemy's position.
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public PhotonView photonView;
    public float followSpeed = 10f;

    private void Awake()
    {
        Wire();
    }

    private void Start()
    {
        Wire();
    }

    private void Wire()
    {
        if (!enemy) enemy = GetComponentInParent<Enemy>();
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!photonView) photonView = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!enemy || !rb || rb.isKinematic || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        Vector3 want = (enemy.transform.position - rb.position) * followSpeed;
        rb.AddForce(want - rb.linearVelocity, ForceMode.VelocityChange);
    }
}

public class EnemyStateStunned : MonoBehaviour
{
    public Enemy enemy;
    public float stunTimer;

    private void Awake()
    {
        if (!enemy) enemy = GetComponentInParent<Enemy>();
    }

    private void Update()
    {
        stunTimer -= Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(float _time)
    {
        stunTimer = Mathf.Max(stunTimer, _time);
    }
}
