// Stand-in for UnityEngine (Unity engine): Object.Instantiate's copy, following Unity's serialization rules for game
// classes (public or [SerializeField] fields of serializable types; UnityEngine.Object references inside the copied
// hierarchy point at the copies). Fields of the engine stand-ins themselves are all copied.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly s_Engine = typeof(Object).Assembly;
        static readonly object Skip = new object();

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original.m_Destroyed) throw new MissingReferenceException("The object of type '" + original.GetType().Name + "' has been destroyed but you are still trying to access it.");
            GameObject src = original as GameObject ?? (original as Component)?.m_GameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (src is null) return CloneAsset(original, map);

            GameObject clone = CloneTree(src, map);
            clone.m_Name = src.m_Name + "(Clone)";
            foreach (var kv in map)
                if (kv.Key is Component c && !(c is Transform)) CopyFields(c, kv.Value, map);
            Transform st = src.m_Transform, t = clone.m_Transform;
            if (parent is not null && parent.m_Destroyed) parent = null;
            if (parent is not null) { t.m_Parent = parent; parent.m_Children.Add(t); }
            if (pos.HasValue) { t.rotation = rot.Value; t.position = pos.Value; }
            else if (st.m_Parent is not null ? parent is null || worldStays : parent is not null && worldStays)
            {
                t.rotation = st.rotation; t.position = st.position;
                if (parent is not null) { var ps = parent.lossyScale; var ls = st.lossyScale; t.m_LocalScale = new Vector3(ls.x / ps.x, ls.y / ps.y, ls.z / ps.z); }
                else t.m_LocalScale = st.lossyScale;
            }
            if (clone.activeInHierarchy) clone.PropagateActive();
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            Transform st = src.m_Transform;
            Transform tr = st is RectTransform srt
                ? new RectTransform { m_AnchorMin = srt.m_AnchorMin, m_AnchorMax = srt.m_AnchorMax, m_SizeDelta = srt.m_SizeDelta, m_Pivot = srt.m_Pivot }
                : new Transform();
            tr.m_LocalPosition = st.m_LocalPosition; tr.m_LocalRotation = st.m_LocalRotation; tr.m_LocalScale = st.m_LocalScale;
            var go = new GameObject(src.m_Name, tr) { tag = src.tag, layer = src.layer, isStatic = src.isStatic, hideFlags = src.hideFlags };
            go.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = go; map[st] = tr;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Create(c.GetType());
                if (c is Behaviour b) ((Behaviour)nc).m_Enabled = b.m_Enabled;
                go.AttachComponent(nc);
                map[c] = nc;
            }
            foreach (var ch in st.m_Children)
            {
                if (ch.m_Destroyed) continue;
                var cg = CloneTree(ch.m_GameObject, map);
                cg.m_Transform.m_Parent = tr;
                tr.m_Children.Add(cg.m_Transform);
            }
            return go;
        }

        static Object CloneAsset(Object original, Dictionary<Object, Object> map)
        {
            Object clone;
            if (original is ScriptableObject) clone = (Object)Create(original.GetType());
            else { clone = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType()); clone.m_InstanceID = Object.NewId(); }
            map[original] = clone;
            CopyFields(original, clone, map);
            clone.m_Name = original.m_Name + "(Clone)";
            if (clone is ScriptableObject) { Messages.Call(clone, "Awake"); Messages.Call(clone, "OnEnable"); }
            return clone;
        }

        static object Create(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject)) continue;
                bool engine = t.Assembly == s_Engine;
                foreach (var f in t.GetFields(Flags))
                {
                    if (f.IsLiteral || (!engine && !IsSerialized(f))) continue;
                    object v = CloneValue(f.GetValue(src), map, engine, depth);
                    if (!ReferenceEquals(v, Skip)) f.SetValue(dst, v);
                }
            }
        }

        static object CloneValue(object v, Dictionary<Object, Object> map, bool engine, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Delegate _: return Skip;
                case UnityEventBase e:
                    var ne = (UnityEventBase)Create(v.GetType());
                    foreach (var p in e.m_PersistentCalls)
                        ne.m_PersistentCalls.Add(new UnityEventBase.PersistentCall { target = p.target is not null && map.TryGetValue(p.target, out var pt) ? pt : p.target, method = p.method, args = p.args });
                    return ne;
            }
            Type t = v.GetType();
            if (t.IsValueType) return v;
            if (depth > 10) return Skip;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var e = CloneValue(a.GetValue(i), map, engine, depth + 1); na.SetValue(ReferenceEquals(e, Skip) ? null : e, i); }
                return na;
            }
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>) || (engine && v is IDictionary)))
            {
                if (v is IList l)
                {
                    var nl = (IList)Activator.CreateInstance(t, l.Count);
                    foreach (var e in l) { var ce = CloneValue(e, map, engine, depth + 1); nl.Add(ReferenceEquals(ce, Skip) ? null : ce); }
                    return nl;
                }
                var d = (IDictionary)v; var nd = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in d) { var ce = CloneValue(e.Value, map, engine, depth + 1); nd[e.Key] = ReferenceEquals(ce, Skip) ? null : ce; }
                return nd;
            }
            if (IsCustomSerializable(t))
            {
                object n = t.IsValueType ? RuntimeHelpers.GetUninitializedObject(t) : Create(t);
                CopyFields(v, n, map, depth + 1);
                return n;
            }
            return engine || t.Assembly == s_Engine ? v : Skip;
        }

        // A new component or asset as Unity's serializer leaves it: serialized strings, arrays, lists and
        // [Serializable] class fields of game classes are never null.
        internal static void InitSerializedFields(object o, int depth = 0)
        {
            // Nested [Serializable] class fields are filled only five levels deep, and a field
            // whose type is the declaring class itself stays null, unlike Unity, which fills such
            // nesting down to its serialization depth limit of 10.
            if (depth > 5) return;
            for (Type t = o.GetType(); t != null && t.Assembly != s_Engine && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Flags))
                {
                    if (!IsSerialized(f) || f.GetValue(o) != null) continue;
                    Type ft = f.FieldType;
                    if (ft == typeof(string)) f.SetValue(o, "");
                    else if (ft.IsArray) f.SetValue(o, Array.CreateInstance(ft.GetElementType(), 0));
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(o, Activator.CreateInstance(ft));
                    else if (!ft.IsValueType && !typeof(Object).IsAssignableFrom(ft) && IsCustomSerializable(ft) && ft != t && ft.GetConstructor(Type.EmptyTypes) != null)
                    {
                        var n = Activator.CreateInstance(ft);
                        InitSerializedFields(n, depth + 1);
                        f.SetValue(o, n);
                    }
                }
        }

        static bool IsCustomSerializable(Type t)
            => t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !(t.Namespace ?? "").StartsWith("System") && !typeof(Delegate).IsAssignableFrom(t);

        // Unity serializes public and [SerializeField] fields (not static, readonly or [NonSerialized]) of serializable types.
        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            // Such a field is then copied like a plain [Serializable] value, so two fields that
            // share one object get two separate copies in the clone, unlike Unity, which keeps
            // references held through [SerializeReference] shared within the copied object.
            if (f.IsDefined(typeof(SerializeReference), false)) return true;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializableType(f.FieldType, true);
        }
        internal static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (allowCollection && t.IsArray && t.GetArrayRank() == 1) return IsSerializableType(t.GetElementType(), false);
            if (allowCollection && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0], false);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsPointer) return false;
            return IsCustomSerializable(t) || t.Assembly == s_Engine;
        }
    }
}
