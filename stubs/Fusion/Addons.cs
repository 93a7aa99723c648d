// Stand-in for Photon Fusion 2 add-ons and samples: the SimpleKCC add-on (kinematic character controller) and the
// FusionHelpers sample namespace. The game imports both namespaces but calls none of their members.
namespace Fusion.Addons.SimpleKCC
{
    public class SimpleKCC : NetworkBehaviour { }
}

namespace FusionHelpers
{
    internal static class FusionHelpersNamespace { }
}
