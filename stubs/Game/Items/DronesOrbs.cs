// Stand-in for the game's drones and orbs (ItemDrone*, ItemOrb*): plain target picking and the master's physics effects on their targets.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>A drone: switched on, the master locks its magnet onto the nearest other grab object in
/// reach and tells everyone; the drone's effect script then works on that target.</summary>
public class ItemDrone : MonoBehaviour
{
    public enum State { Idle, Searching, Attached }

    public State currentState;
    public bool itemActivated;
    public bool magnetActive;
    public PhysGrabObject magnetTargetPhysGrabObject;
    public PlayerAvatar droneOwner;
    public float magnetRange = 5f;
    public ItemToggle itemToggle;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        itemToggle = ItemRefs.Own(this, itemToggle);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
    }

    private void Start() => Awake();

    private void Update()
    {
        bool on = itemToggle && itemToggle.toggleState;
        if (on != itemActivated)
        {
            itemActivated = on;
            droneOwner = on ? SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID) : null;
            magnetActive = false;
            magnetTargetPhysGrabObject = null;
            currentState = on ? State.Searching : State.Idle;
        }
        if (!itemActivated || magnetActive || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        PhysGrabObject best = null;
        float bestSqr = magnetRange * magnetRange;
        foreach (var p in FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            float d = (p.transform.position - transform.position).sqrMagnitude;
            if (p != physGrabObject && p.photonView && d <= bestSqr)
            {
                best = p;
                bestSqr = d;
            }
        }
        if (!best) return;
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("MagnetTargetRPC", RpcTarget.All, best.photonView.ViewID);
        else MagnetTargetRPC(best.photonView.ViewID);
    }

    public void MagnetTargetRPC(int targetViewID)
    {
        var pv = PhotonView.Find(targetViewID);
        magnetTargetPhysGrabObject = pv ? pv.GetComponent<PhysGrabObject>() : null;
        magnetActive = magnetTargetPhysGrabObject;
        currentState = magnetActive ? State.Attached : State.Searching;
    }

    /// <summary>The target the master works on: none while the drone sits in an inventory or its
    /// magnet is off.</summary>
    internal PhysGrabObject MasterTarget(ItemEquippable itemEquippable) =>
        (itemEquippable && itemEquippable.isEquipped) || !itemActivated || !magnetActive || !SemiFunc.IsMasterClientOrSingleplayer()
            ? null : magnetTargetPhysGrabObject;
}

/// <summary>Feather drone: its target is light and slow.</summary>
public class ItemDroneFeather : MonoBehaviour
{
    public ItemDrone itemDrone;
    public ItemEquippable itemEquippable;

    private void Awake()
    {
        itemDrone = ItemRefs.Own(this, itemDrone);
        itemEquippable = ItemRefs.Own(this, itemEquippable);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        var target = itemDrone.MasterTarget(itemEquippable);
        if (!target) return;
        target.OverrideMass(1f, 0.1f);
        target.OverrideDrag(1f, 0.1f);
        target.OverrideAngularDrag(5f, 0.1f);
    }
}

/// <summary>Zero-gravity drone: its target floats.</summary>
public class ItemDroneZeroGravity : MonoBehaviour
{
    public ItemDrone itemDrone;
    public ItemEquippable itemEquippable;

    private void Awake()
    {
        itemDrone = ItemRefs.Own(this, itemDrone);
        itemEquippable = ItemRefs.Own(this, itemEquippable);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var target = itemDrone.MasterTarget(itemEquippable);
        if (!target) return;
        target.OverrideDrag(0.1f, 0.1f);
        target.OverrideAngularDrag(0.1f, 0.1f);
        target.OverrideZeroGravity(0.1f);
    }
}

/// <summary>Indestructible drone: its target cannot break.</summary>
public class ItemDroneIndestructible : MonoBehaviour
{
    public ItemDrone itemDrone;
    public ItemEquippable itemEquippable;

    private void Awake()
    {
        itemDrone = ItemRefs.Own(this, itemDrone);
        itemEquippable = ItemRefs.Own(this, itemEquippable);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var target = itemDrone.MasterTarget(itemEquippable);
        if (target) target.OverrideIndestructible(0.1f);
    }
}

/// <summary>Torque drone: its target is pulled toward the drone's owner.</summary>
public class ItemDroneTorque : MonoBehaviour
{
    public ItemDrone itemDrone;
    public ItemEquippable itemEquippable;
    public float pullForce = 2f;

    private void Awake()
    {
        itemDrone = ItemRefs.Own(this, itemDrone);
        itemEquippable = ItemRefs.Own(this, itemEquippable);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        var target = itemDrone.MasterTarget(itemEquippable);
        var owner = itemDrone.droneOwner;
        if (!target || target.isEnemy || !owner || owner.isDisabled) return;
        var rb = target.rb;
        if (rb.isKinematic) return;
        rb.AddForce((owner.transform.position - rb.position).normalized * pullForce / rb.mass);
        target.OverrideFragility(0.65f);
    }
}

/// <summary>An orb: switched on, every other grab object within its radius is under its effect.</summary>
public class ItemOrb : MonoBehaviour
{
    public bool itemActive;
    public float orbRadius = 2f;
    public List<PhysGrabObject> objectAffected = new List<PhysGrabObject>();
    public ItemToggle itemToggle;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        itemToggle = ItemRefs.Own(this, itemToggle);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
    }

    private void Start() => Awake();

    private void Update()
    {
        itemActive = itemToggle && itemToggle.toggleState;
        objectAffected.Clear();
        if (!itemActive) return;
        foreach (var p in FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
            if (p != physGrabObject && (p.transform.position - transform.position).sqrMagnitude <= orbRadius * orbRadius)
                objectAffected.Add(p);
    }

    /// <summary>The objects the master works on: none while the orb is off.</summary>
    internal List<PhysGrabObject> MasterTargets() =>
        itemActive && SemiFunc.IsMasterClientOrSingleplayer() ? objectAffected : NoTargets;

    private static readonly List<PhysGrabObject> NoTargets = new List<PhysGrabObject>();
}

/// <summary>Feather orb: what it holds is light and slow.</summary>
public class ItemOrbFeather : MonoBehaviour
{
    public ItemOrb itemOrb;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        itemOrb = ItemRefs.Own(this, itemOrb);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        foreach (var target in itemOrb.MasterTargets())
        {
            target.OverrideMass(1f, 0.1f);
            target.OverrideDrag(1f, 0.1f);
            target.OverrideAngularDrag(5f, 0.1f);
        }
    }
}

/// <summary>Zero-gravity orb: what it holds floats.</summary>
public class ItemOrbZeroGravity : MonoBehaviour
{
    public ItemOrb itemOrb;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        itemOrb = ItemRefs.Own(this, itemOrb);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        foreach (var target in itemOrb.MasterTargets())
        {
            target.OverrideDrag(0.5f, 0.1f);
            target.OverrideAngularDrag(0.5f, 0.1f);
            target.OverrideZeroGravity(0.1f);
        }
    }
}

/// <summary>Indestructible orb: what it holds cannot break.</summary>
public class ItemOrbIndestructible : MonoBehaviour
{
    public ItemOrb itemOrb;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        itemOrb = ItemRefs.Own(this, itemOrb);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        foreach (var target in itemOrb.MasterTargets()) target.OverrideIndestructible(0.1f);
    }
}

/// <summary>Torque orb: what it holds turns sticky and tough.</summary>
public class ItemOrbTorque : MonoBehaviour
{
    public ItemOrb itemOrb;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        itemOrb = ItemRefs.Own(this, itemOrb);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        foreach (var target in itemOrb.MasterTargets())
        {
            target.OverrideFragility(0.1f);
            target.OverrideMaterial(SemiFunc.PhysicMaterialSticky(), 0.1f);
        }
    }
}

/// <summary>Magnet orb: what it holds is pulled in and carried along with the orb.</summary>
public class ItemOrbMagnet : MonoBehaviour
{
    public ItemOrb itemOrb;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        itemOrb = ItemRefs.Own(this, itemOrb);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        foreach (var target in itemOrb.MasterTargets())
        {
            var rb = target.rb;
            if (rb.isKinematic) continue;
            Vector3 toOrb = transform.position - target.transform.position;
            if (toOrb.magnitude > 0.45f) rb.AddForce(toOrb.normalized * Mathf.Clamp(rb.mass * 10f, 0.2f, 5f));
            rb.linearVelocity = physGrabObject.rb.linearVelocity;
            target.OverrideZeroGravity(0.1f);
        }
    }
}
