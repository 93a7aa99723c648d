/*
 * Holds a clip list and playback settings in the Inspector and hands them to the AudioManager
 * singleton to play at a world position. PlaySound plays the same settings at the player headset
 * position.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Video;
using UnityEngine.Networking;
using UnityEngine.Audio;

public class BELLEMEXSoundEffect : MonoBehaviour
{
    public string soundEffectID;
    /// <summary>
    /// RANDOM goes to PlayRandomSoundLocal; any other mode goes to PlayCombinedSoundLocal.
    /// </summary>
    public enum SOUND_MODE
    {
        RANDOM,
        COMBINE_ALL
    }


    [Header("Sound Settings")]
    public SOUND_MODE soundMode = SOUND_MODE.RANDOM;
    public AudioClip[] sounds;

    [Header("Volume and Pitch")]
    public float minPitch = 0.95f;
    public float maxPitch = 1.05f;

    [Range(0, 255)]
    public int priority = 127;
    public int range = 20;

    [Header("Extra Settings")]
    [Range(0, 360)]
    public int spread;
    public bool spatialize;
    public bool disableAcoustics;
    public bool checkOcclusion;
    public AudioMixerGroup goalMixerGroup;
    public bool mono;

    /// <summary>
    /// Does nothing if sounds is null or empty. Volume is halved before it is passed on, so the
    /// default 1 becomes 0.5. Both pitch bounds are scaled: 0.95..1.05 with a multiplier of 2
    /// becomes 1.9..2.1.
    /// </summary>
    public void PlaySoundAt(Vector3 position, float volume=1f, float pitchMultiplier=1, Transform followObject=null) {
        if (sounds != null && sounds.Length > 0) {
            if (soundMode == SOUND_MODE.RANDOM) AudioManager.INSTANCE.PlayRandomSoundLocal(position, volume * 0.5f, minPitch * pitchMultiplier, maxPitch * pitchMultiplier, sounds, priority, range, mono, spatialize,
                disableAcoustics, goalMixerGroup, checkOcclusion, spread, followObject);
            else AudioManager.INSTANCE.PlayCombinedSoundLocal(position, volume * 0.5f, minPitch * pitchMultiplier, maxPitch * pitchMultiplier, sounds, priority, range, mono, spatialize,
                disableAcoustics, goalMixerGroup, checkOcclusion, spread, followObject);
        }
    }

    public void PlaySound(float volume = 1f) {
        // Needs GameHandler.INSTANCE and its playerHeadset to be set.
        PlaySoundAt(GameHandler.INSTANCE.playerHeadset.position, volume);
    }
}
