// Stand-in for the game's valuables that work as tools: plain physics on their own body, no effects.
using System.Runtime.CompilerServices;
using UnityEngine;

public class LighterValuable : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public bool lit;
    public float flickSpeed = 6f;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!physGrabObject || !rb) return;
        // Let go, it goes out; held, a flick of the wrist lights it, as the master sees the body spin.
        if (!physGrabObject.grabbed) lit = false;
        else if (!lit && SemiFunc.IsMasterClientOrSingleplayer()) lit = rb.angularVelocity.magnitude > flickSpeed;
    }
}

public class PhoneValuable : MonoBehaviour
{
    public Rigidbody rb;
    public bool phoneRinging;
    public float buzzForce = 0.2f;

    private void Start()
    {
        rb = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        if (phoneRinging) RingVisuals();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RingVisuals()
    {
        // The ringing phone buzzes about; the master moves the body.
        if (SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddForce(Random.insideUnitSphere * buzzForce, ForceMode.Impulse);
    }
}

public class ScreamDollValuable : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public float activeTimer;
    public float shakeTorque = 0.5f;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        // Picked up, the doll screams for a while.
        if (physGrabObject && physGrabObject.grabbed && activeTimer <= 0f) activeTimer = 2f;
        if (activeTimer > 0f) StateActive();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateActive()
    {
        activeTimer -= Time.deltaTime;
        // The screaming doll shakes; the master moves the body.
        if (SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddTorque(Random.insideUnitSphere * shakeTorque, ForceMode.Impulse);
    }
}

public class ValuableCubeBall : MonoBehaviour
{
    public Rigidbody rb;
    public float bounceForce = 2f;
    private float fallSpeed;

    private void Start()
    {
        rb = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        if (!rb) return;
        // A fall that stops is a landing: the harder it lands, the higher it bounces.
        float down = -rb.linearVelocity.y;
        if (fallSpeed > 1f && down < 0.1f)
        {
            if (fallSpeed > 8f) BigBounce();
            else if (fallSpeed > 4f) MediumBounce();
            else SmallBounce();
        }
        fallSpeed = down;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BigBounce()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) rb.AddForce(Vector3.up * bounceForce * 3f, ForceMode.Impulse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MediumBounce()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) rb.AddForce(Vector3.up * bounceForce * 2f, ForceMode.Impulse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SmallBounce()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) rb.AddForce(Vector3.up * bounceForce, ForceMode.Impulse);
    }
}

public class ValuableFlashlight : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public float aimTorque = 2f;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        if (physGrabObject && physGrabObject.grabbed && physGrabObject.playerGrabbing.Count > 0) aimLogic();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void aimLogic()
    {
        // Held, the light turns to where its holder faces; the master turns the body.
        Vector3 aim = physGrabObject.playerGrabbing[0].transform.forward;
        if (SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddTorque(Vector3.Cross(transform.forward, aim) * aimTorque);
    }
}

public class ValuableWizardTimeGlass : MonoBehaviour
{
    public PhysGrabObject physGrabObject;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    private void FixedUpdate()
    {
        if (physGrabObject && physGrabObject.grabbed) StateActive();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateActive()
    {
        // Held, the glass slows itself with a drag renewed every step; the master sets it on the body.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        physGrabObject.OverrideDrag(20f, 0.1f);
        physGrabObject.OverrideAngularDrag(40f, 0.1f);
    }
}

public class ValuableWizardStaff : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public float castInterval = 2f;
    public float recoilForce = 2f;
    private float castTimer;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!physGrabObject || !physGrabObject.grabbed || !rb) return;
        // Held, the staff casts now and then and kicks back; the master pushes the body.
        castTimer -= Time.deltaTime;
        if (castTimer > 0f) return;
        castTimer = castInterval;
        if (SemiFunc.IsMasterClientOrSingleplayer()) rb.AddForce(-transform.forward * recoilForce, ForceMode.Impulse);
    }
}

public class ValuableShootingCowboy : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Transform gunTip;
    public float recoilForce = 1f;
    public float shootInterval = 3f;
    public int shotsFired;
    private float shootTimer;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        if (!gunTip) gunTip = transform;
    }

    private void FixedUpdate()
    {
        if (!physGrabObject || !physGrabObject.grabbed) return;
        // Held, the cowboy fires every few seconds.
        shootTimer -= Time.deltaTime;
        if (shootTimer > 0f) return;
        shootTimer = shootInterval;
        FireBullet();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireBullet()
    {
        shotsFired++;
        // The shot kicks the cowboy back; the master pushes the body.
        if (SemiFunc.IsMasterClientOrSingleplayer() && physGrabObject.rb)
            physGrabObject.rb.AddForce(-gunTip.forward * recoilForce, ForceMode.Impulse);
    }
}

public class ValuableMusicInstrument : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public float pullForce = 5f;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        if (physGrabObject && physGrabObject.grabbed && physGrabObject.playerGrabbing.Count > 0) StateAttached();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateAttached()
    {
        // Attached to its player, the instrument is held up in front of them; the master pulls the body.
        Transform player = physGrabObject.playerGrabbing[0].transform;
        Vector3 target = player.position + player.forward * 0.5f;
        if (SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddForce((target - rb.position) * pullForce);
    }
}
