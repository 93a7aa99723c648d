using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Represents a sound effect configuration for use in Unity, including clips, randomized pitch, volume, and mode options.
/// Can be created via the Unity AssetMenu and used for structured sound effect handling.
/// </summary>
[CreateAssetMenu(fileName = "New ADVRSoundEffect", menuName = "ADVR/Audio/ADVRSoundEffect")]
public class ADVRSoundEffectSO : ScriptableObject {
    
    /// <summary>
    /// ID used for dynamic sound system. 
    /// </summary>
    public string soundEffectID;

    [Header("Sound Settings")]
    public SOUND_MODE soundMode = SOUND_MODE.RANDOM;
    
    public AudioClip[] sounds;

    [Header("Volume and Pitch")]
    public float minPitch = 0.95f;

    /// <summary>
    /// Used as the upper pitch bound as given; nothing here checks that it is at least minPitch.
    /// </summary>
    public float maxPitch = 1.05f;

    [Header("Extra Settings")]
    [Range (0,360)]
    public int spread;

    [Range(0, 255)]
    public int priority = 127;
    /// <summary>
    /// Passed unchanged to the audio manager along with priority and spread.
    /// </summary>
    public int range = 20;
    public bool spatialize;
    
    public bool disableAcoustics;
    public bool checkOcclusion;
    
    public AudioMixerGroup goalMixerGroup;
    
    public bool mono;

    public enum SOUND_MODE {
        RANDOM,
        COMBINE_ALL
    }

    /// <summary>
    /// Plays the configured sound effect at the specified world position using AudioManager.
    /// Applies random pitch variation within the range and uses the defined clips and sound mode.
    /// </summary>
    /// <param name="position">World position where the sound should be played.</param>
    public void PlaySoundAt(Vector3 position, float volume = 1f, float pitchMultiplier = 1f, Transform followObject = null) {
        // A null or empty clip array plays nothing and never reaches the audio manager.
        if (sounds == null || sounds.Length == 0) {
            return; // No sounds to play
        }
        
        // Play the sound effect at the specified position using AudioManager
        if (soundMode == SOUND_MODE.RANDOM) {
            // Volume is halved before it reaches the audio manager, so a caller's 1.0 plays at
            // 0.5. The pitch multiplier scales both bounds, e.g. 0.95–1.05 times 2 gives 1.9–2.1.
            AudioManager.INSTANCE.PlayRandomSoundLocal(
                position, 
                volume * 0.5f, 
                minPitch * pitchMultiplier, 
                maxPitch * pitchMultiplier, 
                sounds, 
                priority, 
                range, 
                mono,
                spatialize,
                disableAcoustics,
                goalMixerGroup,
                checkOcclusion,
                spread,
                followObject); 
        } else {
            // Every mode other than RANDOM falls through here, so any new SOUND_MODE value would
            // play all clips together unless it gets its own branch.
            AudioManager.INSTANCE.PlayCombinedSoundLocal(
                position, 
                volume * 0.5f, 
                minPitch * pitchMultiplier, 
                maxPitch * pitchMultiplier, 
                sounds, 
                priority, 
                range, 
                mono, 
                spatialize,
                disableAcoustics, 
                goalMixerGroup,
                checkOcclusion,
                spread,
                followObject);
        }
    }
    
    public void PlaySound(float volume = 1f) {
        // Plays at the headset's position at the time of the call. With no follow object, the
        // sound stays at that point if the head moves.
        PlaySoundAt(GameHandler.INSTANCE.playerHeadset.position, volume, 1, null);
    }
}
