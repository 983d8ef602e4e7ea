// Stand-in for PUN's PhotonHandler: the behaviour that pumps the network every frame (created by Cloud.Start).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonHandler : MonoBehaviour
    {
        private float nextSend;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            DontDestroyOnLoad(gameObject);
        }

        // Cloud hands every incoming message over the moment it arrives, so no queue waits here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
        }

        // Owned views send their state SerializationRate times a second, as PUN's view update does.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (Time.realtimeSinceStartup < nextSend) return;
            nextSend = Time.realtimeSinceStartup + 1f / PhotonNetwork.SerializationRate;
            Cloud.SendViewUpdates();
        }
    }
}
