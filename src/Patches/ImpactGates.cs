using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using NetworkSync.Authority;
using NetworkSync.Core;

namespace NetworkSync.Patches
{
    // CLIENT: for an item this machine simulates, the host's in-cart RPC is recorded in
    // the authority entry instead of being applied.
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.InCartRPC))]
    internal static class InCartRpcGate
    {
        /// <summary>
        /// Vanilla runs on the host, when no entries are active, when authority is off, or until
        /// ImpactForward is ready. Interception needs a LocalSim entry that is locally pending or
        /// owned here.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(PhysGrabObjectImpactDetector __instance, bool inCartState)
        {
            if (PhotonNetwork.IsMasterClient || AuthorityCore.ActiveCount == 0 ||
                !Auth.Enabled || !ImpactForward.Ready) return true;
            try
            {
                var po = __instance.physGrabObject;
                var entry = (object)po != null ? Auth.Get(po) : null;
                if (entry == null || entry.Role != Role.LocalSim ||
                    (!entry.PendingLocal && entry.Owner != Net.Session.LocalActor)) return true;
                // The host's value is kept as 1 or 0. Returning false skips the vanilla apply, and
                // each skip is counted.
                entry.HostInCart = (sbyte)(inCartState ? 1 : 0);
                NetStats.InCartRpcSkipped++;
                return false;
            }
            catch (Exception e) { Safe.Report(ImpactForward.Area, e); return true; }
        }
    }

    // Every collision stay is handed to the contact-claim tracker before vanilla runs.
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.OnCollisionStay))]
    internal static class ContactCollisionPatch
    {
        [HarmonyPrefix]
        static void Prefix(PhysGrabObjectImpactDetector __instance, Collision collision)
        {
            // The exception is reported and swallowed, so vanilla OnCollisionStay still runs.
            try { ContactClaims.OnCollision(__instance, collision); }
            catch (Exception e) { Safe.Report(ContactClaims.Area, e); }
        }
    }
}
