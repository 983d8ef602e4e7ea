using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using NetworkSync.Core;
using Photon.Pun;
using Photon.Realtime;

namespace NetworkSync.Net
{
    /// <summary>
    /// Every custom message of the mod goes through here: one Photon callback target dispatches by
    /// event code, and the payload travels unchanged, since PlayerNetStats reads 151 and 152 off the
    /// wire too.
    /// </summary>
    internal static class Bus
    {
        private sealed class Listener : IOnEventCallback
        {
            public void OnEvent(EventData ev)
            {
                Dispatch(ev);
            }
        }

        private static Listener listener;

        // Filled at type load, not in Init, so a module may register before or after Init runs.
        private static readonly Dictionary<byte, List<Action<int, object>>> Handlers =
            new Dictionary<byte, List<Action<int, object>>>();
        // One area string per code, built once, so dispatch allocates nothing.
        private static readonly string[] Areas = new string[256];

        private static readonly RaiseEventOptions ToMasterOpts = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
        private static readonly RaiseEventOptions ToOthersOpts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        // The state stream is the one bulk flow: unreliable, on its own channel so it never queues
        // behind the reliable claims.
        private static readonly SendOptions StateSend = new SendOptions { DeliveryMode = DeliveryMode.Unreliable, Channel = Proto.StateChannel };

        public static void Init()
        {
            // Bootstrap retries rerun every Init; a second callback target would deliver each event
            // twice. Set only after the add succeeded, so a throwing first try is tried again.
            if (listener != null) return;
            var l = new Listener();
            PhotonNetwork.AddCallbackTarget(l);
            listener = l;
        }

        /// <summary>Adds a handler (sender actor, payload) for one code; handlers of a code run in
        /// registration order.</summary>
        public static void On(byte code, Action<int, object> handler)
        {
            if (handler == null) return;
            List<Action<int, object>> list;
            if (!Handlers.TryGetValue(code, out list)) Handlers[code] = list = new List<Action<int, object>>();
            list.Add(handler);
        }

        private static void Dispatch(EventData ev)
        {
            List<Action<int, object>> list;
            // PUN's own events (RPCs, serialisation) reach every callback target many times a frame:
            // codes nobody registered return before anything is allocated.
            if (!Handlers.TryGetValue(ev.Code, out list)) return;
            string area = Areas[ev.Code] ?? (Areas[ev.Code] = "bus." + ev.Code);
            // Each code is its own area, so a handler that keeps throwing switches off only its
            // channel (ImpactForward watches "bus.157" to hand everything back).
            for (int i = 0; i < list.Count; i++)
            {
                if (Safe.IsDisabled(area)) return;
                try { list[i](ev.Sender, ev.CustomData); }
                catch (Exception e) { Safe.Report(area, e); }
            }
        }

        private static void Raise(byte code, object data, RaiseEventOptions options, SendOptions send)
        {
            // Outside a room PUN only warns; offline there are no peers and the session never
            // activates.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
            PhotonNetwork.RaiseEvent(code, data, options, send);
        }

        /// <summary>Reliable, to the host. A host that sends it gets it back from the server; the
        /// handlers drop their own messages.</summary>
        public static void ToMaster(byte code, object data)
        {
            Raise(code, data, ToMasterOpts, SendOptions.SendReliable);
        }

        public static void ToMasterUnreliable(byte code, object data)
        {
            Raise(code, data, ToMasterOpts, SendOptions.SendUnreliable);
        }

        public static void ToActorReliable(int actor, byte code, object data)
        {
            Raise(code, data, new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
        }

        public static void ToOthersReliable(byte code, object data)
        {
            Raise(code, data, ToOthersOpts, SendOptions.SendReliable);
        }

        /// <summary>The owner's state stream, event 154; its receiver copes with loss and
        /// reordering.</summary>
        public static void StateToOthers(object data)
        {
            Raise(Proto.EvState, data, ToOthersOpts, StateSend);
        }
    }
}
