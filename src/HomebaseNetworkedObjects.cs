/*
 * Keeps the homebase's networked objects in the network session. Start records each child
 * NetworkObject's cleaned name and pose and registers for game-handler events. Once the game
 * handler is initialised, a master client respawns those objects from the string-to-object mapper.
 * In singleplayer, the unspawned scene copies are removed. DestroyHomebaseNetworkObjects later
 * removes everything tracked in _spawnedObjects.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Fusion;
using UnityEngine;

public class HomebaseNetworkedObjects : MonoBehaviour
{
    /// <summary>
    /// Filled from the editor through the GetObjectsToNetwork context menu, which collects every
    /// NetworkObject under this transform.
    /// </summary>
    public NetworkObject[] objectsToNetwork;
    /// <summary>
    /// Holds the mapper key, world position and rotation of each scene object that passed the
    /// mapper check. SpawnHomebaseNetworkObjects uses these as its spawn list.
    /// </summary>
    private List<(string, Vector3, Quaternion)> _networkedObjectsInHomebase = new();
    private readonly List<NetworkObject> _spawnedObjects = new();
    /// <summary>
    /// The latest started instance replaces and destroys any earlier one.
    /// </summary>
    public static HomebaseNetworkedObjects INSTANCE;
    private static GameHandler GI => GameHandler.INSTANCE;



    [ContextMenu("GetObjectsToNetwork")]
    public void GetObjectsToNetwork()
    {
        objectsToNetwork = GetComponentsInChildren<NetworkObject>();
    }

    // Start is called before the first frame update
    void Start()
    {
        _spawnedObjects.AddRange(objectsToNetwork);
        foreach (NetworkObject t in objectsToNetwork)
        {
            if (t == null) continue;

            // Strips Unity duplicate suffixes so copies share one mapper key, e.g. "Crate (2)"
            // becomes "Crate".
            var nameCleaned = Regex.Replace(t.gameObject.name, @"\s*\(\d+\)", "");

            // Objects without a mapper entry could not be respawned by name, so they are only
            // logged and skipped.
            if (!GI.stringToObjectMapper.stringToObjectDict.ContainsKey(nameCleaned))
            {
                ADVRLogger.LogEditorError("Networked object " + t.name + " has no string to object mapper entry!");
                continue;
            }

            _networkedObjectsInHomebase.Add((nameCleaned, t.transform.position, t.transform.rotation));
            _spawnedObjects.Add(t);
        }

        GI.PlayerJoined += Instance_PlayerJoined;
        GI.GameHandlerInitialized += GI_GameHandlerInitialized;

        // Destroys the previous homebase's whole GameObject before taking over the static
        // reference.
        if (INSTANCE != null)
            Destroy(INSTANCE.gameObject);
        INSTANCE = this;
    }

    private void OnDestroy()
    {
        GI.PlayerJoined -= Instance_PlayerJoined;
        GI.GameHandlerInitialized -= GI_GameHandlerInitialized;
    }

    private void GI_GameHandlerInitialized(bool wasFirstLoad)
    {
        var isSingleplayer = GI.IsSinglePlayer();
        DestroyExistingNonNetworkedObjects(wasFirstLoad, isSingleplayer);

        // Only the master client spawns, so each object is created once per session.
        if (GI.IsMasterClient())
            SpawnHomebaseNetworkObjects();
    }

    /// <summary>
    /// Destroy objects in the scene that are marked for networking, that haven't been spawned yet since beforeSpawned couldn't override the state authority!
    /// This only happens in singleplayer
    /// </summary>
    /// <param name="wasFirstLoad"></param>
    /// <param name="isSingleplayer"></param>
    private void DestroyExistingNonNetworkedObjects(bool wasFirstLoad, bool isSingleplayer)
    {
        // Only the first load in singleplayer leaves unspawned scene copies behind.
        if (!wasFirstLoad || !isSingleplayer)
            return;

        foreach (var entry in objectsToNetwork)
        {
            // IsValid is false for objects the runner never spawned, so only those local leftovers
            // are destroyed.
            if (entry != null && !entry.IsValid)
                Destroy(entry.gameObject);
        }
    }

    public void DestroyHomebaseNetworkObjects()
    {
        ADVRLogger.LogEditor("Destroying homebase network objects");
        foreach (var obj in _spawnedObjects)
        {
            if (obj == null) continue;

            // Spawned objects are despawned through the runner, and only by the state-authority
            // holder. Unspawned ones are destroyed locally.
            if (obj.IsValid)
            {
                if (obj.HasStateAuthority)
                    GI.networkHandler.GetNetworkRunner().Despawn(obj);
            }
            else
            {
                Destroy(obj.gameObject);
            }
        }

        _spawnedObjects.Clear();
    }

    public void SpawnHomebaseNetworkObjects()
    {
        foreach (var entry in _networkedObjectsInHomebase)
        {
            // Each recorded entry is resolved back to its prefab through the mapper key and queued
            // at the saved pose. Its NetworkObject is tracked so DestroyHomebaseNetworkObjects can
            // remove it later.
            var obj = GI.QueueInstantiate(GI.stringToObjectMapper.GetObject(entry.Item1), entry.Item2, entry.Item3);
            _spawnedObjects.Add(obj.GetComponent<NetworkObject>());
        }
    }

    private void Instance_PlayerJoined(PlayerRef pPlayerRef)
    {
        // Spawns only when the player who joined is the local player and this runner is the
        // shared-mode master client.
        if (GI.networkHandler.GetNetworkRunner().IsSharedModeMasterClient &&
            GI.networkHandler.IsLocalPlayer(pPlayerRef))
            SpawnHomebaseNetworkObjects();
    }
}
