// Stand-in for UnityEngine (Unity engine): the engine's player loop. The host calls Frame() to advance one frame.
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Simulates the engine's frame loop over static lists of game objects, behaviours, coroutines,
    /// Invoke timers and pending destroys. Frame() advances time and then runs queued Start calls,
    /// the fixed steps, Update, posted async continuations, coroutines, Invoke, LateUpdate, due
    /// destroys and end-of-frame coroutines. It then prunes destroyed and finished entries. Reset()
    /// destroys root objects and clears this state along with time, scene and application state.
    /// </summary>
    public static class PlayerLoopRunner
    {
        // Length of one frame in seconds (unscaled).
        public static float frameDeltaTime = 1f / 60f;
        // Set by Application.Quit(); the host stops running frames when it is true.
        public static bool quitRequested;

        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        internal static readonly List<Object> s_Assets = new List<Object>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double due)> s_DestroyQueue = new List<(Object, double)>();
        sealed class InvokeEntry { public MonoBehaviour owner; public string name; public double time; public float repeat; public bool cancelled; }
        static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        internal static long s_FixedStep;
        internal static bool s_InEndOfFrame;

        // Advances one frame: time, fixed steps, Start, Update, coroutines, Invoke, LateUpdate, destroys, end of frame.
        public static void Frame()
        {
            // As in Unity, awaited tasks continue on the main thread, inside the frame (after Update).
            if (SynchronizationContext.Current != s_MainThreadContext) SynchronizationContext.SetSynchronizationContext(s_MainThreadContext);
            SceneManager.ProcessPending();
            Time.BeginFrame(frameDeltaTime);
            RunStarts();
            while (Time.NextFixedStep())
            {
                s_FixedStep++;
                ForEachBehaviour(b => b.Msgs.FixedUpdate);
                RunStarts();
                foreach (var c in s_Coroutines.ToArray())
                    if (!c.m_Done && c.m_Wait == Coroutine.Wait.Fixed && c.m_Target <= s_FixedStep) c.Step();
                Time.EndFixedStep();
            }
            RunStarts();
            ForEachBehaviour(b => b.Msgs.Update);
            s_MainThreadContext.RunPending();
            ResumeCoroutines();
            RunInvokes();
            RunStarts();
            ForEachBehaviour(b => b.Msgs.LateUpdate);
            ProcessDestroys();
            s_InEndOfFrame = true;
            foreach (var c in s_Coroutines.ToArray())
                if (!c.m_Done && c.m_Wait == Coroutine.Wait.EndOfFrame && c.m_Target <= Time.frameCount) c.Step();
            s_InEndOfFrame = false;
            ProcessDestroys();
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_Coroutines.RemoveAll(c => c.m_Done);
            s_Invokes.RemoveAll(i => i.cancelled);
            s_Assets.RemoveAll(a => a.m_Destroyed);
            PlayerPrefs.Flush();
        }
        public static void RunFrames(int n) { for (int i = 0; i < n; i++) Frame(); }
        // Runs frames until cond() is true (checked before each frame); false if maxFrames passed first.
        public static bool RunUntil(Func<bool> cond, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (cond()) return true;
                Frame();
            }
            return cond();
        }
        // Destroys every object and clears the loop's static state (time, scenes, queues, events).
        static readonly MainThreadContext s_MainThreadContext = new MainThreadContext();

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)> m_Pending = new();
            public override void Post(SendOrPostCallback d, object state) => m_Pending.Enqueue((d, state));
            /// <summary>
            /// Unlike Unity, this runs the callback at once on whatever thread calls Send. Unity's
            /// context, when called off the main thread, queues the callback and blocks until the
            /// main thread has run it.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => d(state);
            internal void RunPending()
            {
                for (int n = m_Pending.Count; n > 0 && m_Pending.TryDequeue(out var p); n--)
                    try { p.Item1(p.Item2); } catch (Exception e) { Debug.LogException(e); }
            }
            internal void Clear() { while (m_Pending.TryDequeue(out _)) { } }
        }

        public static void Reset()
        {
            s_MainThreadContext.Clear();
            foreach (var go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent is null) DestroyNow(go);
            foreach (var a in s_Assets) a.m_Destroyed = true;
            s_GameObjects.Clear(); s_Behaviours.Clear(); s_StartQueue.Clear(); s_Assets.Clear();
            s_Coroutines.Clear(); s_DestroyQueue.Clear(); s_Invokes.Clear();
            s_FixedStep = 0; s_InEndOfFrame = false;
            frameDeltaTime = 1f / 60f;
            Time.ResetState();
            SceneManager.ResetState();
            Application.ResetState();
            PlayerPrefs.Flush();
            PlayerPrefs.Unload();
        }

        static void ForEachBehaviour(Func<MonoBehaviour, System.Reflection.MethodInfo> pick)
        {
            int n = s_Behaviours.Count;
            for (int i = 0; i < n && i < s_Behaviours.Count; i++)
            {
                var b = s_Behaviours[i];
                if (!b.m_Started || !b.m_EnableCalled || b.m_Destroyed) continue;
                var m = pick(b);
                if (m != null) Messages.Call(b, m);
            }
        }
        static void RunStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                var batch = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                foreach (var b in batch)
                {
                    b.m_StartQueued = false;
                    if (b.m_Destroyed || b.m_Started || !b.m_EnableCalled) continue;
                    b.m_Started = true;
                    Messages.Call(b, b.Msgs.Start);
                }
            }
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var c = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            c.m_Stack.Push(routine);
            s_Coroutines.Add(c);
            c.Step();
            return c;
        }
        static void ResumeCoroutines()
        {
            int frame = Time.frameCount;
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.m_Done || c.m_YieldFrame >= frame) continue;
                switch (c.m_Wait)
                {
                    case Coroutine.Wait.Frame: c.Step(); break;
                    case Coroutine.Wait.Seconds: if (Time.timeAsDouble >= c.m_ResumeTime) c.Step(); break;
                    case Coroutine.Wait.Routine: if (((Coroutine)c.m_WaitObj).m_Done) c.Step(); break;
                    case Coroutine.Wait.Async: if (((AsyncOperation)c.m_WaitObj).isDone) c.Step(); break;
                }
            }
        }
        internal static void OnCoroutineDone(Coroutine done)
        {
            foreach (var c in s_Coroutines.ToArray())
                if (!c.m_Done && c.m_Wait == Coroutine.Wait.Routine && ReferenceEquals(c.m_WaitObj, done) && c.m_YieldFrame < Time.frameCount) c.Step();
        }
        internal static void StopCoroutine(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (var c in s_Coroutines.ToArray())
                if (!c.m_Done && ReferenceEquals(c.m_Owner, owner) && match(c)) c.Finish();
        }
        internal static void StopCoroutines(MonoBehaviour owner) => StopCoroutine(owner, c => true);

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour owner, string name, float time, float repeat)
            => s_Invokes.Add(new InvokeEntry { owner = owner, name = name, time = Time.timeAsDouble + time, repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour owner, string name)
        {
            foreach (var i in s_Invokes) if (ReferenceEquals(i.owner, owner) && (name == null || i.name == name)) i.cancelled = true;
        }
        internal static bool IsInvoking(MonoBehaviour owner, string name)
            => s_Invokes.Any(i => !i.cancelled && ReferenceEquals(i.owner, owner) && (name == null || i.name == name));
        static void RunInvokes()
        {
            foreach (var i in s_Invokes.ToArray())
            {
                if (i.cancelled) continue;
                if (i.owner.m_Destroyed) { i.cancelled = true; continue; }
                if (Time.timeAsDouble < i.time) continue;
                if (i.repeat > 0f) i.time += i.repeat; else i.cancelled = true;
                var m = Messages.Find(i.owner.GetType(), i.name, 0);
                if (m == null) Debug.LogError("Trying to Invoke method: " + i.owner.GetType().Name + "." + i.name + " couldn't be called.");
                else Messages.Call(i.owner, m);
            }
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object obj, float t) => s_DestroyQueue.Add((obj, Time.timeAsDouble + Math.Max(0f, t)));
        static void ProcessDestroys()
        {
            while (true)
            {
                var due = s_DestroyQueue.Where(d => d.due <= Time.timeAsDouble).ToList();
                if (due.Count == 0) return;
                s_DestroyQueue.RemoveAll(d => d.due <= Time.timeAsDouble);
                foreach (var d in due) DestroyNow(d.obj);
            }
        }
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t: Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject '" + t.name + "' instead."); break;
                case Component c: DestroyComponent(c); break;
                default:
                    if (obj is ScriptableObject) { Messages.Call(obj, "OnDisable"); Messages.Call(obj, "OnDestroy"); }
                    obj.m_Destroyed = true;
                    break;
            }
        }
        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroying) return;
            bool wasActive = go.activeInHierarchy;
            go.m_Destroying = true;
            if (wasActive) go.PropagateActive();
            var all = go.SelfAndDescendants(true).ToList();
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_Destroyed)
                    {
                        StopCoroutines(mb);
                        CancelInvoke(mb, null);
                        if (mb.m_Awoken) Messages.Call(mb, mb.Msgs.OnDestroy);
                    }
            go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
            foreach (var g in all)
            {
                g.m_Destroyed = true;
                foreach (var c in g.m_Components) c.m_Destroyed = true;
            }
        }
        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                CancelInvoke(mb, null);
                if (mb.m_EnableCalled) { mb.m_EnableCalled = false; Messages.Call(mb, mb.Msgs.OnDisable); }
                if (mb.m_Awoken) Messages.Call(mb, mb.Msgs.OnDestroy);
            }
            c.m_GameObject?.m_Components.Remove(c);
            c.m_Destroyed = true;
        }

        // ---- Application.Quit ----
        internal static void SendApplicationQuit()
        {
            foreach (var b in s_Behaviours.ToArray())
                if (!b.m_Destroyed && b.Msgs.OnApplicationQuit != null) Messages.Call(b, b.Msgs.OnApplicationQuit);
        }

        // ---- root order ----
        static IEnumerable<GameObject> RootsOf(int scene) => s_GameObjects.Where(g => !g.m_Destroyed && g.m_Transform.m_Parent is null && g.m_SceneHandle == scene);
        internal static int RootIndex(Transform t) => RootsOf(t.m_GameObject.m_SceneHandle).ToList().IndexOf(t.m_GameObject);
        internal static void SetRootIndex(Transform t, int index)
        {
            var go = t.m_GameObject;
            var roots = RootsOf(go.m_SceneHandle).Where(g => g != go).ToList();
            s_GameObjects.Remove(go);
            if (index >= roots.Count) s_GameObjects.Add(go);
            else s_GameObjects.Insert(s_GameObjects.IndexOf(roots[Math.Max(0, index)]), go);
        }
        internal static GameObject[] RootObjects(int scene) => RootsOf(scene).ToArray();
    }
}
