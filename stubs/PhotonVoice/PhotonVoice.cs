// Stand-in for Photon Voice 2 (voice chat over Photon): no microphone and no voice server here, so it is inert.
using UnityEngine;

namespace Photon.Voice.Unity
{
    /// <summary>Microphone recorder: holds the setting, records nothing.</summary>
    public class Recorder : MonoBehaviour
    {
        public bool RecordingEnabled { get; set; }
    }
}

namespace Photon.Voice.Fusion
{
    /// <summary>Voice client bound to the Fusion runner; there is no voice server to connect to.</summary>
    public class FusionVoiceClient : MonoBehaviour { }
}
