// Stand-in for UnityEngine (Unity engine): the rendering module (renderers, materials, shaders, meshes, cameras, lights,
// canvas, immediate-mode GUI, gizmos). Nothing is drawn: values that are set are stored and read back; mesh bounds
// and normals are computed.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();
        // One stable id per property name, as Unity hands out.
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }
        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        readonly List<string> keywords = new List<string>();
        internal Renderer owner;
        int queue = -1;
        // The URP Lit names of the main colour and texture.
        static readonly int mainColor = Shader.PropertyToID("_BaseColor"), mainTex = Shader.PropertyToID("_BaseMap");

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        /// <summary>
        /// The shader is dropped: a material made this way starts with no properties, so
        /// HasProperty is false and getters return zero values until a value is set, while in Unity
        /// it has every property the shader declares with the shader's defaults.
        /// </summary>
        public Material(Shader shader) { }
        public Material(Material source)
        {
            name = source.name; queue = source.queue; globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.vectors) vectors[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
            keywords.AddRange(source.keywords);
        }

        public Color color { get => GetColor(mainColor); set => SetColor(mainColor, value); }
        public Texture mainTexture { get => GetTexture(mainTex); set => SetTexture(mainTex, value); }
        public int renderQueue { get => queue >= 0 ? queue : (int)RenderQueue.Geometry; set => queue = value; }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : vectors.TryGetValue(nameID, out var v) ? new Color(v.x, v.y, v.z, v.w) : default;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out var f) ? f : 0f;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out var t) ? t : null;
        // Without shader sources the properties a material has are the ones given a value.
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => colors.ContainsKey(nameID) || floats.ContainsKey(nameID) || vectors.ContainsKey(nameID) || textures.ContainsKey(nameID);
        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : default;
    }

    public class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
        Vector2[] uvs = Array.Empty<Vector2>();
        int[] tris = Array.Empty<int>();
        internal MeshFilter owner;
        public Mesh() { }
        internal Mesh(Mesh m) { name = m.name; indexFormat = m.indexFormat; verts = m.verts; norms = m.norms; uvs = m.uvs; tris = m.tris; bounds = m.bounds; }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Color32[] colors32 { get; set; } = Array.Empty<Color32>();
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public int[] triangles
        {
            get => (int[])tris.Clone();
            set
            {
                foreach (int i in value)
                    if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
                tris = (int[])value.Clone(); RecalculateBounds();
            }
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        // Area-weighted face normals summed per vertex, then normalised.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = verts[tris[i]], b = verts[tris[i + 1]], c = verts[tris[i + 2]];
                Vector3 f = Vector3.Cross(b - a, c - a);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        // As in Unity, reading .mesh gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null || sharedMesh.owner != this)
                    sharedMesh = sharedMesh != null ? new Mesh(sharedMesh) { name = sharedMesh.name + " Instance", owner = this } : new Mesh { owner = this };
                return sharedMesh;
            }
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        Material[] shared = Array.Empty<Material>();
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { var a = shared.Length > 0 ? (Material[])shared.Clone() : new Material[1]; a[0] = value; shared = a; }
        }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        // As in Unity, .material(s) gives this renderer its own copies of the shared materials.
        public Material material
        {
            get { if (shared.Length == 0) shared = new Material[1]; return Own(0); }
            set => sharedMaterial = value;
        }
        Material Own(int i)
        {
            Material src = shared[i];
            if (src != null && src.owner == this) return src;
            shared = (Material[])shared.Clone();
            return shared[i] = src != null ? new Material(src) { name = src.name + " (Instance)", owner = this } : new Material((Shader)null) { owner = this };
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties;
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = Array.Empty<Vector3>();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public class TrailRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        /// <summary>
        /// Render does nothing and no frame is drawn, so this callback is never invoked here; Unity
        /// calls it after each camera renders.
        /// </summary>
        public static CameraCallback onPostRender;
        float? aspectSet;

        // The first enabled camera tagged "MainCamera", as in Unity.
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public int targetDisplay { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public RenderTexture targetTexture { get; set; }
        int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => aspectSet ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => aspectSet = value; }
        public void Render() { }

        // Perspective projection of the camera's transform (pinhole model, no lens shift).
        public Ray ScreenPointToRay(Vector3 pos)
        {
            // Assumes a perspective camera filling the whole screen or target texture, with pos.z
            // ignored; Unity's camera also honours an orthographic mode and a viewport rect, which
            // this camera lacks.
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = (2f * pos.x / Mathf.Max(1, pixelWidth) - 1f) * t * aspect, y = (2f * pos.y / Mathf.Max(1, pixelHeight) - 1f) * t;
            Vector3 dir = transform.rotation * new Vector3(x, y, 1f);
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = Mathf.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3((l.x / (z * t * aspect) + 1f) * 0.5f * pixelWidth, (l.y / (z * t) + 1f) * 0.5f * pixelHeight, l.z);
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public class Canvas : Behaviour
    {
        public Camera worldCamera { get; set; }
        public static void ForceUpdateCanvases() { }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
    }

    public static class StaticBatchingUtility
    {
        public static void Combine(GameObject staticBatchRoot) { }
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot) { }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawTexture(Rect position, Texture image) { }
        // No pointer reaches the immediate-mode GUI: buttons are never clicked.
        public static bool Button(Rect position, string text) => false;
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
