// Stand-in for the game's active trap valuables (they move or go off on their own): plain state and physics, no effects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ValuableCar : MonoBehaviour
{
    public enum State { Idle, Driving }

    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public State currentState;
    public float driveTime = 3f;
    public float driveForce = 3f;
    private float driveTimer;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // Set down after being held, the car drives off for a while; the master runs it.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !physGrabObject || !rb) return;
        if (physGrabObject.grabbed)
        {
            currentState = State.Idle;
            driveTimer = driveTime;
            return;
        }
        if (driveTimer <= 0f)
        {
            currentState = State.Idle;
            return;
        }
        currentState = State.Driving;
        driveTimer -= Time.deltaTime;
        rb.AddForce(transform.forward * driveForce);
    }
}

public class ValuableHorseOnWheels : MonoBehaviour
{
    public enum State { Idle, Driving }

    public State currentState;
}

public class ValuablePlane : MonoBehaviour
{
    // Every state after Driving is a flying one.
    public enum State { Idle, Driving, Flying }

    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public State currentState;
    public float levelTorque = 2f;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        if (physGrabObject && physGrabObject.grabbed) HandleGrabbedOrientation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleGrabbedOrientation()
    {
        // Held, the plane keeps its wings level; the master turns the body.
        if (SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddTorque(Vector3.Cross(transform.up, Vector3.up) * levelTorque);
    }
}

public class ValuableEgg : MonoBehaviour
{
    public enum State { Idle, About_To_Hatch, Exploding }

    public Rigidbody rb;
    public PhotonView photonView;
    public State currentState;
    public float shakeSpeed = 10f;
    public float hatchTime = 3f;
    public float burstForce = 5f;
    private float stateTimer;

    private void Start()
    {
        rb = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        // The master hatches the egg: a hard shake wakes it, and a while later it bursts.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !photonView || !rb) return;
        stateTimer += Time.deltaTime;
        if (currentState == State.Idle && rb.angularVelocity.magnitude > shakeSpeed)
            photonView.RPC("SetStateRPC", RpcTarget.All, State.About_To_Hatch);
        else if (currentState == State.About_To_Hatch && stateTimer > hatchTime)
            photonView.RPC("SetStateRPC", RpcTarget.All, State.Exploding);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMass(float _mass)
    {
        // Mass belongs to the body, so the master sets it.
        if (SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.mass = _mass;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStateRPC(State _state)
    {
        currentState = _state;
        stateTimer = 0f;
        // A hatching egg is heavier, and a bursting one pops up; the master pushes the body.
        SetMass(_state == State.Idle ? 1f : 3f);
        if (_state == State.Exploding && SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddForce(Vector3.up * burstForce, ForceMode.Impulse);
    }
}

public class BabyHeadValuable : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public bool isAwake;
    public bool playersNearby;
    public float nearDistance = 5f;
    public float cryTorque = 0.5f;
    private float cryTimer;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        // Picked up once, the baby wakes; then it cries whenever a player is close.
        if (physGrabObject && physGrabObject.grabbed) isAwake = true;
        playersNearby = false;
        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        if (players != null)
            foreach (PlayerAvatar p in players)
                if (p && Vector3.Distance(p.transform.position, transform.position) < nearDistance) playersNearby = true;
        if (!isAwake || !playersNearby) return;
        cryTimer -= Time.deltaTime;
        if (cryTimer > 0f) return;
        cryTimer = 1f;
        BabyCry();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BabyCry()
    {
        // The crying head rocks; the master moves the body.
        if (SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddTorque(Random.insideUnitSphere * cryTorque, ForceMode.Impulse);
    }
}

public class IceSawValuable : MonoBehaviour
{
    public Rigidbody rb;
    public bool trapActive;
    public float startSpeed = 10f;
    public float sawForce = 3f;
    public float sparkTorque = 0.5f;
    private float activeTimer;
    private float sparkTimer;

    private void Start()
    {
        rb = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        // A hard shake starts the saw; the master decides.
        if (!trapActive && rb && rb.angularVelocity.magnitude > startSpeed && SemiFunc.IsMasterClientOrSingleplayer())
        {
            trapActive = true;
            activeTimer = 5f;
        }
        if (trapActive) StateActive();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateActive()
    {
        activeTimer -= Time.deltaTime;
        if (activeTimer <= 0f)
        {
            trapActive = false;
            return;
        }
        // The running saw drags itself along; the master moves the body.
        if (SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddForce(transform.forward * sawForce);
        sparkTimer -= Time.deltaTime;
        if (sparkTimer > 0f) return;
        sparkTimer = 0.5f;
        Sparks();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sparks()
    {
        // Sparks fly off the blade and kick the saw.
        if (SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddTorque(Random.insideUnitSphere * sparkTorque, ForceMode.Impulse);
    }
}

public class TrafficLightValuable : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    // 0 green, 1 yellow, 2 red.
    public int lightState;
    public float jumpForce = 2f;
    private float stateTimer;

    private void Start()
    {
        rb = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
    }

    private void Update()
    {
        // The master cycles the light.
        if (!photonView || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        stateTimer -= Time.deltaTime;
        if (stateTimer > 0f) return;
        stateTimer = 3f;
        photonView.RPC("SetStateRPC", RpcTarget.All, (lightState + 1) % 3);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStateRPC(int _state)
    {
        lightState = _state;
        // Turning red, the light jumps; the master moves the body.
        if (_state == 2 && SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddForce(Vector3.up * jumpForce, ForceMode.Impulse);
    }
}

public class ToyMonkeyTrap : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public bool trapActive;
    public float hopForce = 1f;
    private float activeTimer;
    private float hopTimer;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // Picked up, the monkey starts playing and hops about until it winds down.
        if (!trapActive && physGrabObject && physGrabObject.grabbed)
        {
            trapActive = true;
            activeTimer = 4f;
        }
        if (!trapActive) return;
        activeTimer -= Time.deltaTime;
        hopTimer -= Time.deltaTime;
        if (activeTimer <= 0f) trapActive = false;
        else if (hopTimer <= 0f)
        {
            hopTimer = 0.5f;
            // The master moves the body.
            if (SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddForce(Vector3.up * hopForce, ForceMode.Impulse);
        }
    }
}

public class FrogTrap : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public bool trapActive;
    public bool everPickedUp;
    public float jumpForce = 2f;
    private int jumpsLeft;
    private float jumpTimer;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // Every release sets the frog off on a few jumps.
        if (physGrabObject && physGrabObject.grabbed)
        {
            everPickedUp = true;
            trapActive = false;
            jumpsLeft = 3;
            return;
        }
        if (jumpsLeft > 0) trapActive = true;
        if (!trapActive) return;
        jumpTimer -= Time.deltaTime;
        if (jumpTimer > 0f) return;
        jumpTimer = 1f;
        jumpsLeft--;
        trapActive = jumpsLeft > 0;
        // The master makes the jump.
        if (SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddForce((Vector3.up + Random.insideUnitSphere * 0.5f) * jumpForce, ForceMode.Impulse);
    }
}

public class WizardBroomValuable : MonoBehaviour
{
    public bool trapTriggered;
    public bool trapActive;
}

public class AnimalCrateTrap : MonoBehaviour
{
    public bool trapTriggered;
    public bool trapActive;
}

public class BottleTrap : MonoBehaviour
{
    public bool trapActive;
}

public class ChompBookTrap : MonoBehaviour
{
    public bool trapActive;
}

public class PropaneTankTrap : MonoBehaviour
{
    public bool trapActive;
}

public class ClownTrap : MonoBehaviour
{
    public bool trapTriggered;
    public bool trapActive;
    public bool CountDownActive;
}
