// Stand-in for UnityEngine (Unity engine): coroutines, yield instructions, AsyncOperation, and message lookup by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal enum Wait { Frame, Seconds, Fixed, EndOfFrame, Routine, Async }
        internal Wait m_Wait;
        internal object m_WaitObj;
        internal double m_ResumeTime;
        internal int m_YieldFrame;
        internal long m_Target;
        internal Coroutine() { }

        // Runs the routine up to its next yield. A yielded instruction (WaitUntil...) is checked from the next frame on.
        internal void Step()
        {
            while (!m_Done && m_Stack.Count > 0)
            {
                if (m_Owner.m_Destroyed || !m_Owner.m_GameObject.activeInHierarchy) { Finish(); return; }
                var top = m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, m_Owner); Finish(); return; }
                if (m_Done) return;
                if (!moved) { m_Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { m_Stack.Push(nested); if (!(y is CustomYieldInstruction)) continue; y = null; }
                SetWait(y);
                return;
            }
            Finish();
        }
        void SetWait(object y)
        {
            m_WaitObj = y;
            m_YieldFrame = Time.frameCount;
            switch (y)
            {
                case WaitForSeconds w: m_Wait = Wait.Seconds; m_ResumeTime = Time.timeAsDouble + w.m_Seconds; break;
                case WaitForFixedUpdate _: m_Wait = Wait.Fixed; m_Target = PlayerLoopRunner.s_FixedStep + (Time.inFixedTimeStep ? 0 : 1); break;
                case WaitForEndOfFrame _: m_Wait = Wait.EndOfFrame; m_Target = Time.frameCount + (PlayerLoopRunner.s_InEndOfFrame ? 1 : 0); break;
                case Coroutine _: m_Wait = Wait.Routine; break;
                case AsyncOperation _: m_Wait = Wait.Async; break;
                default: m_Wait = Wait.Frame; break;
            }
        }
        internal void Finish()
        {
            if (m_Done) return;
            m_Done = true;
            m_Stack.Clear();
            PlayerLoopRunner.OnCoroutineDone(this);
        }
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_WaitUntil = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0) m_WaitUntil = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < m_WaitUntil;
                if (!wait) m_WaitUntil = -1;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1; }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_Done;
        internal Action m_OnDone;
        public bool isDone => m_Done;
        /// <summary>
        /// progress here is only ever 0, 0.9 or 1, set by isDone and allowSceneActivation alone: 0
        /// while waiting with activation allowed, 0.9 while waiting with it held back. Unity
        /// instead reports the real loading progress as it advances.
        /// </summary>
        public float progress => m_Done ? 1f : allowSceneActivation ? 0f : 0.9f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (m_Done) value(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }
        Action<AsyncOperation> m_Completed;
        internal void Complete()
        {
            if (m_Done) return;
            m_Done = true;
            m_OnDone?.Invoke();
            try { m_Completed?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    // Finds and calls Unity's messages (Awake, Start, Update...) by name, at any access level, through the class hierarchy.
    internal static class Messages
    {
        internal sealed class Set
        {
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit;
        }
        static readonly Dictionary<Type, Set> s_Sets = new Dictionary<Type, Set>();
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Set For(Type t)
        {
            if (s_Sets.TryGetValue(t, out var s)) return s;
            s = new Set
            {
                Awake = Find(t, "Awake", 0), OnEnable = Find(t, "OnEnable", 0), Start = Find(t, "Start", 0),
                Update = Find(t, "Update", 0), FixedUpdate = Find(t, "FixedUpdate", 0), LateUpdate = Find(t, "LateUpdate", 0),
                OnDisable = Find(t, "OnDisable", 0), OnDestroy = Find(t, "OnDestroy", 0), OnApplicationQuit = Find(t, "OnApplicationQuit", 0),
            };
            s_Sets[t] = s;
            return s;
        }
        internal static MethodInfo Find(Type t, string name, int paramCount)
        {
            var key = (t, name, paramCount);
            if (s_Methods.TryGetValue(key, out var m)) return m;
            for (Type c = t; c != null && c != typeof(Object); c = c.BaseType)
            {
                foreach (var mi in c.GetMethods(Flags))
                    if (mi.Name == name && !mi.IsGenericMethodDefinition && mi.GetParameters().Length == paramCount) { m = mi; break; }
                if (m != null) break;
            }
            s_Methods[key] = m;
            return m;
        }
        internal static void Call(object target, string name) => Call(target, target == null ? null : Find(target.GetType(), name, 0));
        internal static void Call(object target, MethodInfo m, object[] args = null)
        {
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
                if (r is IEnumerator e && target is MonoBehaviour mb && mb.m_GameObject is not null && mb.m_GameObject.activeInHierarchy)
                    PlayerLoopRunner.StartCoroutine(mb, e, m.Name);
            }
            catch (Exception ex) { Debug.LogException(ex, target as Object); }
        }
        internal static bool Send(MonoBehaviour mb, string name, object value)
        {
            var m = value != null ? Find(mb.GetType(), name, 1) ?? Find(mb.GetType(), name, 0) : Find(mb.GetType(), name, 0) ?? Find(mb.GetType(), name, 1);
            if (m == null) return false;
            Call(mb, m, m.GetParameters().Length == 1 ? new[] { value } : null);
            return true;
        }
    }
}
