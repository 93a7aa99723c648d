// Stand-in for UnityEngine (Unity engine): GameObject (components, active state, tags, layers, Find).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_Destroying;
        internal int m_SceneHandle;
        internal Transform m_Transform;
        string m_Tag = "Untagged";
        int m_Layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            m_Name = name ?? "";
            m_SceneHandle = SceneManager.ActiveHandle;
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            PlayerLoopRunner.s_GameObjects.Add(this);
            if (components != null)
                foreach (var t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        // used by the cloner: no default Transform
        internal GameObject(string name, Transform transform)
        {
            m_Name = name;
            m_SceneHandle = SceneManager.ActiveHandle;
            m_Transform = transform;
            transform.m_GameObject = this;
            m_Components.Add(transform);
            PlayerLoopRunner.s_GameObjects.Add(this);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted here, and null becomes "Untagged", so no tag has to be defined
        /// first; Unity throws a UnityException when a tag that is not defined is assigned.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public int layer
        {
            get => m_Layer;
            set { if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]"); m_Layer = value; }
        }
        public bool CompareTag(string tag) => m_Tag == tag;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t is not null; t = t.m_Parent)
                {
                    var g = t.m_GameObject;
                    if (!g.m_ActiveSelf || g.m_Destroying || g.m_Destroyed) return false;
                }
                return true;
            }
        }
        public bool isStatic { get; set; }
        public Scene scene => new Scene(transform.root.gameObject.m_SceneHandle);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) PropagateActive();
        }

        // Calls Awake/OnEnable/OnDisable on this object and its children after their active-in-hierarchy state changed.
        internal void PropagateActive()
        {
            bool active = activeInHierarchy;
            foreach (var c in m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (c is MonoBehaviour mb && !active) PlayerLoopRunner.StopCoroutines(mb);
                if (c is Behaviour b) b.RefreshActive();
                if (active != activeInHierarchy) return;
            }
            foreach (var child in m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf && !child.m_Destroyed) child.m_GameObject.PropagateActive();
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform)) return ReplaceTransform();
                return componentType.IsInstanceOfType(m_Transform) ? m_Transform : null;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) is null && !req.IsAbstract) AddComponent(req);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Cloner.InitSerializedFields(c);
            AttachComponent(c);
            if (c is Behaviour b) b.RefreshActive();
            return c;
        }
        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb) PlayerLoopRunner.s_Behaviours.Add(mb);
        }
        RectTransform ReplaceTransform()
        {
            var old = m_Transform;
            var rt = new RectTransform();
            rt.m_GameObject = this;
            rt.m_LocalPosition = old.m_LocalPosition; rt.m_LocalRotation = old.m_LocalRotation; rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent is not null) { int i = old.m_Parent.m_Children.IndexOf(old); old.m_Parent.m_Children[i] = rt; }
            rt.m_Children.AddRange(old.m_Children);
            foreach (var ch in rt.m_Children) ch.m_Parent = rt;
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            old.m_Destroyed = true;
            return rt;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        /// <summary>
        /// A T that is neither a Component nor an interface just gives default in this stub; Unity
        /// throws an ArgumentException for such a type.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t;
            return default;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component is not null; }
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();

        // Unity's rule: the object a lookup is called on is searched even when inactive; inactive children are skipped.
        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            yield return this;
            foreach (var ch in m_Transform.m_Children.ToArray())
                if (includeInactive || ch.m_GameObject.activeInHierarchy)
                    foreach (var g in ch.m_GameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var g in SelfAndDescendants(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (var g in SelfAndDescendants(includeInactive)) { var c = g.GetComponent(type); if (c is not null) return c; }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = m_Transform; t is not null; t = t.m_Parent)
                if (includeInactive || t == m_Transform || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (var g in SelfAndAncestors(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            foreach (var g in SelfAndAncestors(includeInactive)) { var c = g.GetComponent(type); if (c is not null) return c; }
            return null;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool found = false;
            foreach (var c in m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed) found |= Messages.Send(mb, methodName, value);
            if (!found && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        /// <summary>
        /// The options argument is ignored, because each object is sent the message with
        /// DontRequireReceiver, so a broadcast with no receiver logs nothing; Unity logs an error
        /// when RequireReceiver finds no receiver.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            if (!activeInHierarchy) return;
            foreach (var g in SelfAndDescendants(false)) g.SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
        }

        // ---- static finders ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool path = name.Contains('/');
            string p = name.TrimStart('/');
            foreach (var go in PlayerLoopRunner.s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                if (!path) { if (go.m_Name == name) return go; continue; }
                if (name.StartsWith("/") && go.m_Transform.m_Parent is not null) continue;
                var t = go.m_Transform.Find(p.Substring(p.IndexOf('/') + 1));
                if (go.m_Name == p.Split('/')[0] && t is not null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// A tag that is not defined simply finds nothing here; Unity throws a UnityException for
        /// it.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
            => PlayerLoopRunner.s_GameObjects.FirstOrDefault(g => !g.m_Destroyed && g.m_Tag == tag && g.activeInHierarchy);
        public static GameObject[] FindGameObjectsWithTag(string tag)
            => PlayerLoopRunner.s_GameObjects.Where(g => !g.m_Destroyed && g.m_Tag == tag && g.activeInHierarchy).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var asm = typeof(GameObject).Assembly;
            string col = type == PrimitiveType.Sphere ? "SphereCollider" : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? "CapsuleCollider"
                : type == PrimitiveType.Cube ? "BoxCollider" : "MeshCollider";
            // A component is added only if a type of that name exists in this assembly, so a
            // missing type is skipped silently; Unity always gives a primitive its mesh filter,
            // renderer and collider.
            foreach (var n in new[] { "MeshFilter", "MeshRenderer", col })
            {
                var t = asm.GetType("UnityEngine." + n);
                if (t != null) go.AddComponent(t);
            }
            return go;
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
