// Stand-in for the Photon cloud (server and the other peers): STAND-IN ONLY, the host's part, not part of PUN.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// STAND-IN ONLY: what the Photon server and the other peers would do, driven by the host's part.
    /// Start() starts PUN (the PhotonHandler wakes). JoinRoom/LeaveRoom, PlayerEnters/PlayerLeaves,
    /// SwitchMaster and SetProperties change the room and raise the matching callbacks at once.
    /// ReceiveEvent, ReceiveRpc and ReceiveStream deliver what another actor sent. Everything this peer
    /// sends is kept in Events, Rpcs and Streams until ClearSent().
    /// </summary>
    public static class Cloud
    {
        public sealed class SentEvent
        {
            public readonly byte Code;
            public readonly object Content;
            public readonly ReceiverGroup Receivers;
            /// <summary>Null unless the event went to these actors only.</summary>
            public readonly int[] TargetActors;
            public readonly bool Reliable;
            public readonly byte Channel;

            internal SentEvent(byte code, object content, ReceiverGroup receivers, int[] targetActors, bool reliable, byte channel)
            {
                Code = code; Content = content; Receivers = receivers; TargetActors = targetActors; Reliable = reliable; Channel = channel;
            }
        }

        public sealed class SentRpc
        {
            public readonly int ViewId;
            public readonly string Method;
            public readonly RpcTarget Target;
            public readonly object[] Args;

            internal SentRpc(int viewId, string method, RpcTarget target, object[] args)
            {
                ViewId = viewId; Method = method; Target = target; Args = args ?? new object[0];
            }
        }

        /// <summary>One view update: what the view's behaviours wrote, stamped with the send time.</summary>
        public sealed class SentStream
        {
            public readonly int ViewId;
            public readonly int ServerTimestamp;
            public readonly object[] Data;

            internal SentStream(int viewId, int serverTimestamp, object[] data)
            {
                ViewId = viewId; ServerTimestamp = serverTimestamp; Data = data;
            }
        }

        public static readonly List<SentEvent> Events = new List<SentEvent>();
        public static readonly List<SentRpc> Rpcs = new List<SentRpc>();
        public static readonly List<SentStream> Streams = new List<SentStream>();

        /// <summary>What PhotonNetwork.GetPing() answers.</summary>
        public static int PingMs;

        /// <summary>Added to the virtual clock to give PhotonNetwork.ServerTimestamp.</summary>
        public static int ServerClockOffsetMs;

        private static readonly Dictionary<int, (string nick, Hashtable props)> Described = new Dictionary<int, (string, Hashtable)>();
        private static PhotonHandler handler;

        /// <summary>Creates the PhotonHandler's GameObject (its Awake runs at once); does nothing when it lives.</summary>
        public static PhotonHandler Start()
        {
            if (handler == null) handler = new GameObject("PhotonMono").AddComponent<PhotonHandler>();
            return handler;
        }

        /// <summary>The nick name and properties a player has when it appears in a room (JoinRoom,
        /// PlayerEnters); no callback. A player already in the room takes them at once.</summary>
        public static void Describe(int actor, string nickName, Hashtable props)
        {
            Described[actor] = (nickName, props);
            Player p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (p != null) Apply(p);
        }

        /// <summary>This peer joins a room holding itself, the master and the others; OnJoinedRoom.</summary>
        public static void JoinRoom(int localActor, int masterActor, params int[] others)
        {
            if (PhotonNetwork.InRoom) throw new InvalidOperationException("Already in a room; LeaveRoom first.");
            var room = new Room(masterActor);
            Player local = PhotonNetwork.LocalPlayer;
            local.ActorNumber = localActor;
            Apply(local);
            room.Players[localActor] = local;
            Add(room, masterActor);
            foreach (int a in others ?? new int[0]) Add(room, a);
            PhotonNetwork.CurrentRoom = room;
            PhotonNetwork.Each<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
        }

        /// <summary>This peer leaves its room; OnLeftRoom.</summary>
        public static void LeaveRoom()
        {
            if (!PhotonNetwork.InRoom) return;
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.LocalPlayer.ActorNumber = -1;
            PhotonNetwork.Each<IMatchmakingCallbacks>(t => t.OnLeftRoom());
        }

        /// <summary>Another player joins the room; OnPlayerEnteredRoom.</summary>
        public static void PlayerEnters(int actor)
        {
            Room room = InRoom();
            if (room.GetPlayer(actor) != null) return;
            Player p = Add(room, actor);
            PhotonNetwork.Each<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(p));
        }

        /// <summary>Another player leaves; OnPlayerLeftRoom. Its views go back to the room; when it was
        /// the master, the lowest remaining actor takes over (OnMasterClientSwitched).</summary>
        public static void PlayerLeaves(int actor)
        {
            Room room = InRoom();
            Player p = room.GetPlayer(actor);
            if (p == null || p.IsLocal) return;
            room.Players.Remove(actor);
            foreach (PhotonView v in PhotonView.All())
                if (v.OwnerActorNr == actor) v.TransferOwnership(0);
            PhotonNetwork.Each<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(p));
            if (room.MasterClientId != actor) return;
            int next = int.MaxValue;
            foreach (int a in room.Players.Keys) next = Math.Min(next, a);
            SwitchMaster(next);
        }

        /// <summary>The master client changes to this actor; OnMasterClientSwitched.</summary>
        public static void SwitchMaster(int actor)
        {
            Room room = InRoom();
            Player p = room.GetPlayer(actor) ?? throw new ArgumentException("Actor " + actor + " is not in the room.");
            room.MasterClientId = actor;
            PhotonNetwork.Each<IInRoomCallbacks>(t => t.OnMasterClientSwitched(p));
        }

        /// <summary>A player's properties change (a null value removes its key); OnPlayerPropertiesUpdate.</summary>
        public static void SetProperties(int actor, Hashtable changed)
        {
            Player p = InRoom().GetPlayer(actor) ?? throw new ArgumentException("Actor " + actor + " is not in the room.");
            p.Merge(changed);
            PhotonNetwork.Each<IInRoomCallbacks>(t => t.OnPlayerPropertiesUpdate(p, changed));
        }

        /// <summary>An event from another actor reaches this peer's IOnEventCallback targets.</summary>
        public static void ReceiveEvent(int senderActor, byte code, object content)
        {
            InRoom();
            PhotonNetwork.Deliver(new EventData { Code = code, Sender = senderActor, CustomData = content });
        }

        /// <summary>An RPC from another actor runs on the view's behaviours, with that player as
        /// PhotonMessageInfo.Sender. False when no live view has the id.</summary>
        public static bool ReceiveRpc(int senderActor, int viewId, string methodName, params object[] args)
        {
            Room room = InRoom();
            PhotonView v = PhotonView.Find(viewId);
            if (v == null) return false;
            v.Run(methodName, args, room.GetPlayer(senderActor));
            return true;
        }

        /// <summary>A view update from another actor, sent at that server time, is read by the view's
        /// OnPhotonSerializeView behaviours. False when no live view has the id.</summary>
        public static bool ReceiveStream(int senderActor, int viewId, int sentServerTimestamp, params object[] data)
        {
            Room room = InRoom();
            PhotonView v = PhotonView.Find(viewId);
            if (v == null) return false;
            v.Observe(new PhotonStream(false, data), new PhotonMessageInfo(room.GetPlayer(senderActor), sentServerTimestamp, v));
            return true;
        }

        public static void ClearSent()
        {
            Events.Clear();
            Rpcs.Clear();
            Streams.Clear();
        }

        // Each owned, active view writes one update while someone else is there to read it.
        internal static void SendViewUpdates()
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || PhotonNetwork.OfflineMode || room.PlayerCount < 2) return;
            foreach (PhotonView v in PhotonView.All())
            {
                if (!v.isActiveAndEnabled || !v.IsMine) continue;
                int now = PhotonNetwork.ServerTimestamp;
                var stream = new PhotonStream(true, null);
                v.Observe(stream, new PhotonMessageInfo(PhotonNetwork.LocalPlayer, now, v));
                if (stream.Count > 0) Streams.Add(new SentStream(v.ViewID, now, stream.ToArray()));
            }
        }

        private static Room InRoom()
        {
            return PhotonNetwork.CurrentRoom ?? throw new InvalidOperationException("Not in a room; JoinRoom first.");
        }

        private static Player Add(Room room, int actor)
        {
            Player p = room.GetPlayer(actor);
            if (p != null) return p;
            p = new Player(actor, false);
            Apply(p);
            room.Players[actor] = p;
            return p;
        }

        private static void Apply(Player p)
        {
            (string nick, Hashtable props) d;
            if (!Described.TryGetValue(p.ActorNumber, out d)) return;
            if (d.nick != null) p.NickName = d.nick;
            if (d.props != null) p.Merge(d.props);
        }
    }
}
