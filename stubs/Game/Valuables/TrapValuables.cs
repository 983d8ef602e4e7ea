// Stand-in for the game's trap valuables (set off by handling): plain state and physics, no effects.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ValuableCocktail : MonoBehaviour
{
    public bool spilled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // Tipped over, the drink spills for good; the master decides.
        if (!spilled && transform.up.y < 0f && SemiFunc.IsMasterClientOrSingleplayer()) spilled = true;
    }
}

public class ValuableTray : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    public int dropAmount;
    public int dropAmountMax = 5;
    public float joltTorque = 0.3f;
    private float dropTimer;

    private void Start()
    {
        rb = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
    }

    private void FixedUpdate()
    {
        // Tilted, the tray drops what it carries one piece at a time; the master counts.
        if (dropAmount >= dropAmountMax || !photonView || transform.up.y > 0.5f || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        dropTimer -= Time.deltaTime;
        if (dropTimer > 0f) return;
        dropTimer = 0.5f;
        photonView.RPC("UpdateDropAmountRPC", RpcTarget.All, dropAmount + 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDropAmountRPC(int _dropAmount)
    {
        dropAmount = _dropAmount;
        // Each drop jolts the tray; the master moves the body.
        if (SemiFunc.IsMasterClientOrSingleplayer() && rb) rb.AddTorque(Random.insideUnitSphere * joltTorque, ForceMode.Impulse);
    }
}

public class MilkValuable : MonoBehaviour
{
    public float milkAmount = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // Upside down, the milk pours out; the master drains it.
        if (milkAmount > 0f && transform.up.y < 0f && SemiFunc.IsMasterClientOrSingleplayer())
            milkAmount = Mathf.Max(0f, milkAmount - Time.deltaTime * 0.25f);
    }
}

public class MusicBoxTrap : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool trapActive;
    public float playTimer;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // Picked up, the box plays its tune for a while; the master starts it.
        if (!trapActive && physGrabObject && physGrabObject.grabbed && SemiFunc.IsMasterClientOrSingleplayer())
        {
            trapActive = true;
            playTimer = 5f;
        }
        if (!trapActive) return;
        playTimer -= Time.deltaTime;
        if (playTimer <= 0f) trapActive = false;
    }
}
