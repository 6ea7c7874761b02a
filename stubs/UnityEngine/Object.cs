// Stand-in for the Unity engine: objects, the scene's game objects and their components, Unity's
// null rule (a destroyed object compares equal to null) and the MonoBehaviour messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int s_nextId;
        readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        string m_name = "";

        public virtual string name { get { return m_name; } set { m_name = value ?? ""; } }
        public int GetInstanceID() { return m_id; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object o) { return o is Object ? this == (Object)o : o == null && IsNull(this); }
        public override int GetHashCode() { return m_id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // Destroyed at once; a game object takes its components and children with it.
        public static void Destroy(Object o)
        {
            if (IsNull(o)) return;
            // A transform is left alone quietly here; Unity also refuses to destroy a transform,
            // but it logs an error.
            if (o is Transform) return;
            if (o is GameObject) ((GameObject)o).DestroyTree();
            else if (o is Component) ((Component)o).DestroyComponent();
            else o.m_destroyed = true;
        }
        /// <summary>
        /// The delay is ignored and the object goes at once; Unity honours the delay and, even with
        /// none, destroys only after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object o, float delay) { Destroy(o); }
        /// <summary>
        /// Does nothing here; Unity moves the object into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Instantiate((Object)original);
            Transform t = copy is GameObject ? ((GameObject)(Object)copy).transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        // Copies a game object (or a component's game object) with its children; each component's
        // fields are copied, and references into the copied tree point at the copies.
        static Object Instantiate(Object original)
        {
            GameObject src = original is GameObject ? (GameObject)original : ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = src.CloneTree(null, map);
            copy.name = src.name + "(Clone)";
            foreach (var pair in map) if (pair.Value is Component && !(pair.Value is Transform)) ((Component)pair.Value).FixReferences(map);
            foreach (var pair in map) if (pair.Value is MonoBehaviour) ((MonoBehaviour)pair.Value).SendAwake();
            return original is GameObject ? copy : map[original];
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsSortMode.None); }
        /// <summary>
        /// The sort mode is ignored, so results follow the creation order of game objects and then
        /// component order; Unity sorts by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (typeof(T) == typeof(GameObject)) { found.Add((T)(Object)go); continue; }
                foreach (Component c in go.m_components) if (c is T && c) found.Add((T)(Object)c);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        bool m_active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, (Type)null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            s_all.Add(this);
            if (components != null) foreach (Type t in components) if (t != null) AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            Attach(rect ? new RectTransform() : new Transform());
            s_all.Add(this);
        }

        public Transform transform { get { return (Transform)m_components[0]; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) { return tag == t; }
        public bool activeSelf { get { return m_active; } }
        public bool activeInHierarchy
        {
            get { return m_active && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        /// <summary>
        /// Only the flag changes; Unity would also send OnEnable or OnDisable, and Awake to
        /// components added while inactive, which here never get it.
        /// </summary>
        public void SetActive(bool value) { m_active = value; }

        void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); }

        public Component AddComponent(Type t)
        {
            if (t == typeof(RectTransform) || t == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (c is MonoBehaviour) ((MonoBehaviour)c).SendAwake();
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type t)
        {
            foreach (Component c in m_components) if (t.IsInstanceOfType(c) && c) return c;
            return null;
        }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component[] GetComponents(Type t)
        {
            var list = new List<Component>();
            foreach (Component c in m_components) if (t.IsInstanceOfType(c) && c) list.Add(c);
            return list.ToArray();
        }
        public T[] GetComponents<T>() { return Cast<T>(GetComponents(typeof(T))); }

        public Component GetComponentInChildren(Type t, bool includeInactive)
        {
            Component[] all = GetComponentsInChildren(t, includeInactive);
            return all.Length > 0 ? all[0] : null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive)
        {
            var list = new List<Component>();
            Collect(this, t, includeInactive, list);
            return list.ToArray();
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return Cast<T>(GetComponentsInChildren(typeof(T), includeInactive)); }

        static void Collect(GameObject go, Type t, bool inactive, List<Component> list)
        {
            if (!inactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents(t));
            foreach (Transform child in go.transform.m_children.ToArray()) Collect(child.gameObject, t, inactive, list);
        }

        Component GetComponentInParent(Type t, bool includeInactive)
        {
            for (Transform cur = transform; cur != null; cur = cur.parent)
            {
                if (!includeInactive && !cur.gameObject.activeInHierarchy) continue;
                Component c = cur.gameObject.GetComponent(t);
                if (c != null) return c;
            }
            return null;
        }
        public Component GetComponentInParent(Type t) { return GetComponentInParent(t, false); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return (T)(object)GetComponentInParent(typeof(T), includeInactive); }

        static T[] Cast<T>(Component[] all)
        {
            var r = new T[all.Length];
            for (int i = 0; i < all.Length; i++) r[i] = (T)(object)all[i];
            return r;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in m_components.ToArray()) if (!(c is Transform)) c.DestroyComponent();
            if (transform.parent != null) transform.parent.m_children.Remove(transform);
            transform.m_destroyed = true;
            m_destroyed = true;
            s_all.Remove(this);
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, transform is RectTransform);
            map[this] = copy;
            map[transform] = copy.transform;
            copy.m_active = m_active;
            copy.layer = layer;
            copy.tag = tag;
            transform.CopyTo(copy.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component c in m_components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private ones included, shallowly, so lists
                // and arrays stay shared with the original; Unity copies only serialized fields
                // and gives the copy its own collections, and it also sends OnEnable, where this
                // copy gets only Awake.
                var cc = (Component)c.MemberwiseCloneComponent();
                cc.m_gameObject = copy;
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.m_children) child.gameObject.CloneTree(copy.transform, map);
            return copy;
        }

        // Every live game object, for the frame loop.
        internal static GameObject[] All() { return s_all.ToArray(); }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject == null ? null : m_gameObject.transform; } }
        public override string name { get { return m_gameObject == null ? "" : m_gameObject.name; } set { if (m_gameObject != null) m_gameObject.name = value; } }

        public Component GetComponent(Type t) { return m_gameObject.GetComponent(t); }
        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { return m_gameObject.GetComponentInChildren(t, includeInactive); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) { return m_gameObject.GetComponentsInChildren(t, includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public Component GetComponentInParent(Type t) { return m_gameObject.GetComponentInParent(t); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return m_gameObject.GetComponentInParent<T>(includeInactive); }

        internal virtual void DestroyComponent()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            if (m_gameObject != null) m_gameObject.m_components.Remove(this);
        }

        internal object MemberwiseCloneComponent() { return MemberwiseClone(); }

        // After a copy, fields that pointed into the original tree point at the copies.
        internal void FixReferences(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(this) as Object;
                    Object repl;
                    if (!ReferenceEquals(v, null) && map.TryGetValue(v, out repl)) f.SetValue(this, repl);
                }
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable, as Unity would.
        /// </summary>
        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
        public bool isActiveAndEnabled { get { return m_enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    // The frame loop calls each message a subclass declares, found by name as Unity does.
    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<string, MethodInfo> s_messages = new Dictionary<string, MethodInfo>();
        internal bool m_started;

        internal static MethodInfo Message(Type t, string name)
        {
            string key = t.FullName + "." + name;
            MethodInfo m;
            if (!s_messages.TryGetValue(key, out m))
            {
                for (Type cur = t; m == null && cur != null && cur != typeof(MonoBehaviour); cur = cur.BaseType)
                    foreach (MethodInfo mi in cur.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && !mi.IsAbstract) { m = mi; break; }
                s_messages[key] = m;
            }
            return m;
        }

        internal bool Send(string name, params object[] args)
        {
            MethodInfo m = Message(GetType(), name);
            if (m == null) return false;
            try { m.Invoke(this, m.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }

        internal void SendAwake() { if (gameObject.activeInHierarchy) Send("Awake"); }

        internal override void DestroyComponent()
        {
            if (m_destroyed) return;
            Send("OnDestroy");
            base.DestroyComponent();
        }
    }

}
