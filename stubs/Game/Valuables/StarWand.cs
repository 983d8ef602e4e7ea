// Stand-in for the game's star wand valuable and the slow spell it casts: plain physics, no effects.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ValuableStarWand : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public PhotonView photonView;
    public bool canShoot = true;
    public bool readyToShoot;
    public float shootTimer;
    public float shootCooldown = 2f;
    public float angularVelocityThreshold = 8f;
    public float rotateTorque = 2f;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
    }

    private void FixedUpdate()
    {
        if (!rb || !physGrabObject) return;
        if (physGrabObject.grabbed) RotateOnGrab();
        HandleShooting();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAngularVelocityAboveThreshold()
    {
        // Only the master's body spins for real; elsewhere it is only shown.
        return SemiFunc.IsMasterClientOrSingleplayer() && rb.angularVelocity.magnitude > angularVelocityThreshold;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleShooting()
    {
        if (!canShoot)
        {
            shootTimer += Time.deltaTime;
            canShoot = shootTimer >= shootCooldown;
            return;
        }
        if (IsAngularVelocityAboveThreshold())
        {
            readyToShoot = true;
            return;
        }
        if (!readyToShoot) return;
        // The swing has passed its peak: the wand stops with it and casts.
        RotateOnPeak();
        CastSpell(SemiFunc.IsMasterClientOrSingleplayer());
        shootTimer = 0f;
        readyToShoot = false;
        canShoot = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RotateOnGrab()
    {
        // Held, the wand turns its tip up; the master turns the body.
        if (SemiFunc.IsMasterClientOrSingleplayer()) rb.AddTorque(Vector3.Cross(transform.forward, Vector3.up) * rotateTorque);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RotateOnPeak()
    {
        // At the peak the spin is damped, so the wand points where it was swung.
        if (SemiFunc.IsMasterClientOrSingleplayer()) rb.angularVelocity *= 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CastSpell(bool _master)
    {
        // Only the master spawns the spell.
        if (!_master) return;
        var go = new GameObject("SlowProjectile");
        go.transform.position = transform.position + transform.forward;
        go.AddComponent<Rigidbody>().useGravity = false;
        go.AddComponent<SlowProjectile>().SetSpawnerRPC(photonView ? photonView.ViewID : 0);
    }
}

public class SlowProjectile : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView spawner;
    public float speed = 3f;

    // Awake, not Start: the caster sets the spawner right after adding the projectile.
    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSpawnerRPC(int _spawnerViewID)
    {
        spawner = PhotonView.Find(_spawnerViewID);
        // The master sends the spell off along its caster's aim.
        if (SemiFunc.IsMasterClientOrSingleplayer() && spawner && rb) rb.linearVelocity = spawner.transform.forward * speed;
    }
}
