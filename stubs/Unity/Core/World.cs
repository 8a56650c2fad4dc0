// Stand-in for Unity: the engine's registry of live objects, the message sender and the
// end-of-frame destroyer that the player loop drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The messages a MonoBehaviour type answers, found once per type.</summary>
    internal sealed class MessageTable
    {
        static readonly Dictionary<Type, MessageTable> s_Tables = new Dictionary<Type, MessageTable>();

        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy,
            OnApplicationQuit, OnGUI;
        public int Order;

        public static MessageTable For(Type type)
        {
            lock (s_Tables)
            {
                if (s_Tables.TryGetValue(type, out MessageTable table)) return table;
                table = new MessageTable
                {
                    Awake = Find(type, "Awake"),
                    OnEnable = Find(type, "OnEnable"),
                    Start = Find(type, "Start"),
                    Update = Find(type, "Update"),
                    LateUpdate = Find(type, "LateUpdate"),
                    FixedUpdate = Find(type, "FixedUpdate"),
                    OnDisable = Find(type, "OnDisable"),
                    OnDestroy = Find(type, "OnDestroy"),
                    OnApplicationQuit = Find(type, "OnApplicationQuit"),
                    OnGUI = Find(type, "OnGUI"),
                };
                // Only the DefaultExecutionOrder attribute sets the order here; orders set in
                // Unity's Script Execution Order project settings are not read.
                var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                table.Order = order != null ? order.order : 0;
                s_Tables[type] = table;
                return table;
            }
        }

        // The most derived declaration, private ones of base classes included, as Unity finds them.
        static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null && !m.IsGenericMethodDefinition) return m;
            }
            return null;
        }
    }

    internal static class World
    {
        struct PendingDestroy
        {
            public Object Target;
            public double At;
        }

        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<PendingDestroy> s_Destroys = new List<PendingDestroy>();

        internal static void Register(GameObject go) { s_Objects.Add(go); }

        /// <summary>Every live GameObject in creation order (objects made meanwhile are seen too).</summary>
        internal static IEnumerable<GameObject> LiveObjects()
        {
            for (int i = 0; i < s_Objects.Count; i++)
            {
                GameObject go = s_Objects[i];
                if (!go.m_Destroyed) yield return go;
            }
        }

        internal static IEnumerable<T> Query<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in LiveObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T self) yield return self;
                List<Component> parts = go.m_Components;
                for (int i = 0; i < parts.Count; i++)
                    if (parts[i] is T found && !parts[i].m_Destroyed) yield return found;
            }
        }

        // ── Messages ───────────────────────────────────────────────────────────

        internal static object Send(MonoBehaviour mb, MethodInfo method, params object[] args)
        {
            if (method == null) return null;
            try
            {
                object result = method.Invoke(mb, args.Length == 0 ? null : args);
                if (result is IEnumerator routine && Object.IsAlive(mb) && mb.gameObject.activeInHierarchy)
                    mb.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, mb);
            }
            catch (Exception e)
            {
                Debug.LogException(e, mb);
            }
            return null;
        }

        static void Call(Action action, MonoBehaviour mb)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e, mb); }
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                MessageTable table = MessageTable.For(mb.GetType());
                mb.m_Messages = table;
                if (table.Update != null) mb.m_Update = (Action)table.Update.CreateDelegate(typeof(Action), mb);
                if (table.LateUpdate != null) mb.m_LateUpdate = (Action)table.LateUpdate.CreateDelegate(typeof(Action), mb);
                if (table.FixedUpdate != null) mb.m_FixedUpdate = (Action)table.FixedUpdate.CreateDelegate(typeof(Action), mb);
                int at = s_Behaviours.Count;
                while (at > 0 && s_Behaviours[at - 1].m_Messages.Order > table.Order) at--;
                s_Behaviours.Insert(at, mb);
            }
            c.OnAttached();
            if (c is MonoBehaviour added && c.m_GameObject.activeInHierarchy) Activate(added);
        }

        static void Activate(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Send(mb, mb.m_Messages.Awake);
                if (mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) return;
            }
            if (mb.m_Enabled && !mb.m_EnableCalled) CallOnEnable(mb);
        }

        internal static void CallOnEnable(MonoBehaviour mb)
        {
            mb.m_EnableCalled = true;
            Send(mb, mb.m_Messages.OnEnable);
            if (!mb.m_Started && !mb.m_StartQueued)
            {
                mb.m_StartQueued = true;
                s_StartQueue.Add(mb);
            }
        }

        internal static void CallOnDisable(MonoBehaviour mb)
        {
            mb.m_EnableCalled = false;
            Send(mb, mb.m_Messages.OnDisable);
        }

        /// <summary>A GameObject's active-in-hierarchy state flipped: tell its subtree.</summary>
        internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
        {
            var subtree = new List<GameObject>();
            CollectActiveSelf(go, subtree);
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    c.OnHierarchyActiveChanged(nowActive);
                    if (!(c is MonoBehaviour mb)) continue;
                    if (nowActive)
                    {
                        if (!g.activeInHierarchy) break;
                        Activate(mb);
                    }
                    else
                    {
                        if (mb.m_EnableCalled) CallOnDisable(mb);
                        mb.StopAllCoroutines();
                    }
                }
            }
        }

        static void CollectActiveSelf(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.m_Transform.m_Children)
                if (child.m_GameObject.activeSelf) CollectActiveSelf(child.m_GameObject, into);
        }

        internal static void RunStarts()
        {
            for (int i = 0; i < s_StartQueue.Count; i++)
            {
                MonoBehaviour mb = s_StartQueue[i];
                if (mb.m_Destroyed || mb.m_Started) { mb.m_StartQueued = false; continue; }
                if (!mb.m_EnableCalled) { mb.m_StartQueued = false; continue; }
                mb.m_Started = true;
                mb.m_StartQueued = false;
                Send(mb, mb.m_Messages.Start);
            }
            s_StartQueue.Clear();
        }

        static bool Runs(MonoBehaviour mb) { return mb.m_EnableCalled && mb.m_Started && !mb.m_Destroyed; }

        internal static void RunFixedUpdate()
        {
            MonoBehaviour[] all = s_Behaviours.ToArray();
            foreach (MonoBehaviour mb in all)
                if (mb.m_FixedUpdate != null && Runs(mb)) Call(mb.m_FixedUpdate, mb);
        }

        internal static void RunUpdate()
        {
            MonoBehaviour[] all = s_Behaviours.ToArray();
            foreach (MonoBehaviour mb in all)
                if (mb.m_Update != null && Runs(mb)) Call(mb.m_Update, mb);
        }

        internal static void RunLateUpdate()
        {
            MonoBehaviour[] all = s_Behaviours.ToArray();
            foreach (MonoBehaviour mb in all)
                if (mb.m_LateUpdate != null && Runs(mb)) Call(mb.m_LateUpdate, mb);
        }

        // The frame's GUI event to every running OnGUI; Event.current is set only meanwhile.
        internal static void RunOnGUI(Event e)
        {
            // Unity calls OnGUI several times a frame, once for each GUI event such as layout and
            // repaint; here each running behaviour gets only the one event passed in.
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Messages.OnGUI == null || !Runs(mb)) continue;
                GUI.BeginOnGUI();
                Event.current = e;
                Send(mb, mb.m_Messages.OnGUI);
            }
            Event.current = null;
        }

        internal static void SendToAll(Func<MessageTable, MethodInfo> pick, params object[] args)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Destroyed || !mb.m_Awoken) continue;
                MethodInfo m = pick(mb.m_Messages);
                if (m != null) Send(mb, m, args);
            }
        }

        // ── Coroutines ─────────────────────────────────────────────────────────

        internal static void AddCoroutine(Coroutine co) { s_Coroutines.Add(co); }

        internal static void StepCoroutines(Coroutine.WaitKind phase)
        {
            Coroutine[] all = s_Coroutines.ToArray();
            foreach (Coroutine co in all)
                if (co.Ready(phase)) co.Resume();
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // ── Destroying ─────────────────────────────────────────────────────────

        internal static void QueueDestroy(Object obj, float delay)
        {
            s_Destroys.Add(new PendingDestroy { Target = obj, At = Time.timeAsDouble + Math.Max(0f, delay) });
        }

        /// <summary>End of frame: destroy what is due, then drop the dead from the lists.</summary>
        internal static void FlushDestroys()
        {
            if (s_Destroys.Count > 0)
            {
                double now = Time.timeAsDouble;
                PendingDestroy[] due = s_Destroys.ToArray();
                s_Destroys.Clear();
                foreach (PendingDestroy d in due)
                {
                    if (d.At <= now) { if (Object.IsAlive(d.Target)) DestroyObject(d.Target); }
                    else s_Destroys.Add(d);
                }
            }
            s_Objects.RemoveAll(g => g.m_Destroyed);
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
        }

        internal static void DestroyObject(Object obj) { obj.DestroyNow(); }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed || go.m_Dying) return;
            var subtree = new List<GameObject>();
            CollectAll(go, subtree);
            foreach (GameObject g in subtree) g.m_Dying = true;
            foreach (GameObject g in subtree)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_EnableCalled) CallOnDisable(mb);
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb)
                    {
                        mb.StopAllCoroutines();
                        if (mb.m_Awoken) Send(mb, mb.m_Messages.OnDestroy);
                    }
                    if (!c.m_Destroyed)
                    {
                        c.OnRemoved();
                        c.m_Destroyed = true;
                    }
                }
                g.m_Destroyed = true;
            }
            Transform parent = go.m_Transform.m_Parent;
            if (parent != null && !parent.m_GameObject.m_Dying) parent.m_Children.Remove(go.m_Transform);
        }

        static void CollectAll(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) CollectAll(child.m_GameObject, into);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed || c.m_Dying) return;
            if (c is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + c.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                return;
            }
            c.m_Dying = true;
            if (c is MonoBehaviour mb)
            {
                if (mb.m_EnableCalled) CallOnDisable(mb);
                mb.StopAllCoroutines();
                if (mb.m_Awoken) Send(mb, mb.m_Messages.OnDestroy);
            }
            c.OnRemoved();
            c.m_Destroyed = true;
            c.m_GameObject.m_Components.Remove(c);
        }

        /// <summary>Destroys every object (the player's shutdown) and forgets the frame's work.</summary>
        internal static void Clear()
        {
            foreach (GameObject go in s_Objects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null) DestroyGameObject(go);
            s_Objects.Clear();
            s_Behaviours.Clear();
            s_StartQueue.Clear();
            s_Coroutines.Clear();
            s_Destroys.Clear();
        }
    }
}
