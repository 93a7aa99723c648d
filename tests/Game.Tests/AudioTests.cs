/*
 * Boots the game, then follows its music and sounds from the home base through a sword impact and
 * a volume change to a run's first floor. Sources() gathers every AudioSource in the scene, both
 * to find the impact's own source and to count sources around an unknown sound id.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class AudioTests
{
    static AudioSource[] Sources() => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);

    [Fact]
    public void MusicFollowsTheHomeBaseAndTheFloorAndAHitSoundsAtTheHitThroughTheMixerOfTheVolumeSetting()
    {
        var gh = GameBoot.Boot();
        var audio = AudioManager.INSTANCE;
        GameBoot.LeaveMainMenu(gh);
        Assert.True(PlayerLoopRunner.RunUntil(() => audio.musicSource.clip == audio.homebaseMusic && audio.musicSource.isPlaying, 300), "no home base music");
        Assert.NotNull(audio.musicSource.clip);

        // A sword's hit on a material: its impact sound plays through a source of its own where the blade met it.
        var at = gh.playerHeadset.position + Vector3.forward;
        var material = gh.impactHandler.impactInfos.First(x => x.impactSword == Sounds.IMPACT_SWORD_STONE).physicMaterial;
        gh.impactHandler.CreateImpactAt(material, at, 8, false, 1, ImpactHandler.IMPACT_TYPE.SWORD);
        // Assert.Single fails on zero or several matches, so exactly one playing source may carry
        // the first clip of the stone impact sound.
        var hit = Assert.Single(Sources(), s => s.isPlaying && s.clip == audio.soundDict[Sounds.IMPACT_SWORD_STONE].sounds[0]);
        Assert.Equal(at, hit.transform.position);
        int playing = Sources().Length;
        audio.PlaySoundLocal("no_such_sound", at);
        Assert.Equal(playing, Sources().Length);

        // The setting string is name:value; with -10, the MasterVolume parameter of the mixers
        // behind both the hit's source and the music source must read -12.5.
        gh.mainMenu.settingsObject.ApplySetting("master_volume:-10");
        Assert.All(new[] { hit, audio.musicSource }, s => Assert.True(s.outputAudioMixerGroup.audioMixer.GetFloat("MasterVolume", out float db) && db == -12.5f));

        GameBoot.StartRun(gh, "4242");
        var floorMusic = audio.dungeonMusicInfos.First(x => x.dFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE).music;
        Assert.True(PlayerLoopRunner.RunUntil(() => audio.musicSource.clip == floorMusic && audio.musicSource.isPlaying, 900), "no floor music");
    }
}
