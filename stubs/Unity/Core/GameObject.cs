// Stand-in for Unity: UnityEngine.GameObject, a named holder of components with a Transform,
// active state, layer and tag; it belongs to the scene of its root (the root's m_Scene).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal SceneData m_Scene;
        bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            m_Scene = SceneManager.ActiveSceneData;
            World.Register(this);
            if (components != null)
                foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// The stub accepts any int, unlike Unity, where setting a layer outside 0 to 31 logs an
        /// error and leaves the layer as it was.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// The stub accepts any string, unlike Unity, where setting a tag that is not defined in
        /// the tag manager throws.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) { return this.tag == tag; }

        // ── Active state ───────────────────────────────────────────────────────

        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now) World.HierarchyActiveChanged(this, now);
        }

        // ── Components ─────────────────────────────────────────────────────────

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
                return ReplaceTransform(componentType);
            }
            // Unity refuses a second component under the class that carries the attribute (one Graphic per object).
            Type single = null;
            for (Type t = componentType; t != null; t = t.BaseType)
                if (t.IsDefined(typeof(DisallowMultipleComponent), false)) single = t;
            if (single != null && GetComponent(single) != null)
            {
                Debug.LogWarning("The component " + componentType.Name + " can't be added because " + name + " already contains a " + single.Name + ".");
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            World.ComponentAdded(c);
            return c;
        }

        // Unity swaps the Transform for a RectTransform (or back) in place: the new one
        // takes over the old one's values, parent, children and sibling slot.
        Transform ReplaceTransform(Type transformType)
        {
            Transform old = m_Transform;
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.m_GameObject = this;
            t.TakeOver(old);
            m_Components[0] = t;
            m_Transform = t;
            old.m_Destroyed = true;
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T found && !c.m_Destroyed) return found;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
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
            foreach (Component c in m_Components)
                if (c is T found && !c.m_Destroyed) results.Add(found);
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T here = GetComponent<T>();
            if (here != null) return here;
            foreach (Transform child in m_Transform.m_Children)
            {
                if (!includeInactive && !child.m_GameObject.m_ActiveSelf) continue;
                T found = child.m_GameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            if (!includeInactive && !activeInHierarchy) return;
            CollectInChildren(includeInactive, results);
        }

        void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            foreach (Component c in m_Components)
                if (c is T found && !c.m_Destroyed) results.Add(found);
            foreach (Transform child in m_Transform.m_Children)
                if (includeInactive || child.m_GameObject.m_ActiveSelf)
                    child.m_GameObject.CollectInChildren(includeInactive, results);
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal override void DestroyNow() { World.DestroyGameObject(this); }
    }
}
