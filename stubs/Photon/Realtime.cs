// Stand-in for Photon Realtime (players, rooms, event options, callback interfaces): plain state kept by Cloud.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        /// <summary>The local player keeps its object between rooms; its number is -1 outside a room.</summary>
        public int ActorNumber { get; internal set; }

        public string NickName { get; set; } = "";

        public bool IsLocal { get; }

        public bool IsMasterClient =>
            PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;

        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Merges the properties (a null value removes its key); in a room every peer, this
        /// one included, then gets OnPlayerPropertiesUpdate, as the server echoes the change.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            Merge(propertiesToSet);
            if (PhotonNetwork.InRoom)
                PhotonNetwork.Each<IInRoomCallbacks>(t => t.OnPlayerPropertiesUpdate(this, propertiesToSet));
            return true;
        }

        internal void Merge(Hashtable changed)
        {
            foreach (KeyValuePair<object, object> kv in changed)
            {
                if (kv.Value == null) CustomProperties.Remove(kv.Key);
                else CustomProperties[kv.Key] = kv.Value;
            }
        }
    }

    public class Room
    {
        internal Room(int masterClientId)
        {
            MasterClientId = masterClientId;
        }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        public int PlayerCount => Players.Count;

        public int MasterClientId { get; internal set; }

        public Player GetPlayer(int id)
        {
            Player p;
            return Players.TryGetValue(id, out p) ? p : null;
        }
    }

    public enum ReceiverGroup
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;

        /// <summary>When set, the event goes to these actors only and Receivers is ignored.</summary>
        public int[] TargetActors;
    }

    /// <summary>Only named in IMatchmakingCallbacks.OnFriendListUpdate; nothing reads it.</summary>
    public class FriendInfo
    {
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);

        void OnPlayerLeftRoom(Player otherPlayer);

        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);

        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);

        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);

        void OnCreatedRoom();

        void OnCreateRoomFailed(short returnCode, string message);

        void OnJoinedRoom();

        void OnJoinRoomFailed(short returnCode, string message);

        void OnJoinRandomFailed(short returnCode, string message);

        void OnLeftRoom();
    }
}
