using System.Reflection;
using UnityEngine.Rendering;

/// <summary>
/// Sets URP pipeline-asset options that URP keeps private (additional-light shadows, soft shadows,
/// shadow resolution tiers) by writing the asset's fields through reflection. A field the active
/// pipeline asset does not have is left alone.
/// </summary>
public static class UnityGraphicsBullshit
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    public static bool AdditionalLightCastShadows
    {
        get => Get<bool>("m_AdditionalLightShadowsSupported");
        set => Set("m_AdditionalLightShadowsSupported", value);
    }

    public static bool SoftShadowsEnabled
    {
        get => Get<bool>("m_SoftShadowsSupported");
        set => Set("m_SoftShadowsSupported", value);
    }

    public static void SetAdditionalLightShadowResolutionTiers(int low, int medium, int high)
    {
        Set("m_AdditionalLightsShadowResolutionTierLow", low);
        Set("m_AdditionalLightsShadowResolutionTierMedium", medium);
        Set("m_AdditionalLightsShadowResolutionTierHigh", high);
    }

    private static FieldInfo Field(string name) => GraphicsSettings.currentRenderPipeline?.GetType().GetField(name, Flags);

    private static T Get<T>(string name) => Field(name)?.GetValue(GraphicsSettings.currentRenderPipeline) is T value ? value : default;

    private static void Set(string name, object value) => Field(name)?.SetValue(GraphicsSettings.currentRenderPipeline, value);
}
