// Stand-in for UnityEngine.XR.Interaction.Toolkit (XR Interaction Toolkit package): the interactor components the
// game looks up on its hand pointers. No XR device is connected, so they never hover, select or draw.
namespace UnityEngine.XR.Interaction.Toolkit
{
    public class XRInteractionManager : MonoBehaviour { }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    public class XRRayInteractor : MonoBehaviour { }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactors.Visuals
{
    public class XRInteractorLineVisual : MonoBehaviour { }
}
