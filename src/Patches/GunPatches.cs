/*
 * Hooks the gun's toggle, shot, bullet, dry-fire and state RPCs and the laser's aim updates, and
 * routes each event into GunShots. On the host, ShootRPC is bracketed by HostShootBegin and a
 * finalizer calling HostShootEnd. On a client, echoes of shots or bullets already handled are
 * consumed and skip the game's body, and recoil is applied through Kick for guns this client owns.
 * ShotReady and LaserReady check Harmony's patch records for this plugin's hooks. Most hooks do
 * nothing while AuthorityCore.ActiveCount is zero, and exceptions are reported while the game's
 * method still runs.
 */
using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using NetworkSync.Authority;
using NetworkSync.Core;

namespace NetworkSync.Patches
{
    internal static class GunPatches
    {
        // True once every shot patch is installed; otherwise shots stay computed by the host.
        public static bool ShotReady
        {
            get
            {
                // Checked only on the first read, then cached, so hooks added later are not seen;
                // the warning is logged at most once.
                if (shotReady < 0)
                {
                    var gt = typeof(ItemGun);
                    bool ok = Patched(typeof(ItemToggle), "ToggleItem")
                              && Patched(gt, "ShootRPC") && Patched(gt, "ShootBullet")
                              && Patched(gt, "ShootBulletRPC") && Patched(gt, "DryFireRPC")
                              && Patched(gt, "StateSetRPC");
                    shotReady = ok ? 1 : 0;
                    if (!ok)
                        Plugin.Log.LogWarning("[gun] shot patches missing (game update?) - shots stay computed by the host.");
                }
                return shotReady == 1;
            }
        }

        // True once every laser aim patch is installed; otherwise the beam stays the host's.
        public static bool LaserReady
        {
            get
            {
                if (laserReady < 0)
                {
                    var lt = typeof(ItemGunLaser);
                    bool ok = Patched(lt, "LaserShooting")
                              && Patched(lt, "OnStateShootUpdate") && Patched(lt, "OnStateBuildUpdate");
                    laserReady = ok ? 1 : 0;
                    if (!ok)
                        Plugin.Log.LogWarning("[gun] laser aim patches missing (game update?) - the laser beam stays the host's.");
                }
                return laserReady == 1;
            }
        }

        /// <summary>
        /// -1 means not yet checked, 0 means a hook is missing, 1 means all are present.
        /// </summary>
        private static int shotReady = -1, laserReady = -1;

        /// <summary>
        /// True when the method exists and carries at least one prefix or postfix owned by
        /// Plugin.Guid; finalizers and transpilers are not counted.
        /// </summary>
        private static bool Patched(Type t, string method)
        {
            var m = AccessTools.Method(t, method);
            if (m == null) return false;
            var info = Harmony.GetPatchInfo(m);
            if (info == null) return false;
            const string owner = Plugin.Guid;
            foreach (var p in info.Prefixes)
                if (p.owner == owner) return true;
            foreach (var p in info.Postfixes)
                if (p.owner == owner) return true;
            return false;
        }

        // Applies the muzzle recoil on the client that owns the gun when the host's shot
        // RPC arrives there.
        internal static void Kick(ItemGun g, PhotonMessageInfo info, float force)
        {
            var po = g.physGrabObject;
            // Recoil applies only to a gun this client owns, and only when the RPC came from the
            // master client.
            if (!SpecialPatches.OwnerClient(po) || info.Sender == null || !info.Sender.IsMasterClient)
                return;
            var rb = po.rb;
            if (!rb || rb.isKinematic || !g.gunMuzzle) return;
            // An impulse opposite the muzzle's forward, at the muzzle position, so the gun can
            // also spin; a dry fire uses a force of 1.
            rb.AddForceAtPosition(-g.gunMuzzle.forward * force,
                g.gunMuzzle.position, ForceMode.Impulse);
        }
    }

    // Every toggle is reported to the shot tracker together with the toggling player.
    [HarmonyPatch(typeof(ItemToggle), nameof(ItemToggle.ToggleItem))]
    internal static class GunShotToggle
    {
        [HarmonyPrefix]
        static void Prefix(ItemToggle __instance, int player)
        {
            if (AuthorityCore.ActiveCount == 0)
                return;
            // Runs before the toggle itself, with the player argument passed on unchanged.
            try { GunShots.OnLocalToggle(__instance, player); }
            catch (Exception ex) { GunShots.Report(ex); }
        }
    }

    // Hooks around the gun's shot RPCs: the host brackets each shot, clients consume
    // echoes of their own shots and apply recoil for guns they own.
    [HarmonyPatch]
    internal static class GunShotRpc
    {
        [HarmonyPatch(typeof(ItemGun), "ShootRPC")]
        [HarmonyPrefix]
        static bool ShootPre(ItemGun __instance, PhotonMessageInfo _info)
        {
            if (!__instance) return true;
            try
            {
                // The host always runs the game's ShootRPC after opening the shot bracket.
                if (PhotonNetwork.IsMasterClient)
                {
                    GunShots.HostShootBegin(__instance);
                    return true;
                }
                if (AuthorityCore.ActiveCount == 0) return true;
                // Returning false skips the game's body for an echo of a shot this client already
                // handled; no recoil is applied to it.
                if (GunShots.ConsumeShootEcho(__instance, _info)) return false;
                GunPatches.Kick(__instance, _info, __instance.gunRecoilForce);
            }
            catch (Exception ex) { GunShots.Report(ex); }
            return true;
        }

        /// <summary>
        /// Harmony runs finalizers even when the prefix skipped the body or the body threw, so
        /// HostShootEnd always follows HostShootBegin; it is also called on clients.
        /// </summary>
        [HarmonyPatch(typeof(ItemGun), "ShootRPC")]
        [HarmonyFinalizer]
        static void ShootFin()
        {
            try { GunShots.HostShootEnd(); } catch (Exception ex) { GunShots.Report(ex); }
        }

        [HarmonyPatch(typeof(ItemGun), "DryFireRPC")]
        [HarmonyPrefix]
        static void DryPre(ItemGun __instance, PhotonMessageInfo _info)
        {
            if (AuthorityCore.ActiveCount == 0 || !__instance || PhotonNetwork.IsMasterClient) return;
            try
            {
                // Only dry fires sent by the host are handled here.
                if (_info.Sender == null || !_info.Sender.IsMasterClient) return;
                GunShots.OnDryFire(__instance);
                GunPatches.Kick(__instance, _info, 1f);
            }
            catch (Exception ex) { GunShots.Report(ex); }
        }

        [HarmonyPatch(typeof(ItemGun), "StateSetRPC")]
        [HarmonyPostfix]
        static void StatePost(ItemGun __instance)
        {
            // Only clients forward state changes.
            if (AuthorityCore.ActiveCount == 0 || PhotonNetwork.IsMasterClient) return;
            try { GunShots.OnStateSet(__instance); }
            catch (Exception ex) { GunShots.Report(ex); }
        }
    }

    // Bullet hooks: every bullet passes through the shot tracker, and echoed bullet RPCs
    // of a shot already handled locally are consumed.
    [HarmonyPatch]
    internal static class GunShotBullet
    {
        [HarmonyPatch(typeof(ItemGun), nameof(ItemGun.ShootBullet))]
        [HarmonyPrefix]
        static void BulletPre(ItemGun __instance, ref Vector3 _endPosition, ref bool _hit, ref bool _surfaceHit)
        {
            // Runs on every machine, even with no active entries; HostBullet may rewrite the end
            // point and hit flags through the ref parameters before the game uses them.
            try { GunShots.HostBullet(__instance, ref _endPosition, ref _hit, ref _surfaceHit); }
            catch (Exception ex) { GunShots.Report(ex); }
        }

        [HarmonyPatch(typeof(ItemGun), "ShootBulletRPC")]
        [HarmonyPrefix]
        static bool BulletRpcPre(ItemGun __instance, PhotonMessageInfo _info)
        {
            if (AuthorityCore.ActiveCount == 0 || !__instance) return true;
            // The game's body is skipped only when the echo is consumed; if an error occurs, it
            // runs as usual.
            try { return !GunShots.ConsumeBulletEcho(__instance, _info); }
            catch (Exception ex) { GunShots.Report(ex); return true; }
        }
    }

    // ---- laser sight: the host decides whether its LaserShooting runs; clients update
    // the aim after each state update ---------------------------------------------------
    [HarmonyPatch]
    internal static class GunLaserAim
    {
        [HarmonyPatch(typeof(ItemGunLaser), nameof(ItemGunLaser.LaserShooting))]
        [HarmonyPrefix]
        static bool LaserPre(ItemGunLaser __instance)
        {
            // Clients and sessions without active entries always run LaserShooting; on the host,
            // HostLaser decides.
            if (AuthorityCore.ActiveCount == 0 || !PhotonNetwork.IsMasterClient) return true;
            try { return GunShots.HostLaser(__instance); }
            catch (Exception ex) { GunShots.Report(ex); return true; }
        }

        [HarmonyPatch(typeof(ItemGunLaser), "OnStateShootUpdate")]
        [HarmonyPostfix]
        static void ShootPost(ItemGunLaser __instance) => Tick(__instance);

        [HarmonyPatch(typeof(ItemGunLaser), "OnStateBuildUpdate")]
        [HarmonyPostfix]
        static void BuildPost(ItemGunLaser __instance) => Tick(__instance);

        /// <summary>
        /// Shared by both state-update postfixes; only clients update the aim.
        /// </summary>
        static void Tick(ItemGunLaser laser)
        {
            if (AuthorityCore.ActiveCount == 0 || PhotonNetwork.IsMasterClient) return;
            try { GunShots.LaserAimTick(laser); }
            catch (Exception ex) { GunShots.Report(ex); }
        }
    }
}
