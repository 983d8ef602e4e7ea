// Stand-in for Unity's physics (Rigidbody, colliders, Collision, Physics queries, LayerMask): plain state and velocity integration, no collision solver; casts and overlaps look at the colliders that exist.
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

        /// <summary>
        /// This and collisionDetectionMode are only stored, and Step reads neither; Unity uses them
        /// to smooth the drawn pose and to choose how collisions are detected.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }

        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public bool detectCollisions { get; set; } = true;

        /// <summary>
        /// Stays at zero, the transform's origin, until it is set; Unity instead derives it from
        /// the attached colliders unless it is assigned.
        /// </summary>
        public Vector3 centerOfMass { get; set; }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        /// <summary>
        /// Moves the transform at once, unlike Unity, which carries out the move during the next
        /// physics step.
        /// </summary>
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
            // The velocity changes at once here, while Unity accumulates the force and applies it
            // in the next physics step, so reading linearVelocity straight after the call differs.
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
            // No damping is applied here, while Unity by default slows angular velocity with an
            // angular damping of 0.05.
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

    // Queries look at the colliders that exist: enabled, in an active GameObject, on a layer in the
    // mask. A BoxCollider is its box; a plain Collider is the point where its transform is.
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask);

        /// <summary>
        /// The trigger option is ignored in this and the other queries, since colliders here have
        /// no trigger flag; Unity uses the option to hit or skip trigger colliders.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask);

        // The colliders whose shape meets the oriented box, as many as the buffer holds.
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var box = new Vector3[8];
            for (int i = 0; i < 8; i++) box[i] = center + orientation * Vector3.Scale(halfExtents, Sign(i));
            Vector3[] boxAxes = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            int n = 0;
            foreach (Collider c in Candidates(mask))
            {
                if (n >= results.Length) break;
                Vector3[] shape = Corners(c);
                // Separating axes: the box's faces, the collider box's faces and each pair of edges.
                var axes = new List<Vector3>(boxAxes);
                if (shape.Length == 8)
                {
                    Vector3[] edges = { shape[1] - shape[0], shape[2] - shape[0], shape[4] - shape[0] };
                    for (int j = 0; j < 3; j++)
                    {
                        axes.Add(Vector3.Cross(edges[j], edges[(j + 1) % 3]));
                        foreach (Vector3 a in boxAxes) axes.Add(Vector3.Cross(a, edges[j]));
                    }
                }
                if (axes.TrueForAll(a => a.sqrMagnitude < 1e-12f || Overlaps(box, shape, a))) results[n++] = c;
            }
            return n;
        }

        private static List<Collider> Candidates(int layerMask)
        {
            var found = new List<Collider>();
            foreach (Object o in Object.Live)
                if (o is Collider c && c.enabled && (object)c.gameObject != null && c.gameObject.activeInHierarchy &&
                    (layerMask & (1 << c.gameObject.layer)) != 0) found.Add(c);
            return found;
        }

        // The nearest collider the ray (or the sphere moved along it) enters within maxDistance; one the
        // query starts inside is not hit, as in the engine.
        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            foreach (Collider c in Candidates(layerMask))
            {
                float at = Enter(c, origin, dir, radius);
                if (at < 0f || at > maxDistance || ((object)hitInfo.collider != null && at >= hitInfo.distance)) continue;
                Vector3 point = c is BoxCollider ? c.ClosestPoint(origin + dir * at) : c.transform.position;
                hitInfo = new RaycastHit { collider = c, point = point, distance = at };
            }
            return (object)hitInfo.collider != null;
        }

        // Distance along dir to where the ray enters the collider grown by the radius, or -1.
        private static float Enter(Collider c, Vector3 origin, Vector3 dir, float radius)
        {
            Transform t = c.transform;
            if (!(c is BoxCollider box))
            {
                // A ray has to pass within a hair of a point.
                Vector3 to = t.position - origin;
                float along = Vector3.Dot(to, dir), r = Mathf.Max(radius, 1e-3f), miss = to.sqrMagnitude - along * along;
                return miss > r * r ? -1f : along - Mathf.Sqrt(r * r - miss);
            }
            // The box's own space keeps distances along the ray, so the slabs are cut there.
            Vector3 o = t.InverseTransformPoint(origin) - box.center, d = t.InverseTransformPoint(origin + dir) - box.center - o;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float unit = (t.TransformPoint(Axis(i)) - t.TransformPoint(Vector3.zero)).magnitude;
                float half = At(box.size, i) * 0.5f + (unit > 0f ? radius / unit : 0f), oi = At(o, i), di = At(d, i);
                if (Mathf.Abs(di) < 1e-9f)
                {
                    if (Mathf.Abs(oi) > half) return -1f;
                    continue;
                }
                float a = (-half - oi) / di, b = (half - oi) / di;
                near = Mathf.Max(near, Mathf.Min(a, b));
                far = Mathf.Min(far, Mathf.Max(a, b));
            }
            return near <= far && near >= 0f ? near : -1f;
        }

        // A box's eight corners (bit 0 x, bit 1 y, bit 2 z), or a plain collider's one point.
        private static Vector3[] Corners(Collider c)
        {
            if (!(c is BoxCollider box)) return new[] { c.transform.position };
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = c.transform.TransformPoint(box.center + Vector3.Scale(box.size * 0.5f, Sign(i)));
            return corners;
        }

        private static bool Overlaps(Vector3[] a, Vector3[] b, Vector3 axis)
        {
            Span(a, axis, out float aMin, out float aMax);
            Span(b, axis, out float bMin, out float bMax);
            return aMax >= bMin && bMax >= aMin;
        }

        // The interval the points cover along the axis.
        private static void Span(Vector3[] points, Vector3 axis, out float min, out float max)
        {
            min = float.PositiveInfinity;
            max = float.NegativeInfinity;
            foreach (Vector3 p in points)
            {
                float x = Vector3.Dot(p, axis);
                min = Mathf.Min(min, x);
                max = Mathf.Max(max, x);
            }
        }

        private static Vector3 Sign(int corner) =>
            new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);

        private static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

        private static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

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
