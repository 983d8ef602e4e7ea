// Stand-in for the game's inventory item parts (equip, toggle, battery, shop and upgrade markers): plain state, RPC round trips through the Photon stand-in.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Fills a reference the game's prefab would have wired, from the item's own GameObject,
/// keeping one that is already set.</summary>
internal static class ItemRefs
{
    public static T Own<T>(Component self, T current) where T : Component => current ? current : self.GetComponent<T>();

    /// <summary>A child transform at a local offset, for points a prefab carries (muzzle, swing point).</summary>
    public static Transform Point(Component self, Transform current, string name, Vector3 local)
    {
        if (current) return current;
        var t = new GameObject(name).transform;
        t.SetParent(self.transform, false);
        t.localPosition = local;
        return t;
    }
}

/// <summary>An item that fits an inventory slot. The master decides every state change and sends it to
/// all through RPC_UpdateItemState.</summary>
public class ItemEquippable : MonoBehaviour
{
    public enum ItemState { Idle, Equipping, Equipped, Unequipping }

    public ItemState currentState;
    public bool isEquipped;
    public bool isUnequipping;
    public InventorySpot equippedSpot;
    public int inventorySpotIndex = -1;
    public int ownerPlayerId = -1;
    public float forceGrabTimer;
    public Vector3 teleportPosition;
    public float teleportPositionForcedTimer;
    public PhysGrabObject physGrabObject;
    public PhotonView photonView;

    private void Awake()
    {
        physGrabObject = ItemRefs.Own(this, physGrabObject);
        photonView = ItemRefs.Own(this, photonView);
    }

    private void Start() => Awake();

    public bool IsEquipped() => isEquipped;

    /// <summary>Asks the master to put the item into a slot; nothing changes here until it answers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestEquip(int spot, int requestingPlayerId)
    {
        if (currentState != ItemState.Idle || isEquipped) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("RPC_RequestEquip", RpcTarget.MasterClient, spot, requestingPlayerId);
        else RPC_RequestEquip(spot, requestingPlayerId);
    }

    public void RPC_RequestEquip(int spot, int requestingPlayerId)
    {
        if (currentState == ItemState.Idle && !isEquipped) StateSend(ItemState.Equipped, spot, requestingPlayerId);
    }

    /// <summary>The local player takes the item out: it starts unequipping at once and the master
    /// completes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PerformUnequip(int requestingPlayerId)
    {
        if (!isEquipped || currentState != ItemState.Equipped) return;
        currentState = ItemState.Unequipping;
        teleportPosition = DropPoint(requestingPlayerId);
        if (SemiFunc.IsMultiplayer()) photonView.RPC("RPC_CompleteUnequip", RpcTarget.MasterClient, false);
        else RPC_CompleteUnequip(false, default);
    }

    public void RequestUnequip() => PerformUnequip(SemiFunc.PhotonViewIDPlayerAvatarLocal());

    /// <summary>Master side of a take-out: every peer gets the unequipping state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CompleteUnequip(bool isForceUnequip, PhotonMessageInfo _info)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && isEquipped) StateSend(ItemState.Unequipping, -1, ownerPlayerId);
    }

    private void StateSend(ItemState state, int spotIndex, int ownerId)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("RPC_UpdateItemState", RpcTarget.All, (int)state, spotIndex, ownerId);
        else RPC_UpdateItemState((int)state, spotIndex, ownerId, default);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UpdateItemState(int state, int spotIndex, int ownerId, PhotonMessageInfo _info)
    {
        currentState = (ItemState)state;
        inventorySpotIndex = spotIndex;
        ownerPlayerId = ownerId;
        if (currentState == ItemState.Equipped)
        {
            isEquipped = true;
            isUnequipping = false;
            // Only the owner's own inventory holds the slot; every peer hides the item.
            var inv = Inventory.instance;
            if (ownerId == SemiFunc.PhotonViewIDPlayerAvatarLocal() && inv != null)
            {
                equippedSpot = inv.GetSpotByIndex(spotIndex);
                if (equippedSpot != null) equippedSpot.EquipItem(this);
            }
            physGrabObject.OverrideDeactivate();
        }
        else if (currentState == ItemState.Unequipping)
        {
            if (equippedSpot != null) equippedSpot.UnequipItem();
            equippedSpot = null;
            isEquipped = false;
            isUnequipping = true;
            teleportPosition = DropPoint(ownerId);
            teleportPositionForcedTimer = 0.2f;
            forceGrabTimer = ownerId == SemiFunc.PhotonViewIDPlayerAvatarLocal() ? 0.2f : 0f;
            physGrabObject.OverrideDeactivateReset();
        }
        else
        {
            isEquipped = false;
            isUnequipping = false;
        }
    }

    private void Update()
    {
        // An item in a slot stays hidden: the short deactivation is renewed every frame.
        if (isEquipped) physGrabObject.OverrideDeactivate();
        if (forceGrabTimer > 0f) forceGrabTimer -= Time.deltaTime;
        if (!isUnequipping) return;
        bool master = SemiFunc.IsMasterClientOrSingleplayer();
        if (teleportPositionForcedTimer > 0f)
        {
            teleportPositionForcedTimer -= Time.deltaTime;
            // The master holds a dropped item at its drop point while the forced teleport runs.
            if (!master) return;
            physGrabObject.rb.position = teleportPosition;
            physGrabObject.rb.linearVelocity = Vector3.zero;
        }
        // Then it lets the item go for everyone.
        else if (master) StateSend(ItemState.Idle, -1, ownerPlayerId);
    }

    private Vector3 DropPoint(int playerId)
    {
        var p = SemiFunc.PlayerAvatarGetFromPhotonID(playerId);
        return p ? p.transform.position + p.transform.forward + Vector3.up : transform.position;
    }
}

/// <summary>The use button of an item: a press sends the new state to all, and the item's own
/// script reacts to toggleState changing.</summary>
public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public bool disabled;
    public int playerTogglePhotonID = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleItem(bool toggle, int player)
    {
        if (disabled) return;
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("ToggleItemRPC", RpcTarget.All, toggle, player);
        else ToggleItemRPC(toggle, player);
    }

    public void ToggleItemRPC(bool toggle, int player)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }
}

/// <summary>An item's charge: batteryLife 0..100 in five bars.</summary>
public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryLifeInt = 5;

    public void Drain(float amount)
    {
        batteryLife = Mathf.Max(0f, batteryLife - amount);
        batteryLifeInt = Mathf.CeilToInt(batteryLife / 20f);
    }
}

/// <summary>Marks a shop item; its price and name data are not modelled.</summary>
public class ItemAttributes : MonoBehaviour
{
}

/// <summary>Marks an upgrade orb, used through its ItemToggle; the upgrade's effect on the player is not modelled.</summary>
public class ItemUpgrade : MonoBehaviour
{
}
