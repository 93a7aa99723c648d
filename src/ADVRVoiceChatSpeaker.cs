/*
 * A voice chat speaker that waits until the player holding its state authority is registered. It
 * then parents itself to that player's head at zero offset and caches its AudioSource, which
 * IsSpeakerEnabled and AdjustVolume then use.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Voice.Fusion;
using Fusion;
using UnityEngine;

public class ADVRVoiceChatSpeaker : ADVRNetworkBehaviour
{
    private AudioSource _speakerSource;
    
    public override void Spawned()
    {
        base.Spawned();
        StartCoroutine(AttachToPlayerHead());
    }
    
    public bool IsSpeakerEnabled()
    {
        return _speakerSource.enabled;
    }
    
    public void AdjustVolume(float volume, bool volumeEnabled)
    {
        // A volume outside 0 to 1 is logged and ignored, and both the volume and the enabled state
        // stay unchanged.
        if (volume < 0 || volume > 1)
        {
            ADVRLogger.LogError($"Can't adjust volume to {volume}, has to be within a 0 -> 1 range");
            return;
        }
        
        _speakerSource.volume = volume;
        _speakerSource.enabled = volumeEnabled;
    }

    private IEnumerator AttachToPlayerHead()
    {
        yield return new WaitUntil(() => GI.GetPlayerById(networkObject.StateAuthority) != null);
        
        transform.parent = GI.GetPlayerById(networkObject.StateAuthority).playerHead.transform;
        transform.localPosition = Vector3.zero;
        
        _speakerSource = GetComponent<AudioSource>();
        
        yield break;
    }
}
