// Stand-in for UnityEngine (Unity engine): UnityEngine.Object (identity, "destroyed == null" rule, Instantiate, Destroy, Find*).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static int s_NextId;
        internal int m_InstanceID = NewId();
        internal static int NewId() => Interlocked.Increment(ref s_NextId);
        internal bool m_Destroyed;
        internal string m_Name = "";

        public string name
        {
            get => this is Component c && c.m_GameObject is not null ? c.m_GameObject.m_Name : m_Name;
            set { if (this is Component c && c.m_GameObject is not null) c.m_GameObject.m_Name = value; else m_Name = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Compare(this, other as Object);
        }
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool Compare(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return a.m_Destroyed;
            if (an) return b.m_Destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object x, Object y) => Compare(x, y);
        public static bool operator !=(Object x, Object y) => !Compare(x, y);
        public static implicit operator bool(Object exists) => exists is not null && !exists.m_Destroyed;

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Instantiate(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, true, position, rotation);

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_Destroyed) return;
            PlayerLoopRunner.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => PlayerLoopRunner.DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored, so assets are destroyed either way; Unity refuses to
        /// destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => PlayerLoopRunner.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null) return;
            go.transform.root.gameObject.m_SceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        // ---- Find ----
        internal static IEnumerable<Object> AllObjects(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (var go in PlayerLoopRunner.s_GameObjects.ToArray())
                    if (!go.m_Destroyed && (includeInactive || go.activeInHierarchy)) yield return go;
                yield break;
            }
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (var go in PlayerLoopRunner.s_GameObjects.ToArray())
                {
                    if (go.m_Destroyed || !(includeInactive || go.activeInHierarchy)) continue;
                    foreach (var c in go.m_Components.ToArray())
                        if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
                }
                if (!type.IsInterface) yield break;
            }
            foreach (var o in PlayerLoopRunner.s_Assets.ToArray())
                if (!o.m_Destroyed && type.IsInstanceOfType(o)) yield return o;
        }
        public static T FindObjectOfType<T>() where T : Object => (T)AllObjects(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)AllObjects(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => AllObjects(type, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => AllObjects(type, includeInactive).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindAnyObjectByType(Type type) => FindObjectOfType(type, false);
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindObjectOfType(type, findObjectsInactive == FindObjectsInactive.Include);
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindFirstObjectByType(Type type) => FindObjectOfType(type, false);
        public static T[] FindObjectsOfType<T>() where T : Object => AllObjects(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => AllObjects(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => AllObjects(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => AllObjects(type, includeInactive).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sort(AllObjects(typeof(T), false).Cast<T>(), sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Sort(AllObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>(), sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Sort(AllObjects(type, false), sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => Sort(AllObjects(type, findObjectsInactive == FindObjectsInactive.Include), sortMode);
        static T[] Sort<T>(IEnumerable<T> items, FindObjectsSortMode mode) where T : Object
            => mode == FindObjectsSortMode.InstanceID ? items.OrderBy(o => o.m_InstanceID).ToArray() : items.ToArray();
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { PlayerLoopRunner.s_Assets.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetTypes().FirstOrDefault(x => x.Name == className && typeof(ScriptableObject).IsAssignableFrom(x));
                if (t != null) return CreateInstance(t);
            }
            return null;
        }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Cloner.InitSerializedFields(so);
            so.m_Name = "";
            Messages.Call(so, "Awake");
            Messages.Call(so, "OnEnable");
            return so;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public string text => System.Text.Encoding.UTF8.GetString(m_Bytes);
        public byte[] bytes => (byte[])m_Bytes.Clone();
        public long dataSize => m_Bytes.Length;
        public override string ToString() => text;
    }
}
