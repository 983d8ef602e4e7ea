using UnityEngine;

namespace NetworkSync.Smoothing
{
    // Returned by PoseBuffer.Add: how the sample was taken.
    internal enum AddResult
    {
        Rejected,
        Added,
        Teleported
    }

    // One remote rigidbody sample.
    internal struct PoseSample
    {
        /// <summary>
        /// Double keeps timestamps precise in long sessions, where float would lose resolution.
        /// </summary>
        public double T;
        public Vector3 Pos, Vel, AngVel;
        public Quaternion Rot;
    }
}
