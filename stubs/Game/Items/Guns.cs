// Stand-in for the game's guns (ItemGun, ItemGunLaser, ItemGunRevolver): plain shot, state and spin logic, no audio or visuals beyond the bullet prefab.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>A gun. The master turns each toggle of the item into a pull of the trigger and runs the
/// state timers; every peer plays the shot and its bullets through RPCs.</summary>
public class ItemGun : MonoBehaviour
{
    public enum State { Idle, Buildup, Shooting, Reloading }

    public State stateCurrent;
    public bool hasOneShot = true;
    public int numberOfBullets = 1;
    public float gunRange = 50f;
    public float gunRandomSpread;
    public float gunRecoilForce = 1f;
    public float shootCooldown = 1f;
    public float buildupTime = 0.5f;
    public float shootTime = 1f;
    public float aimStrength = 10f;
    public float batteryDrain = 20f;
    public GameObject bulletPrefab;
    public Transform gunMuzzle;
    public ItemBattery itemBattery;
    public ItemToggle itemToggle;
    public ItemGunRevolver itemGunRevolver;
    public PhysGrabObject physGrabObject;
    public PhotonView photonView;
    public float stateTimer;
    private bool toggleStatePrev;

    private void Awake()
    {
        itemBattery = ItemRefs.Own(this, itemBattery);
        itemToggle = ItemRefs.Own(this, itemToggle);
        itemGunRevolver = ItemRefs.Own(this, itemGunRevolver);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
        photonView = ItemRefs.Own(this, photonView);
        if (!gunMuzzle) gunMuzzle = transform;
    }

    private void Start() => Awake();

    private void Update()
    {
        if (itemToggle && itemToggle.toggleState != toggleStatePrev)
        {
            toggleStatePrev = itemToggle.toggleState;
            if (SemiFunc.IsMasterClientOrSingleplayer()) Shoot();
        }
        UpdateMaster();
        AimTargetUpdate();
    }

    private void Shoot()
    {
        if (stateCurrent != State.Idle) return;
        if (itemBattery && itemBattery.batteryLifeInt <= 0)
        {
            if (SemiFunc.IsMultiplayer()) photonView.RPC("DryFireRPC", RpcTarget.All);
            else DryFireRPC(default);
            return;
        }
        if (itemGunRevolver) itemGunRevolver.TriggerPull();
        if (!hasOneShot)
        {
            StateSet(State.Buildup);
            return;
        }
        if (SemiFunc.IsMultiplayer()) photonView.RPC("ShootRPC", RpcTarget.All);
        else ShootRPC(default);
        StateSet(State.Reloading);
    }

    private void StateSet(State state)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("StateSetRPC", RpcTarget.All, (int)state);
        else StateSetRPC((int)state);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSetRPC(int state)
    {
        stateCurrent = (State)state;
        stateTimer = 0f;
    }

    /// <summary>The master's state timers: build-up, beam and reload each end after their time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMaster()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        stateTimer += Time.deltaTime;
        if (stateCurrent == State.Buildup && stateTimer >= buildupTime) StateSet(State.Shooting);
        else if (stateCurrent == State.Shooting && stateTimer >= shootTime) StateSet(State.Reloading);
        else if (stateCurrent == State.Reloading && stateTimer >= shootCooldown) StateSet(State.Idle);
    }

    /// <summary>The master turns a held gun's muzzle toward where its holder faces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AimTargetUpdate()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !physGrabObject.grabbed || physGrabObject.playerGrabbing.Count == 0) return;
        var holder = physGrabObject.playerGrabbing[0];
        var rb = physGrabObject.rb;
        if (holder && !rb.isKinematic)
            rb.AddTorque(Vector3.Cross(gunMuzzle.forward, holder.transform.forward) * aimStrength);
    }

    /// <summary>Every peer plays the shot and spends the charge; the master traces the bullets and
    /// takes the recoil.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC(PhotonMessageInfo _info)
    {
        if (itemBattery) itemBattery.Drain(batteryDrain);
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        for (int i = 0; i < numberOfBullets; i++) ShootBullet(Vector3.zero, false, false);
        var rb = physGrabObject.rb;
        if (!rb.isKinematic) rb.AddForceAtPosition(-gunMuzzle.forward * gunRecoilForce, gunMuzzle.position, ForceMode.Impulse);
    }

    /// <summary>Traces one bullet unless its end is already known (_hit), then sends it to all.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBullet(Vector3 _endPosition, bool _hit, bool _surfaceHit)
    {
        if (!_hit)
        {
            Vector3 dir = gunMuzzle.forward;
            if (gunRandomSpread > 0f)
                dir = Quaternion.AngleAxis(Random.Range(0f, gunRandomSpread / 2f), Vector3.Cross(dir, Random.onUnitSphere).normalized) * dir;
            if (Physics.Raycast(gunMuzzle.position, dir, out RaycastHit hit, gunRange, SemiFunc.LayerMaskGetVisionObstruct()))
            {
                _endPosition = hit.point;
                _hit = true;
                _surfaceHit = true;
            }
            else _endPosition = gunMuzzle.position + dir * gunRange;
        }
        int shooter = itemToggle ? itemToggle.playerTogglePhotonID : -1;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("ShootBulletRPC", RpcTarget.All, _endPosition, _hit, shooter, _surfaceHit);
        else ShootBulletRPC(_endPosition, _hit, shooter, _surfaceHit, default);
    }

    /// <summary>Spawns the bullet at its end; a bullet that hit nothing flies out to full range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit, int _playerViewID, bool _surfaceHit, PhotonMessageInfo _info)
    {
        if (!_hit) _endPosition = gunMuzzle.position + gunMuzzle.forward * gunRange;
        if (bulletPrefab) Instantiate(bulletPrefab, _endPosition, Quaternion.identity);
    }

    /// <summary>An empty gun clicks; the click still jolts it where the master simulates it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DryFireRPC(PhotonMessageInfo _info)
    {
        var rb = physGrabObject.rb;
        if (SemiFunc.IsMasterClientOrSingleplayer() && !rb.isKinematic)
            rb.AddForceAtPosition(-gunMuzzle.forward, gunMuzzle.position, ForceMode.Impulse);
    }
}

/// <summary>The laser gun's beam: it charges in the gun's build-up state and traces in its shooting
/// state; the beam pushes the gun back where the master simulates it.</summary>
public class ItemGunLaser : MonoBehaviour
{
    public ItemGun itemGun;
    public PhysGrabObject physGrabObject;
    public Transform muzzleTransform;
    public SemiLaser semiLaser;
    public float shootImpulseTimer;
    public float buildupAmount;

    private void Awake()
    {
        itemGun = ItemRefs.Own(this, itemGun);
        physGrabObject = ItemRefs.Own(this, physGrabObject);
        semiLaser = ItemRefs.Own(this, semiLaser);
        if (!muzzleTransform) muzzleTransform = itemGun ? itemGun.gunMuzzle : transform;
    }

    private void Start() => Awake();

    private void Update()
    {
        if (itemGun.stateCurrent == ItemGun.State.Buildup) OnStateBuildUpdate();
        else if (itemGun.stateCurrent == ItemGun.State.Shooting) OnStateShootUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateBuildUpdate()
    {
        buildupAmount = Mathf.Clamp01(buildupAmount + Time.deltaTime / Mathf.Max(0.01f, itemGun.buildupTime));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateShootUpdate()
    {
        buildupAmount = 0f;
        LaserShooting();
    }

    /// <summary>Traces the beam from the muzzle and shows it up to what it meets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LaserShooting()
    {
        Vector3 o = muzzleTransform.position, f = muzzleTransform.forward;
        Vector3 end = o + f * itemGun.gunRange;
        bool onObstacle = false;
        if (Physics.Raycast(o, f, out RaycastHit hit, itemGun.gunRange, SemiFunc.LayerMaskGetVisionObstruct()))
        {
            end = hit.point;
            onObstacle = true;
        }
        if (semiLaser) semiLaser.LaserActive(o, end, onObstacle, 3f, 6f, 2f);
        shootImpulseTimer = 0.1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (shootImpulseTimer <= 0f) return;
        shootImpulseTimer -= Time.fixedDeltaTime;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var rb = physGrabObject.rb;
        if (!rb.isKinematic) rb.AddForceAtPosition(-muzzleTransform.forward * itemGun.gunRecoilForce, muzzleTransform.position);
    }
}

/// <summary>The revolver's cylinder: a pull or a sharp twist of the gun flicks it into a spin that dies
/// down; the simulating machine reads the twist.</summary>
public class ItemGunRevolver : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public ItemEquippable itemEquippable;
    public Transform body;
    public float spinSpeed;
    public float spinSpeedMax = 720f;
    public float flickThreshold = 8f;
    public float rattleSuppressTimer;
    private Vector3 angularVelocityPrev;

    private void Awake()
    {
        physGrabObject = ItemRefs.Own(this, physGrabObject);
        itemEquippable = ItemRefs.Own(this, itemEquippable);
        body = ItemRefs.Point(this, body, "cylinder", Vector3.zero);
    }

    private void Start() => Awake();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (rattleSuppressTimer > 0f) rattleSuppressTimer -= dt;
        spinSpeed *= Mathf.Exp(-2f * dt);
        body.localRotation = Quaternion.AngleAxis(spinSpeed * dt, Vector3.forward) * body.localRotation;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        Vector3 w = physGrabObject.rb.angularVelocity;
        float twist = (w - angularVelocityPrev).magnitude;
        angularVelocityPrev = w;
        if (twist > flickThreshold && rattleSuppressTimer <= 0f) FlickSpin(twist * 20f);
    }

    /// <summary>Forgets the twist seen so far, so the next step does not read it as a flick.</summary>
    public void RattleReset()
    {
        angularVelocityPrev = physGrabObject.rb.angularVelocity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlickSpin(float impulse)
    {
        spinSpeed = Mathf.Clamp(spinSpeed + impulse, -spinSpeedMax, spinSpeedMax);
        rattleSuppressTimer = 0.25f;
    }

    /// <summary>A pull turns the cylinder on a loose body; a body held kinematic does not turn it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerPull()
    {
        if (physGrabObject.rb.isKinematic) return;
        FlickSpin(spinSpeedMax / 6f);
    }
}
