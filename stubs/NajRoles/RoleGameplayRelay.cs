// Stand-in for NajRoles' Strongman cargo (RoleGameplayRelay, StowedCargo, RoleMechanics): slots asked of the master, stowed items hidden.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace NuageRoles.Roles
{
    /// <summary>
    /// Sits on each player avatar. Its owner asks the master for a cargo slot (RequestCargoSlot); the master
    /// answers everyone through NajCargoStateRPC, which stows the item into the slot or brings it back out.
    /// </summary>
    public class RoleGameplayRelay : MonoBehaviour
    {
        public const int SlotCount = 3;
        public const string LoaderUpgrade = "NajRolesStrongmanLoader";
        // A rule of this stand-in: each Strongman loader level carries this much mass.
        public const float CapacityPerLevel = 4f;

        public class Cargo
        {
            public PhysGrabObject Item;
            public int ViewId;
            public float Weight;
            public int Price;
            public Quaternion Rotation;

            public Cargo(PhysGrabObject item, int viewId, float weight, int price, Quaternion rotation)
            {
                Item = item;
                ViewId = viewId;
                Weight = weight;
                Price = price;
                Rotation = rotation;
            }
        }

        public Cargo[] cargoSlots = new Cargo[SlotCount];
        // Counts the requests this owner has sent.
        public int strongmanSequence;

        private PhotonView view;

        public PhotonView photonView => view != null ? view : (view = GetComponent<PhotonView>());

        private int Tier => RoleUpgradeSettings.Level(GetComponent<PlayerAvatar>(), LoaderUpgrade);

        public float CargoWeight
        {
            get
            {
                float sum = 0f;
                foreach (Cargo c in cargoSlots) if (c != null) sum += c.Weight;
                return sum;
            }
        }

        public float CargoCapacity => CapacityPerLevel * Tier;

        // Rules of this stand-in: anything grabbable but carts, players and enemies is cargo.
        public static bool IsCargoCandidate(PhysGrabObject item) =>
            item != null && !item.dead && item.photonView != null && !item.isCart && !item.isPlayer && !item.isEnemy;

        // Size 1 up to 1 kg, 2 up to 3 kg, 3 above.
        public static int CargoSize(PhysGrabObject item) => item.massOriginal <= 1f ? 1 : item.massOriginal <= 3f ? 2 : 3;

        public static int CargoPrice(PhysGrabObject item)
        {
            ValuableObject valuable = item.GetComponent<ValuableObject>();
            return valuable != null ? Mathf.RoundToInt(valuable.dollarValueCurrent) : 0;
        }

        // Seated: a player rides on the item.
        public static bool HasSeatedPlayers(PhysGrabObject item)
        {
            if (item.photonView == null) return false;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                if (p.clientPhysRiding && p.clientPhysRidingID == item.photonView.ViewID) return true;
            return false;
        }

        /// <summary>The game's own inventory slot of the same number holds an item (known for the local player only).</summary>
        public bool NativeSlotTaken(int slot)
        {
            if (GetComponent<PlayerAvatar>() != PlayerAvatar.instance || Inventory.instance == null) return false;
            InventorySpot spot = Inventory.instance.GetSpotByIndex(slot);
            return spot != null && spot.CurrentItem != null;
        }

        /// <summary>On the owner: asks the master to stow the held item into the slot, or with no item to take the slot's cargo out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestCargoSlot(int slot, PhysGrabObject item)
        {
            if (!photonView.IsMine || slot < 0 || slot >= SlotCount) return;
            if (item != null ? cargoSlots[slot] != null || !IsCargoCandidate(item) || NativeSlotTaken(slot) : cargoSlots[slot] == null) return;
            strongmanSequence++;
            photonView.RPC("NajCargoRequestRPC", RpcTarget.MasterClient, slot, item != null ? item.photonView.ViewID : 0);
        }

        /// <summary>On the master: grants or refuses a request and tells everyone the slot's state.</summary>
        public void NajCargoRequestRPC(int slot, int viewId, PhotonMessageInfo info)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || slot < 0 || slot >= SlotCount) return;
            if (photonView.Owner != null && (info.Sender == null || info.Sender.ActorNumber != photonView.Owner.ActorNumber)) return;
            Cargo had = cargoSlots[slot];
            PhysGrabObject item = Find(viewId);
            // viewId 0 asks to take the slot's cargo out; any other asks to stow that item.
            bool ok = viewId == 0 ? had != null
                : had == null && IsCargoCandidate(item) && !HasSeatedPlayers(item) && !Stowed(item)
                    && RoleMechanics.CanStoreCargoSize(CargoSize(item), Tier)
                    && RoleMechanics.CargoFits(CargoWeight, item.massOriginal, CargoCapacity);
            if (ok && viewId == 0) SendState(slot, had.ViewId, false, had.Weight, had.Price, had.Rotation, DropPoint(), true);
            else if (ok) SendState(slot, viewId, true, item.massOriginal, CargoPrice(item), item.transform.rotation, item.transform.position, true);
            // A refusal tells the slot as it is, which undoes whatever the asker assumed.
            else if (had != null) SendState(slot, had.ViewId, true, had.Weight, had.Price, had.Rotation, DropPoint(), false);
            else SendState(slot, viewId, false, 0f, 0, Quaternion.identity, DropPoint(), false);
        }

        /// <summary>
        /// From the master to all: remove = the item is in the slot (stowed), otherwise the slot is empty and the
        /// item is back in the world, at position when the master agreed to take it out.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NajCargoStateRPC(int slot, int viewId, bool remove, float weight, int price, Quaternion rotation, Vector3 position, bool agreement, PhotonMessageInfo info)
        {
            if (!SemiFunc.MasterOnlyRPC(info) || slot < 0 || slot >= SlotCount) return;
            Cargo had = cargoSlots[slot];
            PhysGrabObject item = Find(viewId);
            if (!remove)
            {
                if (item == null && had != null) item = had.Item;
                DropCargo(slot, false);
                if (agreement && item != null)
                {
                    item.transform.position = position;
                    item.transform.rotation = rotation;
                }
                return;
            }
            if (had != null && had.ViewId != viewId) RemoveCargoSlot(slot);
            if (had == null || had.ViewId != viewId) cargoSlots[slot] = new Cargo(item, viewId, weight, price, rotation);
            if (item == null) return;
            PlayerAvatar avatar = GetComponent<PlayerAvatar>();
            PhysGrabber grabber = avatar != null ? avatar.physGrabber : null;
            if (grabber != null && grabber.grabbed && grabber.grabbedPhysGrabObject == item) grabber.ReleaseObject(-1, 0.1f);
            StowedCargo stow = item.GetComponent<StowedCargo>() ?? item.gameObject.AddComponent<StowedCargo>();
            if (!stow.Stored) stow.Store(item);
        }

        /// <summary>
        /// Puts a slot's cargo back into the world. local: this peer decides, so the master tells everyone (a
        /// client asks the master); otherwise only this peer's slot empties, as the master's answer says.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropCargo(int slot, bool local)
        {
            Cargo c = slot >= 0 && slot < SlotCount ? cargoSlots[slot] : null;
            if (c == null) return;
            if (!local) RemoveCargoSlot(slot);
            else if (PhotonNetwork.IsMasterClient) SendState(slot, c.ViewId, false, c.Weight, c.Price, c.Rotation, DropPoint(), true);
            else RequestCargoSlot(slot, null);
        }

        /// <summary>Empties the slot on this peer and brings its item back where it was stowed.</summary>
        public void RemoveCargoSlot(int slot)
        {
            Cargo c = cargoSlots[slot];
            cargoSlots[slot] = null;
            PhysGrabObject item = c?.Item ?? (c != null ? Find(c.ViewId) : null);
            StowedCargo stow = item != null ? item.GetComponent<StowedCargo>() : null;
            if (stow != null && stow.Stored) stow.Restore();
        }

        // The master drops the cargo of a Strongman who died.
        private void Update()
        {
            PlayerAvatar avatar = GetComponent<PlayerAvatar>();
            if (!PhotonNetwork.IsMasterClient || avatar == null || !avatar.deadSet) return;
            for (int i = 0; i < SlotCount; i++) DropCargo(i, true);
        }

        private void SendState(int slot, int viewId, bool remove, float weight, int price, Quaternion rotation, Vector3 position, bool agreement) =>
            photonView.RPC("NajCargoStateRPC", RpcTarget.All, slot, viewId, remove, weight, price, rotation, position, agreement);

        private Vector3 DropPoint() => transform.position + transform.forward + Vector3.up;

        private static PhysGrabObject Find(int viewId)
        {
            PhotonView v = viewId != 0 ? PhotonView.Find(viewId) : null;
            return v != null ? v.GetComponent<PhysGrabObject>() : null;
        }

        private static bool Stowed(PhysGrabObject item)
        {
            StowedCargo stow = item.GetComponent<StowedCargo>();
            return stow != null && stow.Stored;
        }
    }

    /// <summary>Hides a stowed item (its GameObject goes inactive) until Restore brings it back.</summary>
    public class StowedCargo : MonoBehaviour
    {
        public bool Stored { get; private set; }

        public void Store(PhysGrabObject item)
        {
            Stored = true;
            item.gameObject.SetActive(false);
        }

        public void Restore()
        {
            Stored = false;
            gameObject.SetActive(true);
        }
    }

    // Rules of this stand-in, made up from the names.
    public static class RoleMechanics
    {
        /// <summary>Each loader level stores one size more: level 1 small items, 2 medium, 3 large.</summary>
        public static bool CanStoreCargoSize(int size, int tier) => size <= tier;

        public static bool CargoFits(float currentWeight, float itemMass, float capacity) => currentWeight + itemMass <= capacity;
    }
}
