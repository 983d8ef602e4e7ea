/*
 * Counts, for the info panel's Players page, the claims each player sent and the ownership grants
 * the host gave each player, by listening to Photon events. EvClaim events add to the sender's
 * claim count. EvOwner events from the current master client are read as view, owner and epoch
 * triples, and a grant is counted when a view's owner or epoch changes to a player other than the
 * host. Every entry point first checks the current room object and clears all counts when it has
 * changed.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using NetworkSync.Core;
using Photon.Pun;
using Photon.Realtime;

namespace NetworkSync.Diag
{
    // Counts, per player and per room, the claims each one sent and the grants the host gave them.
    internal sealed class PlayerNetStats : IOnEventCallback
    {
        /// <summary>
        /// Set once by Init, so only one callback target is ever added to Photon.
        /// </summary>
        static PlayerNetStats instance;
        static Room room;
        static readonly Dictionary<int, int> Grants = new Dictionary<int, int>();
        static readonly Dictionary<int, int> Claims = new Dictionary<int, int>();
        /// <summary>
        /// The last owner and epoch the host announced for each view id, used to count each change
        /// once.
        /// </summary>
        static readonly Dictionary<int, ValueTuple<int, int>> LastOwner = new Dictionary<int, ValueTuple<int, int>>();

        public static void Init()
        {
            if (instance != null) return;
            instance = new PlayerNetStats();
            PhotonNetwork.AddCallbackTarget(instance);
        }

        public void OnEvent(EventData ev)
        {
            byte code = ev.Code;
            // Only these two event codes are counted; every other event returns here.
            if (code != Net.Proto.EvClaim && code != Net.Proto.EvOwner)
                return;
            Safe.Run(Overlay.Area, () =>
            {
                // Checks the room first, so counts from a previous room never mix with this one.
                CheckRoom();
                int[] data;
                // Events without a player sender, or with a payload that isn't an int array, are
                // ignored.
                if (ev.Sender <= 0 || (data = ev.CustomData as int[]) == null)
                    return;
                if (code == Net.Proto.EvClaim)
                {
                    // Each event counts half its array length, but at least 1. Six ints count 3
                    // claims, and a single int counts 1.
                    Add(Claims, ev.Sender, Math.Max(1, data.Length / 2));
                    return;
                }
                int host = PhotonNetwork.MasterClient?.ActorNumber ?? -1;
                // Owner events are counted only when the current master client sent them.
                if (ev.Sender != host)
                    return;
                // Reads complete triples and ignores a short tail. With 7 ints, i takes 0 and 3;
                // at i=6 the test 8 < 7 fails.
                for (int i = 0; i + 2 < data.Length; i += 3)
                {
                    int view = data[i];
                    int owner = data[i + 1];
                    int epoch = data[i + 2];
                    ValueTuple<int, int> last;
                    // A repeated announcement with the same owner and epoch is not counted twice.
                    // An owner of 0 or less, or the host itself, updates LastOwner without
                    // counting a grant.
                    if (!LastOwner.TryGetValue(view, out last) || last.Item1 != owner || last.Item2 != epoch)
                    {
                        LastOwner[view] = new ValueTuple<int, int>(owner, epoch);
                        if (owner > 0 && owner != host) Add(Grants, owner, 1);
                    }
                }
            });
        }

        static void Add(Dictionary<int, int> map, int actor, int n)
        {
            int v;
            // TryGetValue leaves v at 0 for a player not counted yet.
            map.TryGetValue(actor, out v);
            map[actor] = v + n;
        }

        static void CheckRoom()
        {
            var current = PhotonNetwork.CurrentRoom;
            // Compares by reference, so a new Room object, or null after leaving, clears all three
            // maps.
            if (current == room) return;
            room = current;
            Grants.Clear();
            Claims.Clear();
            LastOwner.Clear();
        }

        public static int GrantsOf(int actor)
        {
            // Both getters check the room too, so the panel never shows counts from a room that
            // was left.
            CheckRoom();
            int v;
            return Grants.TryGetValue(actor, out v) ? v : 0;
        }

        public static int ClaimsOf(int actor)
        {
            CheckRoom();
            int v;
            return Claims.TryGetValue(actor, out v) ? v : 0;
        }
    }
}
