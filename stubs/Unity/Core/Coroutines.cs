// Stand-in for Unity: coroutines and what they wait on (a frame, the end of the frame, another
// coroutine, an AsyncOperation, a nested routine). The player steps them each frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Progress of work that finishes over frames (a scene load, a web request).</summary>
    public class AsyncOperation : YieldInstruction
    {
        internal bool m_IsDone;
        internal float m_Progress;
        Action<AsyncOperation> m_Completed;

        public bool isDone { get { return m_IsDone; } }
        public float progress { get { return m_Progress; } }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone) value(this);
                else m_Completed += value;
            }
            remove { m_Completed -= value; }
        }

        /// <summary>Marks the work done and raises <see cref="completed"/>.</summary>
        internal void Complete()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            m_Progress = 1f;
            Action<AsyncOperation> done = m_Completed;
            m_Completed = null;
            if (done != null)
            {
                try { done(this); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>A running coroutine: a stack of iterators (nested routines run inside it).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum WaitKind { NextFrame, EndOfFrame, Other }

        internal readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal WaitKind m_Wait;
        internal int m_YieldFrame;
        internal object m_WaitOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            if (m_Done) return;
            m_Done = true;
            m_Owner.m_Coroutines.Remove(this);
        }

        /// <summary>Whether the thing it waits on lets it run in this phase.</summary>
        internal bool Ready(WaitKind phase)
        {
            if (m_Done) return false;
            switch (m_Wait)
            {
                case WaitKind.NextFrame:
                    return phase == WaitKind.NextFrame && m_YieldFrame < Time.frameCount;
                case WaitKind.EndOfFrame:
                    return phase == WaitKind.EndOfFrame;
                default:
                    if (phase != WaitKind.NextFrame) return false;
                    if (m_WaitOn is Coroutine c) return c.m_Done;
                    if (m_WaitOn is AsyncOperation op) return op.isDone;
                    return true;
            }
        }

        internal void Resume()
        {
            while (!m_Done)
            {
                if (!Object.IsAlive(m_Owner) || !m_Owner.gameObject.activeInHierarchy)
                {
                    Stop();
                    return;
                }
                IEnumerator top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (m_Done) return;
                if (!more)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object y = top.Current;
                m_YieldFrame = Time.frameCount;
                m_WaitOn = null;
                if (y == null) { m_Wait = WaitKind.NextFrame; return; }
                if (y is WaitForEndOfFrame) { m_Wait = WaitKind.EndOfFrame; return; }
                if (y is Coroutine co)
                {
                    if (co.m_Done) continue;
                    m_Wait = WaitKind.Other;
                    m_WaitOn = co;
                    return;
                }
                if (y is AsyncOperation op)
                {
                    if (op.isDone) continue;
                    m_Wait = WaitKind.Other;
                    m_WaitOn = op;
                    return;
                }
                if (y is IEnumerator nested)
                {
                    m_Stack.Push(nested);
                    continue;
                }
                m_Wait = WaitKind.NextFrame;
                return;
            }
        }
    }
}
