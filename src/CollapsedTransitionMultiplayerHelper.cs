using System.Collections;
using Fusion;
using TMPro;
using UnityEngine;

public class CollapsedTransitionMultiplayerHelper : ADVRNetworkBehaviourSimple
{
    public GameObject[] objsToDisableForHost;

    public TextMeshPro multiplayerText;
    
    public override void Spawned()
    {
        base.Spawned();

        //We ensure that the masterclient has a few objects not-spawned. First they wont be needed and second they would be a collider that the master client thinks it is inside of when the network-settings are changed.
        if (HasStateAuthority)
        {
            foreach (var gObject in objsToDisableForHost)
            {
                gObject.gameObject.SetActive(false);
            }
        }

        if (!HasStateAuthority)
        {
            StartCoroutine(CheckForOnePathTransition());
        }
    }

    private IEnumerator CheckForOnePathTransition()
    {
        // Polls up to 30 times at 0.25 s, about 7.5 s, for the room to exist before giving up.
        int maxIterations = 30;
        RoomCreator.RoomFile currentRoom = null; 
        
        //We need to account for the fact that this might not be spawned yet. There is a possibility that this componment is spawned and network is enabled before the room is set. BUT this always happens when loading in..
        //So we have to wait until the room is valid at least.
        for (int i = 0; i < maxIterations; i++)
        {
            currentRoom = GI.currentWorldGenerator.GetRoomAtRealPos(transform.position, true);

            if (currentRoom != null)
            {
                break;
            }
            
            yield return new WaitForSeconds(0.25f);
        }

        if (currentRoom == null)
        {
            ADVRLogger.LogWarning($"Unable to find transition room after {maxIterations} tries!");
            yield break;
        }

        // Clients only hide the blockers in single-path transition rooms; elsewhere they stay
        // active.
        if (!currentRoom.variant.Equals("1_path"))
        {
            yield break;
        }

        foreach (var gObject in objsToDisableForHost)
        {
            gObject.gameObject.SetActive(false);    
        }
    }
    
    //This should be called by the masterclient. Causes all clients to disable collider and swap out the transition.
    [Rpc(sources: RpcSources.All, targets: RpcTargets.All)]
    public void Rpc_DisableTransition()
    {
        // Every helper in the scene reacts: the caller's own instance is removed or hidden, all
        // others show the text instead.
        foreach (var instance in FindObjectsByType<CollapsedTransitionMultiplayerHelper>(FindObjectsSortMode.None))
        {
            if (instance == this)
            {
                //We need to keep masterclient around to allow players to use the dev menu, however if some other client is masterclient we cant have them taking any space
                if (networkObject.HasStateAuthority)
                {
                    // Despawning needs state authority, so only the owner can remove the networked
                    // object; others just hide its parts.
                    Runner.Despawn(networkObject);
                }
                else
                {
                    foreach (var gObject in objsToDisableForHost)
                    {
                        gObject.gameObject.SetActive(false);
                    }
                }
            }
            else
            {
                instance.multiplayerText.text = "Use other path!";
            }
        }
    }
}
