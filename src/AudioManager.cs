/*
 * Runs the scene's audio as a singleton: it builds lookup tables of sound effect assets, plays
 * one-shot clips and drives music and ambience. Awake claims INSTANCE. Start then builds the sound
 * dictionaries before anything looks sounds up by name. One-shots go either to a pooled mono
 * AudioSource or to a newly instantiated spatialized source; the spatialized ones share a list
 * capped at MAX_PLAYING_SPATIALIZED_SOUNDS, and the quietest are evicted when it is full. Network
 * playback turns a sound name into a short ID and passes it to the local player's network helper.
 * Music changes run as coroutines that share _inCrossFade, so an instant switch waits for a
 * running fade to finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;

public class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Upper bound on live spatialized one-shots; once reached, PlayOneShotAt stops and destroys
    /// one existing source before creating another.
    /// </summary>
    public const int MAX_PLAYING_SPATIALIZED_SOUNDS = 16;

    public static AudioManager INSTANCE;

    public GameObject audioSourcePrefab;
    /// <summary>
    /// Preallocated sources used only when PlayOneShotAt is called with mono set; they are reused,
    /// never destroyed.
    /// </summary>
    public AudioSource[] audioPoolMono;
    public AudioSourceInfo[] audioPool;

    public AudioSource ambientSource;
    public AudioSource musicSource;
    public SoundRepositoryAsset soundRepo;
    public TextAsset psvrSoundSettings;

    [Header("Mixer Groups")]
    public AudioMixerGroup masterGroup;
    public AudioMixerGroup musicAndAmbianceGroup;
    public AudioMixerGroup sfxGroup;

    [Header("Occlusion Settings")]
    public AnimationCurve lowPassDefaultCurve;
    public AnimationCurve lowPassOcclusionCurve;
    [Range(0, 1)]
    public float occlusionVolumeFactor;

    [Header("Music Files")]
    public AudioClip shopMusic;
    public AudioClip trapRoomBasic;
    public AudioClip homebaseMusic;
    public AudioClip shopkeeperDeathMusic;
    public AudioClip shopkeeperFightMusic;
    public AudioClip afterBossTransition;
    public AudioClip beastStage1;
    public AudioClip beastStage2;
    public AudioClip beastStage3;
    public AudioClip mainMenuTheme;
    public AudioClip idleTheme;
    public AudioClip challengeGhostMusic;

    public DungeonMusicInfo[] dungeonMusicInfos;

    /// <summary>
    /// Clips for one dungeon floor; lookups return the first entry whose dFloor matches.
    /// </summary>
    [System.Serializable]
    public class DungeonMusicInfo
    {
        public DUNGEON_FLOOR dFloor;
        public AudioClip ambient;
        public AudioClip music;
        public AudioClip intro;
        public AudioClip boss;
        public AudioClip trapRoom;
    }

    /// <summary>
    /// Pairs a pooled AudioSource with its low-pass filter for the pool searched by
    /// GetAudioSourceNotInUse.
    /// </summary>
    [System.Serializable]
    public class AudioSourceInfo
    {
        public AudioSource audioSource;
        public AudioLowPassFilter audioLowPass;
    }

    private int _occlusionMask;
    private float _distance = 1f;
    
    public Dictionary<string, ADVRSoundEffectSO> soundDict;
    private Dictionary<string, ADVRSoundEffectSO> _sortedSoundDict;

    public Dictionary<short, ADVRSoundEffectSO> soundDictForNetwork;
    public Dictionary<string, short> soundNameToSoundIdDict;
    
    private float _startMusicVolume;
    private string _lastPlayedSoundID;
    private bool _playSoundToggle;
    private float _lastTimePlayed;

    public GameObject debugGameHandlerPrefab;
    
    /// <summary>
    /// The new effect is added to soundDict only if the id is free; otherwise the existing entry
    /// stays and the returned instance is not registered. It never gets a network ID, so the
    /// name-based PlaySoundNetwork overloads cannot find it.
    /// </summary>
    public ADVRSoundEffectSO CreateNewSoundEffect(string id, AudioClip[] sounds, float volume, bool spatialize, int range)
    {
        ADVRSoundEffectSO newSO = ScriptableObject.CreateInstance<ADVRSoundEffectSO>();
        newSO.soundEffectID = id;
        newSO.sounds = sounds;
        newSO.spatialize = spatialize;
        newSO.range = range;
        soundDict.TryAdd(id, newSO);
        return newSO;
    }

    // Start is called before the first frame update
    private void Start()
    {
        // Must run before reading soundDict below; Awake has already set INSTANCE.
        GenerateSoundDict();
        _startMusicVolume = musicSource.volume;
        _occlusionMask = LayerMask.GetMask("Static", "Ground");
        _sortedSoundDict = soundDict.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
    }

    [ContextMenu("Regenerate Sound Dict")]
    public void GenerateSoundDict()
    {
        soundDict = new Dictionary<string, ADVRSoundEffectSO>();
        soundDictForNetwork = new Dictionary<short, ADVRSoundEffectSO>();
        soundNameToSoundIdDict = new Dictionary<string, short>();
        
        short currentSoundNetworkID = 0;
        for (int i = 0; i < soundRepo.Sounds.Count; i++)
        {
            ADVRSoundEffectSO currentSO = soundRepo.Sounds[i];
            if (currentSO == null)
                continue;
            
            if (String.IsNullOrEmpty(currentSO.soundEffectID))
                continue;
            
            if (soundDict.TryAdd(currentSO.soundEffectID, currentSO))
            {
                soundDictForNetwork.Add(currentSoundNetworkID, currentSO);
                soundNameToSoundIdDict.Add(currentSO.soundEffectID, currentSoundNetworkID);
                currentSoundNetworkID++;
            }
        }
        _sortedSoundDict = soundDict.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
        // The text is wrapped in an object with an "entries" field because JsonUtility cannot read
        // a top-level JSON array.
        PSVRSoundEntriesWrapper entries = JsonUtility.FromJson<PSVRSoundEntriesWrapper>("{\"entries\":" + psvrSoundSettings + "}");
        foreach (var entry in entries.entries)
        {
            // A name that is already in psvrMixerSettings makes Add throw. That happens when the
            // sound dict is regenerated from the context menu, and the exception is caught and
            // logged here.
            try
            {
                psvrMixerSettings.Add(entry.name, entry.value);
            }
            catch (Exception e)
            {
                Debug.Log($"error reading psvr2 audio JSON: {enabled} e: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Falls back to the first configured entry when no floor matches, so dungeonMusicInfos needs
    /// at least one element.
    /// </summary>
    public DungeonMusicInfo GetDungeonMusicInfoForFloor(DUNGEON_FLOOR floor)
    {
        foreach (var info in dungeonMusicInfos)
        {
            if (info.dFloor == floor) return info;
        }
        return dungeonMusicInfos[0];
    }
    
    /// <summary>
    /// A null id or one missing from soundDict does nothing; no error is logged.
    /// </summary>
    public void PlaySoundLocal(string pSoundID, Vector3 pPosition, float pVolume = 1, float pPitch = 1, Transform pFollowObject = null)
    {
        if (pSoundID == null)
            return;
        
        if (soundDict.ContainsKey(pSoundID))
        {
            soundDict[pSoundID].PlaySoundAt(pPosition, pVolume, pPitch, pFollowObject);
        }
    }

    /// <summary>
    /// Unlike the overloads below, an unknown name is logged and ignored here rather than throwing
    /// from the dictionary indexer.
    /// </summary>
    public void PlaySoundNetwork(string pSoundName, Vector3 pPosition)
    {
        if (pSoundName == null)
            return;

        if (!soundNameToSoundIdDict.TryGetValue(pSoundName, out short soundID))
        {
            ADVRLogger.LogError($"Sound with name {pSoundName} not found in sound dict!", null);
            return;
        }
        GameHandler.INSTANCE.playerController.playerNetworkHelper.RpcSendAudioInformation(soundID, pPosition);
    }

    public void PlaySoundNetwork(string pSoundName, Vector3 pPosition, float pVolume, float pPitch)
    {
        short soundID = soundNameToSoundIdDict[pSoundName];
        GameHandler.INSTANCE.playerController.playerNetworkHelper.RpcSendAudioInformationExtended(soundID, pPosition, pVolume, pPitch, null);
    }
    
    public void PlaySoundNetwork(string pSoundName, Vector3 pPosition, float pVolume, float pPitch, Fusion.NetworkObject pFollowObject)
    {
        short soundID = soundNameToSoundIdDict[pSoundName];
        GameHandler.INSTANCE.playerController.playerNetworkHelper.RpcSendAudioInformationExtended(soundID, pPosition, pVolume, pPitch, pFollowObject);
    }

    /// <summary>
    /// Returns false until GenerateSoundDict has built the dictionary.
    /// </summary>
    public bool DoesSoundExist(string soundID)
    {
        return soundDict != null && soundDict.ContainsKey(soundID);
    }

    /// <summary>
    /// Random.Range with int arguments excludes the upper bound, so each clip is equally likely;
    /// the array needs at least one element.
    /// </summary>
    public void PlayRandomSoundLocal(Vector3 position, float volume, float minPitch, float maxPitch, AudioClip[] clips,
        int priority = 0, int distance = 18, bool mono = false, bool spatialize = false,  bool disableAcoustics = false, AudioMixerGroup goalMixer = null,
        bool checkOcclusion = false, int spread = 0, Transform followObject = null)
    {
        PlayOneShotAt(position, volume, minPitch, maxPitch, 
            clips[Random.Range(0, clips.Length)], priority, distance,
            mono, spatialize, disableAcoustics, goalMixer, checkOcclusion, spread, followObject);
    }

    /// <summary>
    /// Each clip becomes its own one-shot with its own random pitch, so with spatialize on, every
    /// clip takes a slot under the spatialized cap.
    /// </summary>
    public void PlayCombinedSoundLocal(Vector3 position, float volume, float minPitch, float maxPitch, AudioClip[] clips,
        int priority = 0, int distance = 18, bool mono = false, bool spatialize = false, bool disableAcoustics = false, AudioMixerGroup goalMixer = null,
        bool checkOcclusion = false, int spread = 0, Transform followObject = null)
    {
        foreach (var clip in clips)
        {
            PlayOneShotAt(position, volume, minPitch, maxPitch, 
                clip, priority, distance,
                mono, spatialize, disableAcoustics, goalMixer, checkOcclusion, spread, followObject);
        }   
    }

    /// <summary>
    /// Waits until any CrossFadeMusicTo has finished, then swaps the clip over two frames. The
    /// volume is set to 1, not to the stored start volume.
    /// </summary>
    public void CrossFadeMusicToInstant(AudioClip clip, bool loop = true)
    {
        StartCoroutine(CrossFadeToInstant(clip, loop));
        return;
        
        IEnumerator CrossFadeToInstant(AudioClip clip, bool loop = true)
        {
            while (_inCrossFade)
            {
                yield return null;
            }
            
            musicSource.Stop();
            yield return null;
            musicSource.clip = clip;
            yield return null;
            musicSource.Play();
            musicSource.volume = 1;
            musicSource.loop = loop;
        }
    }
    
    public void CrossFadeMusicTo(AudioClip clip, float speed = 1.25f, bool loop = true)
    {
        // Set before the coroutine starts so that a CrossFadeMusicToInstant issued in the same
        // frame already sees the fade.
        _inCrossFade = true;
        StartCoroutine(CrossFadeTo(clip, speed, loop));
        return;

        IEnumerator CrossFadeTo(AudioClip clip, float speed = 1.25f, bool loop = true)
        {
            var volume = _startMusicVolume;

            // Fades out from the inspector start volume at speed per second. With start volume 1
            // and speed 1.25, each half of the fade takes about 0.8 s.
            while (volume > 0)
            {
                musicSource.volume = volume;
                volume -= GameHandler.DELTA_TIME * speed;
                yield return null;
            }

            musicSource.Stop();
            musicSource.clip = clip;
            musicSource.Play();

            while (volume < _startMusicVolume)
            {
                volume += GameHandler.DELTA_TIME * speed;
                musicSource.volume = volume;
                yield return null;
            }

            musicSource.volume = _startMusicVolume;
            musicSource.loop = loop;
            _inCrossFade = false;
        }
    }

    /// <summary>
    /// A missing or stopped source reports 1, so in the eviction ordering it counts as finished.
    /// </summary>
    public static float GetNormalizedTime(AudioSource src)
    {
        if (!src || !src.isPlaying) return 1f;
        return src.time / src.clip.length;
    }
    
    /// <summary>
    /// Linear falloff between minDistance and maxDistance. For example, min 1, max 11 and distance
    /// 6 give t = 0.1 and weight 0.5, so source volume 0.8 with listener volume 1 yields 0.4.
    /// </summary>
    public static float EstimateVolume3D(AudioSource src, Vector3 listenerPos)
    {
        if (src == null || !src.isPlaying || src.mute) return 0f;

        float emitterDst = Vector3.Distance(src.transform.position, listenerPos);
        
        // The 0.0001 floor keeps min above zero, and max is raised to at least min.
        float min = Mathf.Max(0.0001f, src.minDistance);
        float max = Mathf.Max(min, src.maxDistance);

        // Inside the core: treat as full 3D volume, like Unity
        if (emitterDst <= min)
            return Mathf.Clamp01(src.volume * AudioListener.volume);

        // Beyond falloff end: silent
        if (emitterDst >= max)
            return 0f;
        
        float t = 1f / (max - min); // 1/(max−min)
        float logWeight = 1f - (emitterDst - min) * t;

        return Mathf.Clamp01(src.volume * logWeight * AudioListener.volume);
    }
    
    /// <summary>
    /// Sounds farther from the headset than distance are dropped before any source is used, and the
    /// same distance becomes the source's maxDistance.
    /// </summary>
    public void PlayOneShotAt(Vector3 position, float volume, float minPitch, float maxPitch, AudioClip clip,
        int priority = 0, int distance = 18, bool mono = false, bool spatialize = false, bool disableAcoustics = false, AudioMixerGroup goalMixer = null,
        bool checkOcclusion = false, int spread = 0, Transform followObject = null)
    {
        if(clip == null) return;
        if (GameHandler.INSTANCE == null || GameHandler.INSTANCE.playerHeadset == null) return;
        if (Vector3.Distance(GameHandler.INSTANCE.playerHeadset.position, position) > distance) return;

        AudioSource source = null;
        
        if (mono)
            source = GetMonoSourceNotInUse(priority);
        else
        {
            // we have to manage multiple audio sources, especially spatialized ones
            // these tend to be the source of a blue screen of death

            if (_currentSpatializedSounds.Count >= MAX_PLAYING_SPATIALIZED_SOUNDS)
            {
                // build a cheap “score” per source
                _currentSpatializedSounds = _currentSpatializedSounds.Where(x => x != null).ToList();
                // The victim is the source with the lowest estimated volume at the headset; among
                // equal volumes, the one furthest through its clip goes first.
                AudioSource victim = _currentSpatializedSounds
                    .OrderBy(x => EstimateVolume3D(x, GameHandler.INSTANCE.playerHeadset.position))  // quietest volume
                    .ThenByDescending(GetNormalizedTime)   // closest (nearly done)
                    .FirstOrDefault();

                if (victim != null)
                {
                    victim.Stop();
                    _currentSpatializedSounds.Remove(victim);
                    Destroy(victim.gameObject);
                }
                else
                    return; // dump the sound
            }
            
            // A fresh instance is used for every spatialized one-shot. It is destroyed by the
            // timed Destroy below or by eviction.
            GameObject tmp = Instantiate(audioSourcePrefab, position, Quaternion.identity);
            source = tmp.GetComponent<AudioSource>();
            
            
        }
        // A mono request returns here when every pooled source is busy and the priority cannot
        // take one over.
        if (!source) return;
        
        source.outputAudioMixerGroup = goalMixer;
        source.volume = volume;

        if (checkOcclusion)
        {
            Vector3 toPlayer = GameHandler.INSTANCE.playerHeadset.position - position;
            Vector3 straightToolPlayer = toPlayer.normalized * 0.1f;
            // The cast starts 0.1 units toward the player from the emitter. If it hits Static or
            // Ground geometry before reaching the headset, the volume is scaled to 40%.
            if (Physics.Linecast(position + straightToolPlayer, GameHandler.INSTANCE.playerHeadset.position, _occlusionMask, QueryTriggerInteraction.Ignore))
            {
                source.volume *= 0.4f;
            }
        }
        
        source.spatialize = spatialize;
        source.pitch = Random.Range(minPitch, maxPitch);
        source.transform.position = position;
        source.maxDistance = distance;
        // A spatialized source always gets spread 0; spread applies only to non-spatialized
        // sources.
        source.spread = spatialize ? 0 : spread;
        // Turns the caller's priority, where higher means more important, into Unity's scale,
        // where lower means more important. Caller 0 becomes 255 and caller 10 becomes 245.
        source.priority = 255 - priority;
        source.clip = clip;
        source.Play();

        if (!mono)
        {
            // Fire-and-forget: the list entry is removed after the clip length, and the GameObject
            // is destroyed 0.75 s after that length.
            _ = RegisterAndUnregisterSpatializedSound(source);
            Destroy(source.gameObject, source.clip.length + 0.75f);
        }
        
        if (followObject)
        {
            StartCoroutine(AdjustPositionInTime(source, followObject));
        }
        
        return;

        // Moves the source by the followed transform's frame-to-frame displacement, so the
        // starting offset is kept. Stops once either object is destroyed or playback ends.
        IEnumerator AdjustPositionInTime(AudioSource source, Transform transformToFollow)
        {
            Vector3 lastPositionOfObject = transformToFollow.position;
            while (source && transformToFollow && source.isPlaying)
            {
                if (followObject != null)
                {
                    source.transform.position += transformToFollow.position - lastPositionOfObject;
                    lastPositionOfObject = transformToFollow.position;
                }
                yield return null;
            }
        }
    }

    /// <summary>
    /// Keeps the source counted against the spatialized cap for the clip's length in milliseconds,
    /// for example 2.5 s becomes 2500.
    /// </summary>
    private async Task RegisterAndUnregisterSpatializedSound(AudioSource audioSource)
    {
        _currentSpatializedSounds.Add(audioSource);
        await Task.Delay(Mathf.RoundToInt(1000 * audioSource.clip.length));
        _currentSpatializedSounds.Remove(audioSource);
    }
    
    List<AudioSource> _currentSpatializedSounds = new List<AudioSource>();

    /// <summary>
    /// Returns the first idle pooled source. If none is idle, a positive priority may take over a
    /// busy source whose stored Unity priority is at or above 255 - priority; for example, caller
    /// 10 can take a source played at caller priority 10 or lower.
    /// </summary>
    private AudioSource GetAudioSourceNotInUse(int priority)
    {
        foreach (var source in audioPool)
        {
            if (!source.audioSource.isPlaying)
            {
                return source.audioSource;
            }
        }
        // When every source is busy, a caller priority of 0 or less gets nothing. Otherwise the
        // first pooled source playing at the same or a lower caller priority is taken over.
        if (priority <= 0)
        {
            return null;
        }
        foreach (var source in audioPool)
        {
            if (source.audioSource.priority >= 255 - priority)
            {
                return source.audioSource;
            }
        }
        return null;
    }
    
    /// <summary>
    /// Same selection rules as GetAudioSourceNotInUse, applied to the mono pool.
    /// </summary>
    private AudioSource GetMonoSourceNotInUse(int priority)
    {
        foreach (var source in audioPoolMono)
        {
            if (!source.isPlaying)
            {
                return source;
            }
        }
        if (priority <= 0)
        {
            return null;
        }

        return audioPoolMono.FirstOrDefault(x => x.priority >= 255 - priority);
    }

    /// <summary>
    /// Both sources are stopped first. With a matching floor, the ambient clip starts from 0 and
    /// the music clip is loaded but not started; without one, both stay silent.
    /// </summary>
    public void UpdateMusic(DUNGEON_FLOOR floor)
    {
        ambientSource.Stop();
        musicSource.Stop();

        var music = dungeonMusicInfos
            .FirstOrDefault(x => x.dFloor == floor);

        if (music != null)
        {
            ambientSource.clip = music.ambient;
            musicSource.clip = music.music;
            ambientSource.time = musicSource.time = 0;
            ambientSource.Play();
        }
    }
    
    /// <summary>
    /// Returns null when the current floor has no entry, where GetDungeonMusicInfoForFloor would
    /// fall back to the first entry.
    /// </summary>
    public AudioClip GetCurrentFloorMusic()
    {
        var music = dungeonMusicInfos
            .FirstOrDefault(x => x.dFloor == GameHandler.INSTANCE.currentFloor);

        return music?.music;
    }

    private void Awake()
    {
        // The first instance keeps INSTANCE; any later one destroys its own GameObject.
        if (INSTANCE == null)
            INSTANCE = this;
        else if (INSTANCE != this)
            Destroy(gameObject);
    }

    /// <summary>
    /// Amplitude conversion 10^(dB/20): 0 dB gives 1, -20 dB gives 0.1 and -6 dB gives about 0.5.
    /// </summary>
    public float DecibelToLinear(float dB)
    {
        return (float)Mathf.Pow(10f, dB/20);
    }

    /// <summary>
    /// Filled from the psvrSoundSettings JSON by GenerateSoundDict, keyed by entry name.
    /// </summary>
    Dictionary<string, float> psvrMixerSettings = new Dictionary<string, float>();
    [Serializable]
    public class PSVRSoundEntry
    {
        public string name;
        public float value;
    }
    [Serializable]
    public class PSVRSoundEntriesWrapper
    {
        public PSVRSoundEntry[] entries;
    }

    /// <summary>
    /// True while a CrossFadeMusicTo coroutine runs; CrossFadeMusicToInstant waits on it.
    /// </summary>
    private bool _inCrossFade = false;
}
