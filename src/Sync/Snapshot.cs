/*
 * Value type holding one timed pose: position, rotation, velocity and angular velocity.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace NetworkSync.Sync
{
    // A full pose sample.
    internal struct Snapshot
    {
        public double Time;
        public Vector3 Pos;
        public Quaternion Rot;
        public Vector3 Vel;
        public Vector3 AngVel;
    }
}
