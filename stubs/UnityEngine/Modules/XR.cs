// Stand-in for UnityEngine.XR, UnityEngine.XR.Management and UnityEngine.XR.OpenXR (Unity XR, XR Plug-in Management,
// OpenXR plug-in). No headset or runtime is present: no device is loaded and loader initialisation finds no loader.
using System.Collections;
using UnityEngine.InputSystem;

namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static string loadedDeviceName => "";
    }
}

namespace UnityEngine.XR.Management
{
    public class XRLoader : ScriptableObject { }

    public class XRManagerSettings : ScriptableObject
    {
        public bool isInitializationComplete { get; private set; }
        public XRLoader activeLoader { get; private set; }
        // Tries each configured loader in turn; there is none that can start here.
        public IEnumerator InitializeLoader() { activeLoader = null; isInitializationComplete = false; yield break; }
        public void StartSubsystems() { }
    }

    public class XRGeneralSettings : ScriptableObject
    {
        static XRGeneralSettings instance;
        public static XRGeneralSettings Instance => instance ??= Make();
        static XRGeneralSettings Make() { var s = CreateInstance<XRGeneralSettings>(); s.Manager = CreateInstance<XRManagerSettings>(); return s; }
        public XRManagerSettings Manager { get; set; }
    }
}

namespace UnityEngine.XR.OpenXR
{
    public class OpenXRSettings : ScriptableObject
    {
        public enum RenderMode { MultiPass, SinglePassInstanced }
        static OpenXRSettings instance;
        public static OpenXRSettings Instance => instance ??= CreateInstance<OpenXRSettings>();
        public RenderMode renderMode { get; set; } = RenderMode.SinglePassInstanced;
    }
}

namespace UnityEngine.XR.OpenXR.Input
{
    public static class OpenXRInput
    {
        public static void SendHapticImpulse(InputAction action, float amplitude, float frequency, float duration, InputDevice inputDevice = null) { }
    }
}
