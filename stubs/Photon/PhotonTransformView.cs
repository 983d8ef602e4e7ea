// Stand-in for the game's modified PUN PhotonTransformView: the owner streams its body's state as one byte[], the others ease toward it.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonTransformView : MonoBehaviour
    {
        // Position, rotation, velocity, angular velocity (13 floats) and one flag byte.
        private const int Size = 13 * 4 + 1;
        private const byte FlagSleeping = 1, FlagKinematic = 2, FlagSliding = 4, FlagTeleport = 8;
        // How long a teleport keeps sending unthrottled, holds off extrapolation and keeps a
        // follower's body kinematic.
        private const float TeleportHold = 0.5f;

        private Vector3 m_NetworkPosition;
        private Vector3 smoothedPosition;
        private Vector3 receivedPosition;
        private Vector3 prevPosition;
        private Quaternion m_NetworkRotation = Quaternion.identity;
        private Quaternion smoothedRotation = Quaternion.identity;
        private Quaternion receivedRotation = Quaternion.identity;
        private Quaternion prevRotation = Quaternion.identity;
        // What the follower still has to cover toward the network pose, eased over one send interval.
        private float m_Distance;
        private float m_Angle;
        // Owner: while above zero a resting body is sent every time instead of once.
        private float throttleDisableTimer;
        // Follower: while above zero a received pose is not carried forward by its travel time.
        private float overrideExtrapolateTimer;
        // Follower: while above zero the body is held kinematic.
        private float kinematicClientForcedTimer;
        private bool isSleeping;
        private bool teleport;
        // The last datagram taken; the same bytes again only refresh the stamp.
        private byte[] lastReceiveData;
        private Rigidbody rb;
        private bool sentAsleep;
        private PhotonView view;

        public Vector3 receivedVelocity;
        public Vector3 receivedAngularVelocity;
        public int receivedServerTimestamp;
        public bool receivedAny;
        public bool receivedRigidbodyKinematic;
        public bool receivedSliding;

        public PhotonView photonView => view != null ? view : (view = GetComponent<PhotonView>());

        public Vector3 NetworkPositionGet() => m_NetworkPosition;

        public Quaternion NetworkRotationGet() => m_NetworkRotation;

        private void Awake()
        {
            rb = GetComponent<Rigidbody>();
            m_NetworkPosition = smoothedPosition = receivedPosition = prevPosition = transform.position;
            m_NetworkRotation = smoothedRotation = receivedRotation = prevRotation = transform.rotation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            float dt = Time.deltaTime;
            if (throttleDisableTimer > 0f) throttleDisableTimer -= dt;
            PhotonView v = photonView;
            // The owner moves its own body; a follower waits for its first state.
            if (v != null && !v.IsMine && (receivedAny || teleport))
            {
                Rigidbody body = Body();
                if (isSleeping)
                {
                    // A resting body is held exactly where its owner left it.
                    if (body != null) body.isKinematic = true;
                    Place(body, m_NetworkPosition, m_NetworkRotation);
                    smoothedPosition = m_NetworkPosition;
                    smoothedRotation = m_NetworkRotation;
                    teleport = false;
                    return;
                }
                if (teleport)
                {
                    Place(body, m_NetworkPosition, m_NetworkRotation);
                    smoothedPosition = m_NetworkPosition;
                    smoothedRotation = m_NetworkRotation;
                    teleport = false;
                    if (body != null && !body.isKinematic)
                    {
                        body.linearVelocity = receivedVelocity;
                        body.angularVelocity = receivedAngularVelocity;
                    }
                }
                else
                {
                    float rate = dt * PhotonNetwork.SerializationRate;
                    smoothedPosition = Vector3.MoveTowards(smoothedPosition, m_NetworkPosition, m_Distance * rate);
                    float angle = Quaternion.Angle(smoothedRotation, m_NetworkRotation);
                    smoothedRotation = angle <= m_Angle * rate
                        ? m_NetworkRotation
                        : Quaternion.Slerp(smoothedRotation, m_NetworkRotation, m_Angle * rate / angle);
                    if (body != null && kinematicClientForcedTimer > 0f) body.isKinematic = true;
                    Place(body, smoothedPosition, smoothedRotation);
                }
            }
            if (overrideExtrapolateTimer > 0f) overrideExtrapolateTimer -= dt;
            if (kinematicClientForcedTimer > 0f) kinematicClientForcedTimer = Mathf.Max(0f, kinematicClientForcedTimer - dt);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.IsWriting)
            {
                Rigidbody body = Body();
                bool asleep = body != null && body.IsSleeping();
                if (asleep && sentAsleep && !teleport && throttleDisableTimer <= 0f) return;
                sentAsleep = asleep;
                stream.SendNext(Encode(body, asleep));
                teleport = false;
                return;
            }
            byte[] data = stream.ReceiveNext() as byte[];
            if (data == null || data.Length != Size) return;
            int ts = info.SentServerTimestamp;
            // A datagram older than the last one taken is dropped.
            if (receivedAny && ts - receivedServerTimestamp < 0) return;
            receivedServerTimestamp = ts;
            receivedAny = true;
            if (lastReceiveData != null && data.AsSpan().SequenceEqual(lastReceiveData)) return;
            lastReceiveData = data;
            Decode(data, ts);
        }

        /// <summary>Puts the body at the pose at once; the next update tells the others to snap too.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Teleport(Vector3 position, Quaternion rotation)
        {
            Place(Body(), position, rotation);
            m_NetworkPosition = smoothedPosition = receivedPosition = prevPosition = position;
            m_NetworkRotation = smoothedRotation = receivedRotation = prevRotation = rotation;
            m_Distance = 0f;
            m_Angle = 0f;
            teleport = true;
            throttleDisableTimer = overrideExtrapolateTimer = kinematicClientForcedTimer = TeleportHold;
        }

        private Rigidbody Body()
        {
            if (rb == null) rb = GetComponent<Rigidbody>();
            return rb;
        }

        private void Place(Rigidbody body, Vector3 position, Quaternion rotation)
        {
            if (body != null)
            {
                body.position = position;
                body.rotation = rotation;
            }
            else
            {
                transform.position = position;
                transform.rotation = rotation;
            }
        }

        private byte[] Encode(Rigidbody body, bool asleep)
        {
            bool hasBody = body != null;
            var ms = new MemoryStream(Size);
            using (var w = new BinaryWriter(ms))
            {
                Write(w, hasBody ? body.position : transform.position);
                Quaternion r = hasBody ? body.rotation : transform.rotation;
                w.Write(r.x); w.Write(r.y); w.Write(r.z); w.Write(r.w);
                Write(w, hasBody ? body.linearVelocity : Vector3.zero);
                Write(w, hasBody ? body.angularVelocity : Vector3.zero);
                int flags = (asleep ? FlagSleeping : 0) | (hasBody && body.isKinematic ? FlagKinematic : 0)
                    | (Sliding() ? FlagSliding : 0) | (teleport ? FlagTeleport : 0);
                w.Write((byte)flags);
            }
            return ms.ToArray();
        }

        private void Decode(byte[] data, int sentTs)
        {
            Vector3 pos, vel, ang;
            Quaternion rot;
            byte flags;
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                pos = Read(r);
                rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                vel = Read(r);
                ang = Read(r);
                flags = r.ReadByte();
            }
            prevPosition = receivedPosition;
            prevRotation = receivedRotation;
            receivedPosition = pos;
            receivedRotation = rot;
            receivedVelocity = vel;
            receivedAngularVelocity = ang;
            isSleeping = (flags & FlagSleeping) != 0;
            receivedRigidbodyKinematic = (flags & FlagKinematic) != 0;
            receivedSliding = (flags & FlagSliding) != 0;
            if ((flags & FlagTeleport) != 0)
            {
                teleport = true;
                overrideExtrapolateTimer = kinematicClientForcedTimer = TeleportHold;
            }
            // A moving body is carried forward by its travel time, at most one send interval.
            float lag = overrideExtrapolateTimer > 0f || isSleeping || receivedRigidbodyKinematic
                ? 0f
                : Mathf.Clamp((PhotonNetwork.ServerTimestamp - sentTs) * 0.001f, 0f, 1f / PhotonNetwork.SerializationRate);
            m_NetworkPosition = pos + vel * lag;
            m_NetworkRotation = rot;
            m_Distance = Vector3.Distance(smoothedPosition, m_NetworkPosition);
            m_Angle = Quaternion.Angle(smoothedRotation, m_NetworkRotation);
        }

        // The game's impact detector sits in the game's assembly, which this one cannot name, so its
        // isSliding flag is read by name.
        private bool Sliding()
        {
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>())
            {
                FieldInfo f = b.GetType().GetField("isSliding", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null && f.FieldType == typeof(bool)) return (bool)f.GetValue(b);
            }
            return false;
        }

        private static void Write(BinaryWriter w, Vector3 v)
        {
            w.Write(v.x); w.Write(v.y); w.Write(v.z);
        }

        private static Vector3 Read(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}
