// Stands in for Unity's object and component model (UnityEngine.Object, GameObject, Component,
// Transform): a plain tree of game objects whose behaviours get Unity's messages by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public string name { get; set; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here; Unity's Destroy waits until the end of the current
        /// frame, so the object stays usable until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            // A Transform on its own is left in place here, while Unity logs an error when asked
            // to destroy one.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
        }

        /// <summary>Copies the hierarchy of a game object (or a component's) with its components;
        /// references inside the copied hierarchy point into the copy.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>(new IdentityComparer());
            GameObject copy = source.CopyTree(map);
            foreach (Object o in map.Values) o.Remap(map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            if (copy.activeInHierarchy) copy.Activate(true);
            return (T)map[original];
        }

        private void Remap(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(this);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(this, mapped);
                    else if (value is IList list && !(value is Array) && f.Name != "m_components" && f.Name != "m_children")
                    {
                        var fresh = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list) fresh.Add(item is Object io && map.TryGetValue(io, out Object m) ? m : item);
                        f.SetValue(this, fresh);
                    }
                }
        }

        internal Object Copy() => (Object)MemberwiseClone();

        private sealed class IdentityComparer : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }

    public class Component : Object
    {
        internal bool m_awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = gameObject.GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        // Unity's messages (Awake, OnEnable, Update...) are found by name on the behaviour's type.
        internal void Send(string message)
        {
            if (!(this is MonoBehaviour)) return;
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { System.Console.WriteLine("[Unity] " + message + " threw: " + e.InnerException); }
                return;
            }
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class GameObject : Object
    {
        // Every live game object, for the frame loop.
        internal static readonly List<GameObject> s_all = new List<GameObject>();

        internal List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public int layer { get; set; }
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            s_all.Add(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) { c.m_awoken = true; c.Send("Awake"); c.Send("OnEnable"); }
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            m_components.Add(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components)
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        private void Collect<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components)
                if (c is T t) into.Add(t);
            foreach (Transform child in transform.m_children) child.gameObject.Collect(into, includeInactive);
        }

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (was != activeInHierarchy) Activate(!was);
        }

        // Sends Awake (once) and OnEnable, or OnDisable, down the part of the tree that changed.
        internal void Activate(bool on)
        {
            foreach (Component c in m_components.ToArray())
            {
                if (on && !c.m_awoken) { c.m_awoken = true; c.Send("Awake"); }
                c.Send(on ? "OnEnable" : "OnDisable");
            }
            foreach (Transform child in transform.m_children.ToArray())
                if (child.gameObject.m_active) child.gameObject.Activate(on);
        }

        internal void RemoveComponent(Component c)
        {
            if (activeInHierarchy) c.Send("OnDisable");
            if (c.m_awoken) c.Send("OnDestroy");
            c.m_destroyed = true;
            m_components.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in m_components.ToArray())
                if (!(c is Transform)) RemoveComponent(c);
            transform.SetParent(null, false);
            transform.m_destroyed = true;
            m_destroyed = true;
            s_all.Remove(this);
        }

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)Copy();
            map[this] = copy;
            copy.m_components = new List<Component>();
            foreach (Component c in m_components)
            {
                var cc = (Component)c.Copy();
                cc.gameObject = copy;
                cc.m_awoken = false;
                map[c] = cc;
                copy.m_components.Add(cc);
            }
            copy.transform = (Transform)map[transform];
            copy.transform.m_parent = null;
            copy.transform.m_children = new List<Transform>();
            s_all.Add(copy);
            foreach (Transform child in transform.m_children)
                child.gameObject.CopyTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        /// <summary>
        /// Position and localPosition are separate stored values; in Unity, setting one moves the
        /// other through the parent's transform.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        /// <summary>
        /// worldPositionStays is ignored and no position is recomputed; when it is true, Unity
        /// adjusts the local position so that the world position holds.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
        }

        /// <summary>A child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                at = at.m_children.Find(c => c.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Max(0, Math.Min(index, m_parent.m_children.Count)), this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// The rect starts at 0,0 and ignores anchors and pivot; Unity's rect is offset by the
        /// pivot, so its x is -pivot.x times the width.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }
}
