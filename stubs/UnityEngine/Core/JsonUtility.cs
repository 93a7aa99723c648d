// Stand-in for UnityEngine (Unity engine): JsonUtility (via Newtonsoft.Json, with Unity's rules: public and
// [SerializeField] fields of serializable types, no properties) and PlayerPrefs (a JSON file in persistentDataPath).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        /// <summary>
        /// Fields that hold a UnityEngine.Object are left out of the JSON entirely, whereas Unity's
        /// JsonUtility writes them as an instance ID.
        /// </summary>
        sealed class UnityFieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = new List<MemberInfo>();
                var types = new List<Type>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType) types.Insert(0, t);
                foreach (var t in types)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (Cloner.IsSerialized(f) && !typeof(Object).IsAssignableFrom(f.FieldType)) list.Add(f);
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
            protected override JsonContract CreateContract(Type objectType)
            {
                if (objectType.IsPrimitive || objectType == typeof(string) || objectType.IsEnum || objectType.IsArray
                    || (objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(List<>)))
                    return base.CreateContract(objectType);
                return CreateObjectContract(objectType);
            }
        }
        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldsResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            FloatFormatHandling = FloatFormatHandling.DefaultValue,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sw = new StringWriter();
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                JsonSerializer.Create(s_Settings).Serialize(w, obj);
            return sw.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            object target = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, ref target);
            return target;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            FromJsonOverwrite(json, ref objectToOverwrite);
        }
        static void FromJsonOverwrite(string json, ref object target)
        {
            if (string.IsNullOrEmpty(json)) return;
            try { JsonConvert.PopulateObject(json, target, s_Settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;
        static string s_File;
        static bool s_Dirty;
        static Dictionary<string, object> Values
        {
            get
            {
                string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (s_Values != null && file == s_File) return s_Values;
                Flush();
                s_File = file;
                s_Values = new Dictionary<string, object>();
                if (File.Exists(file))
                {
                    var raw = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(file)) ?? new Dictionary<string, object>();
                    foreach (var kv in raw) s_Values[kv.Key] = kv.Value is long l ? (int)l : kv.Value is double d ? (float)d : kv.Value;
                }
                return s_Values;
            }
        }
        static void Set(string key, object v) { Values[key] = v; s_Dirty = true; }
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { if (Values.Remove(key)) s_Dirty = true; }
        public static void DeleteAll() { Values.Clear(); s_Dirty = true; }
        public static void Save() { s_Dirty = s_Values != null; Flush(); }
        internal static void Flush()
        {
            if (!s_Dirty || s_Values == null) return;
            s_Dirty = false;
            File.WriteAllText(s_File, JsonConvert.SerializeObject(s_Values, Formatting.Indented));
        }
        internal static void Unload() { s_Values = null; s_File = null; s_Dirty = false; }
    }
}
