// Stand-in for UnityEngine.Rendering and UnityEngine.Rendering.Universal (Unity's render pipeline core and URP).
// Nothing renders: the project's pipeline asset (URP) and per-camera settings are kept as set.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }

    public struct ScriptableRenderContext { }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset pipeline;
        // The project renders with URP.
        public static RenderPipelineAsset currentRenderPipeline => pipeline ??= ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
    }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// Nothing renders, so this event is never raised, whereas Unity raises it after each
        /// camera finishes rendering.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    public sealed class DebugManager
    {
        public static DebugManager instance { get; } = new DebugManager();
        public bool enableRuntimeUI { get; set; } = true;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }

    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public class ScriptableRenderer
    {
        // Read by the game through reflection, under URP's own field name.
        List<ScriptableRendererFeature> m_RendererFeatures = new List<ScriptableRendererFeature>();
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public ScriptableRenderer scriptableRenderer { get; } = new ScriptableRenderer();
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public bool allowXRRendering { get; set; } = true;
    }
}
