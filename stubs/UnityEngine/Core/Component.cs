// Stand-in for UnityEngine (Unity engine): Component, Behaviour and MonoBehaviour (lifecycle, coroutines, Invoke).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_GameObject.GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_GameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => m_GameObject.GetComponentInParent(type, false);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);
        public void SendMessage(string methodName, SendMessageOptions options) => m_GameObject.SendMessage(methodName, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_GameObject.BroadcastMessage(methodName, parameter, options);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (!m_Destroyed && m_GameObject is not null) RefreshActive(); }
        }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject is not null && m_GameObject.activeInHierarchy;
        // Brings the lifecycle calls up to date with the current enabled/active state.
        internal virtual void RefreshActive() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_EnableCalled, m_Started, m_StartQueued;
        internal Messages.Set m_Msgs;
        internal Messages.Set Msgs => m_Msgs ??= Messages.For(GetType());

        internal override void RefreshActive()
        {
            if (m_Destroyed || m_GameObject is null) return;
            bool goActive = m_GameObject.activeInHierarchy;
            if (goActive && !m_Awoken)
            {
                m_Awoken = true;
                Messages.Call(this, Msgs.Awake);
                if (m_Destroyed) return;
                goActive = m_GameObject.activeInHierarchy;
            }
            bool want = goActive && m_Enabled;
            if (want && !m_EnableCalled)
            {
                m_EnableCalled = true;
                if (!m_Started && !m_StartQueued) { m_StartQueued = true; PlayerLoopRunner.s_StartQueue.Add(this); }
                Messages.Call(this, Msgs.OnEnable);
            }
            else if (!want && m_EnableCalled)
            {
                m_EnableCalled = false;
                Messages.Call(this, Msgs.OnDisable);
            }
        }

        public bool useGUILayout { get; set; } = true;
        public static void print(object message) => Debug.Log(message);

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject is null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return PlayerLoopRunner.StartCoroutine(this, routine, null);
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Messages.Find(GetType(), methodName, value == null ? 0 : 1);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            var e = (IEnumerator)m.Invoke(this, value == null ? null : new[] { value });
            if (m_GameObject is null || !m_GameObject.activeInHierarchy) return StartCoroutine(e);
            return PlayerLoopRunner.StartCoroutine(this, e, methodName);
        }
        public void StopCoroutine(IEnumerator routine) => PlayerLoopRunner.StopCoroutine(this, c => c.m_Root == routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) PlayerLoopRunner.StopCoroutine(this, c => c == routine); }
        public void StopCoroutine(string methodName) => PlayerLoopRunner.StopCoroutine(this, c => c.m_MethodName == methodName);
        public void StopAllCoroutines() => PlayerLoopRunner.StopCoroutines(this);

        // ---- Invoke ----
        public void Invoke(string methodName, float time) => PlayerLoopRunner.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 0.00001f && repeatRate != 0f) throw new UnityException("Invoke repeat rate has to be larger than 0.00001F");
            PlayerLoopRunner.AddInvoke(this, methodName, time, repeatRate);
        }
        public void CancelInvoke() => PlayerLoopRunner.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => PlayerLoopRunner.CancelInvoke(this, methodName);
        public bool IsInvoking() => PlayerLoopRunner.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => PlayerLoopRunner.IsInvoking(this, methodName);
    }
}
