// Stand-in for PUN's PhotonView, RpcTarget, PhotonMessageInfo and PhotonStream: ids, owners, RPCs run by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer
    }

    public class PhotonView : MonoBehaviour
    {
        // Live views by id: a view joins when its ViewID is set and leaves when destroyed.
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();

        private int viewId;

        public int ViewID
        {
            get { return viewId; }
            set
            {
                Forget();
                viewId = value;
                if (value != 0) Views[value] = this;
            }
        }

        /// <summary>0 for a room object, which the master client controls.</summary>
        public int OwnerActorNr { get; private set; }

        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);

        public bool AmOwner => OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : AmOwner;

        public static PhotonView Find(int viewID)
        {
            PhotonView v;
            return Views.TryGetValue(viewID, out v) && v != null ? v : null;
        }

        public void TransferOwnership(Player newOwner)
        {
            TransferOwnership(newOwner != null ? newOwner.ActorNumber : 0);
        }

        public void TransferOwnership(int newOwnerId)
        {
            OwnerActorNr = newOwnerId;
        }

        /// <summary>
        /// PUN only lets a player take a view this way when the view's ownership option is takeover
        /// or request, and with request it asks the current owner. Here the local player becomes
        /// the owner at once, with no check or message.
        /// </summary>
        public void RequestOwnership()
        {
            OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
        }

        /// <summary>Keeps the call in Cloud.Rpcs and runs it here where the target includes this peer.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (!PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            {
                Debug.LogError("RPC " + methodName + " on view " + viewId + " not sent: not in a room.");
                return;
            }
            if (!PhotonNetwork.OfflineMode)
                Cloud.Rpcs.Add(new Cloud.SentRpc(viewId, methodName, target, parameters));
            // PUN runs AllViaServer and AllBufferedViaServer on the sender only once the server
            // echoes the call back. Here they run at once, just as All does.
            bool toSelf = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer
                || target == RpcTarget.AllBufferedViaServer || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (toSelf) Run(methodName, parameters, PhotonNetwork.LocalPlayer);
        }

        /// <summary>Calls the named method on every behaviour of this GameObject whose parameters fit,
        /// with a PhotonMessageInfo appended where the method takes one last.</summary>
        internal void Run(string methodName, object[] args, Player sender)
        {
            args = args ?? new object[0];
            var info = new PhotonMessageInfo(sender, PhotonNetwork.ServerTimestamp, this);
            bool found = false;
            // PUN only calls methods marked with the PunRPC attribute. Here any method of that
            // name whose parameters fit is called, marked or not.
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>())
            {
                MethodInfo m = Method(b.GetType(), methodName, args);
                if (m == null) continue;
                found = true;
                object[] call = args;
                if (m.GetParameters().Length > args.Length)
                {
                    call = new object[args.Length + 1];
                    args.CopyTo(call, 0);
                    call[args.Length] = info;
                }
                Invoke(m, b, call);
            }
            if (!found) Debug.LogError("PhotonView " + viewId + " has no method " + methodName + " that takes these arguments.");
        }

        /// <summary>One serialisation of every behaviour here that has OnPhotonSerializeView, all on
        /// one stream, as PUN does for its observed components.</summary>
        internal void Observe(PhotonStream stream, PhotonMessageInfo info)
        {
            object[] args = { stream, info };
            // PUN serialises only the components in the view's observed list. Here every behaviour
            // on the GameObject that has OnPhotonSerializeView takes part, listed or not.
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>())
            {
                MethodInfo m = Method(b.GetType(), "OnPhotonSerializeView", args);
                if (m != null) Invoke(m, b, args);
            }
        }

        private static MethodInfo Method(Type type, string name, object[] args)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && Fits(m.GetParameters(), args)) return m;
            return null;
        }

        private static bool Fits(ParameterInfo[] ps, object[] args)
        {
            int n = ps.Length;
            if (n == args.Length + 1 && ps[n - 1].ParameterType == typeof(PhotonMessageInfo)) n--;
            else if (n != args.Length) return false;
            for (int i = 0; i < n; i++)
            {
                Type p = ps[i].ParameterType;
                if (args[i] == null ? p.IsValueType : !p.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }

        // The method's own exception comes out, not reflection's wrapper.
        private static void Invoke(MethodInfo m, object target, object[] args)
        {
            try { m.Invoke(target, args); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private void Forget()
        {
            PhotonView v;
            if (viewId != 0 && Views.TryGetValue(viewId, out v) && ReferenceEquals(v, this)) Views.Remove(viewId);
        }

        private void OnDestroy()
        {
            Forget();
        }

        internal static List<PhotonView> All()
        {
            var live = new List<PhotonView>();
            foreach (PhotonView v in Views.Values)
                if (v != null) live.Add(v);
            return live;
        }
    }

    public struct PhotonMessageInfo
    {
        private readonly int timeInt;

        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            timeInt = timestamp;
            photonView = view;
        }

        public int SentServerTimestamp => timeInt;

        public double SentServerTime => (uint)timeInt / 1000.0;
    }

    /// <summary>The values one serialisation writes or reads, in order.</summary>
    public class PhotonStream
    {
        private readonly List<object> data;
        private int next;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            data = incomingData != null ? new List<object>(incomingData) : new List<object>();
        }

        public bool IsWriting { get; }

        public bool IsReading => !IsWriting;

        public int Count => data.Count;

        public void SendNext(object obj)
        {
            if (!IsWriting) { Debug.LogError("SendNext on a reading stream."); return; }
            data.Add(obj);
        }

        /// <summary>The next value, or null past the end (PUN logs and does the same).</summary>
        public object ReceiveNext()
        {
            if (IsWriting) { Debug.LogError("ReceiveNext on a writing stream."); return null; }
            if (next >= data.Count) { Debug.LogError("ReceiveNext past the end of the stream."); return null; }
            return data[next++];
        }

        public object[] ToArray() => data.ToArray();
    }
}
