/*
 * Replaces one host-only check in each of a cart's CartSteer and FixedUpdate with a gate that lets
 * whichever machine simulates the cart run that code. Each transpiler swaps exactly one check for
 * SteerGate or FixedGate, throws instead of returning code if the pattern differs, and sets the
 * flag that Ready needs. The gates fall back to the game's own host test when the area is off,
 * authority is disabled, the cart has no authority entry, or an exception is caught. A postfix on
 * Update turns cartActive off on a client that simulates a cart nobody holds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using NetworkSync.Authority;
using NetworkSync.Core;

namespace NetworkSync.Patches
{
    internal static class CartGates
    {
        /// <summary>
        /// Area key under which gate exceptions are reported to Safe.
        /// </summary>
        private const string Area = "cart";
        internal static bool SteerPatched;
        internal static bool FixedPatched;
        internal static bool AreaOff;
        /// <summary>
        /// True only after both transpilers have found their single gate and no RPC call.
        /// </summary>
        public static bool Ready => SteerPatched && FixedPatched;

        /// <summary>
        /// A cart counts as simulated here while a local claim is pending or this machine's actor
        /// owns the entry; CartUpdatePatch repeats the same test inline.
        /// </summary>
        private static bool LocalSim(Entry e) => e.PendingLocal || e.Owner == Net.Session.LocalActor;

        /// <summary>
        /// Called where CartSteer checked IsMasterClientOrSingleplayer; returning true lets the
        /// steering code run on this machine.
        /// </summary>
        public static bool SteerGate(PhysGrabCart cart)
        {
            if (AreaOff || !Auth.Enabled) return SemiFunc.IsMasterClientOrSingleplayer();
            try
            {
                var po = cart.physGrabObject;
                // The cast to object skips Unity's overloaded null test, so only a truly null
                // reference is kept from Auth.Get.
                Entry entry = (object)po != null ? Auth.Get(po) : null;
                if (entry == null) return SemiFunc.IsMasterClientOrSingleplayer();
                bool host = PhotonNetwork.IsMasterClient;
                if (LocalSim(entry))
                {
                    // A client simulating the cart sets cartActive itself while the cart is Active
                    // and grabbed; CartUpdatePatch clears it once nobody holds it.
                    if (!host && cart.currentState == PhysGrabCart.State.Active && po.playerGrabbing.Count > 0)
                        cart.cartActive = true;
                    return true;
                }
                // The host still works out cartActive from the grabbers when another machine
                // simulates the cart, then returns false so the steering body is skipped.
                if (host) HostDeriveCartActive(cart);
                return false;
            }
            catch (Exception e) { Safe.Report(Area, e); return SemiFunc.IsMasterClientOrSingleplayer(); }
        }

        private static void HostDeriveCartActive(PhysGrabCart cart)
        {
            var area = cart.physGrabObjectGrabArea;
            if (!area || !cart.inCart) return;
            var inBox = cart.inCart.GetComponent<BoxCollider>();
            if (!inBox) return;
            var grabbers = area.listOfAllGrabbers;
            for (int i = 0; i < grabbers.Count; i++)
            {
                var g = grabbers[i];
                if (!g || !g.playerAvatar) continue;
                var pa = g.playerAvatar;
                // The sample point is 0.25 above the avatar, or the tumble object's center while
                // the avatar is tumbling.
                Vector3 pos = pa.transform.position + Vector3.up * 0.25f;
                if (pa.isTumbling && pa.tumble && pa.tumble.physGrabObject)
                    pos = pa.tumble.physGrabObject.centerPoint;
                // ClosestPoint returns the point itself when it is inside the box, so a distance
                // under 0.01 means the grabber stands in the cart and is ignored.
                if (Vector3.Distance(inBox.ClosestPoint(pos), pos) < 0.01f) continue;
                if (g == PhysGrabber.instance) SemiFunc.PhysGrabberLocalChangeAlpha(0.1f);
                // The first grabber outside the box ends the loop; it sets cartActive only if it
                // is still false and that grabber's initialPressTimer is above zero.
                if (cart.cartActive || !(g.initialPressTimer > 0f)) break;
                cart.cartActive = true;
                return;
            }
        }

        /// <summary>
        /// Called where FixedUpdate read PhotonNetwork.IsMasterClient; true lets the cart's physics
        /// run here.
        /// </summary>
        public static bool FixedGate(PhysGrabCart cart)
        {
            bool host = PhotonNetwork.IsMasterClient;
            if (AreaOff || !Auth.Enabled) return host;
            try
            {
                var po = cart.physGrabObject;
                Entry entry = (object)po != null ? Auth.Get(po) : null;
                if (entry == null) return host;
                if (LocalSim(entry)) return true;
                // Not simulated here: the host derives actualVelocity from the replicated
                // transform, other machines zero it.
                Vector3 p = cart.transform.position;
                // Velocity is the position change over one fixed step: moving 0.02 with a
                // fixedDeltaTime of 0.02 gives 1 unit per second.
                cart.actualVelocity = host
                    ? (p - cart.actualVelocityLastPosition) / Time.fixedDeltaTime
                    : Vector3.zero;
                // Saved on every skipped step so the next difference covers only one step.
                cart.actualVelocityLastPosition = p;
                return false;
            }
            catch (Exception e) { Safe.Report(Area, e); return host; }
        }
    }

    [HarmonyPatch(typeof(PhysGrabCart), nameof(PhysGrabCart.CartSteer))]
    internal static class CartSteerGatePatch
    {
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            // SwapForInstanceGate returns how many host checks it replaced with the gate call.
            int gates = GateIl.SwapForInstanceGate(code, "SemiFunc",
                nameof(SemiFunc.IsMasterClientOrSingleplayer),
                AccessTools.Method(typeof(CartGates), nameof(CartGates.SteerGate)));
            int rpcs = 0;
            foreach (var ins in code)
                if (GateIl.IsCall(ins, "PhotonView", "RPC")) rpcs++;
            // Exactly one gate and no PhotonView.RPC call are required; otherwise the throw leaves
            // SteerPatched false, so Ready stays false.
            if (gates != 1 || rpcs != 0)
                throw new InvalidOperationException($"PhysGrabCart.CartSteer gate pattern changed (gates {gates}, rpcs {rpcs})");
            CartGates.SteerPatched = true;
            return code;
        }
    }

    [HarmonyPatch(typeof(PhysGrabCart), nameof(PhysGrabCart.FixedUpdate))]
    internal static class CartFixedGatePatch
    {
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            int gates = GateIl.SwapForInstanceGate(code, "PhotonNetwork", "get_IsMasterClient",
                AccessTools.Method(typeof(CartGates), nameof(CartGates.FixedGate)));
            int rpcs = 0;
            foreach (var ins in code)
                if (GateIl.IsCall(ins, "PhotonView", "RPC")) rpcs++;
            if (gates != 1 || rpcs != 0)
                throw new InvalidOperationException($"PhysGrabCart.FixedUpdate gate pattern changed (gates {gates}, rpcs {rpcs})");
            CartGates.FixedPatched = true;
            return code;
        }
    }

    // On a client, a cart this machine simulates is released once nobody holds it.
    [HarmonyPatch(typeof(PhysGrabCart), "Update")]
    internal static class CartUpdatePatch
    {
        [HarmonyPostfix]
        static void Postfix(PhysGrabCart __instance)
        {
            // Runs only on clients while the cart is active.
            if (!__instance.cartActive || PhotonNetwork.IsMasterClient)
                return;
            if (CartGates.AreaOff || !Auth.Enabled || AuthorityCore.ActiveCount == 0)
                return;
            try
            {
                var po = __instance.physGrabObject;
                // A cart that someone still grabs stays active.
                if (!po || po.playerGrabbing.Count > 0) return;
                var entry = Auth.Get(po);
                if (entry != null && (entry.PendingLocal || entry.Owner == Net.Session.LocalActor))
                    __instance.cartActive = false;
            }
            catch (Exception e) { Safe.Report(CartGroups.Area, e); }
        }
    }
}
