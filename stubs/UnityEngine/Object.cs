// Stand-in for the engine's object model: Object (with the engine's null rule and deferred Destroy),
// GameObject, Component, Behaviour, MonoBehaviour, Transform and RectTransform.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public class Object : Il2CppObjectBase
    {
        // Every live object by pointer (wrappers are not registered; they find their object here).
        internal static readonly Dictionary<IntPtr, Object> Live = new Dictionary<IntPtr, Object>();
        private static readonly List<(Object obj, float due)> Pending = new List<(Object, float)>();

        private string _name = "";
        internal bool Destroyed;

        public Object() { Live[Pointer] = this; }
        protected Object(IntPtr pointer) : base(pointer) { }

        // The object this instance stands for: itself, or for a wrapper the live object with its pointer.
        internal Object Target => !IsWrapper ? (Destroyed ? null : this) : Live.TryGetValue(Pointer, out var o) ? o : null;

        public virtual string name { get => (Target ?? this)._name; set => (Target ?? this)._name = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Target is null, bn = b is null || b.Target is null;
            if (an || bn) return an && bn;
            return a.Pointer == b.Pointer;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !(o.Target is null);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && Target is null;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => Target is null ? "null" : name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            Object o = obj is null ? null : obj.Target;
            // Asking to destroy a Transform is ignored silently in this stub, while Unity logs an
            // error and also leaves the Transform in place.
            if (o == null || o is Transform) return;
            Pending.Add((o, Time.time + Math.Max(0f, t)));
        }

        // Runs at the end of each frame: destroys what is queued and due.
        internal static void FlushDestroyQueue()
        {
            var due = new List<Object>();
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                if (Pending[i].due > Time.time + 1e-6f) continue;
                due.Insert(0, Pending[i].obj);
                Pending.RemoveAt(i);
            }
            foreach (var o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object o)
        {
            o = o is null ? null : o.Target;
            if (o == null || o is Transform) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.Detach();
            else o.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            Destroyed = true;
            Live.Remove(Pointer);
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
        {
            var res = new List<T>();
            if (typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(GameObject))
            {
                foreach (var go in GameObject.SceneOrder())
                {
                    if (!go.activeInHierarchy) continue;
                    if (go is T g) res.Add(g);
                    foreach (var c in go.Components) if (c is T t) res.Add(t);
                }
            }
            else res.AddRange(Resources.AllOf<T>());
            return new Il2CppReferenceArray<T>(res.ToArray());
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private Transform _transform;
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            _transform = Attach(() => new Transform());
        }

        // Every live GameObject, each parent before its children.
        internal static List<GameObject> SceneOrder()
        {
            var res = new List<GameObject>();
            foreach (var go in All.ToArray())
                if (go._transform.ParentT == null) go._transform.Walk(t => res.Add(t.gameObject), true);
            return res;
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (_transform.ParentT == null || _transform.ParentT.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes in this stub, unlike Unity, where activating or deactivating an
        /// object also calls OnEnable or OnDisable on its components and on the components of its
        /// children.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        // Creates a component with this object as its gameObject (already set in the component's ctor).
        internal T Attach<T>(Func<T> create) where T : Component
        {
            var prev = (Component.Attaching, Component.AttachingType);
            (Component.Attaching, Component.AttachingType) = (this, typeof(T));
            try { return create(); }
            finally { (Component.Attaching, Component.AttachingType) = prev; }
        }

        /// <summary>
        /// No message methods run here: the component is only constructed and added to the list,
        /// unlike Unity, where AddComponent calls Awake and, on an active object with the component
        /// enabled, OnEnable.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() => Attach(() => new T());

        public T GetComponent<T>()
        {
            foreach (var c in Components) if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var c in InChildren(typeof(T), includeInactive)) return (T)(object)c;
            return default;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            var res = new List<T>();
            foreach (var c in InChildren(typeof(T), includeInactive)) res.Add((T)(object)c);
            return new Il2CppReferenceArray<T>(res.ToArray());
        }

        public Il2CppArrayBase<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive)
        {
            var res = new List<Component>();
            if (type != null) res.AddRange(InChildren(type.Managed, includeInactive));
            return new Il2CppReferenceArray<Component>(res.ToArray());
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t.ParentT)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.Components) if (c is T r) return r;
            }
            return default;
        }

        // Depth-first, self first; inactive objects (and their subtrees) only when asked for.
        internal List<Component> InChildren(Type type, bool includeInactive)
        {
            var res = new List<Component>();
            if (!includeInactive && !activeInHierarchy) return res;
            _transform.Walk(t =>
            {
                foreach (var c in t.gameObject.Components) if (type.IsInstanceOfType(c)) res.Add(c);
            }, includeInactive);
            return res;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad get a flat BoxCollider in this stub, unlike Unity, which gives
                // both of these primitives a MeshCollider built from their mesh.
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        // A RectTransform takes the place of the Transform (as when a UI/text component is added).
        internal RectTransform UseRectTransform()
        {
            if (_transform is RectTransform rt) return rt;
            Transform old = _transform;
            rt = Attach(() => new RectTransform());
            Components.Remove(rt);
            Components[0] = rt;
            old.MoveStateTo(rt);
            _transform = rt;
            old.MarkDestroyed();
            return rt;
        }

        internal void DestroyTree()
        {
            foreach (var child in _transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in Components.ToArray()) c.MarkDestroyed();
            _transform.SetParentRaw(null);
            Components.Clear();
            All.Remove(this);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject Attaching;
        [ThreadStatic] internal static Type AttachingType;
        private GameObject _gameObject;

        // Only the instance AddComponent asked for is attached; other components made with `new`
        // (e.g. in field initialisers) stay unattached.
        public Component()
        {
            if (Attaching is null || GetType() != AttachingType) return;
            _gameObject = Attaching;
            Attaching = null;
            _gameObject.Components.Add(this);
        }

        protected Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => IsWrapper ? (Target as Component)?._gameObject : _gameObject;
        public Transform transform => gameObject?.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set { if (gameObject != null) gameObject.name = value; else base.name = value; }
        }

        internal void Detach()
        {
            _gameObject?.Components.Remove(this);
            MarkDestroyed();
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public Behaviour() { }
        protected Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled
        {
            get => IsWrapper ? ((Target as Behaviour)?._enabled ?? false) : _enabled;
            set { if (IsWrapper) { if (Target is Behaviour b) b._enabled = value; } else _enabled = value; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        protected MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        internal Transform ParentT;
        internal List<Transform> Children = new List<Transform>();

        public Transform() { }

        public Transform parent
        {
            get => ParentT;
            set => SetParent(value, true);
        }

        public int childCount => Children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, while Unity
        /// throws its own UnityException for a child index out of bounds.
        /// </summary>
        public Transform GetChild(int index) => Children[index];

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => ParentT == null ? _localPosition : ParentT.TransformPoint(_localPosition);
            set => _localPosition = ParentT == null ? value : ParentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => ParentT == null ? _localRotation : ParentT.rotation * _localRotation;
            set => localRotation = ParentT == null ? value : Quaternion.Inverse(ParentT.rotation) * value;
        }

        // Product of the scales up the chain (exact without rotated non-uniform parents).
        public Vector3 lossyScale => ParentT == null ? _localScale : Vector3.Scale(ParentT.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return ParentT == null ? v : ParentT.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = ParentT == null ? p : ParentT.InverseTransformPoint(p);
            v = Quaternion.Inverse(_localRotation) * (v - _localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is null || p.Target is null) p = null;
            for (var a = p; a != null; a = a.ParentT) if (a == this) return; // no cycles
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            SetParentRaw(p);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        internal void SetParentRaw(Transform p)
        {
            ParentT?.Children.Remove(this);
            ParentT = p;
            p?.Children.Add(this);
        }

        public bool IsChildOf(Transform p)
        {
            if (p is null) return false;
            for (var a = this; a != null; a = a.ParentT) if (a == p) return true;
            return false;
        }

        // Direct child by name; "a/b" walks down.
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in cur.Children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        internal void Walk(Action<Transform> visit, bool includeInactive)
        {
            visit(this);
            foreach (var c in Children.ToArray())
                if (includeInactive || c.gameObject.activeSelf) c.Walk(visit, includeInactive);
        }

        internal void MoveStateTo(Transform t)
        {
            t._localPosition = _localPosition; t._localRotation = _localRotation; t._localScale = _localScale;
            if (ParentT != null) { int i = ParentT.Children.IndexOf(this); ParentT.Children[i] = t; t.ParentT = ParentT; }
            foreach (var c in Children) { c.ParentT = t; t.Children.Add(c); }
            Children.Clear();
            ParentT = null;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }
}
