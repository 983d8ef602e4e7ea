// Stand-in for Unity's physics (Rigidbody, colliders, Collision, Physics queries, LayerMask): plain state and velocity integration, no collision solver.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Rigidbody : Component
    {
        // Every property is declared here, on Rigidbody itself: the plug-in's transpilers match
        // get_isKinematic and get_linearVelocity by MethodInfo.
        private Vector3 velocity;
        private Vector3 angular;
        private bool sleeping;

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public Vector3 linearVelocity
        {
            get { return velocity; }
            set { velocity = value; sleeping = false; }
        }

        public Vector3 angularVelocity
        {
            get { return angular; }
            set { angular = value; sleeping = false; }
        }

        public bool isKinematic { get; set; }

        public float mass { get; set; } = 1f;

        public bool useGravity { get; set; } = true;

        public RigidbodyInterpolation interpolation { get; set; }

        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public bool detectCollisions { get; set; } = true;

        public Vector3 centerOfMass { get; set; }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public void MovePosition(Vector3 position) => transform.position = position;

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        public bool IsSleeping() => sleeping;

        public void Sleep()
        {
            sleeping = true;
            velocity = Vector3.zero;
            angular = Vector3.zero;
        }

        public void WakeUp() => sleeping = false;

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angular, worldPoint - worldCenterOfMass);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            linearVelocity = velocity + Change(force, mode);
        }

        // Torque turns into spin as if the inertia were the mass (no inertia tensor here).
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            angularVelocity = angular + Change(torque, mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        private Vector3 Change(Vector3 amount, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: return amount / m * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return amount * Time.fixedDeltaTime;
                case ForceMode.Impulse: return amount / m;
                default: return amount;
            }
        }

        // One physics step of dt for this body: gravity, then move by the velocities.
        internal void Step(float dt)
        {
            if (isKinematic || sleeping) return;
            if (useGravity) velocity += Physics.gravity * dt;
            transform.position += velocity * dt;
            float spin = angular.magnitude;
            if (spin > 0f) transform.rotation = (Quaternion.AngleAxis(spin * dt * Mathf.Rad2Deg, angular / spin) * transform.rotation).normalized;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        // No shape: the point is its own closest point.
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        internal virtual Vector3 Closest(Vector3 position) => position;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override Vector3 Closest(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position) - center, h = size * 0.5f;
            var q = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
            return q == p ? position : transform.TransformPoint(q + center);
        }
    }

    public struct ContactPoint
    {
        public ContactPoint(Vector3 point, Vector3 normal)
        {
            this.point = point;
            this.normal = normal;
        }

        public Vector3 point { get; }

        public Vector3 normal { get; }
    }

    // Nothing collides here; the host's part builds one to hand to a collision message.
    public class Collision
    {
        private readonly ContactPoint[] contactList;

        public Collision(GameObject gameObject, Rigidbody rigidbody, Collider collider, Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            this.gameObject = gameObject;
            this.rigidbody = rigidbody;
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            contactList = contacts ?? new ContactPoint[0];
        }

        public GameObject gameObject { get; }

        public Rigidbody rigidbody { get; }

        public Collider collider { get; }

        public Vector3 relativeVelocity { get; }

        public int contactCount => contactList.Length;

        public ContactPoint[] contacts => (ContactPoint[])contactList.Clone();

        public ContactPoint GetContact(int index) => contactList[index];
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }

        public Vector3 point { get; set; }

        public float distance { get; set; }
    }

    // No colliders take part in queries here: every cast and overlap hits nothing.
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction) => 0;

        // One fixed step of the bodies that exist when it starts.
        internal static void Step(float dt)
        {
            var bodies = new List<Rigidbody>();
            foreach (Object o in Object.Live)
                if (o is Rigidbody rb && (object)rb.gameObject != null && rb.gameObject.activeInHierarchy) bodies.Add(rb);
            foreach (Rigidbody rb in bodies) if (rb) rb.Step(dt);
        }
    }

    public struct LayerMask
    {
        // The layers this stand-in knows by name; the rest have none.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "PhysGrabObject", "StaticGrabObject", "Player", "Enemy", "PhysGrabObjectHinge", "PhysGrabObjectCart",
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        public static int NameToLayer(string layerName) => layerName == null ? -1 : System.Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
