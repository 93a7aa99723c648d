// The first scene's audio: the AudioManager with the game's mixer, a sound repository entry (a blank clip) for each
// sound id of Sounds, the source prefab it plays sounds through, and blank music clips for the home base and for each
// floor and its boss; the ImpactHandler's materials with the sounds of a sword, knife or flail hitting them.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

public static partial class FirstScene
{
    /// <summary>The game's mixer: every mixer group of the scene is one of its groups.</summary>
    static AudioMixer mixer;

    static string[] SoundIds() => typeof(Sounds).GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.IsLiteral).Select(f => (string)f.GetRawConstantValue()).Where(id => id != null).ToArray();

    static void CreateAudio(Transform scene, Transform prefabs)
    {
        mixer = new AudioMixer();
        var audioManager = New("AudioManager", scene).AddComponent<AudioManager>();
        audioManager.audioSourcePrefab = New("AudioSource", prefabs);
        audioManager.audioSourcePrefab.AddComponent<AudioSource>();
        FillSceneReferences(audioManager, false);
        audioManager.psvrSoundSettings = new TextAsset("[]");
        audioManager.musicSource.outputAudioMixerGroup = audioManager.ambientSource.outputAudioMixerGroup = audioManager.musicAndAmbianceGroup;
        foreach (var id in SoundIds())
        {
            var sound = ScriptableObject.CreateInstance<ADVRSoundEffectSO>();
            sound.soundEffectID = id;
            sound.sounds = new[] { new AudioClip { name = id } };
            sound.goalMixerGroup = audioManager.sfxGroup;
            audioManager.soundRepo.Add(sound);
        }
        audioManager.homebaseMusic = new AudioClip { name = "homebase_music" };
        audioManager.dungeonMusicInfos = Enum.GetValues<DUNGEON_FLOOR>().Where(f => f != DUNGEON_FLOOR.HOME_BASE && f != DUNGEON_FLOOR.NONE)
            .Select(f => new AudioManager.DungeonMusicInfo { dFloor = f, music = new AudioClip { name = f + "_music" }, boss = new AudioClip { name = f + "_boss" } }).ToArray();
    }

    static ImpactHandler CreateImpactHandler(GameObject gameHandler)
    {
        var impactHandler = gameHandler.AddComponent<ImpactHandler>();
        // One material for each material a sword hit sounds on; the knife and flail sounds where Sounds names them.
        var ids = SoundIds();
        string Id(string weapon, string material) => ids.FirstOrDefault(x => x == "impact_" + weapon + "_" + material);
        impactHandler.impactInfos = ids.Where(id => id.StartsWith("impact_sword_")).Select(id => id.Substring("impact_sword_".Length))
            .Select(m => new ImpactHandler.ImpactInfo { physicMaterial = new PhysicsMaterial { name = m }, impactSword = Id("sword", m), impactKnife = Id("knife", m), impactFlail = Id("flail", m) })
            .ToArray();
        return impactHandler;
    }
}
