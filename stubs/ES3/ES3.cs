// Stand-in for Easy Save 3 (ES3): a small working replacement. Each save file is one JSON object of
// key -> {"__type": type name, "value": value} (the shape ES3 writes), serialised with Newtonsoft.Json, optionally
// gzip-compressed. Paths are relative to Application.persistentDataPath unless absolute; the default file is
// "SaveFile.es3". Location.Cache keeps a file in memory (per path) until StoreCachedFile writes it; CacheFile loads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;

/// <summary>
/// Unlike Easy Save 3's ES3Settings, this class has no encryption or format settings, so each file
/// is written as plain or gzip-compressed JSON.
/// </summary>
public class ES3Settings : ICloneable
{
    public ES3.Location location = ES3.Location.File;
    public string path = "SaveFile.es3";
    public ES3.CompressionType compressionType = ES3.CompressionType.None;
    public bool typeChecking = true;

    public ES3Settings() { }
    /// <summary>
    /// The argument is ignored here, so the fields keep their initial values. In Easy Save 3,
    /// passing true applies the defaults from the ES3 settings.
    /// </summary>
    public ES3Settings(bool applyDefaults) { }
    public ES3Settings(ES3.Location location) { this.location = location; }

    public object Clone() => MemberwiseClone();

    internal string FullPath => Path.IsPathRooted(path) ? path : Path.Combine(Application.persistentDataPath, path);

    internal static ES3Settings For(string path, ES3Settings settings = null)
    {
        var s = (ES3Settings)(settings ?? new ES3Settings()).Clone();
        if (path != null) s.path = path;
        return s;
    }
}

public static class ES3
{
    public enum Location { File, Cache }
    public enum CompressionType { None, Gzip }

    const string BackupSuffix = ".bac";
    static readonly Dictionary<string, JObject> Cached = new Dictionary<string, JObject>();

    // ---- keys ----
    public static void Save<T>(string key, T value, ES3Settings settings)
    {
        var s = ES3Settings.For(null, settings);
        lock (Cached)
        {
            var file = Read(s, true) ?? new JObject();
            file[key] = Entry(value, typeof(T));
            Write(s, file);
        }
    }

    public static T Load<T>(string key, ES3Settings settings)
    {
        var s = ES3Settings.For(null, settings);
        JToken entry;
        lock (Cached)
        {
            var file = Read(s, true);
            if (file == null) throw new FileNotFoundException("File \"" + s.FullPath + "\" could not be found.");
            if (!file.TryGetValue(key, out entry))
                throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + s.path + "\".");
        }
        return Value<T>(entry, s);
    }

    public static T Load<T>(string key, T defaultValue, ES3Settings settings)
    {
        var s = ES3Settings.For(null, settings);
        JToken entry = null;
        lock (Cached)
            if (!(Read(s, true)?.TryGetValue(key, out entry) ?? false)) return defaultValue;
        return Value<T>(entry, s);
    }

    public static bool KeyExists(string key, ES3Settings settings)
    {
        lock (Cached) return Read(ES3Settings.For(null, settings), false)?.ContainsKey(key) ?? false;
    }

    public static void DeleteKey(string key, ES3Settings settings)
    {
        var s = ES3Settings.For(null, settings);
        lock (Cached)
        {
            var file = Read(s, false);
            if (file != null && file.Remove(key)) Write(s, file);
        }
    }

    public static string[] GetKeys(ES3Settings settings)
    {
        var s = ES3Settings.For(null, settings);
        JObject file;
        lock (Cached) file = Read(s, true);
        if (file == null) throw new FileNotFoundException("File \"" + s.FullPath + "\" could not be found.");
        return file.Properties().Select(p => p.Name).ToArray();
    }

    // ---- bytes ----
    public static byte[] Serialize<T>(T value, ES3Settings settings)
        => Encode(Entry(value, typeof(T)), ES3Settings.For(null, settings));

    public static T Deserialize<T>(byte[] bytes, ES3Settings settings)
        => Value<T>(Parse(bytes), ES3Settings.For(null, settings));

    public static void SaveRaw(byte[] bytes, string filePath, ES3Settings settings)
    {
        var s = ES3Settings.For(filePath, settings);
        lock (Cached)
        {
            if (s.location == Location.Cache) Cached[s.FullPath] = ParseFile(bytes);
            else WriteBytes(s.FullPath, bytes);
        }
    }

    // ---- files ----
    public static bool FileExists(string filePath) => File.Exists(ES3Settings.For(filePath).FullPath);

    public static void DeleteFile(string filePath) => DeleteFile(filePath, null);

    public static void DeleteFile(string filePath, ES3Settings settings)
    {
        var s = ES3Settings.For(filePath, settings);
        lock (Cached)
        {
            if (s.location == Location.Cache) Cached.Remove(s.FullPath);
            else if (File.Exists(s.FullPath)) File.Delete(s.FullPath);
        }
    }

    public static void CopyFile(string oldFilePath, string newFilePath)
    {
        string from = ES3Settings.For(oldFilePath).FullPath, to = ES3Settings.For(newFilePath).FullPath;
        if (!File.Exists(from)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        File.Copy(from, to, true);
    }

    public static void RenameFile(string oldFilePath, string newFilePath)
    {
        string from = ES3Settings.For(oldFilePath).FullPath, to = ES3Settings.For(newFilePath).FullPath;
        if (!File.Exists(from)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        File.Move(from, to, true);
    }

    /// <summary>File names (not paths) in the directory, as ES3 returns them.</summary>
    public static string[] GetFiles(string directoryPath)
    {
        string dir = ES3Settings.For(directoryPath).FullPath;
        return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName).ToArray() : new string[0];
    }

    public static void CreateBackup(string filePath) => CopyFile(filePath, filePath + BackupSuffix);

    public static bool RestoreBackup(string filePath)
    {
        if (!FileExists(filePath + BackupSuffix)) return false;
        RenameFile(filePath + BackupSuffix, filePath);
        return true;
    }

    /// <summary>Loads the file from disk into the cache; throws if it cannot be read.</summary>
    public static void CacheFile(string filePath)
    {
        string full = ES3Settings.For(filePath).FullPath;
        if (!File.Exists(full)) return;
        var file = ParseFile(File.ReadAllBytes(full));
        lock (Cached) Cached[full] = file;
    }

    public static void StoreCachedFile(string filePath, ES3Settings settings)
    {
        var s = ES3Settings.For(filePath, settings);
        JObject file;
        lock (Cached)
            if (!Cached.TryGetValue(s.FullPath, out file))
                throw new FileNotFoundException("The file '" + s.path + "' could not be stored because it could not be found in the cache.");
        s.location = Location.File;
        lock (Cached) Write(s, file);
    }

    // ---- storage ----
    static JObject Read(ES3Settings s, bool createCached)
    {
        if (s.location == Location.Cache)
        {
            if (!Cached.TryGetValue(s.FullPath, out var c) && createCached) Cached[s.FullPath] = c = new JObject();
            return c;
        }
        return File.Exists(s.FullPath) ? ParseFile(File.ReadAllBytes(s.FullPath)) : null;
    }

    static void Write(ES3Settings s, JObject file)
    {
        if (s.location == Location.Cache) Cached[s.FullPath] = file;
        else WriteBytes(s.FullPath, Encode(file, s));
    }

    static void WriteBytes(string full, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        string tmp = full + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, full, true);
    }

    static byte[] Encode(JToken token, ES3Settings s)
    {
        var bytes = Encoding.UTF8.GetBytes(token.ToString(Formatting.Indented));
        if (s.compressionType != CompressionType.Gzip) return bytes;
        var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal)) gz.Write(bytes, 0, bytes.Length);
        return ms.ToArray();
    }

    static JToken Parse(byte[] bytes)
    {
        Stream stream = new MemoryStream(bytes);
        if (bytes.Length > 1 && bytes[0] == 0x1f && bytes[1] == 0x8b) stream = new GZipStream(stream, CompressionMode.Decompress);
        using var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8))
            { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
        return reader.Read() ? JToken.Load(reader) : null;
    }

    static JObject ParseFile(byte[] bytes) => Parse(bytes) switch
    {
        null => new JObject(),
        JObject o => o,
        _ => throw new FormatException("Save data is not a key/value object."),
    };

    // ---- values ----
    static readonly JsonSerializer Json = JsonSerializer.Create(new JsonSerializerSettings
    {
        TypeNameHandling = TypeNameHandling.Auto,
        TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
        ContractResolver = new Resolver(),
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Double,
    });

    static JObject Entry(object value, Type declared)
    {
        var type = value?.GetType() ?? declared;
        return new JObject
        {
            ["__type"] = TypeName(type),
            ["value"] = value == null ? JValue.CreateNull() : JToken.FromObject(value, Json),
        };
    }

    /// <summary>Reads an entry as T; with typeChecking the saved type is used when it is a T (so object and base
    /// types load back as what was saved). Data that cannot be read as T throws FormatException, as ES3 does.</summary>
    static T Value<T>(JToken entry, ES3Settings s)
    {
        if (!(entry is JObject e) || !e.ContainsKey("__type")) throw new FormatException("Save entry has no type header.");
        var type = typeof(T);
        var saved = s.typeChecking ? TypeOf((string)e["__type"]) : null;
        if (saved != null && type.IsAssignableFrom(saved)) type = saved;
        try { return (T)e["value"].ToObject(type, Json); }
        catch (Exception ex) when (ex is JsonException || ex is InvalidCastException || ex is NullReferenceException)
        {
            throw new FormatException("Could not load data of type " + typeof(T) + ": " + ex.Message, ex);
        }
    }

    static readonly Regex AssemblyDetails = new Regex(@", (Version|Culture|PublicKeyToken)=[^,\]]+");
    static string TypeName(Type t) => AssemblyDetails.Replace(t.AssemblyQualifiedName ?? t.FullName, "");
    static Type TypeOf(string name)
    {
        try { return name == null ? null : Type.GetType(name, false); } catch { return null; }
    }

    // Unity structs are written by their fields (not normalized/magnitude...); other types by public fields,
    // [SerializeField] fields and public get/set properties. object-typed slots keep their value's type.
    sealed class Resolver : DefaultContractResolver
    {
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        protected override List<MemberInfo> GetSerializableMembers(Type t)
        {
            if (t.IsValueType && (t.Namespace ?? "").StartsWith("UnityEngine"))
                return t.GetFields(Inst).Cast<MemberInfo>().ToList();
            var members = t.GetFields(Inst).Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField), true)).Cast<MemberInfo>().ToList();
            members.AddRange(t.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null && p.GetSetMethod() != null));
            return members;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var p = base.CreateProperty(member, memberSerialization);
            if (member is FieldInfo f && !f.IsInitOnly) { p.Readable = true; p.Writable = true; }
            if (p.PropertyType == typeof(object)) p.Converter = Boxed.Instance;
            return p;
        }

        protected override JsonDictionaryContract CreateDictionaryContract(Type t)
        {
            var c = base.CreateDictionaryContract(t);
            if (c.DictionaryValueType == typeof(object)) c.ItemConverter = Boxed.Instance;
            return c;
        }

        protected override JsonArrayContract CreateArrayContract(Type t)
        {
            var c = base.CreateArrayContract(t);
            if (c.CollectionItemType == typeof(object)) c.ItemConverter = Boxed.Instance;
            return c;
        }
    }

    sealed class Boxed : JsonConverter
    {
        public static readonly Boxed Instance = new Boxed();
        public override bool CanConvert(Type objectType) => objectType == typeof(object);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null) { writer.WriteNull(); return; }
            writer.WriteStartObject();
            writer.WritePropertyName("__type");
            writer.WriteValue(TypeName(value.GetType()));
            writer.WritePropertyName("value");
            serializer.Serialize(writer, value, value.GetType());
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.ReadFrom(reader);
            if (token.Type == JTokenType.Null) return null;
            if (token is JObject o && o.Count == 2 && TypeOf((string)o["__type"]) is Type t) return o["value"].ToObject(t, serializer);
            return token.ToObject<object>();
        }
    }
}
