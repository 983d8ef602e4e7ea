using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using NetworkSync.Authority;

namespace NetworkSync.Patches
{
    // Applies the gun's recoil on the client that owns the gun's grab object while the
    // authority system is active. DryFireRPC uses the same gating with a fixed force.
    // Not applied: GunPatches' GunShotRpc gives this kick through GunPatches.Kick and skips the
    // echoes, so applying this class too would kick every shot twice.
    internal static class GunRecoilOnOwner
    {
        /// <summary>
        /// A destroyed gun gives zero force, and Kick then returns on the same check.
        /// </summary>
        [HarmonyPatch(typeof(ItemGun), "ShootRPC"), HarmonyPrefix]
        private static void ShootPre(ItemGun __instance, PhotonMessageInfo _info)
            => Kick(__instance, _info, __instance ? __instance.gunRecoilForce : 0f);

        [HarmonyPatch(typeof(ItemGun), "DryFireRPC"), HarmonyPrefix]
        private static void DryPre(ItemGun __instance, PhotonMessageInfo _info)
            => Kick(__instance, _info, 1f);

        private static void Kick(ItemGun g, PhotonMessageInfo info, float force)
        {
            if (AuthorityCore.ActiveCount == 0 || !g) return; // off → inert
            try
            {
                PhysGrabObject pgo = g.physGrabObject;
                // only the owning client, and only for calls accepted from the master
                if (!SpecialPatches.OwnerClient(pgo) || !SemiFunc.MasterOnlyRPC(info)) return;
                var body = pgo.rb;
                // A kinematic body ignores added forces, and without a muzzle there is no
                // direction to push along.
                if (!body || body.isKinematic || !g.gunMuzzle) return;
                // Impulse opposite the muzzle direction, applied at the muzzle so an off-centre
                // muzzle also adds torque.
                body.AddForceAtPosition(-g.gunMuzzle.forward * force, g.gunMuzzle.position,
                    ForceMode.Impulse);
            }
            catch (Exception e) { SpecialPatches.Report(e); }
        }
    }
}
