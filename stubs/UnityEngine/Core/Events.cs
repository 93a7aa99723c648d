// Stand-in for UnityEngine.Events (Unity engine): UnityEvent and UnityAction. Besides runtime listeners an event holds
// the calls set in the editor (persistent, see UnityEditor.Events.UnityEventTools), which run first and which
// Object.Instantiate copies, pointed at the copy of their target.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal sealed class PersistentCall { public Object target; public MethodInfo method; public object[] args; }
        internal readonly List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        internal readonly List<Delegate> m_Calls = new List<Delegate>();
        public void RemoveAllListeners() => m_Calls.Clear();
        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        // args: the call's fixed arguments, or null to pass on the event's own
        internal void AddPersistentListener(Delegate call, object[] args) => m_PersistentCalls.Add(new PersistentCall { target = (Object)call.Target, method = call.Method, args = args });
        protected void Add(Delegate d) { if (d != null) m_Calls.Add(d); }
        /// <summary>
        /// Only the last matching entry is removed, so a listener added twice still runs once.
        /// Unity's RemoveListener removes every runtime listener with the same target and method.
        /// </summary>
        protected void Remove(Delegate d) { int i = m_Calls.LastIndexOf(d); if (i >= 0) m_Calls.RemoveAt(i); }
        protected void Call(Action<Delegate> invoke, params object[] args)
        {
            foreach (var p in m_PersistentCalls.ToArray())
            {
                if (p.target == null) continue; // a destroyed target is skipped
                try { p.method.Invoke(p.target, p.args ?? args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            foreach (var d in m_Calls.ToArray())
            {
                try { invoke(d); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() => Call(d => ((UnityAction)d)());
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) => Call(d => ((UnityAction<T0>)d)(arg0), arg0);
    }
    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) => Call(d => ((UnityAction<T0, T1>)d)(arg0, arg1), arg0, arg1);
    }
    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => Call(d => ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2), arg0, arg1, arg2);
    }
}
