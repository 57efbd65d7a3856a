// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject): the fake null of destroyed objects, component lookup with
// inheritance, Instantiate as a deep copy, deferred Destroy and the lifecycle messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: destroyed objects compare equal to null, components are
    /// looked up by type including base types and interfaces, Instantiate deep-copies a hierarchy
    /// and its serialized fields, Destroy is deferred until FlushDestroyed runs, and Awake,
    /// OnEnable, OnDisable and OnDestroy are sent through reflection. A GameObject's activation
    /// state drives each Behaviour's messages, and MonoBehaviour stops its coroutines when it is
    /// deactivated or destroyed.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    internal sealed class RefEq : IEqualityComparer<object>
    {
        public static readonly RefEq Instance = new RefEq();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    public class Object
    {
        private static int _nextId;
        /// <summary>Every live object, in creation order, for the Find functions.</summary>
        internal static readonly Dictionary<object, Object> Live = new Dictionary<object, Object>(RefEq.Instance);
        [NonSerialized] internal int m_id;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] private string m_name = "";

        public Object()
        {
            m_id = ++_nextId;
            Live[this] = this;
        }

        /// <summary>A component's name is its GameObject's.</summary>
        public string name
        {
            get { return this is Component c && c.m_gameObject != null ? c.m_gameObject.name : m_name; }
            set { if (this is Component c && c.m_gameObject != null) c.m_gameObject.name = value; else m_name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;

        internal static bool IsNull(Object o) => (object)o == null || o.m_destroyed;
        private static bool Compare(Object a, Object b)
        {
            bool an = (object)a == null, bn = (object)b == null;
            if (an && bn) return true;
            if (bn) return a.m_destroyed;
            if (an) return b.m_destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object a, Object b) => Compare(a, b);
        public static bool operator !=(Object a, Object b) => !Compare(a, b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Compare(this, other as Object);
        }
        public override int GetHashCode() => m_id;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // ---- destruction ----
        private struct Pending { public Object Obj; public float Due; }
        private static readonly List<Pending> DestroyQueue = new List<Pending>();

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            DestroyQueue.Add(new Pending { Obj = obj, Due = Time.time + Mathf.Max(0f, t) });
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }

        /// <summary>End of frame: destroys what is due.</summary>
        internal static void FlushDestroyed()
        {
            if (DestroyQueue.Count == 0) return;
            var due = DestroyQueue.Where(p => p.Due <= Time.time).ToList();
            DestroyQueue.RemoveAll(p => p.Due <= Time.time);
            foreach (var p in due) if (!IsNull(p.Obj)) p.Obj.DestroyNow();
        }
        internal static bool PendingDestroy(Object o) => DestroyQueue.Any(p => ReferenceEquals(p.Obj, o) && p.Due <= Time.time + 1e-4f);

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            go.transform.root.gameObject.m_scene = SceneManager.DontDestroyScene;
        }

        // ---- finding ----
        internal static IEnumerable<T> LiveOf<T>() where T : class => Live.Values.Where(o => !o.m_destroyed).OfType<T>();
        private static bool InScene(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject.activeInHierarchy;
            return true;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => LiveOf<T>().Where(InScene).OrderBy(o => o.m_id).ToArray();
        public static Object[] FindObjectsOfType(Type type) => Live.Values.Where(o => !o.m_destroyed && type.IsInstanceOfType(o) && InScene(o)).OrderBy(o => o.m_id).ToArray();

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object => (T)CloneAny(original, null, true, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneAny(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)CloneAny(original, parent, instantiateInWorldSpace, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneAny(original, null, true, new Pose(position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneAny(original, parent, true, new Pose(position, rotation));
        public static Object Instantiate(Object original) => CloneAny(original, null, true, null);

        private static Object CloneAny(Object original, Transform parent, bool worldSpace, Pose? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var map = new Dictionary<object, object>(RefEq.Instance);
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                Cloner.CopyFields(original, copy, map, 0);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var remap = new Dictionary<object, object>(RefEq.Instance);
            GameObject clone = GameObject.CloneHierarchy(srcGo, remap);
            clone.name = srcGo.name + "(Clone)";
            Transform t = clone.transform, st = srcGo.transform;
            if (parent != null)
            {
                if (worldSpace) { t.SetParent(parent, false); t.position = st.position; t.rotation = st.rotation; }
                else t.SetParent(parent, false);
            }
            else { t.localPosition = st.position; t.localRotation = st.rotation; }
            if (pose.HasValue) { t.position = pose.Value.position; t.rotation = pose.Value.rotation; }
            clone.ActivateTree();
            return (Object)remap[original];
        }
    }

    /// <summary>Copies serialized fields for Instantiate, pointing references inside the copy at the copy.</summary>
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> Cache = new Dictionary<Type, FieldInfo[]>();

        private static bool EngineSide(Assembly a) => a == typeof(Object).Assembly || a.GetName().Name == "Assembly-CSharp";

        private static FieldInfo[] FieldsOf(Type type)
        {
            FieldInfo[] fs;
            if (Cache.TryGetValue(type, out fs)) return fs;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // Readonly instance fields pass these checks and are copied into the clone,
                    // unlike Unity, whose serializer skips readonly fields.
                    if (!EngineSide(t.Assembly) && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    list.Add(f);
                }
            fs = list.ToArray();
            Cache[type] = fs;
            return fs;
        }

        public static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            foreach (var f in FieldsOf(src.GetType())) f.SetValue(dst, Copy(f.GetValue(src), map, depth));
        }

        private static object Copy(object v, Dictionary<object, object> map, int depth)
        {
            // A null field stays null in the copy, unlike Unity, whose serializer gives a null
            // field of a serializable class type a new instance when it clones.
            if (v == null) return null;
            if (v is Object o) { object m; return map.TryGetValue(o, out m) ? m : o; }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return v;
            if (depth > 10) return v;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (System.Collections.IList)v;
                var nl = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (object e in src) nl.Add(Copy(e, map, depth + 1));
                return nl;
            }
            if (t.IsSerializable && !(v is Delegate))
            {
                object n = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(n, f.IsNotSerialized ? (f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : (f.FieldType.GetConstructor(Type.EmptyTypes) != null && !typeof(Delegate).IsAssignableFrom(f.FieldType) ? Activator.CreateInstance(f.FieldType) : null)) : Copy(f.GetValue(v), map, depth + 1));
                return n;
            }
            return v;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub only constructs the object, so no Awake or OnEnable reaches it, unlike Unity,
        /// which sends both to a newly created ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_active = true;
        [NonSerialized] internal Scene m_scene;
        [NonSerialized] private Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, components != null && components.Contains(typeof(RectTransform)))
        {
            foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        private GameObject(string name, bool rect)
        {
            this.name = name;
            m_scene = SceneManager.GetActiveScene();
            m_transform = rect ? new RectTransform() : new Transform();
            Attach(m_transform);
        }
        private void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored, unlike Unity, which rejects layers outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted, unlike Unity, whose tag setter throws for a tag that is not
        /// defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_active;
        public bool activeInHierarchy => !m_destroyed && m_active && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);
        public Scene scene => m_transform.root.gameObject.m_scene;

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            var before = was ? null : Subtree().Where(g => !g.activeInHierarchy).ToList();
            m_active = value;
            if (was && !activeInHierarchy) foreach (var g in Subtree()) g.OnHierarchyDeactivated();
            else if (!was && activeInHierarchy) foreach (var g in before) if (g.activeInHierarchy) g.OnHierarchyActivated();
        }

        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (Transform c in m_transform.m_children.ToList())
                foreach (var g in c.gameObject.Subtree()) yield return g;
        }

        private void OnHierarchyActivated()
        {
            foreach (var c in m_components.ToList()) if (!c.m_destroyed) c.OnActivated();
        }
        private void OnHierarchyDeactivated()
        {
            foreach (var c in m_components.ToList()) if (!c.m_destroyed) c.OnDeactivated();
        }
        /// <summary>Awake and OnEnable for a new hierarchy that is active.</summary>
        internal void ActivateTree()
        {
            foreach (var g in Subtree().ToList()) if (g.activeInHierarchy) g.OnHierarchyActivated();
        }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                string[] parts = name.Trim('/').Split('/');
                foreach (var root in LiveOf<GameObject>().Where(g => g.transform.parent == null && g.activeInHierarchy && g.name == parts[0]).OrderBy(g => g.m_id))
                {
                    Transform t = root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (parts.Length == 1) return root;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return LiveOf<GameObject>().Where(g => g.name == name && g.activeInHierarchy).OrderBy(g => g.m_id).FirstOrDefault();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (rc.m_Type0 == typeof(RectTransform)) { EnsureRectTransform(); continue; }
                if (GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            }
            if (type == typeof(RectTransform)) { EnsureRectTransform(); return m_transform; }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) c.OnActivated();
            return c;
        }

        /// <summary>A UI component turns the plain Transform into a RectTransform, keeping its place in the hierarchy.</summary>
        private void EnsureRectTransform()
        {
            if (m_transform is RectTransform) return;
            var old = m_transform;
            var rt = new RectTransform();
            rt.m_gameObject = this;
            rt.TakeOver(old);
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            old.m_destroyed = true;
            Live.Remove(old);
        }

        internal static GameObject CloneHierarchy(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.m_transform is RectTransform);
            go.m_active = src.m_active;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.m_transform] = go.m_transform;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(n);
                map[c] = n;
            }
            foreach (Transform child in src.m_transform.m_children)
            {
                var cc = CloneHierarchy(child.gameObject, map);
                cc.m_transform.SetParent(go.m_transform, false);
            }
            for (int i = 0; i < src.m_components.Count; i++)
            {
                var c = src.m_components[i];
                if (c.m_destroyed) continue;
                Cloner.CopyFields(c, map[c], map, 0);
            }
            return go;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => m_transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_transform.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => m_transform.GetComponentsInParent<T>();

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) OnHierarchyDeactivated();
            foreach (Transform child in m_transform.m_children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in m_components.ToList()) c.DestroyComponent();
            if (m_transform.parent != null) m_transform.parent.m_children.Remove(m_transform);
            base.DestroyNow();
        }
    }

    public class MissingReferenceException : Exception { public MissingReferenceException(string m) : base(m) { } }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        [NonSerialized] internal bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            GameObject g = t.gameObject;
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g.m_components) if (!c.m_destroyed && c is T tc) list.Add(tc);
            foreach (Transform child in t.m_children) Collect(child, includeInactive, list);
        }
        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.m_components) if (!c.m_destroyed && c is T tc) list.Add(tc);
            }
            return list.ToArray();
        }

        internal virtual void OnActivated() { m_awoken = true; }
        internal virtual void OnDeactivated() { }
        internal virtual void DestroyComponent()
        {
            m_gameObject.m_components.Remove(this);
            base.DestroyNow();
        }
        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Transform) throw new InvalidOperationException("Destroying the transform component is not permitted.");
            if (gameObject.activeInHierarchy) OnDeactivated();
            DestroyComponent();
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [NonSerialized] internal bool m_enabledNotified;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_gameObject != null && m_gameObject.activeInHierarchy && m_awoken)
                {
                    if (value) NotifyEnable(); else NotifyDisable();
                }
            }
        }
        public bool isActiveAndEnabled => m_Enabled && m_gameObject != null && m_gameObject.activeInHierarchy;

        internal override void OnActivated()
        {
            bool first = !m_awoken;
            base.OnActivated();
            if (first) Messages.Send(this, "Awake");
            if (m_Enabled && !m_destroyed) NotifyEnable();
        }
        internal override void OnDeactivated() { if (m_enabledNotified) NotifyDisable(); }
        internal void NotifyEnable()
        {
            if (m_enabledNotified) return;
            m_enabledNotified = true;
            OnEnabledChanged(true);
            Messages.Send(this, "OnEnable");
        }
        internal void NotifyDisable()
        {
            if (!m_enabledNotified) return;
            m_enabledNotified = false;
            OnEnabledChanged(false);
            Messages.Send(this, "OnDisable");
        }
        internal virtual void OnEnabledChanged(bool on) { }
        internal override void DestroyComponent()
        {
            if (m_awoken) Messages.Send(this, "OnDestroy");
            base.DestroyComponent();
        }
    }

    /// <summary>Calls the engine's messages (Awake, Start, Update ...) on scripts, of any visibility.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string name)
        {
            MethodInfo m;
            if (Cache.TryGetValue((type, name), out m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length == 0);
                if (m != null) break;
            }
            Cache[(type, name)] = m;
            return m;
        }

        public static bool Has(Component c, string name) => c is MonoBehaviour && Find(c.GetType(), name) != null;

        public static void Send(Component c, string name)
        {
            if (!(c is MonoBehaviour)) return;
            var m = Find(c.GetType(), name);
            if (m == null) return;
            Invoke(c, m, null);
        }

        public static void Invoke(Component c, MethodInfo m, object[] args)
        {
            try
            {
                object r = m.Invoke(c, args);
                // Any message that returns an enumerator is started as a coroutine here, including
                // Awake and OnEnable, which Unity does not run as coroutines.
                if (r is System.Collections.IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        /// <summary>Sends a message with one argument to every script on the object that has it.</summary>
        public static void SendTo(GameObject go, string name, object arg)
        {
            foreach (var c in go.m_components.ToList())
            {
                if (!(c is MonoBehaviour b) || c.m_destroyed || !b.isActiveAndEnabled) continue;
                for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                             .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length == 1);
                    if (m == null) continue;
                    Invoke(c, m, new[] { arg });
                    break;
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_started;
        [NonSerialized] internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            Coroutine.Running.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { routine?.Stop(); }
        public void StopAllCoroutines() { foreach (var c in m_coroutines.ToList()) c.Stop(); }

        internal override void OnDeactivated()
        {
            base.OnDeactivated();
            StopAllCoroutines();
        }
        internal override void DestroyComponent()
        {
            StopAllCoroutines();
            base.DestroyComponent();
        }
    }
}
