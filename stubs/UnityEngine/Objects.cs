// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour and their life cycle.
#pragma warning disable SYSLIB0050
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model so that scripts can run without the engine. Every object takes
    /// the next number from a shared counter as its instance ID. Game objects sit in one static
    /// list, and other non-component objects sit in a list of weak references. A destroyed object
    /// compares equal to null. Destruction, activation and wake-up are passed on to EngineHost, and
    /// Instantiate copies a game object tree through Cloner, pointing references inside the tree at
    /// the copies.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public partial class Object
    {
        static int s_nextId;
        internal static readonly List<WeakReference<Object>> s_assets = new();
        [NonSerialized] internal bool _dead;
        [NonSerialized] internal string _name = "";
        [NonSerialized] int _id;
        [NonSerialized] public HideFlags hideFlags;

        public Object()
        {
            _id = ++s_nextId;
            if (!(this is GameObject) && !(this is Component)) Track(this);
        }
        static void Track(Object o)
        {
            lock (s_assets)
            {
                if (s_assets.Count >= 4096 && (s_assets.Count & 1023) == 0) s_assets.RemoveAll(w => !w.TryGetTarget(out var x) || x._dead);
                s_assets.Add(new WeakReference<Object>(o));
            }
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string v) => _name = v ?? "";
        public int GetInstanceID() => _id;

        static bool IsNull(Object o) => o is null || o._dead;
        public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _dead;
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineHost.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, whereas Unity refuses to destroy an
        /// asset with DestroyImmediate unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => EngineHost.DestroyNow(obj);
        /// <summary>
        /// Empty in this stub, so nothing is kept across scene loads, whereas Unity marks the
        /// target to survive the loading of a new scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);

        // Objects of the loaded scene: components (or game objects) on active game objects.
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (go._dead || !(includeInactive || go.activeInHierarchy)) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go._components) if (c is T t && !c._dead) list.Add(t);
            }
            return list.ToArray();
        }

        // Every live object, assets and inactive ones too.
        internal static List<T> AllOfType<T>() where T : class
        {
            var list = new List<T>();
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (go._dead) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go._components) if (c is T t && !c._dead) list.Add(t);
            }
            lock (s_assets)
            {
                s_assets.RemoveAll(w => !w.TryGetTarget(out var o) || o._dead);
                foreach (var w in s_assets) if (w.TryGetTarget(out var o) && o is T t) list.Add(t);
            }
            return list;
        }

        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++s_nextId;
            Track(copy);
            return copy;
        }
        internal virtual void OnDestroyed() { }
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new();
        [NonSerialized] internal readonly List<Component> _components = new();
        [NonSerialized] internal Transform _transform;
        [NonSerialized] internal bool _activeSelf = true;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here, whereas Unity throws when a tag that is not
        /// defined in the project is assigned.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            _name = name ?? "";
            _transform = new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            s_all.Add(this);
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool bare)
        {
            _name = name ?? "";
            s_all.Add(this);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) EngineHost.ActivationChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return _transform;
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            if (type == typeof(RectTransform))
            {
                if (_transform is RectTransform rt0) return rt0;
                var rt = new RectTransform();
                _transform.MoveTo(rt);
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) EngineHost.Wake(mb);
            return c;
        }
        internal void Attach(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb) EngineHost.s_behaviours.Add(mb);
        }

        public T GetComponent<T>() { foreach (var c in _components) if (c is T t && !c._dead) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in _components) if (type.IsInstanceOfType(c) && !c._dead) return c; return null; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in _components) if (c is T t && !c._dead) l.Add(t); return l.ToArray(); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(this, includeInactive, l, true); return l.Count > 0 ? l[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(this, includeInactive, l, false); return l.ToArray(); }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list, bool first)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go._components) if (c is T t && !c._dead) { list.Add(t); if (first) return; }
            foreach (var child in go._transform._children.ToArray())
            {
                Collect(child.gameObject, includeInactive, list, first);
                if (first && list.Count > 0) return;
            }
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = _transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (var go in s_all.ToArray())
            {
                if (go._dead || !go.activeInHierarchy) continue;
                if (name.Contains('/'))
                {
                    var path = name.TrimStart('/');
                    string full = go.name;
                    for (var p = go._transform._parent; p != null; p = p._parent) full = p.name + "/" + full;
                    if (full == path || (!name.StartsWith("/") && full.EndsWith("/" + path))) return go;
                }
                else if (go.name == name) return go;
            }
            return null;
        }

        internal override void OnDestroyed() => s_all.Remove(this);
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?._transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        internal override string GetName() => _gameObject != null ? _gameObject.name : _name;
        internal override void SetName(string v) { if (_gameObject != null) _gameObject.name = v; else _name = v; }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && mb._awoken && !_dead && _gameObject.activeInHierarchy)
                    EngineHost.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_Enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _awoken, _started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_dead || !_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Coroutine.s_running.ToArray()) if (c._owner == this && c._root == routine) c.Stop(); }
        public void StopAllCoroutines() { foreach (var c in Coroutine.s_running.ToArray()) if (c._owner == this) c.Stop(); }
    }

    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// Only the type's constructor runs here, whereas Unity's CreateInstance also calls Awake
        /// and OnEnable on the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOfType<T>().ToArray();
    }

    public static partial class Debug
    {
        /// <summary>
        /// Messages go to standard output rather than to Unity's console and log, with a bracketed
        /// prefix for warnings, errors and exceptions.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
    }

    // Copies objects as Instantiate does: a game object with its children and components, field by field,
    // with references into the copied hierarchy pointed at the copies.
    internal static partial class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                var asset = original.CloneAsset();
                asset._name = original.name + "(Clone)";
                return asset;
            }
            var srcGo = original as GameObject ?? ((Component)original)._gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            var root = CopyTree(srcGo, map, pairs);
            root._name = srcGo.name + "(Clone)";
            var t = root._transform;
            if (pos.HasValue)
            {
                t.SetParentCore(parent, false);
                t.position = pos.Value;
                t.rotation = rot.Value;
            }
            else if (parent == null || worldStays)
            {
                var st = srcGo._transform;
                t._localPosition = st.position; t._localRotation = st.rotation; t._localScale = st.lossyScale;
                t.SetParentCore(parent, true);
            }
            else t.SetParentCore(parent, false);
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            if (root.activeInHierarchy) EngineHost.ActivationChanged(root, true);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, true) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, _activeSelf = src._activeSelf };
            var st = src._transform;
            var tr = (Transform)Activator.CreateInstance(st.GetType(), true);
            go.Attach(tr);
            go._transform = tr;
            tr._localPosition = st._localPosition; tr._localRotation = st._localRotation; tr._localScale = st._localScale;
            map[src] = go; map[st] = tr;
            pairs.Add((st, tr));
            foreach (var c in src._components)
            {
                if (c == st || c._dead) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in st._children)
            {
                var cg = CopyTree(child._gameObject, map, pairs);
                cg._transform._parent = tr;
                tr._children.Add(cg._transform);
            }
            return go;
        }

        static bool IsEngine(Type t) => t.Assembly == typeof(Object).Assembly;

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
            {
                bool engine = IsEngine(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsLiteral) continue;
                    if (!engine && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, f.GetValue(dst)));
                }
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map, object keep)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (type.IsValueType || v is string) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                map[v] = na;
                if (!type.GetElementType().IsValueType) for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, null), i);
                return na;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var nl = (IList)Activator.CreateInstance(type, src.Count);
                map[v] = nl;
                foreach (var e in src) nl.Add(CopyValue(e, map, null));
                return nl;
            }
            if (type.Assembly == typeof(object).Assembly) return keep;
            if ((type.Attributes & TypeAttributes.Serializable) == 0) return v;
            var copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
            map[v] = copy;
            CopyFields(v, copy, map);
            return copy;
        }
    }
}
