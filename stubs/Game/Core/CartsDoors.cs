// Stand-in for the game's carts and hinged doors: plain steering, in-cart bookkeeping and door open/close/break, no sounds or effects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabCart : MonoBehaviour
{
    public enum State { Locked, Active }

    public PhysGrabObject physGrabObject;
    public PhysGrabObjectGrabArea physGrabObjectGrabArea;
    public PhysGrabInCart physGrabInCart;
    // The in-cart volume.
    public Transform inCart;
    public Rigidbody rb;
    public State currentState;
    public bool cartActive;
    public Vector3 actualVelocity;
    public Vector3 actualVelocityLastPosition;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public float steerTorque = 5f;

    private void Awake()
    {
        Wire();
    }

    private void Start()
    {
        Wire();
        actualVelocityLastPosition = transform.position;
    }

    private void Wire()
    {
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!physGrabObjectGrabArea) physGrabObjectGrabArea = GetComponentInChildren<PhysGrabObjectGrabArea>();
        if (!physGrabInCart) physGrabInCart = GetComponentInChildren<PhysGrabInCart>();
        if (!inCart && physGrabInCart) inCart = physGrabInCart.transform;
    }

    // Where the cart is simulated: a press on its handle wakes it, and it turns toward the grabbers' pull.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CartSteer()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !physGrabObject || !rb) return;
        if (physGrabObjectGrabArea)
        {
            foreach (PhysGrabber g in physGrabObjectGrabArea.listOfAllGrabbers)
                if (g && g.initialPressTimer > 0f) cartActive = true;
        }
        if (!cartActive) return;
        foreach (PhysGrabber g in physGrabObject.playerGrabbing)
        {
            if (!g) continue;
            Vector3 pull = g.physGrabPointPullerPosition - transform.position;
            pull.y = 0f;
            rb.AddTorque(Vector3.Cross(transform.forward, pull.normalized) * steerTorque, ForceMode.Acceleration);
        }
    }

    // The master measures how fast the cart goes and what lies in it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
        {
            Vector3 p = transform.position;
            actualVelocity = (p - actualVelocityLastPosition) / Time.fixedDeltaTime;
            actualVelocityLastPosition = p;
            itemsInCart.Clear();
            if (physGrabInCart)
            {
                foreach (PhysGrabInCart.CartObject o in physGrabInCart.inCartObjects)
                    if (o.physGrabObject) itemsInCart.Add(o.physGrabObject);
            }
        }
        CartSteer();
    }

    // Held, the cart is active; let go, the master locks it again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!physGrabObject) return;
        bool held = physGrabObject.playerGrabbing.Count > 0;
        currentState = held ? State.Active : State.Locked;
        if (!held && SemiFunc.IsMasterClientOrSingleplayer()) cartActive = false;
    }
}

// The cart's in-cart volume: what the detectors report inside, until it stops being reported.
public class PhysGrabInCart : MonoBehaviour
{
    public class CartObject
    {
        public PhysGrabObject physGrabObject;
        public float timer;
    }

    public PhysGrabCart cart;
    public List<CartObject> inCartObjects = new List<CartObject>();

    private void Awake()
    {
        if (!cart) cart = GetComponentInParent<PhysGrabCart>();
    }

    public void Add(PhysGrabObject pgo)
    {
        foreach (CartObject o in inCartObjects)
        {
            if (o.physGrabObject != pgo) continue;
            o.timer = 0.5f;
            return;
        }
        inCartObjects.Add(new CartObject { physGrabObject = pgo, timer = 0.5f });
    }

    private void Update()
    {
        foreach (CartObject o in inCartObjects) o.timer -= Time.deltaTime;
        inCartObjects.RemoveAll(o => o.timer <= 0f || !o.physGrabObject);
    }
}

// The grabbable area of an object (a cart's handle): who is grabbing it.
public class PhysGrabObjectGrabArea : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public List<PhysGrabber> listOfAllGrabbers = new List<PhysGrabber>();

    private void Awake()
    {
        if (!physGrabObject) physGrabObject = GetComponentInParent<PhysGrabObject>();
    }

    private void Update()
    {
        listOfAllGrabbers.Clear();
        if (physGrabObject) listOfAllGrabbers.AddRange(physGrabObject.playerGrabbing);
    }
}

// A hinged door: shut it is a wall; swung past openAngle it opens, back near shut it is pulled closed; it can break off.
public class PhysGrabHinge : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public PhysGrabObjectImpactDetector impactDetector;
    // The hinge joint: the engine stand-in has no joint type, so the host's part sets it before the
    // door's GameObject is activated.
    public Component joint;
    public bool hingePointHasRb;
    public bool closed = true;
    public bool closing;
    public bool broken;
    public bool dead;
    public float closeDisableTimer;
    public float closedForceTimer;
    public float openAngle = 10f;
    public float closingAngle = 20f;
    public float closedAngle = 2f;
    public float heavyCloseSpeed = 3f;
    private Quaternion closedRotation = Quaternion.identity;

    // Clients leave the door to the master: they drop the joint.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        closedRotation = transform.localRotation;
        hingePointHasRb = joint;
        if (SemiFunc.IsNotMasterClient() && joint)
        {
            Destroy(joint);
            joint = null;
            hingePointHasRb = false;
        }
        WallTagSet();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!physGrabObject || !physGrabObject.rb || !physGrabObject.spawned || broken || dead) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        float dt = Time.fixedDeltaTime;
        closeDisableTimer -= dt;
        closedForceTimer -= dt;
        Rigidbody body = physGrabObject.rb;
        float angle = Quaternion.Angle(closedRotation, transform.localRotation);
        if (closed)
        {
            if (angle > openAngle) OpenImpulse();
            return;
        }
        closing = angle < closingAngle && closeDisableTimer <= 0f;
        if (closing || closedForceTimer > 0f)
            transform.localRotation = Quaternion.Slerp(transform.localRotation, closedRotation, dt * 10f);
        if (angle < closedAngle && closeDisableTimer <= 0f)
        {
            bool heavy = body.angularVelocity.magnitude > heavyCloseSpeed;
            // Slamming shut is an impact on the door.
            if (heavy) physGrabObject.mediumImpactImpulse = true;
            else physGrabObject.lightImpactImpulse = true;
            CloseImpulse(heavy, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJointBreak(float breakForce)
    {
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient) HingeBreakImpulse();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenImpulse()
    {
        closed = false;
        WallTagSet();
        if (SemiFunc.IsMultiplayer()) physGrabObject.photonView.RPC("OpenImpulseRPC", RpcTarget.All);
        else OpenImpulseRPC();
    }

    // Shut: the swing stops at the closed pose.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseImpulse(bool heavy, bool _sound)
    {
        closed = true;
        closing = false;
        transform.localRotation = closedRotation;
        if (physGrabObject && physGrabObject.rb) physGrabObject.rb.angularVelocity = Vector3.zero;
        WallTagSet();
        if (SemiFunc.IsMultiplayer()) physGrabObject.photonView.RPC("CloseImpulseRPC", RpcTarget.All, heavy, _sound);
        else CloseImpulseRPC(heavy, _sound);
    }

    // Broken off: no joint, a plain grabbable object from now on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HingeBreakImpulse()
    {
        if (joint) Destroy(joint);
        joint = null;
        hingePointHasRb = false;
        int layer = LayerMask.NameToLayer("PhysGrabObject");
        gameObject.layer = layer;
        foreach (Transform child in transform) child.gameObject.layer = layer;
        if (SemiFunc.IsMultiplayer()) physGrabObject.photonView.RPC("HingeBreakRPC", RpcTarget.All);
        else HingeBreakRPC();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenImpulseRPC()
    {
        closed = false;
        WallTagSet();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseImpulseRPC(bool heavy, bool _sound)
    {
        closed = true;
        closing = false;
        WallTagSet();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HingeBreakRPC()
    {
        broken = true;
        if (impactDetector)
        {
            impactDetector.isHinge = false;
            impactDetector.isBrokenHinge = true;
            impactDetector.particleDisable = false;
        }
        WallTagSet();
    }

    // The door is done for: it goes shortly after.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyHingeRPC()
    {
        dead = true;
        if (physGrabObject) physGrabObject.dead = true;
        Destroy(gameObject, 3f);
    }

    // A shut, whole door counts as a wall.
    public void WallTagSet()
    {
        gameObject.tag = closed && !broken ? "Wall" : "Untagged";
    }

    // A player leaning on the door keeps it from being pulled shut.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionStay(Collision other)
    {
        if (!broken && other.gameObject && other.gameObject.CompareTag("Player"))
            closeDisableTimer = Mathf.Max(closeDisableTimer, 0.5f);
    }
}
