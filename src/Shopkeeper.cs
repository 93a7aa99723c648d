/*
 * Drives a shopkeeper network object. On the arena floor it only sets up its LivingBase; elsewhere
 * it watches the shop and reacts to its own death. When the player enters a shop room, nearby
 * LivingBase objects in the shop get a handler that alerts and, on the state authority, lowers the
 * shop discount. On the shopkeeper's death, nearby buy areas are triggered and despawned. If a
 * boss prefab is set, two coroutines run: one closes doors and smashes shop props, the other
 * chooses the player who starts the boss fight, moves everyone else out and spawns the boss.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

public class Shopkeeper : ADVRNetworkBehaviour
{
    public GameObject bossToSpawn;
    public GameObject bossSpawnParticlesCharge;
    public LivingBase LivingBase => _lb;

    private LivingBase _lb;
    /// <summary>
    /// Cached property ID so the per-frame SetColor calls avoid a string lookup.
    /// </summary>
    private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// Alerts closer than 0.25 s to this time are dropped, so a burst of destroyed objects gives
    /// one alert and one discount cut.
    /// </summary>
    private float _lastTimeAlert;
    private DoorPropRoomActivator[] _doorsNearby;
    private PlayerLiving _playerThatAttacked;


    public override void Spawned()
    {
        base.Spawned();
        _lb = GetComponent<LivingBase>();
        _lb.SetIgnoreHighPerformanceMode(true);
        // In the arena nothing subscribes, so there is no shop watching and no death sequence.
        if(GI.currentWorldGenerator.worldGeneratorFloor == DUNGEON_FLOOR.ARENA)
            return;
        _lb.DeathEventNetwork += Shopkeeper_DeathEvent;
        GameHandler.INSTANCE.playerLiving.RoomEntered += PlayerLiving_RoomEntered;


    }

    private void PlayerLiving_RoomEntered(RoomCreator.RoomFile _r)
    {
        if (_r.type == "shop")
        {
            foreach (LivingBase l in GameHandler.INSTANCE.GetLivingInRadius(15, transform.position, false))
            {
                // Objects with a BaseInteract are skipped, as is any whose position maps to no
                // room or to a non-shop room.
                if (l.GetComponent<BaseInteract>() != null)
                    continue;
                RoomCreator.RoomFile lrf = GameHandler.INSTANCE.currentWorldGenerator.GetRoomAtRealPos(l.transform.position);
                if (lrf != null && lrf.type == "shop")
                    l.DeathEventNetwork += DestroyedObjectInShop;
            }
        }
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
        GameHandler.INSTANCE.playerLiving.RoomEntered -= PlayerLiving_RoomEntered;
        if(_playerThatAttacked != null)
            _playerThatAttacked.DeathEventNetwork -= PlayerThatAttackedDied;
    }

    private void DestroyedObjectInShop(LivingBase l)
    {
        if (!_lb.IsValid())//despawned
            return;
        if (_lb.Health <= 0)//already dying
            return;
        if (Time.time - _lastTimeAlert > 0.25f)
        {
            _lastTimeAlert = Time.time;
            AudioManager.INSTANCE.PlaySoundLocal("enemy_alert", _lb.GetCenterInWorld(), 1, 1, null);
            GameObject lExlamationPoint = Instantiate(GameHandler.INSTANCE.exclamationMark, _lb.GetCenterInWorld() + Vector3.up,
                Quaternion.identity);
            lExlamationPoint.GetComponent<HitSplash>().SetHitSplash("!");

            if (HasStateAuthority)
                GameHandler.INSTANCE.playerLiving.ShopDiscount.RegisterAddend("shopkeeperAnnoyed", -0.02f, false);
        }
    }

    private void Shopkeeper_DeathEvent(LivingBase l)
    {
        GameHandler.INSTANCE.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.SHOPKEEPERS_KILLED);
        // Only buy areas within 15 units whose state authority is here are triggered; each is
        // despawned one second later.
        foreach (BuyItem lBuyArea in FindObjectsByType<BuyItem>(FindObjectsSortMode.None).Where(x => Vector3.Distance(transform.position, x.transform.position) < 15))
        {
            if (lBuyArea.HasStateAuthority)
            {
                lBuyArea.RpcOnBuyItem();
                RunInSeconds(1, () => { Runner.Despawn(lBuyArea.networkObject); });
            }
        }
        // Without a boss prefab the death ends after the buy areas are cleared.
        if(bossToSpawn == null)
            return;
        StartCoroutine(CloseShopDoorsAndDestroyItems());
        StartCoroutine(DoBossSpawnSequence());
    }

    IEnumerator CloseShopDoorsAndDestroyItems()
    {
        // Doors within 20 units of the shopkeeper are forced closed at once; the rage sound
        // follows 4 s later.
        _doorsNearby = FindObjectsByType<DoorPropRoomActivator>(FindObjectsSortMode.None)
            .Where(x => Vector3.Distance(x.transform.position, transform.position) < 20).ToArray();
        foreach (DoorPropRoomActivator lDoorPropRoomActivator in _doorsNearby)
        {
            lDoorPropRoomActivator.ForceClose();
        }

        yield return new WaitForSeconds(4);
        AudioManager.INSTANCE.PlaySoundLocal("enemy_corrupted_shopkeeper_rage", GameHandler.INSTANCE.playerHeadset.position, 1, 1, GameHandler.INSTANCE.playerHeadset.transform);
        if (HasStateAuthority)
        {
            List<LivingBase> lWorldLiving = GameHandler.INSTANCE.globalLivingList;
            // The count is rechecked on each step because the list may change during the waits
            // below.
            for (int i = lWorldLiving.Count - 1; i > 0; i--)
            {
                if (lWorldLiving.Count <= i)
                    continue;

                LivingBase lb = lWorldLiving[i];
                if (!lb.CompareTag("DestroyProp"))
                    continue;
                ItemBase ib = lb.GetComponent<ItemBase>();
                if (ib && ib.IsInInventory || !lb || !lb.transform)
                    continue;

                // The generator is found from the shopkeeper's position and the room from the
                // prop's, so only props inside a shop room are hit.
                RoomCreator.RoomFile lrf = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position)
                    .GetRoomAtRealPos(lb.transform.position);
                if (lrf == null || lrf.type != "shop")
                    continue;
                lb.DoHit(null, 20000);
                // The wait is 10 / Count seconds per hit, e.g. 0.05 s with 200 entries, so the
                // pass lasts about ten seconds at most.
                yield return new WaitForSeconds(10f / lWorldLiving.Count);
            }

            // Accessing material gives each renderer its own copy, so only these meshes glow. The
            // fade reaches full after about 3 s, since 0.33 per second needs 3.03 s to reach 1.
            MeshRenderer[] lMeshes = GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer lMesh in lMeshes)
                lMesh.material.EnableKeyword("_EMISSION");
            float lCurrentStep = 0;
            while (lCurrentStep < 1)
            {
                foreach (MeshRenderer lMesh in lMeshes)
                    lMesh.material.SetColor(_emissionColor, Color.Lerp(Color.black, new Color(0.9176471f, 0.36862746f, 1), lCurrentStep));
                lCurrentStep += GameHandler.DELTA_TIME * 0.33f;
                yield return null;
            }
        }
    }

    IEnumerator DoBossSpawnSequence()
    {
        AudioManager lam = AudioManager.INSTANCE;

        lam.musicSource.Stop();
        lam.musicSource.clip = lam.shopkeeperDeathMusic;
        lam.musicSource.Play();

        bossSpawnParticlesCharge.SetActive(true);

        // If nobody hit the shopkeeper, the state authority records an alive player instead. The
        // index, from 0 to count minus one, comes from a hash of the x position times 1000,
        // truncated to an int.
        if (_lb.NetworkLivingInfoRef.lastPlayerThatHit == PlayerRef.None && HasStateAuthority)
        {
            int lPlayerInt = Util.GetRandomNumberFromHash((int)(transform.position.x * 1000f), 0, GI.GetAllAlivePlayers().Count - 1);
            NetworkHandler.SpawnedPlayerInfo lPlayer = GI.GetAllAlivePlayers()[lPlayerInt];
            _lb.NetworkLivingInfoRef.lastPlayerThatHit = lPlayer.spawnedPlayerId;
        }

        yield return new WaitForSeconds(10);
        
        // After the 10 s wait each peer checks for itself whether it is the recorded hitter; that
        // player waits 4.5 s more while the others are moved out.
        bool lBossFightStarter = Runner.LocalPlayer == _lb.NetworkLivingInfoRef.lastPlayerThatHit;


        if (lBossFightStarter)
            yield return new WaitForSeconds(4.5f);

        WorldGeneratorEvolved lGenerator = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);

        if (!lBossFightStarter)
        {
            // A door links the rooms when 2 units along its right lies the shop's predecessor and
            // 2 units against it lies the player's room. The player is moved to the predecessor
            // side of the first such door.
            RoomCreator.RoomFile lReferencePrevious = lGenerator.GetRoomAtRealPos(transform.position)?.predecessor;
            RoomCreator.RoomFile lCurrentPlayerRoom = lGenerator.GetRoomAtRealPos(GI.playerLiving.transform.position);
            IEnumerable<DoorPropRoomActivator> lLinkingDoors = FindObjectsByType<DoorPropRoomActivator>(FindObjectsSortMode.None).Where(x =>
                lGenerator.GetRoomAtRealPos(x.transform.position + x.transform.right * 2) == lReferencePrevious && lGenerator.GetRoomAtRealPos(x.transform.position - x.transform.right * 2) == lCurrentPlayerRoom);
            DoorPropRoomActivator[] lDoorPropRoomActivators = lLinkingDoors as DoorPropRoomActivator[] ?? lLinkingDoors.ToArray();

            if (lDoorPropRoomActivators.Any())
            {
                GI.TeleportTo(lDoorPropRoomActivators.ElementAt(0).transform.position + lDoorPropRoomActivators.ElementAt(0).transform.right * 2, true);
            }
            else if (lReferencePrevious != null && lCurrentPlayerRoom != null && lCurrentPlayerRoom.type == "shop")
            {
                GI.TeleportTo(lReferencePrevious.GetWorldPosBase(), false);
                yield return new WaitForSeconds(0.25f);
                GI.playerLiving.TeleportToNearestSolidTile();
            }
        }

        if (lBossFightStarter)
        {
            // The starter watches its own death so the boss can be ended; Despawned removes this
            // subscription.
            _playerThatAttacked = GI.GetPlayerById(_lb.NetworkLivingInfoRef.lastPlayerThatHit).playerLiving;
            _playerThatAttacked.DeathEventNetwork += PlayerThatAttackedDied;
            // The boss is queued at the tile's yOffset height plus 0.5, parented under the
            // generator.
            float yOffset = lGenerator.GetTileAtRealPos(transform.position).yOffset;
            GameHandler.INSTANCE.QueueInstantiate(bossToSpawn,
                new Vector3(transform.position.x, yOffset, transform.position.z) + Vector3.up * 0.5f,
                Quaternion.identity, lGenerator.transform);
            lam.CrossFadeMusicTo(lam.shopkeeperFightMusic, 1.25f);
        }
        else
        {
            // Everyone except the starter returns to the current floor's music.
            lam.CrossFadeMusicToInstant(lam.GetCurrentFloorMusic());
        }
        bossSpawnParticlesCharge.SetActive(false);
    }

    private void PlayerThatAttackedDied(LivingBase l)
    {
        // Ends the fight by calling OnDeath on the enemyBase of an AICorruptedShopkeeper found in
        // the scene.
        FindAnyObjectByType<AICorruptedShopkeeper>().enemyBase.OnDeath();
    }
}
