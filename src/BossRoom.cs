/*
 * Runs a boss fight inside an invisible trigger box. On the state-authority peer, the first player
 * to enter starts a coroutine. It waits for every alive player to be inside, pulls dead players
 * in, waits for the room's monolith door, and spawns a boss into the networked spawnedBoss
 * property. That property's change callback announces the fight and switches music on every peer.
 * When the boss dies, the authority collapses the old dungeon and sends encoded configs for the
 * next floors by RPC, and every peer then opens doors, completes the dungeon and builds the
 * after-boss area.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;
using UnityEngine.AI;

public partial class BossRoom : ADVRNetworkBehaviour {
    public delegate void BossFightStarted();
    public event BossFightStarted OnBossStart;

    [Sound] public string bossAnnounceSound;

    /// <summary>
    /// Set on the first qualifying trigger entry so later entries don't start the boss routine a
    /// second time.
    /// </summary>
    private bool _hasStartedRoutine = false;

    private BoxCollider _boxCollider;

    [Serializable]
    public class BossSpawnInfo {
        public GameObject[] bossObjsToSpawn;
        public DUNGEON_FLOOR dForFloor;
        /// <summary>
        /// Distance the boss spawns behind the door, measured along the door's negative forward
        /// axis.
        /// </summary>
        public float offsetFromDoor = 4.25f;
    }

    /// <summary>
    /// Chosen by matching dForFloor against the generator's current floor; a floor with no entry
    /// makes First throw when the boss is picked.
    /// </summary>
    public BossSpawnInfo[] bossSpawnInfos;
    /// <summary>
    /// Assigned by the authority when the boss spawns and cleared after the fight; each change
    /// fires OnBossSpawnedNetwork on every peer.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnBossSpawnedNetwork))] public NetworkObject spawnedBoss { get; set; }

    private void OnBossSpawnedNetwork() {
        // Clearing the property after the fight also fires this callback, so null returns before
        // any announcement.
        if (spawnedBoss == null) return;

        // Only the authority listens for the death, so BossDeathEvent and its RPC run once.
        if (HasStateAuthority) spawnedBoss.GetComponent<LivingBase>().DeathEventNetwork += BossDeathEvent;

        BossInfo myBossInfo = spawnedBoss.GetComponentInChildren<BossInfo>();
        GI.ShowMessageInWorld(myBossInfo.GetLocalizedBossName() + "\n\n" + LocalizationInterpreter.GetTranslation("boss_fight_announcement"));

        OnBossStart?.Invoke();

        // Switches straight to the boss track of the music entry whose floor matches the current
        // floor; First throws if none matches.
        AudioManager.INSTANCE.CrossFadeMusicToInstant(AudioManager.INSTANCE.dungeonMusicInfos.First(x => x.dFloor == GI.currentFloor).boss);
        AudioManager.INSTANCE.PlaySoundLocal(bossAnnounceSound, transform.position, 1f);
    }

    private void BossDeathEvent(LivingBase a) {
        // The authority collapses the old dungeon here, and other peers do it in
        // AfterBossKillRoutine, so each peer collapses once.
        CleanUpPreviousGenerator();

        WorldGeneratorEvolved gen = GI.currentWorldGenerator;
         //generate afterboss area
        WorldGenConfig cfg = WorldGenConfig.CreateFromCurrentState(gen.seed, WorldGeneratorEvolved.NextTier(gen.worldGeneratorFloor), Vector3Int.zero);

        // The alternate next floor may be NONE, in which case an empty string is sent instead of
        // an encoded config.
        DUNGEON_FLOOR nextAltFloor = WorldGeneratorEvolved.NextTier(gen.worldGeneratorFloor, 1);
        string encodedAltFloor = nextAltFloor == DUNGEON_FLOOR.NONE ? string.Empty : WorldGenConfig.CreateFromCurrentState(gen.seed, nextAltFloor).Encode();
        RpcGenerateNextDungeons(cfg.Encode(), encodedAltFloor);
    }

    public override void Spawned() {
        base.Spawned();

        _boxCollider = GetComponent<BoxCollider>();
        // Hides the box's mesh so the volume is invisible while its collider still works as a
        // trigger.
        GetComponent<MeshRenderer>().enabled = false;

        if (HasStateAuthority) {
            // After a two-second delay, the authority reads JSON stored under the generator key
            // and applies its scale fields to this box, resizing the trigger volume.
            RunInSeconds(2, () => {
                object readDungeonGeneratorSnapshot = GameHandler.INSTANCE.helperMethods.GetCustomData(gameObject, "__generator__");
                if (readDungeonGeneratorSnapshot == null) return;
                CustomDataScale dataBorrowed = JsonUtility.FromJson((string)readDungeonGeneratorSnapshot, typeof(CustomDataScale)) as CustomDataScale;
                if (dataBorrowed != null) transform.localScale = new Vector3(
                        dataBorrowed.scaleX,
                        dataBorrowed.scaleY,
                        dataBorrowed.scaleZ);
            });
        }
    }

    private void OnTriggerEnter(Collider other) {
        // Only the authority reacts, so the fight starts on one peer and reaches the others
        // through spawnedBoss.
        if (Util.IsPlayerOrMPPlayerTag(other.gameObject) && HasStateAuthority && !_hasStartedRoutine) {
            _hasStartedRoutine = true;
            StartCoroutine(BossRoutineAuthority());
        }
    }

    [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
    void RpcGenerateNextDungeons(string encodedGeneratorConfig, string encodedAltFloorConfig) {
        // Each peer runs the after-boss sequence as a coroutine started on GI rather than on this
        // component.
        GI.StartCoroutine(AfterBossKillRoutine(encodedGeneratorConfig, encodedAltFloorConfig));
    }

    private IEnumerator AfterBossKillRoutine(string encodedGeneratorConfig, string encodedAltFloorConfig) {
        AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.afterBossTransition, 1.25f);
        yield return new WaitForSeconds(0.5f);
        AudioManager.INSTANCE.PlaySoundLocal("boss_victory", GameHandler.INSTANCE.playerHeadset.position);

        yield return new WaitForSeconds(0.5f);
        //Open up monolith doors
        foreach (MonolithDoor allOpenableDoor in FindObjectsByType<MonolithDoor>(FindObjectsSortMode.None))
            allOpenableDoor.OpenMonolithDoor();

        GI.currentWorldGenerator.CompleteDungeon();

        // Waits one frame after CompleteDungeon before collapsing and generating.
        yield return null;
        // The authority already collapsed in BossDeathEvent before sending the RPC.
        if (!HasStateAuthority)
            CleanUpPreviousGenerator();

        RoomCreator.RoomFile lPlayerRoom = GI.currentWorldGenerator.GetRoomAtRealPos(transform.position);
        GI.currentWorldGenerator.GenerateAfterBossArea(lPlayerRoom, encodedGeneratorConfig, encodedAltFloorConfig);
        spawnedBoss = null;
    }

    void CleanUpPreviousGenerator() {
        GI.StartCoroutine(GI.currentWorldGenerator.CollapseOldDungeon());
    }

    private IEnumerator BossRoutineAuthority() {
        yield return new WaitForSeconds(0.25f);

        bool everyoneIsInside = false;
        // Rechecks every 0.33 s until each alive player's trigger bounds intersect the box; with
        // no alive players the loop ends after one pass.
        do {
            everyoneIsInside = true;
            foreach (NetworkHandler.SpawnedPlayerInfo playerInfo in GI.GetAllAlivePlayers())
                if (!_boxCollider.bounds.Intersects(playerInfo.playerLiving.livingTrigger.bounds)) everyoneIsInside = false;
            yield return new WaitForSeconds(0.33f);
        } while (!everyoneIsInside);

        //teleport dead players to this location too so no one can be left behind
        foreach (NetworkHandler.SpawnedPlayerInfo playerInfo in GI.GetAllPlayers()) {
            if (playerInfo.playerLiving.isDead) {
                // Random offset on the floor plane within 3 units, so dead players don't all land
                // on one point.
                Vector3 rand = UnityEngine.Random.insideUnitSphere * 3f;
                rand.y = 0;
                playerInfo.playerController.playerNetworkHelper.RpcTeleportPlayerToLocation(transform.position + rand);
            }
        }

        // Disabling the collider stops further trigger checks once everyone is gathered.
        _boxCollider.enabled = false;
        yield return new WaitForSeconds(0.5f);

        // The room comes from the local player's position on this peer.
        RoomCreator.RoomFile lPlayerRoom = GI.currentWorldGenerator.GetRoomAtRealPos(GI.playerLiving.transform.position);

        //the style to this is so we can wait until the door closes so bosses don't spawn in in weird states

        MonolithDoor monolithDoor;
        do {
            yield return new WaitForSeconds(0.1f);
            monolithDoor = FindObjectsOfType<MonolithDoor>().FirstOrDefault(x => GI.currentWorldGenerator.GetRoomAtRealPos(x.transform.position) == lPlayerRoom);
        } while (monolithDoor == null);

        BossSpawnInfo mostAppropriateBoss = bossSpawnInfos.First(x => x.dForFloor == GI.currentWorldGenerator.worldGeneratorFloor);

        // Example: a door at the origin facing +z with the default 4.25 offset gives a spawn point
        // of (0, 0.15, -4.25).
        Vector3 bossSpawnPos = monolithDoor.transform.position - monolithDoor.transform.forward * mostAppropriateBoss.offsetFromDoor + Vector3.up * 0.15f;
        GameObject[] allPossibleBosses = mostAppropriateBoss.bossObjsToSpawn.ToArray();
        // Index is a hash of the room's base world position modulo the boss count, so a hash of 7
        // with 3 bosses picks index 1.
        GameObject bossToSpawn = allPossibleBosses[Util.Hash(lPlayerRoom.GetWorldPosBase().GetHashCode()) % allPossibleBosses.Length];

        // Spawned under the generator's transform; assigning spawnedBoss triggers the announcement
        // on every peer.
        spawnedBoss = GI.QueueInstantiate(bossToSpawn, bossSpawnPos, transform.rotation, GI.currentWorldGenerator.transform).GetComponent<NetworkObject>();

        // Keeps the coroutine alive, polling every 0.5 s, until the boss's health reaches zero or
        // no LivingBase is found.
        LivingBase lb = spawnedBoss.GetComponentInChildren<LivingBase>();
        while (lb != null && lb.Health > 0) yield return new WaitForSeconds(0.5f);
    }
}
