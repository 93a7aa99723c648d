// Stand-in for UnityEngine and UnityEngine.Audio (Unity engine): the audio module. No sound is played; sources keep
// their settings and their play state (Play until Stop), mixers keep their exposed parameters.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public class AudioBehaviour : Behaviour { }

    public class AudioSource : AudioBehaviour
    {
        float startedAt;
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool spatialize { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        // Seconds since Play, wrapped by the clip length when it loops.
        public float time
        {
            get
            {
                if (!isPlaying) return 0f;
                float t = (Time.realtimeSinceStartup - startedAt) * pitch, len = clip != null ? clip.length : 0f;
                return len > 0f ? (loop ? t % len : Mathf.Min(t, len)) : t;
            }
            set => startedAt = Time.realtimeSinceStartup - value / (pitch != 0f ? pitch : 1f);
        }
        public void Play() { isPlaying = true; startedAt = Time.realtimeSinceStartup; }
        public void Stop() => isPlaying = false;
    }

    public class AudioListener : AudioBehaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public class AudioLowPassFilter : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    }

    // A group is made in its mixer: the groups of one mixer share it, and so its exposed parameters.
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(AudioMixer mixer) { audioMixer = mixer; }
        public AudioMixer audioMixer { get; }
    }
}
