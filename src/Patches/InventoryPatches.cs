using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using NetworkSync.Authority;
using NetworkSync.Core;

namespace NetworkSync.Patches
{
    // Instant inventory: equip/unequip are pulled out of the request-to-confirm
    // round trip and into a provisional local state. Vanilla server confirm / reject /
    // timeout resolve the intent. Every hook keeps a disabled/not-applicable
    // pass-through.
    internal static class InventoryPatches
    {
        // Every hook of the group, type + method the game actually declares -- the
        // check below resolves the real MethodInfo (fails closed if the method is
        // gone) and walks the live Harmony patch list (declaring type included).
        private static readonly (Type patchClass, Type target, string method)[] All =
        {
            (typeof(EquipRequestHook), typeof(ItemEquippable), "RequestEquip"),
            (typeof(UnequipPerformHook), typeof(ItemEquippable), "PerformUnequip"),
            (typeof(ItemStateEchoFilter), typeof(ItemEquippable), "RPC_UpdateItemState"),
            (typeof(CompleteUnequipRecord), typeof(ItemEquippable), "RPC_CompleteUnequip"),
            (typeof(PgoLocalHideHandback), typeof(PhysGrabObject), "OverrideDeactivate"),
            (typeof(PgoReactivateUnlock), typeof(PhysGrabObject), "OverrideDeactivateReset"),
        };

        // Resolves the live table, for the combined startup check.
        public static bool AllApplied()
        {
            // Every row must resolve and carry a patch from its own class. A single miss makes the
            // whole group report false.
            foreach (var (patchClass, target, method) in All)
            {
                // A method renamed or removed in the game resolves to null and fails the check
                // instead of throwing.
                MethodBase mb = AccessTools.Method(target, method);
                if (mb == null) return false;
                // This is null when nothing at all patches the method.
                HarmonyLib.Patches info = Harmony.GetPatchInfo(mb);
                if (info == null) return false;
                bool found = false;
                // Only prefixes and postfixes are searched, since every hook in this table is one
                // or the other.
                foreach (Patch p in info.Prefixes)
                    if (p.PatchMethod.DeclaringType == patchClass) found = true;
                foreach (Patch p in info.Postfixes)
                    if (p.PatchMethod.DeclaringType == patchClass) found = true;
                if (!found) return false;
            }
            return true;
        }

        /// <summary>
        /// Errors from this group are reported under the "inventory" key, the same key the Safe.Run
        /// calls and PgoReactivateUnlock use.
        /// </summary>
        internal static void Report(Exception ex) => Safe.Report(InstantInventory.Area, ex);
    }

    // === Request side (every connected player) ===

    // Optimistic activation. The gate lives HERE, never in the authority
    // hooks. Prefix captures local-and-live; postfix runs the optimistic equip
    // only when the prefix captured it.
    [HarmonyPatch(typeof(ItemEquippable), "RequestEquip")]
    internal static class EquipRequestHook
    {
        /// <summary>
        /// The prefix only decides. The optimistic equip runs in the postfix, after vanilla
        /// RequestEquip has finished.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(ItemEquippable __instance, int requestingPlayerId, out bool __state)
        {
            // This defaults to false, so any early return or exception below leaves the postfix
            // inert.
            __state = false;
            // Only a non-master client in a multiplayer session takes the optimistic path. The
            // host and singleplayer run vanilla unchanged.
            if (Cfg.InstantInventory == null || !Cfg.InstantInventory.Value
                || PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer()) return;
            try
            {
                // An item that is already equipped, or is part-way through unequipping, gets no
                // provisional equip.
                if (__instance.IsEquipped() || __instance.currentState == ItemEquippable.ItemState.Unequipping) return;
                // Requests made on behalf of another player resolve to a remote avatar and are not
                // treated as local.
                PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(requestingPlayerId);
                __state = p != null && p.photonView != null && p.photonView.IsMine;
            }
            catch (Exception ex) { InventoryPatches.Report(ex); }
        }

        [HarmonyPostfix]
        static void Postfix(ItemEquippable __instance, int spot, int requestingPlayerId, bool __state)
        {
            // This mirrors the prefix capture. Without it, every equip request on every peer would
            // start a provisional equip.
            if (!__state) return;
            Safe.Run(InstantInventory.Area, delegate
            {
                InstantInventory.OnLocalRequestEquip(__instance, spot, requestingPlayerId);
            });
        }
    }

    /// <summary>
    /// Unlike equip, there is no prefix capture. The postfix runs on every non-master client with
    /// the option on, and requestingPlayerId is passed through unchecked here.
    /// </summary>
    [HarmonyPatch(typeof(ItemEquippable), "PerformUnequip")]
    internal static class UnequipPerformHook
    {
        [HarmonyPostfix]
        static void Postfix(ItemEquippable __instance, int requestingPlayerId)
        {
            if (Cfg.InstantInventory == null || !Cfg.InstantInventory.Value
                || PhotonNetwork.IsMasterClient) return;
            Safe.Run(InstantInventory.Area, delegate
            {
                InstantInventory.OnLocalPerformUnequip(__instance, requestingPlayerId);
            });
        }
    }

    // The two own-state messages can overtake each other on a relayed channel.
    // Whether an incoming state change runs vanilla is decided by the
    // instant-inventory state; on any failure vanilla runs.
    [HarmonyPatch(typeof(ItemEquippable), "RPC_UpdateItemState")]
    internal static class ItemStateEchoFilter
    {
        /// <summary>
        /// OnUpdateItemState's return value decides whether vanilla applies the incoming state;
        /// false drops it.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(ItemEquippable __instance, int state, int spotIndex,
            int ownerId, PhotonMessageInfo _info)
        {
            // Any exception falls back to true, so vanilla applies the state.
            try { return InstantInventory.OnUpdateItemState(__instance, state, spotIndex, ownerId, _info); }
            catch (Exception ex) { InventoryPatches.Report(ex); return true; }
        }
    }

    /// <summary>
    /// This postfix runs after vanilla has completed the unequip, and only on the host.
    /// </summary>
    [HarmonyPatch(typeof(ItemEquippable), "RPC_CompleteUnequip")]
    internal static class CompleteUnequipRecord
    {
        [HarmonyPostfix]
        static void Postfix(ItemEquippable __instance, bool isForceUnequip, PhotonMessageInfo _info)
        {
            // Clients return here, so the host record is written exactly once per completed
            // unequip.
            if (!PhotonNetwork.IsMasterClient) return;
            Safe.Run(InstantInventory.Area, delegate
            {
                InstantInventory.OnHostCompleteUnequip(__instance, isForceUnequip, _info);
            });
        }
    }

    // The hide/deactivate HANDBACK: on a client, while a handback is live, the
    // local hide is handed to the authority core before vanilla's deactivate path.
    [HarmonyPatch(typeof(PhysGrabObject), "OverrideDeactivate")]
    internal static class PgoLocalHideHandback
    {
        /// <summary>
        /// A void prefix: vanilla's deactivate always runs afterwards, even if OnLocalHide throws.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(PhysGrabObject __instance)
        {
            // Three conditions must all hold: a live authority entry, a non-master peer, and an
            // open handback.
            if (AuthorityCore.ActiveCount == 0 || PhotonNetwork.IsMasterClient
                || !InstantInventory.HideHandbackLive) return;
            try { AuthorityCore.OnLocalHide(__instance); }
            catch (Exception ex) { InventoryPatches.Report(ex); }
        }
    }

    // === Host side ===

    // The host's reactivate clears the handback state for a back-to-back reuse.
    [HarmonyPatch(typeof(PhysGrabObject), "OverrideDeactivateReset")]
    internal static class PgoReactivateUnlock
    {
        /// <summary>
        /// This is a postfix, so the handback state is cleared only after vanilla's reset has run.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(PhysGrabObject __instance)
        {
            // This is gated on Tracked rather than ActiveCount, and also stops when the inventory
            // group is disabled.
            if (AuthorityCore.Tracked.Count == 0 || !PhotonNetwork.IsMasterClient
                || Safe.IsDisabled(InstantInventory.Area)) return;
            try { InstantInventory.OnHostReactivate(__instance); }
            catch (Exception ex) { InventoryPatches.Report(ex); }
        }
    }
}
