/*
 * Handles a relic pickup: it rolls which item it holds, shows it, and lets exactly one player
 * collect it. The state authority rolls the item one frame after spawning, from a position hash, a
 * per-spot offset and the floor generator's seed. It then writes the id to NetworkedRolledId,
 * while other peers read that id when they spawn. Each applied id is counted in the item
 * interpreter's spawnedRelicsInDungeon, and the previous id is uncounted on re-roll or despawn. In
 * multiplayer, collecting goes through an RPC to the state authority, which accepts the first
 * request and tells all peers who won.
 */
using Fusion;
using System.Collections;
using UnityEngine;

public class ItemUpgrade : ItemBase
{
    [Sound] public string pickupSound;
    public GameObject pickupParticles;

    public string spawnPool;
    public int forceTier = -1;
    public string forceSpawn;
    
    /// <summary>
    /// Set on the state authority once a pickup request has been accepted, and by PickUpUpgrade for
    /// the collecting player. Later requests and later local pickups are then ignored.
    /// </summary>
    public bool _didSomeonePickUp;

    public ItemInterpreter.PickupDiskRepresentation rolledItem;

    private ItemCreator _creator;
    private bool _pickedUp;

    private int _overrideHash;

    [Networked]
    public NetworkString<_64> NetworkedRolledId { get; set; }

    /// <summary>
    /// Loads the pickup for the networked id and builds its mesh. The dungeon relic counter is
    /// updated unless the previous call went through ChangeNetworkedRolledIdWithLocalPrediction.
    /// The flag set there makes the very next call skip counting once and then clears it.
    /// </summary>
    private void OnRolledIdChanged()
    {
        rolledItem = GI.itemInterpreter.GetPickupById(NetworkedRolledId.Value);
        GenerateItem();

        if (_networkedRolledIdChangedLocally)
        {
            _networkedRolledIdChangedLocally = false;
        }
        else
        {
            UpdateSpawnedRelicsInDungeon();
            _previousNetworkedRolledId = NetworkedRolledId.Value;

            // Adds the id with a count of 1, or increments the existing count. For example,
            // rolling "x" and then re-rolling to "y" leaves x decremented and y at +1.
            if(GI.itemInterpreter.spawnedRelicsInDungeon.TryAdd(NetworkedRolledId.Value, 1) == false)
            {
                GI.itemInterpreter.spawnedRelicsInDungeon[NetworkedRolledId.Value] += 1;
            }
        }
    }

    private void UpdateSpawnedRelicsInDungeon()
    {
        // Nothing has been counted yet, so there is nothing to decrement.
        if (_previousNetworkedRolledId == null)
            return;

        GI.itemInterpreter.DecreasedSpawnedRelicsInDungeonById(_previousNetworkedRolledId);
    }

    private bool _networkedRolledIdChangedLocally;
    private string _previousNetworkedRolledId;//Used to decrement counter if someone else changed a networked value

    private void ChangeNetworkedRolledIdWithLocalPrediction(string newId)
    {
        // Applies the change right away on this peer. The flag is set only after OnRolledIdChanged
        // has counted the id, so it affects the next call.
        NetworkedRolledId = newId;
        OnRolledIdChanged();

        _networkedRolledIdChangedLocally = true;
    }

    public override void Spawned()
    {
        base.Spawned();

        GI.playerController.minimap.AddObjectToShowOnMap(gameObject, Minimap.MinimapIconType.RELIC);
        if (GI.currentFloor != DUNGEON_FLOOR.HOME_BASE)
        {
            // Outside the home base, the relic is added to the current floor's list of objects to
            // remove when the floor is finished.
            GI.killAfterFloorComplete[GI.currentFloor].Add(gameObject);
        }
        
        _creator = GetComponentInChildren<ItemCreator>();

        if (HasStateAuthority)
        {
            StartCoroutine(HandleSpawn());
        }
        else
        {
            OnRolledIdChanged();
            // Only the state authority simulates the physics, so proxies keep the rigidbody
            // kinematic.
            rigidb.isKinematic = true;
        }
    }
    private IEnumerator HandleSpawn()
    {
        yield return null;//Need a frame for the world generator to register

        RollItem();

        if (isPushaway)//Sets spawn height only when state authority
        {
            SetDistanceOverGround(GameHandler.INSTANCE.defaultItemHoverHeight, 0f);
        }
    }

    public void OverrideHash(int hash)
    {
        _overrideHash = hash;
    }

    public void RollItem()
    {
        // A forced id that doesn't resolve despawns the relic on the authority instead of rolling
        // a random one.
        if (forceSpawn.Length > 0)
        {
            rolledItem = GI.itemInterpreter.GetPickupById(forceSpawn);

            if (rolledItem == null)
            {
                ADVRLogger.LogError("Trying to force spawn item \"" + forceSpawn + "\" with no entry! This is a bug.");

                if (HasStateAuthority) Runner.Despawn(networkObject);

                return;
            }
        }
        else
        {
            var currentPosShifted = Util.GetPositionForHashFromPosition(transform.position);

            if (GI.currentWorldGenerator != null)
            {
                //Make sure to get a different number when spawning over same spot to override spawn location
                if (GI.currentWorldGenerator.rolledUpgradesSamePositionHashOffset.TryGetValue
                        (currentPosShifted, out int i))
                {
                    _overrideHash = Util.Hash(_overrideHash + i);
                    GI.currentWorldGenerator.rolledUpgradesSamePositionHashOffset[currentPosShifted] = Util.Hash(i);
                }
                else
                {
                    GI.currentWorldGenerator.rolledUpgradesSamePositionHashOffset.Add(currentPosShifted,
                        Util.GetHashFromPosition(currentPosShifted));
                }
            }
            var hash = _overrideHash == 0 ? Util.GetHashFromPosition(transform.position) : _overrideHash;
            var generatorAtRealPos = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
            if (generatorAtRealPos != null)
            {
                // Mixing in the seed of the generator under the relic makes the same position give
                // different items across generated layouts.
                hash = Util.Hash(hash + generatorAtRealPos.seed);
            }

            rolledItem = GI.itemInterpreter.GetRandomPickup
            (hash,
                spawnPool,
                forceTier,
                GI.IsInArenaMode() ? ArenaManager.INSTANCE.arenaWaves.blockedRelics : null);
        }

        // Covers the random path returning nothing. The relic is removed instead of staying empty.
        if (rolledItem == null)
        {
            if (HasStateAuthority) Runner.Despawn(networkObject);

            return;
        }

        ChangeNetworkedRolledIdWithLocalPrediction(rolledItem.id);
    }

    public override string GetLocalizedName()
    {
        // Returns an empty name until an item has been rolled or received.
        if (rolledItem == null) return "";
        return rolledItem.GetLocalizedName();
    }

    public override string GetLocalizedDesc()
    {
        if (rolledItem == null) return "";
        return rolledItem.GetLocalizedDesc();
    }

    private void GenerateItem()
    {
        if (rolledItem == null) return;

        // Leaves the creator's current sprite in place when the pickup has none.
        if (rolledItem.sprite != null) _creator.sprite = rolledItem.sprite;

        _creator.CreateItemMesh();

        displayId = rolledItem.id;
        PriceInShop = rolledItem.price;
    }

    public override void OnUseStart()
    {
        // A hand can only collect this relic when it is the closest item that hand's highlight
        // shows.
        if (IsLeftHandInteracting && GI.itemHighlightInfoLeft.GetClosestItem() != this) return;
        if (IsRightHandInteracting && GI.itemHighlightInfoRight.GetClosestItem() != this) return;


        if (GI.IsSinglePlayer())
        {
            SpawnLocalPickupParticlesAndDisable(transform.position);
            PickUpUpgrade();

            // Single player skips the network round trip: effects, pickup and a despawn after 3 s
            // all happen locally.
            DespawnAfter(3);
        }
        else
        {
            RpcSendPickUpIntent(Runner.LocalPlayer); //This asks the server if it can be picked up
        }
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)] //Sent to server
    public void RpcSendPickUpIntent(PlayerRef pSource)
    {
        // The first request the authority receives wins. Any later ones do nothing.
        if (_didSomeonePickUp == false)
        {
            RpcLetProxyPickUp(pSource, transform.position);
            DespawnAfter(3);

            _didSomeonePickUp = true;
        }
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.All)] //Sent to clients
    public void RpcLetProxyPickUp(PlayerRef pPlayer, Vector3 pPosition)
    {
        SpawnLocalPickupParticlesAndDisable(pPosition);

        // Every peer shows the effects, but only the player named by the authority gets the
        // pickup's effect.
        if (Runner.LocalPlayer == pPlayer) //I'm the one that picked it up
        {
            PickUpUpgrade();
        }
    }

    private void PickUpUpgrade()
    {
        if (_didSomeonePickUp)
        {
            ADVRLogger.Log("Someone else has already picked up this item");
            return;
        }

        _didSomeonePickUp = true;

        // A second guard so the modding event, the statistic and onPickup run at most once per
        // instance.
        if (_pickedUp) return;
        _pickedUp = true;

        GI.InvokeModdingEvent(GI.e_onPickupTaken, this);
        GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_PICKUPS_COLLECTED, 1);

        // Runs the pickup's "onPickup" behaviour with no argument.
        rolledItem.Execute("onPickup", null);
    }

    private void SpawnLocalPickupParticlesAndDisable(Vector3 pPosition)
    {
        AudioManager.INSTANCE.PlaySoundLocal(pickupSound, pPosition);

        if (pickupParticles != null)
        {
            Destroy(Instantiate(pickupParticles, pPosition, Quaternion.identity), 10f); //Do particles locally

        }
        if (HasStateAuthority)
        {
            // Only the authority moves the object, to (1000, 1000, 1000), so it stops colliding
            // during the despawn delay.
            transform.position = Vector3.one * 1000f;//Move it far away so it doesn't cause any further collisions
        }

    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        GI.playerController.minimap.RemoveObjectToShowOnMap(gameObject);

        base.Despawned(runner, hasState);
        // Removes this relic's last applied id from the dungeon counter.
        UpdateSpawnedRelicsInDungeon();
    }

    public override void OnGripStart(bool left)
    {
        base.OnGripStart(left);
        // Gripping the relic counts the same as using it.
        OnUseStart();
    }
}
