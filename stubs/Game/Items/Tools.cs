// Stand-in for the game's tools (staffs, ladder, leaf blower, walkie-talkie, revive item, rubber duck): plain toggle reactions and forces on their rigidbodies.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Torque staff: a press charges a spell where the staff is simulated; the charged spell
/// costs a bar and leaves from the spawn point. A held staff is kept upright.</summary>
public class ItemStaffTorque : MonoBehaviour
{
    public ItemBattery itemBattery;
    public ItemToggle itemToggle;
    public PhysGrabObject physGrabObject;
    public Transform projectileSpawnPoint;
    public GameObject projectilePrefab;
    public float chargeTime = 0.5f;
    public float chargeTimer = -1f;
    private bool toggleStatePrev;

    private void Awake()
    {
        itemBattery = ItemRefs.Own(this, itemBattery);
        itemToggle = ItemRefs.Own(this, itemToggle);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
        projectileSpawnPoint = ItemRefs.Point(this, projectileSpawnPoint, "projectileSpawnPoint", Vector3.up);
    }

    private void Start() => Awake();

    private void Update()
    {
        if (itemToggle && itemToggle.toggleState != toggleStatePrev)
        {
            toggleStatePrev = itemToggle.toggleState;
            OnTogglePressed();
        }
        if (chargeTimer >= 0f) StateCharging();
        AlignToWorldUp();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTogglePressed()
    {
        if (chargeTimer < 0f && itemBattery.batteryLifeInt > 0 && SemiFunc.IsMasterClientOrSingleplayer()) chargeTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateCharging()
    {
        chargeTimer += Time.deltaTime;
        if (chargeTimer < chargeTime || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        chargeTimer = -1f;
        CastSpell();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AlignToWorldUp()
    {
        var rb = physGrabObject.rb;
        if (physGrabObject.grabbed && !rb.isKinematic && SemiFunc.IsMasterClientOrSingleplayer())
            rb.AddTorque(Vector3.Cross(transform.up, Vector3.up) * 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CastSpell()
    {
        itemBattery.Drain(20f);
        if (projectilePrefab) Instantiate(projectilePrefab, projectileSpawnPoint.position, projectileSpawnPoint.rotation);
    }
}

/// <summary>Void staff: the same charge-and-cast cycle as the torque staff, with its own spell.</summary>
public class ItemStaffVoid : MonoBehaviour
{
    public ItemBattery itemBattery;
    public ItemToggle itemToggle;
    public PhysGrabObject physGrabObject;
    public Transform projectileSpawnPoint;
    public GameObject projectilePrefab;
    public float chargeTime = 0.5f;
    public float chargeTimer = -1f;
    private bool toggleStatePrev;

    private void Awake()
    {
        itemBattery = ItemRefs.Own(this, itemBattery);
        itemToggle = ItemRefs.Own(this, itemToggle);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
        projectileSpawnPoint = ItemRefs.Point(this, projectileSpawnPoint, "projectileSpawnPoint", Vector3.up);
    }

    private void Start() => Awake();

    private void Update()
    {
        if (itemToggle && itemToggle.toggleState != toggleStatePrev)
        {
            toggleStatePrev = itemToggle.toggleState;
            OnTogglePressed();
        }
        if (chargeTimer >= 0f) StateCharging();
        AlignToWorldUp();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTogglePressed()
    {
        if (chargeTimer < 0f && itemBattery.batteryLifeInt > 0 && SemiFunc.IsMasterClientOrSingleplayer()) chargeTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateCharging()
    {
        chargeTimer += Time.deltaTime;
        if (chargeTimer < chargeTime || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        chargeTimer = -1f;
        CastSpell();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AlignToWorldUp()
    {
        var rb = physGrabObject.rb;
        if (physGrabObject.grabbed && !rb.isKinematic && SemiFunc.IsMasterClientOrSingleplayer())
            rb.AddTorque(Vector3.Cross(transform.up, Vector3.up) * 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CastSpell()
    {
        itemBattery.Drain(20f);
        if (projectilePrefab) Instantiate(projectilePrefab, projectileSpawnPoint.position, projectileSpawnPoint.rotation);
    }
}

/// <summary>Zero-gravity staff: the same charge-and-cast cycle as the torque staff, with its own spell.</summary>
public class ItemStaffZeroGravity : MonoBehaviour
{
    public ItemBattery itemBattery;
    public ItemToggle itemToggle;
    public PhysGrabObject physGrabObject;
    public Transform projectileSpawnPoint;
    public GameObject projectilePrefab;
    public float chargeTime = 0.5f;
    public float chargeTimer = -1f;
    private bool toggleStatePrev;

    private void Awake()
    {
        itemBattery = ItemRefs.Own(this, itemBattery);
        itemToggle = ItemRefs.Own(this, itemToggle);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
        projectileSpawnPoint = ItemRefs.Point(this, projectileSpawnPoint, "projectileSpawnPoint", Vector3.up);
    }

    private void Start() => Awake();

    private void Update()
    {
        if (itemToggle && itemToggle.toggleState != toggleStatePrev)
        {
            toggleStatePrev = itemToggle.toggleState;
            OnTogglePressed();
        }
        if (chargeTimer >= 0f) StateCharging();
        AlignToWorldUp();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTogglePressed()
    {
        if (chargeTimer < 0f && itemBattery.batteryLifeInt > 0 && SemiFunc.IsMasterClientOrSingleplayer()) chargeTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateCharging()
    {
        chargeTimer += Time.deltaTime;
        if (chargeTimer < chargeTime || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        chargeTimer = -1f;
        CastSpell();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AlignToWorldUp()
    {
        var rb = physGrabObject.rb;
        if (physGrabObject.grabbed && !rb.isKinematic && SemiFunc.IsMasterClientOrSingleplayer())
            rb.AddTorque(Vector3.Cross(transform.up, Vector3.up) * 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CastSpell()
    {
        itemBattery.Drain(20f);
        if (projectilePrefab) Instantiate(projectilePrefab, projectileSpawnPoint.position, projectileSpawnPoint.rotation);
    }
}

/// <summary>A ladder: each toggle extends it one step, past the last step it folds in. The master
/// decides the steps, and holds an extended ladder that nobody carries still.</summary>
public class ItemLadder : MonoBehaviour
{
    public int extensionIndex;
    public int extensionMax = 3;
    public ItemToggle itemToggle;
    public PhysGrabObject physGrabObject;
    private bool toggleStatePrev;

    private void Awake()
    {
        itemToggle = ItemRefs.Own(this, itemToggle);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (itemToggle && itemToggle.toggleState != toggleStatePrev)
        {
            toggleStatePrev = itemToggle.toggleState;
            if (SemiFunc.IsMasterClientOrSingleplayer()) ExtendSend((extensionIndex + 1) % (extensionMax + 1));
        }
        var rb = physGrabObject.rb;
        if (extensionIndex > 0 && !physGrabObject.grabbed && !rb.isKinematic && SemiFunc.IsMasterClientOrSingleplayer())
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
    }

    private void ExtendSend(int index)
    {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("ExtendRPC", RpcTarget.All, index);
        else ExtendRPC(index);
    }

    public void ExtendRPC(int index)
    {
        extensionIndex = index;
    }
}

/// <summary>A leaf blower: while switched on it blows forward, and the blast pushes it back where it
/// is simulated, spending charge.</summary>
public class ItemLeafBlower : MonoBehaviour
{
    public float blowForce = 5f;
    public ItemToggle itemToggle;
    public ItemBattery itemBattery;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        itemToggle = ItemRefs.Own(this, itemToggle);
        itemBattery = ItemRefs.Own(this, itemBattery);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!itemToggle || !itemToggle.toggleState || (itemBattery && itemBattery.batteryLifeInt <= 0)) return;
        if (itemBattery) itemBattery.Drain(Time.fixedDeltaTime);
        var rb = physGrabObject.rb;
        if (!rb.isKinematic && SemiFunc.IsMasterClientOrSingleplayer()) rb.AddForce(-transform.forward * blowForce);
    }
}

/// <summary>A walkie-talkie: switching it on puts someone in it; the simulating machine rings the call,
/// or buzzes one with a flat battery, for everyone. Each sound jolts it there.</summary>
public class ItemWalkieTalkie : MonoBehaviour
{
    public bool someoneInThisWalkie;
    public ItemToggle itemToggle;
    public ItemBattery itemBattery;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        itemToggle = ItemRefs.Own(this, itemToggle);
        itemBattery = ItemRefs.Own(this, itemBattery);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        bool on = itemToggle && itemToggle.toggleState;
        if (on == someoneInThisWalkie) return;
        someoneInThisWalkie = on;
        if (!on || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        bool flat = itemBattery && itemBattery.batteryLifeInt <= 0;
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC(flat ? "PlayDenyBrokenSoundRPC" : "PlayCallingSoundRPC", RpcTarget.All);
        else if (flat) PlayDenyBrokenSoundRPC(default);
        else PlayCallingSoundRPC(default);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayDenyBrokenSoundRPC(PhotonMessageInfo _info) => Jolt();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayCallingSoundRPC(PhotonMessageInfo _info) => Jolt();

    private void Jolt()
    {
        var rb = physGrabObject.rb;
        if (SemiFunc.IsMasterClientOrSingleplayer() && !rb.isKinematic) rb.AddTorque(Random.insideUnitSphere * 0.05f, ForceMode.Impulse);
    }
}

/// <summary>A revive item: the simulating machine looks for a death head within reach.</summary>
public class ItemReviveItem : MonoBehaviour
{
    public bool hasTarget;
    public float reviveRange = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        hasTarget = false;
        foreach (var head in FindObjectsByType<PlayerDeathHead>(FindObjectsSortMode.None))
            if ((head.transform.position - transform.position).sqrMagnitude <= reviveRange * reviveRange)
            {
                hasTarget = true;
                break;
            }
    }
}

/// <summary>A rubber duck: a squeeze quacks, and a charged duck that lies loose bursts off where the
/// master simulates it. A loose duck hops now and then.</summary>
public class ItemRubberDuck : MonoBehaviour
{
    public ItemBattery itemBattery;
    public ItemToggle itemToggle;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public float jumpTimer = 3f;
    private bool toggleStatePrev;

    private void Awake()
    {
        itemBattery = ItemRefs.Own(this, itemBattery);
        itemToggle = ItemRefs.Own(this, itemToggle);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
        rb = ItemRefs.Own(this, rb);
    }

    private void Start() => Awake();

    private void Update()
    {
        if (itemToggle && itemToggle.toggleState != toggleStatePrev)
        {
            toggleStatePrev = itemToggle.toggleState;
            Quack();
        }
        if (physGrabObject.grabbed || (jumpTimer -= Time.deltaTime) > 0f) return;
        jumpTimer = 3f;
        LilQuackJump();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Quack()
    {
        if (physGrabObject.grabbed || !itemBattery || itemBattery.batteryLife <= 0f || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        Vector3 v = rb.linearVelocity;
        if (v.magnitude >= 20f) return;
        rb.linearVelocity = v * 5f;
        rb.AddTorque(Random.insideUnitSphere * 40f);
        itemBattery.Drain(5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LilQuackJump()
    {
        if (!rb.isKinematic) rb.AddForce(Vector3.up * 2f, ForceMode.Impulse);
    }
}
