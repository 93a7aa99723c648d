/*
 * Relays player events between peers through Fusion RPCs: sounds, teleports, kicks, a
 * spawn-position effect, and relic pickups and removals. Every RPC body runs only while InvokeRpc
 * is set, and clears it first. Pickup RPCs go from the state authority to proxies. There,
 * RegisterItem runs relic scripts, applies colours, counts non-shared relics per source player in
 * the shared activePickupsFromPlayers dictionary and adds an inventory image. RpcUnregisteredItem
 * reverses the count and the image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;
using WattleScript.Interpreter;

public class PlayerNetworkHelper : ADVRNetworkBehaviourSimple
{
    /// <summary>
    /// Set in Spawned. RpcTeleportTo reads its teleportOffset, so a teleport needs Spawned to have
    /// run.
    /// </summary>
    private PlayerController _playerController;
    /// <summary>
    /// Static, so it outlives this object. Once set, later kick RPCs for the local player no longer
    /// trigger a reload. Nothing here clears it.
    /// </summary>
    public static bool WAS_KICKED_FROM_GAME;
    /// <summary>
    /// Raised once after a whole batch has been registered, not once per item.
    /// </summary>
    public static event Action BatchRegisteredPickups;

    public override void Spawned()
    {
        base.Spawned();
        _playerController = GetComponent<PlayerController>();
    }


    [Rpc(RpcSources.All, RpcTargets.All)]
    public void RpcSendAudioInformation(short pSoundID, Vector3 pPosition)
    {
        if (InvokeRpc)
        {
            InvokeRpc = false;

            // The short id sent over the network is looked up in soundDictForNetwork to get the
            // local sound effect id.
            AudioManager.INSTANCE.PlaySoundLocal(AudioManager.INSTANCE.soundDictForNetwork[pSoundID].soundEffectID,
                pPosition, 1f, 1f);
        }
    }

    [Rpc(RpcSources.All, RpcTargets.All)]
    public void RpcSendAudioInformationExtended(short pSoundID, Vector3 pPosition, float pVolume, float pPitch,
        NetworkObject pFollowObject)
    {
        if (InvokeRpc)
        {
            InvokeRpc = false;

            // A null follow object plays the sound at the fixed position instead of attaching it
            // to a transform.
            AudioManager.INSTANCE.PlaySoundLocal(AudioManager.INSTANCE.soundDictForNetwork[pSoundID].soundEffectID,
                pPosition, pVolume, pPitch, pFollowObject == null ? null : pFollowObject.transform);
        }
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void RpcTeleportTo(Vector3 position, bool skipOffset)
    {
        if (InvokeRpc)
        {
            InvokeRpc = false;

            // Without skipOffset the controller's offset is added, so position (0,0,0) with offset
            // (0,1,0) lands at (0,1,0).
            if (!skipOffset)
            {
                position += _playerController.teleportOffset;
            }

            transform.position = position;
        }
    }

    [WattleScriptHidden]
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    public void RpcKickPlayer([RpcTarget] PlayerRef pPlayerRef)
    {
        if (InvokeRpc)
        {
            InvokeRpc = false;

            // The call is aimed at one player, and this check makes only that player's own peer
            // react.
            if (Runner.LocalPlayer == pPlayerRef)
            {
                if (!WAS_KICKED_FROM_GAME)
                {
                    WAS_KICKED_FROM_GAME = true;

                    // Resets the stored single-player position and rotation to zero and identity
                    // before the reload.
                    NetworkHandler.LAST_SINGLEPLAYER_POSITION_ROTATION = (Vector3.zero, Quaternion.identity);
                    GI.ForceReloadGameWithFadeout();
                }
            }
        }
    }

    
    [Rpc(RpcSources.All, RpcTargets.All)]
    public void RpcTeleportAllPlayersToLocation(Vector3 position)
    {
        if (InvokeRpc)
        {
            InvokeRpc = false;

            // Each receiving peer moves its own local player, not this object's player.
            GI.playerController.TeleportPlayerToLocation(position);
        }
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void RpcTeleportPlayerToLocation(Vector3 position)
    {
        if (InvokeRpc)
        {
            InvokeRpc = false;

            // Only the peer holding state authority over this object performs the teleport.
            if (HasStateAuthority)
            {
                ADVRLogger.Log($"TELEPORT PLAYER TO {position}");
                GI.playerController.TeleportPlayerToLocation(position);
            }
        }
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.Proxies)]
    public void RpcUnregisteredItem(byte itemIndex, PlayerRef source)
    {
        if (InvokeRpc)
        {
            InvokeRpc = false;

            // The byte index selects an entry in pickupsOnDisk, so only the first 256 entries can
            // be addressed.
            ItemInterpreter.PickupDiskRepresentation item = GI.itemInterpreter.pickupsOnDisk[itemIndex];
            // The count drops by one and the entry is removed at zero: a count of 2 becomes 1 and
            // stays, while 1 becomes 0 and is removed. The image is removed even when no count
            // existed.
            if (GI.itemInterpreter.activePickupsFromPlayers.ContainsKey(source))
            {
                if (GI.itemInterpreter.activePickupsFromPlayers[source].ContainsKey(item))
                {
                    GI.itemInterpreter.activePickupsFromPlayers[source][item]--;

                    if (GI.itemInterpreter.activePickupsFromPlayers[source][item] <= 0)
                    {
                        GI.itemInterpreter.activePickupsFromPlayers[source].Remove(item);
                    }
                }
            }

            GI.inventory.RemovePickupImage(item, source);
        }
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.Proxies)]
    public void RpcRegisteredItem(byte itemIndex, RpcInfo info = default)
    {
        if (InvokeRpc)
        {
            InvokeRpc = false;

            // info.Source is the player that sent the RPC, and relic effects are attributed to it.
            RegisterItem(itemIndex, false, info.Source);
        }
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.Proxies)]
    public void RpcBatchRegisterItems(byte[] itemIndices, bool skipSharedRelics, RpcInfo info = default)
    {
        if (InvokeRpc)
        {
            InvokeRpc = false;

            // The same skipSharedRelics flag applies to every index in the batch.
            foreach (var index in itemIndices)
            {
                RegisterItem(index, skipSharedRelics, info.Source);
            }

            BatchRegisteredPickups?.Invoke();
        }

    }

    void RegisterItem(byte itemIndex, bool skipSharedRelics, PlayerRef source)
    {
        // The sender's current weapon combo id selects which override relics apply and is passed
        // on for colours.
        string weaponId = GI.GetPlayerById(source).playerController.networkedPlayerInventory.CurrentNetworkedWeaponInfo
            .currentWeaponComboId.Value;

        var relic = GI.itemInterpreter.pickupsOnDisk[itemIndex];
        ADVRLogger.Log("RPC REGISTERED RELIC " + relic.id);

        // Non-shared relics always run their script. Shared relics skip it only when
        // skipSharedRelics is true.
        if (!relic.isSharedItem || !skipSharedRelics)
        {
            // A relic in this weapon's override list with the same id replaces the base relic's
            // script.
            var weaponRelic = GI.itemInterpreter.weaponOverridePickupsOnDisk[weaponId]
                .FirstOrDefault(x => x.id == relic.id);

            if (weaponRelic != null)
            {
                ADVRLogger.Log("found override relic: " + weaponRelic.id);
                weaponRelic.RefreshGlobals();

                // The hook runs only when the script text contains its name, so relics without it
                // are skipped.
                if (weaponRelic.GetCode().Contains("onPickupProxies"))
                    weaponRelic.Execute("onPickupProxies", source);
            }
            else
            {
                if (relic.GetCode().Contains("onPickupProxies"))
                    relic.Execute("onPickupProxies", source);
            }
        }

        // Colours are applied whether or not a script ran or the relic is shared.
        GI.relicColorManager.TryApplyColors(relic.id, weaponId, source);

        // Shared relics are never counted, so unregistering one later only removes its image.
        if (!relic.isSharedItem)
        {
            if (GI.itemInterpreter.activePickupsFromPlayers.ContainsKey(source))
            {
                if (GI.itemInterpreter.activePickupsFromPlayers[source].ContainsKey(relic))
                {
                    GI.itemInterpreter.activePickupsFromPlayers[source][relic]++;
                }
                else
                {
                    GI.itemInterpreter.activePickupsFromPlayers[source].Add(relic, 1);
                }
            }
            else
            {
                GI.itemInterpreter.activePickupsFromPlayers.Add(source,
                    new Dictionary<ItemInterpreter.PickupDiskRepresentation, int>() { { relic, 1 } });
            }
        }


        // An image is added on every registration, shared or not.
        GI.inventory.AddPickupImage(relic.sprite, relic, source);
    }

    [Rpc(RpcSources.All, RpcTargets.All)]
    public void RpcCreateSpawnAnimationCross(Vector3 pPosition)
    {
        if (InvokeRpc)
        {
            InvokeRpc = false;

            // The effect prefab is found by a string key and instantiated through GI's queue
            // rather than at once.
            GI.QueueInstantiate(GI.stringToObjectMapper.GetObject("enemy_spawn_position_animation"), pPosition,
                Quaternion.identity);
        }
    }
}
