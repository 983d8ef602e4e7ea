// Stand-in for the game's other items (mines, tracker, health pack, cart cannon, valuable box, vehicle): plain state and toggle reactions.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>A mine: let go outside the shop, it settles where it lands (the master damps it) and arms
/// shortly after; picking it up disarms it.</summary>
public class ItemMine : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool wasGrabbed;
    public bool armed;
    public float armDelay = 1f;
    public float armTimer;

    private void Awake() => physGrabObject = ItemRefs.Own(this, physGrabObject);

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var pgo = physGrabObject;
        if (wasGrabbed && !pgo.grabbed && !SemiFunc.RunIsShop())
        {
            armTimer = armDelay;
            if (SemiFunc.IsMasterClientOrSingleplayer() && !pgo.rb.isKinematic) pgo.rb.linearVelocity *= 0.15f;
        }
        if (pgo.grabbed)
        {
            armed = false;
            armTimer = 0f;
        }
        else if (armTimer > 0f && (armTimer -= Time.deltaTime) <= 0f) armed = true;
        wasGrabbed = pgo.grabbed;
    }
}

/// <summary>A stun mine's hold: while it is carried, the machine simulating it keeps it steady in the hand.</summary>
public class ItemMineStun : MonoBehaviour
{
    public PhysGrabObject physGrabObject;

    private void Awake() => physGrabObject = ItemRefs.Own(this, physGrabObject);

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!physGrabObject.grabbed || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        physGrabObject.OverrideDrag(2f, 0.1f);
        physGrabObject.OverrideAngularDrag(4f, 0.1f);
    }
}

/// <summary>A tracker: while it is carried, the machine simulating it keeps it light and steady in the hand.</summary>
public class ItemTracker : MonoBehaviour
{
    public PhysGrabObject physGrabObject;

    private void Awake() => physGrabObject = ItemRefs.Own(this, physGrabObject);

    private void Start() => Awake();

    private void Update() => PhysGrabOverrides();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysGrabOverrides()
    {
        if (!physGrabObject.grabbed || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        physGrabObject.OverrideMass(0.5f, 0.1f);
        physGrabObject.OverrideAngularDrag(4f, 0.1f);
    }
}

/// <summary>A health pack: used on a player, the master heals them once; a spent pack, or one used on
/// a player at full health, is rejected and hops out of the hand.</summary>
public class ItemHealthPack : MonoBehaviour
{
    public int healAmount = 25;
    public bool used;
    public PhysGrabObject physGrabObject;
    public ItemToggle itemToggle;
    private bool toggleStatePrev;
    private const int FullHealth = 100;

    private void Awake()
    {
        physGrabObject = ItemRefs.Own(this, physGrabObject);
        itemToggle = ItemRefs.Own(this, itemToggle);
    }

    private void Start() => Awake();

    private void Update()
    {
        if (!itemToggle || itemToggle.toggleState == toggleStatePrev) return;
        toggleStatePrev = itemToggle.toggleState;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var who = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
        if (used || !who || !who.playerHealth || who.playerHealth.health >= FullHealth)
        {
            if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("RejectRPC", RpcTarget.All);
            else RejectRPC(default);
            return;
        }
        who.playerHealth.health = Mathf.Min(FullHealth, who.playerHealth.health + healAmount);
        used = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RejectRPC(PhotonMessageInfo _info)
    {
        var rb = physGrabObject.rb;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || rb.isKinematic) return;
        rb.AddForce(Vector3.up * 2f, ForceMode.Impulse);
        rb.AddTorque(-transform.right * 0.05f, ForceMode.Impulse);
    }
}

/// <summary>The cart cannon's control: switched on it is active, switched off idle.</summary>
public class ItemCartCannonMain : MonoBehaviour
{
#pragma warning disable CS8981 // the game's own lower-case name, which the plug-in uses
    public enum state { Idle, Active }
#pragma warning restore CS8981

    public state stateCurrent;
    public ItemToggle itemToggle;

    private void Awake() => itemToggle = ItemRefs.Own(this, itemToggle);

    private void Start() => Awake();

    private void Update() => stateCurrent = itemToggle && itemToggle.toggleState ? state.Active : state.Idle;
}

/// <summary>A box for valuables: its toggle opens and closes it until extraction starts, which the
/// host's part sets.</summary>
public class ItemValuableBox : MonoBehaviour
{
    public enum State { Closed, Open, ExtractionStart, Extracting }

    public State currentState;
    public ItemToggle itemToggle;

    private void Awake() => itemToggle = ItemRefs.Own(this, itemToggle);

    private void Start() => Awake();

    private void Update()
    {
        if (currentState < State.ExtractionStart) currentState = itemToggle && itemToggle.toggleState ? State.Open : State.Closed;
    }
}

/// <summary>A vehicle: seatedDriver is the player in its driver's seat (set by the host's part when a
/// player sits in).</summary>
public class ItemVehicle : MonoBehaviour
{
    public PlayerAvatar seatedDriver;

    public static PlayerAvatar GetSeatedDriverForPhysObject(PhysGrabObject physGrabObject)
    {
        var v = physGrabObject ? physGrabObject.GetComponent<ItemVehicle>() : null;
        return v ? v.seatedDriver : null;
    }
}
