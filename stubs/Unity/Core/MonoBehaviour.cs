// Stand-in for Unity: UnityEngine.MonoBehaviour. The player sends the messages by reflection
// (Awake and OnEnable when added to an active object, Start before the first Update, Update,
// LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit) and steps its coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_EnableCalled;
        internal bool m_Started;
        internal bool m_StartQueued;
        internal MessageTable m_Messages;
        internal Action m_Update, m_LateUpdate, m_FixedUpdate;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || (object)m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            World.AddCoroutine(co);
            co.Resume();
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines.ToArray()) co.Stop();
        }

        internal override void OnEnabledChanged()
        {
            if (m_Enabled)
            {
                if (m_Awoken && !m_EnableCalled && m_GameObject.activeInHierarchy) World.CallOnEnable(this);
            }
            else if (m_EnableCalled)
            {
                World.CallOnDisable(this);
            }
        }
    }
}
