// Stand-in for UnityEngine.SceneManagement (Unity engine): scenes are not written; loading one raises its events and
// destroys the root objects of the scenes it replaces, keeping DontDestroyOnLoad objects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scenes are kept as records in static state, and a Scene value looks its record up by handle
    /// on each access. When a record is removed, Scenes that point to it turn invalid. Each load
    /// waits in a queue until ProcessPending runs it. ResetState restores a single Main scene at
    /// build index 0.
    /// </summary>
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal int handle => m_Handle;
        SceneManager.Info info => SceneManager.GetInfo(m_Handle);
        public string name => info?.name;
        /// <summary>
        /// The path is built from the name under a fixed Assets/Scenes folder, unlike Unity, which
        /// gives the scene asset's real path wherever it is saved.
        /// </summary>
        public string path => info == null ? null : "Assets/Scenes/" + info.name + ".unity";
        public int buildIndex => info?.buildIndex ?? -1;
        public bool isLoaded => info != null && info.loaded;
        public int rootCount => PlayerLoopRunner.RootObjects(m_Handle).Length;
        public bool IsValid() => info != null;
        public GameObject[] GetRootGameObjects() => PlayerLoopRunner.RootObjects(m_Handle);
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class Info { public int handle; public string name; public int buildIndex; public bool loaded; }
        internal const int DontDestroyOnLoadHandle = -1;
        static readonly List<Info> s_Scenes = new List<Info>();
        static readonly List<(Info info, LoadSceneMode mode, AsyncOperation op)> s_Pending = new List<(Info, LoadSceneMode, AsyncOperation)>();
        static int s_NextHandle = 1, s_Active;
        // Scene names by build index; a name loaded before without an index gets the next one.
        static readonly List<string> s_BuildNames = new List<string>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager() { ResetState(); }
        internal static int ActiveHandle => s_Active;
        internal static Info GetInfo(int handle)
        {
            if (handle == DontDestroyOnLoadHandle) return new Info { handle = handle, name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };
            return s_Scenes.FirstOrDefault(s => s.handle == handle);
        }
        internal static void ResetState()
        {
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
            s_Scenes.Clear(); s_Pending.Clear(); s_BuildNames.Clear();
            var first = new Info { handle = s_NextHandle++, name = "Main", buildIndex = 0, loaded = true };
            s_BuildNames.Add(first.name);
            s_Scenes.Add(first);
            s_Active = first.handle;
        }

        public static int sceneCount => s_Scenes.Count(s => s.loaded);
        public static int sceneCountInBuildSettings => s_BuildNames.Count;
        public static Scene GetActiveScene() => new Scene(s_Active);
        public static bool SetActiveScene(Scene scene)
        {
            var info = GetInfo(scene.handle);
            if (info == null || !info.loaded || scene.handle == DontDestroyOnLoadHandle) return false;
            var old = GetActiveScene();
            s_Active = scene.handle;
            if (old != scene) activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(s_Scenes.Where(s => s.loaded).ElementAt(index).handle);
        public static Scene GetSceneByName(string name) => new Scene(s_Scenes.FirstOrDefault(s => s.loaded && s.name == name)?.handle ?? 0);
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(s_Scenes.FirstOrDefault(s => s.loaded && s.buildIndex == buildIndex)?.handle ?? 0);

        static Info NewScene(string name, int index)
        {
            // Any name or index loads here. A new name is added to the build list with the next
            // index, and an out-of-range index gets the name Scene plus that index. Unity instead
            // logs an error and loads nothing for a scene that is not in the build settings.
            if (name == null) name = index >= 0 && index < s_BuildNames.Count ? s_BuildNames[index] : "Scene" + index;
            if (index < 0) { index = s_BuildNames.IndexOf(name); if (index < 0) { s_BuildNames.Add(name); index = s_BuildNames.Count - 1; } }
            return new Info { handle = s_NextHandle++, name = name, buildIndex = index };
        }
        // Like Unity, the load happens at the start of the next frame.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => s_Pending.Add((NewScene(sceneName, -1), mode, null));
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => s_Pending.Add((NewScene(null, sceneBuildIndex), mode, null));
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { var op = new AsyncOperation(); s_Pending.Add((NewScene(sceneName, -1), mode, op)); return op; }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) { var op = new AsyncOperation(); s_Pending.Add((NewScene(null, sceneBuildIndex), mode, op)); return op; }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        /// <summary>
        /// The scene is unloaded and the operation completed before this returns, unlike Unity,
        /// where the unload finishes over later frames.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var info = GetInfo(scene.handle);
            if (info == null || !info.loaded || sceneCount <= 1) return null;
            var op = new AsyncOperation();
            Unload(info);
            if (s_Active == info.handle)
            {
                var next = s_Scenes.First(s => s.loaded);
                SetActiveScene(new Scene(next.handle));
            }
            op.Complete();
            return op;
        }
        static void Unload(Info info)
        {
            foreach (var go in PlayerLoopRunner.RootObjects(info.handle)) PlayerLoopRunner.DestroyNow(go);
            info.loaded = false;
            s_Scenes.Remove(info);
            sceneUnloaded?.Invoke(new Scene(info.handle));
        }

        internal static void ProcessPending()
        {
            while (s_Pending.Count > 0)
            {
                var (info, mode, op) = s_Pending[0];
                s_Pending.RemoveAt(0);
                var old = GetActiveScene();
                if (mode == LoadSceneMode.Single)
                    foreach (var s in s_Scenes.Where(s => s.loaded).ToList()) Unload(s);
                info.loaded = true;
                s_Scenes.Add(info);
                if (mode == LoadSceneMode.Single)
                {
                    s_Active = info.handle;
                    Time.LevelLoaded();
                }
                sceneLoaded?.Invoke(new Scene(info.handle), mode);
                if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, new Scene(info.handle));
                op?.Complete();
            }
        }
    }
}
