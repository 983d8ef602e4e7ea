// Stand-in for PUN's PhotonNetwork: this process is one peer; Cloud plays the server and the other peers.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly List<object> Targets = new List<object>();

        /// <summary>Offline there is no server: this peer is the master and nothing leaves it.</summary>
        public static bool OfflineMode { get; set; }

        public static Room CurrentRoom { get; internal set; }

        public static Player LocalPlayer { get; } = new Player(-1, true);

        public static bool InRoom => CurrentRoom != null;

        public static bool IsMasterClient =>
            OfflineMode || (CurrentRoom != null && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber);

        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);

        public static Player[] PlayerList =>
            CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        /// <summary>How often a second owned views send their state (PhotonHandler.LateUpdate).</summary>
        public static int SerializationRate { get; set; } = 10;

        /// <summary>The server clock in ms, wrapping like Photon's; it runs on Unity's virtual clock so
        /// runs are deterministic, shifted by Cloud.ServerClockOffsetMs.</summary>
        public static int ServerTimestamp =>
            unchecked(Cloud.ServerClockOffsetMs + (int)(long)Math.Floor(UnityEngine.Time.realtimeSinceStartupAsDouble * 1000.0));

        public static double Time => (uint)ServerTimestamp / 1000.0;

        public static int GetPing() => Cloud.PingMs;

        public static void AddCallbackTarget(object target)
        {
            if (target != null && !Targets.Contains(target)) Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target)
        {
            Targets.Remove(target);
        }

        /// <summary>Keeps the event in Cloud.Events and hands it to this peer's own targets where the
        /// receivers include this peer.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed: not in a room.");
                return false;
            }
            RaiseEventOptions o = raiseEventOptions ?? new RaiseEventOptions();
            int[] actors = o.TargetActors != null ? (int[])o.TargetActors.Clone() : null;
            if (!OfflineMode)
                Cloud.Events.Add(new Cloud.SentEvent(eventCode, eventContent, o.Receivers, actors, sendOptions.Reliability, sendOptions.Channel));
            bool toSelf = actors != null
                ? Array.IndexOf(actors, LocalPlayer.ActorNumber) >= 0
                : o.Receivers == ReceiverGroup.All || (o.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (toSelf) Deliver(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent });
            return true;
        }

        internal static void Deliver(EventData ev)
        {
            Each<IOnEventCallback>(t => t.OnEvent(ev));
        }

        // Over a copy: a callback may add or remove targets.
        internal static void Each<T>(Action<T> call) where T : class
        {
            foreach (object target in Targets.ToArray())
                if (target is T t) call(t);
        }
    }
}
