using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Smoothing
{
    /// <summary>
    /// The "smooth.house" system: consolidated cleanup tick. Resets all smoothing
    /// data on leaving the room or a master client switch, and prunes destroyed
    /// targets every 2 seconds.
    /// </summary>
    internal sealed class SmoothingSystem : ISystem
    {
        public static readonly SmoothingSystem Instance = new SmoothingSystem();

        /// <summary>
        /// int.MinValue means no master has been seen yet, so the first Tick doesn't reset.
        /// </summary>
        private int lastMaster = int.MinValue;
        private float nextPrune;
        private bool wasInRoom;

        public string Area { get { return "smooth.house"; } }

        public void Tick()
        {
            bool inRoom = PhotonNetwork.InRoom;
            // Outside a room this is -1, so leaving also counts as a master change.
            int master = inRoom && PhotonNetwork.MasterClient != null
                ? PhotonNetwork.MasterClient.ActorNumber : -1;

            // Cleanup only.
            if ((wasInRoom && !inRoom) || (lastMaster != int.MinValue && master != lastMaster))
            {
                // Stored timelines are dropped whenever either condition holds.
                RemotePlayerSmoothing.ResetAll();
                EnemySmoothing.ResetAll();
                GrabPullerSmoothing.ResetAll();
            }

            wasInRoom = inRoom;
            lastMaster = master;

            // Unscaled time keeps pruning running while the game's time scale is zero.
            float now = Time.unscaledTime;
            if (now >= nextPrune)
            {
                // Pruning runs every 2 s, not every frame.
                nextPrune = now + 2f;
                RemotePlayerSmoothing.Prune();
                EnemySmoothing.Prune();
                GrabPullerSmoothing.Prune();
            }
        }

        public void FixedTick() { }
        public void LateTick() { }
    }
}
