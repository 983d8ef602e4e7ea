// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour): plain live/destroyed objects, no scene files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        private static int nextId;
        // Every object not yet destroyed, in creation order: what the Find* queries walk.
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int id;
        private string objName = "";
        internal bool destroyed;

        public Object()
        {
            id = ++nextId;
            Live.Add(this);
        }

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get { return this is Component c && (object)c.gameObject != null ? c.gameObject.name : objName; }
            set { if (this is Component c && (object)c.gameObject != null) c.gameObject.name = value; else objName = value ?? ""; }
        }

        public int GetInstanceID() => id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override int GetHashCode() => id;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        private static bool IsNull(Object o) => (object)o == null || o.destroyed;

        // A destroyed object equals null and every other destroyed object, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>
        /// Here the object is destroyed at once, and == null is true right after the call. Unity
        /// defers this to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyNow(obj);

        // The delay is kept: the object goes in the first frame at or after it.
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) DestroyNow(obj);
            else Engine.DestroyLater(obj, Time.time + t);
        }

        // No scene is ever unloaded here, so every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform) Debug.LogError("Destroying a Transform is not allowed; destroy its GameObject.");
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Clone(original, null);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if ((object)t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        // Copies the GameObject holding the original (and its children) with every component's fields copied
        // shallowly; references into the copied tree are redirected to the copies.
        private static Object Clone(Object original, Transform parent)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            // Unity can also instantiate other Objects, such as ScriptableObjects and materials.
            // This stub throws for anything but a GameObject or component.
            if (!(original is GameObject) && !(original is Component)) throw new NotSupportedException("Only GameObjects and components are cloned here.");
            GameObject src = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(src, map);
            copy.name = src.name + "(Clone)";
            foreach (var pair in map) if (!(pair.Key is GameObject) && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            if ((object)parent != null) copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy) copy.Activate(false);
            return original is GameObject ? copy : map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            go.activeSelfField = src.activeSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                map[c] = go.Attach(c.GetType(), false);
            }
            for (int i = 0; i < src.transform.childCount; i++)
            {
                GameObject child = CopyTree(src.transform.GetChild(i).gameObject, map);
                child.transform.SetParent(go.transform, false);
            }
            return go;
        }

        /// <summary>
        /// Every instance field is copied, private and non-serialized ones included, and lists and
        /// arrays are shared rather than copied. Unity copies only serialized fields, deep-copying
        /// their lists and arrays, and leaves the others at their defaults.
        /// </summary>
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                // The engine's own bookkeeping is not copied: the copy gets its own Awake and Start.
                if (t == typeof(Component) || t == typeof(MonoBehaviour)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                    f.SetValue(to, v);
                }
            }
        }

        /// <summary>
        /// sortMode is ignored, and results always come in creation order. Unity sorts by instance
        /// ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false).ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false).ToArray();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object
        {
            List<T> all = FindAll<T>(false);
            return all.Count > 0 ? all[0] : null;
        }

        private static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live)
            {
                if (!(o is T t)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (!includeInactive && (object)go != null && !go.activeInHierarchy) continue;
                found.Add(t);
            }
            return found;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform), false);
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public string tag { get; set; } = "Untagged";

        public int layer { get; set; }

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => activeSelfField;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfField) return false;
                Transform p = transform.parent;
                return (object)p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            bool now = activeInHierarchy;
            if (!was && now) Activate(true);
            if (was && !now) Deactivate();
        }

        // Awake (and OnEnable) for behaviours of this active tree that never had it; OnEnable again for
        // the enabled ones that had, when asked.
        internal void Activate(bool enableAwoken)
        {
            foreach (Component c in components.ToArray())
            {
                if (!(c is MonoBehaviour b)) continue;
                if (!b.awoken) Engine.Awake(b);
                else if (enableAwoken && b.enabled) Engine.Send(b, "OnEnable");
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject child = transform.GetChild(i).gameObject;
                if (child.activeSelf) child.Activate(enableAwoken);
            }
        }

        private void Deactivate()
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour b && b.awoken && b.enabled) Engine.Send(b, "OnDisable");
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject child = transform.GetChild(i).gameObject;
                if (child.activeSelf) child.Deactivate();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// [RequireComponent] is not honoured: no required components are added. Unity adds them
        /// first.
        /// </summary>
        public Component AddComponent(Type componentType) => Attach(componentType, true);

        internal Component Attach(Type type, bool awake)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("AddComponent: " + type + " is not a concrete Component.");
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                Engine.Register(b);
                if (awake && activeInHierarchy) Engine.Awake(b);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in components) if (c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }

        // Depth first, this object first, as the engine orders them.
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t) into.Add(t);
            for (int i = 0; i < go.transform.childCount; i++) Collect(go.transform.GetChild(i).gameObject, includeInactive, into);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; (object)t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void DestroyTree()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) if (!(c is Transform)) c.DestroyComponent();
            transform.SetParent(null, false);
            transform.MarkDestroyed();
            components.Clear();
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => (object)gameObject != null ? gameObject.transform : null;

        public string tag
        {
            get { return gameObject.tag; }
            set { gameObject.tag = value; }
        }

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is MonoBehaviour b) Engine.Unregister(b);
            gameObject?.components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool enabledField = true;

        public bool enabled
        {
            get { return enabledField; }
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (this is MonoBehaviour b && b.awoken && (object)gameObject != null && gameObject.activeInHierarchy)
                    Engine.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => !destroyed && enabledField && (object)gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // The engine's bookkeeping: Awake has run / Start has run.
        internal bool awoken, started;

        public bool useGUILayout { get; set; } = true;
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentField;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get { return (object)parentField == null ? localPosition : parentField.TransformPoint(localPosition); }
            set { localPosition = (object)parentField == null ? value : parentField.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return (object)parentField == null ? localRotation : parentField.rotation * localRotation; }
            set { localRotation = (object)parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value; }
        }


        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Transform parent
        {
            get { return parentField; }
            set { SetParent(value); }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentField)) return;
            for (Transform t = parent; (object)t != null; t = t.parentField)
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("A transform cannot be its own ancestor.");
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentField?.children.Remove(this);
            parentField = parent;
            parentField?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            // Only the change from inactive to active is handled. Moving an active object under an
            // inactive parent sends no OnDisable here, while Unity deactivates its behaviours.
            if (!wasActive && gameObject.activeInHierarchy) gameObject.Activate(true);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
            return (object)parentField == null ? p : parentField.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = (object)parentField == null ? position : parentField.InverseTransformPoint(position);
            Vector3 q = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(q.x, localScale.x), Div(q.y, localScale.y), Div(q.z, localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }
}
