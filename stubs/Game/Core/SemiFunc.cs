// Stand-in for the game's SemiFunc helpers: the static checks answer from the Photon stand-in and the managers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class SemiFunc
{
    // The item kinds of the shop's item list, in the game's order (Coverage groups 15 with the weapons).
    public enum itemType
    {
        drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun,
        tracker, mine, pocket_cart, tool, vehicle, cart_cannon,
    }

    // Last shop-keeper hit reported by the host: who hit whom, for how much.
    public static PlayerAvatar shopKeeperHitBy;
    public static PlayerAvatar shopKeeperHitPlayer;
    public static int shopKeeperHitDamage;
    public static bool shopKeeperHitKilled;

    private static Object stickyMaterial;

    public static bool IsMultiplayer()
    {
        GameManager gm = GameManager.instance;
        return gm ? gm.gameMode == 1 : PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    }

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;

    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;

    // An RPC counts when it comes from the master (always, in single player).
    public static bool MasterOnlyRPC(PhotonMessageInfo info) =>
        !IsMultiplayer() || info.Sender != null && info.Sender.IsMasterClient;

    public static bool MasterAndOwnerOnlyRPC(PhotonMessageInfo info, PhotonView photonView) =>
        MasterOnlyRPC(info) || info.Sender != null && photonView && photonView.Owner != null
            && info.Sender.ActorNumber == photonView.Owner.ActorNumber;

    public static bool RunIsLevel()
    {
        RunManager rm = RunManager.instance;
        return rm && rm.levelCurrent && rm.levels != null && rm.levels.Contains(rm.levelCurrent);
    }

    public static bool RunIsShop() => RunManager.instance && RunManager.instance.levelCurrent
        && RunManager.instance.levelCurrent == RunManager.instance.levelShop;

    public static bool RunIsArena() => RunManager.instance && RunManager.instance.levelCurrent
        && RunManager.instance.levelCurrent == RunManager.instance.levelArena;

    public static bool RunIsLobbyMenu() => RunManager.instance && RunManager.instance.levelCurrent
        && RunManager.instance.levelCurrent == RunManager.instance.levelLobbyMenu;

    // The menus: main menu and lobby menu.
    public static bool MenuLevel()
    {
        RunManager rm = RunManager.instance;
        return rm && rm.levelCurrent && (rm.levelCurrent == rm.levelMainMenu || rm.levelCurrent == rm.levelLobbyMenu);
    }

    public static int MoonLevel() => RunManager.instance ? RunManager.instance.moonLevel : 0;

    public static List<PlayerAvatar> PlayerGetList() =>
        new List<PlayerAvatar>(Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None));

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        foreach (PlayerAvatar p in PlayerGetList())
            if (p.photonView && p.photonView.ViewID == photonID) return p;
        return null;
    }

    public static int PhotonViewIDPlayerAvatarLocal() =>
        PlayerAvatar.instance && PlayerAvatar.instance.photonView ? PlayerAvatar.instance.photonView.ViewID : -1;

    public static void PhysGrabberLocalChangeAlpha(float alpha)
    {
        if (PhysGrabber.instance) PhysGrabber.instance.grabBeamAlpha = alpha;
    }

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject", "StaticGrabObject");

    // The engine stand-in has no physics materials: the sticky one is a named object.
    public static Object PhysicMaterialSticky()
    {
        if (!stickyMaterial) stickyMaterial = new Object { name = "PhysicMaterialSticky" };
        return stickyMaterial;
    }

    // Velocity change that takes a body from current toward target, capped at maxSpeed.
    public static Vector3 PhysFollowPosition(Vector3 current, Vector3 target, Vector3 velocity, float maxSpeed) =>
        Vector3.ClampMagnitude((target - current) / Time.fixedDeltaTime, maxSpeed) - velocity;

    // Spin that turns the transform's forward toward direction, capped at maxSpeed.
    public static Vector3 PhysFollowDirection(Transform transform, Vector3 direction, Rigidbody rb, float maxSpeed) =>
        Vector3.ClampMagnitude(Vector3.Cross(transform.forward, direction.normalized) / Time.fixedDeltaTime, maxSpeed)
            - rb.angularVelocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PlayerShopKeeperPhysObjectHitPlayerHost(PlayerAvatar _attacker, PlayerAvatar _victim, int _damage, bool _killed)
    {
        shopKeeperHitBy = _attacker;
        shopKeeperHitPlayer = _victim;
        shopKeeperHitDamage = _damage;
        shopKeeperHitKilled = _killed;
    }
}
