// Stand-in for the game's melee weapon (ItemMelee): plain swing, turn and hit-freeze logic on the weapon's rigidbody.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>A melee weapon. The holder's scroll swings it about an axis (an RPC that the master
/// applies); the machine running the weapon turns it toward the holder's facing and freezes it briefly
/// after a hit that costs durability.</summary>
public class ItemMelee : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public Transform swingPoint;
    public Transform forceGrabPoint;
    public float turnForce = 5f;
    public float scrollSwingForce = 4f;
    public float scrollSwingTimer;
    public int scrollSwingDirection;
    public Vector3 scrollSwingAxis;
    public bool scrollSwingPhaseTwo;
    public float hitCooldown;
    public float hitSoundDelayTimer;
    public float hitFreeze = 0.1f;
    public float hitFreezeDelay;

    private void Awake()
    {
        physGrabObject = ItemRefs.Own(this, physGrabObject);
        rb = ItemRefs.Own(this, rb);
        swingPoint = ItemRefs.Point(this, swingPoint, "swingPoint", Vector3.forward);
        if (!forceGrabPoint) forceGrabPoint = transform;
    }

    private void Start() => Awake();

    /// <summary>How hard the holders swing: each holder beyond the first adds the given share.</summary>
    public float MeleeStrengthScale(float perExtraHolder) =>
        1f + perExtraHolder * Mathf.Max(0, physGrabObject.playerGrabbing.Count - 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (hitCooldown > 0f) hitCooldown -= dt;
        if (hitSoundDelayTimer > 0f) hitSoundDelayTimer -= dt;
        ScrollSwingAnimationTick();
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (hitFreezeDelay > 0f)
        {
            hitFreezeDelay -= dt;
            if (hitFreezeDelay <= 0f) physGrabObject.FreezeForces(hitFreeze, Vector3.zero, Vector3.zero);
        }
        if (physGrabObject.grabbed) TurnWeapon();
    }

    /// <summary>Turns the swing point toward the way the first holder faces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TurnWeapon()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || physGrabObject.playerGrabbing.Count == 0 || rb.isKinematic) return;
        var holder = physGrabObject.playerGrabbing[0];
        if (holder)
            rb.AddTorque(Vector3.Cross(SwingDirection(), holder.transform.forward) * turnForce);
    }

    /// <summary>Counts a scroll swing down; halfway through, the machine simulating the weapon brings
    /// it back with half the push.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ScrollSwingAnimationTick()
    {
        if (scrollSwingTimer <= 0f) return;
        scrollSwingTimer -= Time.fixedDeltaTime;
        if (scrollSwingPhaseTwo || scrollSwingTimer > 0.1f) return;
        scrollSwingPhaseTwo = true;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || rb.isKinematic) return;
        rb.AddForceAtPosition(SwingPush(0.5f) * rb.mass, swingPoint.position, ForceMode.Impulse);
    }

    /// <summary>The holder's scroll (+1 or -1) asks for a swing about the world's up axis.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ScrollRotateLogic(int scrollDirection)
    {
        if (scrollDirection == 0 || scrollSwingTimer > 0f) return;
        int direction = scrollDirection > 0 ? 1 : -1;
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("ScrollSwingRPC", RpcTarget.All, Vector3.up, direction);
        else ScrollSwingRPC(Vector3.up, direction);
    }

    public void ScrollSwingRPC(Vector3 axis, int direction)
    {
        scrollSwingTimer = 0.2f;
        scrollSwingDirection = direction;
        scrollSwingAxis = axis;
        scrollSwingPhaseTwo = false;
        if (SemiFunc.IsMasterClientOrSingleplayer() && !rb.isKinematic)
            rb.AddForceAtPosition(SwingPush(-MeleeStrengthScale(0.3f)) * rb.mass, swingPoint.position, ForceMode.Impulse);
    }

    /// <summary>A hit: outside the cooldown, one that costs durability freezes the weapon shortly after.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwingHitRPC(bool _durabilityLoss)
    {
        if (hitCooldown > 0f || hitSoundDelayTimer > 0f) return;
        hitCooldown = 0.3f;
        hitSoundDelayTimer = 0.1f;
        if (_durabilityLoss && hitFreeze > 0f) hitFreezeDelay = 0.1f;
    }

    private Vector3 SwingDirection() => (swingPoint.position - forceGrabPoint.position).normalized;

    private Vector3 SwingPush(float scale) =>
        Vector3.Cross(scrollSwingAxis, SwingDirection()) * scrollSwingForce * scale * scrollSwingDirection;
}
