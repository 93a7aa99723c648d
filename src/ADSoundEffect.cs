/*
 * Bundles the clip and playback settings of one sound and hands a play request to
 * AudioManager.INSTANCE. PlaySoundAt chooses the random or combined call by soundMode, and
 * PlaySound plays the sound at the player's headset.
 */
using UnityEngine;
using UnityEngine.Audio;
using System;

[Serializable]
public class ADSoundEffect
{
    [Header("Sound Settings")]
    public SOUND_MODE soundMode;
    public AudioClip[] sounds;
    [Range(0, 360)]
    public int spread;
    public bool spatialize;
    public bool disableAcoustics;
    public bool checkOcclusion;
    public AudioMixerGroup goalMixerGroup;
    public bool mono;

    /// <summary>
    /// The inspector caps this at 2. Since PlaySoundAt halves the product, a caller volume of 1
    /// reaches at most 1.
    /// </summary>
    [Range(0,2f)]
    public float volume = 1.0f;
    public float minPitch = 0.95f;
    public float maxPitch = 1.05f;
    [Range(0, 255)]
    public int priority = 127;
    public int range = 20;

    public enum SOUND_MODE
    {
        RANDOM,
        COMBINE_ALL
    }

    public void PlaySoundAt(Vector3 position, float volume_ = 1.0f, float pitchMultiplier = 1.0f, Transform followObject = null)
    {
        // A null or empty clip array plays nothing.
        if (sounds != null && sounds.Length > 0)
        {
            if (soundMode == SOUND_MODE.RANDOM)
            {
                // Example: caller volume 1, field volume 1 gives 0.5. A pitchMultiplier of 2 turns
                // 0.95–1.05 into 1.9–2.1.
                AudioManager.INSTANCE.PlayRandomSoundLocal(position, volume_ * volume * 0.5f, minPitch * pitchMultiplier, maxPitch * pitchMultiplier, sounds, priority, range, mono, spatialize, disableAcoustics, goalMixerGroup, checkOcclusion, spread, followObject);
            }
            else
            {
                AudioManager.INSTANCE.PlayCombinedSoundLocal(position, volume_ * volume * 0.5f, minPitch * pitchMultiplier, maxPitch * pitchMultiplier, sounds, priority, range, mono, spatialize, disableAcoustics, goalMixerGroup, checkOcclusion, spread, followObject);
            }
        }
    }

    public void PlaySound(float volume = 1.0f)
    {
        PlaySoundAt(GameHandler.INSTANCE.playerHeadset.position, volume);
    }
}
