// Stand-in for Unity: UnityEngine.Component and Behaviour, the parts a GameObject holds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return (object)m_GameObject == null ? null : m_GameObject.m_Transform; } }

        public override string name
        {
            get { return (object)m_GameObject == null ? "" : m_GameObject.name; }
            set { if ((object)m_GameObject != null) m_GameObject.name = value; }
        }

        public string tag
        {
            get { return m_GameObject.tag; }
            set { m_GameObject.tag = value; }
        }

        public bool CompareTag(string tag) { return m_GameObject.CompareTag(tag); }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { m_GameObject.GetComponents(results); }
        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_GameObject.GetComponentsInChildren(includeInactive, results); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_GameObject.GetComponentInParent<T>(includeInactive); }

        internal override void DestroyNow() { World.DestroyComponent(this); }

        // Hooks for the engine's own components.
        /// <summary>Runs once the component sits on its GameObject, before Awake.</summary>
        internal virtual void OnAttached() { }
        /// <summary>Runs when the component or its GameObject is destroyed.</summary>
        internal virtual void OnRemoved() { }
        /// <summary>Runs when its GameObject becomes active or inactive in the hierarchy.</summary>
        internal virtual void OnHierarchyActiveChanged(bool active) { }
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!m_Destroyed && (object)m_GameObject != null) OnEnabledChanged();
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_Enabled && !m_Destroyed && (object)m_GameObject != null && m_GameObject.activeInHierarchy; }
        }

        /// <summary>Runs after <see cref="enabled"/> changes on a live component.</summary>
        internal virtual void OnEnabledChanged() { }
    }
}
