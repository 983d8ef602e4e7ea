// Stand-in for the game's impact detection, valuables and hurt volumes: impacts from the body's velocity change, value loss on breaks, no effects.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public PhotonView photonView;
    public ValuableObject valuableObject;
    public PhysGrabCart cart;
    public PhysGrabCart currentCart;
    public PhysGrabCart currentCartPrev;
    public bool isValuable, isCart, isEnemy, isHinge, isBrokenHinge;
    public bool isIndestructible, destroyDisable, particleDisable, playerHurtDisable, playerHitDisable;
    public bool inCart;
    // Moving while touching something.
    public bool isSliding;
    public bool impactHappened;
    // Force of the last step: mass times velocity change over the step.
    public float breakForce;
    public Vector3 contactPoint;
    // Thresholds per unit of mass (at least 1) for light, medium and heavy.
    public float impactLevel1 = 100f, impactLevel2 = 200f, impactLevel3 = 400f;
    public float fragility = 1f;
    public float playerHurtMultiplier = 1f;
    public float impactLightCooldown, impactMediumCooldown, impactHeavyCooldown;
    public float breakLevel1Cooldown, breakLevel2Cooldown, breakLevel3Cooldown;
    public float impactDisabledTimer, impulseTimerDeactivateImpacts, enemyInteractionTimer, playerHitDisableTimer;
    public float indestructibleSpawnTimer = 1f;
    public float timerInCart, timerInSafeArea;
    public Vector3 impactEffectPosition;
    private Vector3 previousVelocity;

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
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!valuableObject) valuableObject = GetComponent<ValuableObject>();
        if (!cart) cart = GetComponent<PhysGrabCart>();
        isValuable = valuableObject;
        isCart = cart;
        isEnemy = GetComponent<EnemyRigidbody>();
        isHinge = GetComponent<PhysGrabHinge>() && !isBrokenHinge;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float dt = Time.deltaTime;
        impactLightCooldown -= dt;
        impactMediumCooldown -= dt;
        impactHeavyCooldown -= dt;
        breakLevel1Cooldown -= dt;
        breakLevel2Cooldown -= dt;
        breakLevel3Cooldown -= dt;
        impactDisabledTimer -= dt;
        impulseTimerDeactivateImpacts -= dt;
        enemyInteractionTimer -= dt;
        indestructibleSpawnTimer -= dt;
        timerInCart -= dt;
        timerInSafeArea -= dt;
        if (playerHitDisable && (playerHitDisableTimer -= dt) <= 0f) playerHitDisable = false;
        // The master tells everyone when the object enters or leaves a cart; riding it is off meanwhile.
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
        {
            if (timerInCart <= 0f && currentCart)
            {
                currentCartPrev = currentCart;
                currentCart = null;
            }
            bool nowInCart = currentCart;
            if (nowInCart != inCart && physGrabObject)
            {
                physGrabObject.PhysRidingDisabledSet(nowInCart);
                if (SemiFunc.IsMultiplayer()) photonView.RPC("InCartRPC", RpcTarget.All, nowInCart);
                else InCartRPC(nowInCart);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!rb || !physGrabObject) return;
        Vector3 velocity = rb.linearVelocity;
        breakForce = rb.mass * (velocity - previousVelocity).magnitude / Time.fixedDeltaTime;
        previousVelocity = velocity;
        impactHappened = false;
        isSliding = false;
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
        {
            // Impacts other scripts raised on the object become impacts at its centre.
            float mass = Mathf.Max(rb.mass, 1f);
            if (physGrabObject.heavyImpactImpulse) ImpactHeavy(impactLevel3 * mass, physGrabObject.centerPoint);
            if (physGrabObject.mediumImpactImpulse) ImpactMedium(impactLevel2 * mass, physGrabObject.centerPoint);
            if (physGrabObject.lightImpactImpulse) ImpactLight(impactLevel1 * mass, physGrabObject.centerPoint);
            physGrabObject.heavyImpactImpulse = false;
            physGrabObject.mediumImpactImpulse = false;
            physGrabObject.lightImpactImpulse = false;
            impactHappened = !rb.isKinematic && impactDisabledTimer <= 0f && impulseTimerDeactivateImpacts <= 0f
                && breakForce > impactLevel1 * mass;
        }
    }

    // A cart's in-cart volume holds the object while it stays inside.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider other)
    {
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
        {
            PhysGrabInCart area = other ? other.GetComponentInParent<PhysGrabInCart>() : null;
            if (!area || !area.cart || area.cart == cart || !physGrabObject) return;
            currentCart = area.cart;
            timerInCart = 0.5f;
            area.Add(physGrabObject);
        }
    }

    // An impact found in FixedUpdate lands at the contact: impact by strength, break by strength, effect for everyone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionStay(Collision collision)
    {
        if (collision != null && collision.contactCount > 0) contactPoint = collision.GetContact(0).point;
        isSliding = rb && rb.linearVelocity.sqrMagnitude > 0.25f;
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
        {
            if (!impactHappened) return;
            impactHappened = false;
            float mass = Mathf.Max(rb ? rb.mass : 1f, 1f);
            if (breakForce > impactLevel3 * mass)
            {
                if (impactHeavyCooldown <= 0f) ImpactHeavy(breakForce, contactPoint);
            }
            else if (breakForce > impactLevel2 * mass)
            {
                if (impactMediumCooldown <= 0f) ImpactMedium(breakForce, contactPoint);
            }
            else if (impactLightCooldown <= 0f) ImpactLight(breakForce, contactPoint);
            if (!inCart && indestructibleSpawnTimer <= 0f && physGrabObject.overrideDisableBreakEffectsTimer <= 0f)
            {
                if (breakForce > impactLevel3 * mass && breakLevel3Cooldown <= 0f) BreakHeavy(contactPoint, false, 0f);
                else if (breakForce > impactLevel2 * mass && breakLevel2Cooldown <= 0f) BreakMedium(contactPoint, false);
                else if (breakLevel1Cooldown <= 0f) BreakLight(contactPoint, false);
            }
            if (SemiFunc.IsMultiplayer()) photonView.RPC("ImpactEffectRPC", RpcTarget.All, contactPoint);
            else ImpactEffectRPC(contactPoint);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactHeavy(float force, Vector3 contactPoint)
    {
        impactHeavyCooldown = impactMediumCooldown = impactLightCooldown = 0.5f;
        physGrabObject.impactHappenedTimer = 0.1f;
        physGrabObject.impactHeavyTimer = 0.1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactMedium(float force, Vector3 contactPoint)
    {
        impactMediumCooldown = impactLightCooldown = 0.5f;
        physGrabObject.impactHappenedTimer = 0.1f;
        physGrabObject.impactMediumTimer = 0.1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactLight(float force, Vector3 contactPoint)
    {
        impactLightCooldown = 0.5f;
        physGrabObject.impactHappenedTimer = 0.1f;
        physGrabObject.impactLightTimer = 0.1f;
    }

    // Share of the original value a break of this strength costs.
    private float Loss(float share) => valuableObject ? valuableObject.dollarValueOriginal * share * fragility : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakHeavy(Vector3 contactPoint, bool _forceBreak, float minimumValue)
    {
        breakLevel3Cooldown = 0.6f;
        breakLevel2Cooldown = 0.4f;
        breakLevel1Cooldown = 0.3f;
        if (timerInCart > 0f || timerInSafeArea > 0f) return;
        Break(Mathf.Max(Loss(0.3f), minimumValue), contactPoint, 3, _forceBreak);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakMedium(Vector3 contactPoint, bool _forceBreak)
    {
        breakLevel2Cooldown = 0.4f;
        breakLevel1Cooldown = 0.3f;
        if (timerInCart > 0f || timerInSafeArea > 0f) return;
        Break(Loss(0.15f), contactPoint, 2, _forceBreak);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakLight(Vector3 contactPoint, bool _forceBreak)
    {
        breakLevel1Cooldown = 0.3f;
        if (timerInCart > 0f || timerInSafeArea > 0f) return;
        Break(Loss(0.05f), contactPoint, 1, _forceBreak);
    }

    // The valuable loses the value; at nothing left it is destroyed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 _contactPoint, int breakLevel, bool _forceBreak)
    {
        if (!valuableObject || destroyDisable || isIndestructible && !_forceBreak) return;
        valuableObject.dollarValueCurrent = Mathf.Max(0f, valuableObject.dollarValueCurrent - valueLost);
        if (valuableObject.dollarValueCurrent <= 0f && physGrabObject) physGrabObject.DestroyPhysGrabObject();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InCartRPC(bool inCartState)
    {
        inCart = inCartState;
    }

    public void ImpactEffectRPC(Vector3 _position)
    {
        impactEffectPosition = _position;
    }
}

// What a valuable is worth; it starts at its original value.
public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal = 100f;
    public float dollarValueCurrent;
    public PhysAttribute physAttributePreset;

    private void Start()
    {
        if (dollarValueCurrent <= 0f) dollarValueCurrent = dollarValueOriginal;
        Rigidbody rb = GetComponent<Rigidbody>();
        if (physAttributePreset && rb) rb.mass = physAttributePreset.mass;
    }
}

// Physical attributes a valuable's prefab is given.
public class PhysAttribute : Object
{
    public float mass = 1f;
}

// Marks a grabbable prop that is worth nothing.
public class NotValuableObject : MonoBehaviour
{
}

// A hurting volume (traps, hazards): what stays in it on the master is knocked and broken.
public class HurtCollider : MonoBehaviour
{
    public float physHitForce = 5f;

    public void OnTriggerStay(Collider other)
    {
        PhysGrabObject pgo = other ? other.GetComponentInParent<PhysGrabObject>() : null;
        if (pgo && SemiFunc.IsMasterClientOrSingleplayer()) PhysObjectHurt(pgo, physHitForce);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysObjectHurt(PhysGrabObject physGrabObject, float hitForce)
    {
        if (physGrabObject.rb) physGrabObject.rb.AddForce(transform.forward * hitForce, ForceMode.Impulse);
        if (physGrabObject.impactDetector) physGrabObject.impactDetector.BreakMedium(physGrabObject.centerPoint, false);
    }
}
