// Stand-in for Unity: UnityEngine.Object, the base of every engine object. A destroyed
// object compares equal to null, as in Unity; Destroy takes effect at the end of the frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        static int s_NextInstanceId;

        readonly int m_InstanceId = System.Threading.Interlocked.Increment(ref s_NextInstanceId);
        string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_Dying;

        public virtual string name
        {
            get { return m_Name; }
            set { m_Name = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        public EntityId GetEntityId() { return new EntityId(m_InstanceId); }

        public override int GetHashCode() { return m_InstanceId; }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal static bool IsAlive(Object o) { return (object)o != null && !o.m_Destroyed; }

        public static implicit operator bool(Object exists) { return IsAlive(exists); }

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = IsAlive(x), yAlive = IsAlive(y);
            if (!xAlive && !yAlive) return true;
            if (!xAlive || !yAlive) return false;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        /// <summary>Marks the object destroyed; engine objects with parts override this.</summary>
        internal virtual void DestroyNow() { m_Destroyed = true; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            World.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }

        /// <summary>
        /// allowDestroyingAssets is ignored here. In Unity, destroying an asset while it is false
        /// is refused with an error.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            World.DestroyObject(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if ((object)go == null && target is Component c) go = c.gameObject;
            if (!IsAlive(go)) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_Scene = SceneManagement.SceneManager.DontDestroyOnLoadScene;
        }

        // ── Queries over the live objects ──────────────────────────────────────

        public static T FindObjectOfType<T>() where T : Object { return FindFirst<T>(false); }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { return FindFirst<T>(includeInactive); }
        public static T FindFirstObjectByType<T>() where T : Object { return FindFirst<T>(false); }
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return FindFirst<T>(findObjectsInactive == FindObjectsInactive.Include);
        }
        public static T FindAnyObjectByType<T>() where T : Object { return FindFirst<T>(false); }
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return FindFirst<T>(findObjectsInactive == FindObjectsInactive.Include);
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindAll<T>(false); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return FindAll<T>(includeInactive); }
        public static T[] FindObjectsByType<T>() where T : Object { return FindAll<T>(false); }
        /// <summary>
        /// sortMode is ignored, so results come back in World.Query order. In Unity,
        /// FindObjectsSortMode.InstanceID returns them sorted by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return FindAll<T>(false); }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
        }
        /// <summary>
        /// sortMode is ignored here too; only the inactive choice has any effect.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
        }

        static T FindFirst<T>(bool includeInactive) where T : Object
        {
            foreach (T found in World.Query<T>(includeInactive)) return found;
            return null;
        }

        static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            return new List<T>(World.Query<T>(includeInactive)).ToArray();
        }
    }

    /// <summary>The identity of an engine object; the default value names none.</summary>
    public readonly struct EntityId : IEquatable<EntityId>
    {
        readonly int m_Value;

        internal EntityId(int value) { m_Value = value; }

        public static bool operator ==(EntityId a, EntityId b) { return a.m_Value == b.m_Value; }
        public static bool operator !=(EntityId a, EntityId b) { return a.m_Value != b.m_Value; }
        public bool Equals(EntityId other) { return m_Value == other.m_Value; }
        public override bool Equals(object obj) { return obj is EntityId e && e.m_Value == m_Value; }
        public override int GetHashCode() { return m_Value; }
        public override string ToString() { return m_Value.ToString(); }
    }
}
