/*
 * Objects spawned with the OnBeforeSpawned callback get a networked Registered flag. On host
 * migration, DestroyAllRegisteredComponents deletes each flagged object whose network object is
 * still valid. Prefabs that lack this component are reported as errors.
 */
using UnityEngine;
using Fusion;

public partial class DestroyOnHostMigration : ADVRNetworkBehaviourSimple
{
    /// <summary>
    /// Set before spawn, so the flag is part of the object's initial networked state.
    /// </summary>
    [Networked] public NetworkBool Registered { get; set; }

    /// <summary>
    /// The returned callback runs just before spawning. When networked is false, a missing
    /// component passes without an error.
    /// </summary>
    public static NetworkRunner.OnBeforeSpawned OnBeforeSpawned(GameObject prefab, bool networked = true)
    { 
        return (NetworkRunner _, NetworkObject networkObject) =>
        {
            if (networkObject.TryGetComponent(out DestroyOnHostMigration destroyOnHostChange))
            {
                destroyOnHostChange.Registered = true;
            }
            else if (networked)
            {
                LogMissingComponent(prefab);
            }
        };
    }

    public static void DestroyAllRegisteredComponents()
    {
        // Includes inactive objects, and skips any object never flagged Registered or whose
        // network object is missing or invalid.
        DestroyOnHostMigration[] lHostMigrationComponents = FindObjectsByType<DestroyOnHostMigration>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        
        GameHandler lGameHandler = GameHandler.INSTANCE;
        
        var isHost = lGameHandler.networkHandler.GetNetworkRunner().IsSharedModeMasterClient;
        
        foreach (var destroyOnHostMigration in lHostMigrationComponents)
        {
            if (destroyOnHostMigration.networkObject == null || !destroyOnHostMigration.networkObject.IsValid || !destroyOnHostMigration.Registered)
            {
                continue;
            }
            
            // The second argument is true on every peer except the shared-mode master client.
            lGameHandler.Delete(destroyOnHostMigration.gameObject, !isHost);
        }
    }

    public static void CheckForComponent(GameObject gameObject)
    {
        if (gameObject.GetComponent<DestroyOnHostMigration>() == null)
        {
            LogMissingComponent(gameObject);
        }
    }

    private static void LogMissingComponent(GameObject prefab)
    {
        ADVRLogger.LogError($"Object '{prefab.name}' has no DestroyOnHostMigration component! During host migration this will cause problems.", prefab);
    }
}
