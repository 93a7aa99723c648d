/*
 * Runs the first boss stage. The stage stays frozen, with its animator paused, until every alive
 * player is close; then it starts the music and pulls dead players to the first alive one. Once
 * BossRoutine is running, the state authority keeps cycling through two attacks: twelve beam shots
 * from random arms, then a wave of crosses around its local player. Each arm that dies is removed
 * from arms by the death handler. When arms is empty, every peer fades the screen and records
 * progress, while the authority moves players to outside rooms and spawns stage two at
 * _spawnedAtPosition. That position is set by the approach coroutine, so the approach must finish
 * before the arms run out.
 */
using System;
using System.Linq;
using System.Collections;
using Fusion;
using RootMotion.FinalIK;
using UnityEngine;

public class BossBeastStage1 : ADVRNetworkBehaviour
{
    /// <summary>
    /// Holds the parts of one arm; only arms whose fabrik is set are ever removed from arms when
    /// they die.
    /// </summary>
    [Serializable]
    public class Arm
    {
        public Transform moveGoal;
        public FABRIK fabrik;

        public BossBeastArmHead head;

        public LivingBase livingBase;
    }

    /// <summary>
    /// Shrinks as arms die, and BossRoutine treats an empty array as the end of this stage.
    /// </summary>
    public Arm[] arms;

    public Transform attackMovePos;

    public GameObject projToShoot;

    public GameObject beastStage2;

    public GameObject beastStage3;

    public float armAttackSpeed = 1.5f;

    public GameObject crossPrefab;

    private ADVRNetworkAnimator _networkAnimator;
    /// <summary>
    /// Set to 22 units along the boss's negative right axis, then used as the spawn point for stage
    /// two or stage three.
    /// </summary>
    private Vector3 _spawnedAtPosition;

    private Animator _localAnimator;

    public override void Spawned()
    {
        base.Spawned();

        _networkAnimator = GetComponent<ADVRNetworkAnimator>();
        _localAnimator = GetComponent<Animator>();
        // Keeps the boss animation frozen until WaitUntilPlayerIsClose sets the speed back to 1.
        _localAnimator.speed = 0;

        // Only arms with a FABRIK get the death handler, so only those can empty arms.
        foreach (var livingBase in arms.Where(x => x.fabrik != null).Select(x => x.livingBase))
        {
            livingBase.DeathEventNetwork += _lb_DeathEvent;
        }

        StartCoroutine(WaitUntilPlayerIsClose());
    }

    /// <summary>
    /// Spawned never calls this, so the attack loop starts only when outside code calls this
    /// method.
    /// </summary>
    public void StartBossRoutine()
    {
        StartCoroutine(BossRoutine());
    }

    private IEnumerator WaitUntilPlayerIsClose()
    {
        var alivePlayers = GI.GetAllAlivePlayers();
        // Checks every 0.25 s, and ends for good with no music if no player is alive.
        while (true)
        {
            yield return new WaitForSeconds(0.25f);
            alivePlayers = GI.GetAllAlivePlayers();
            if (alivePlayers.Count == 0)
                yield break;

            // All alive players must be within 15 units; one at 14 and one at 16 keeps it waiting.
            if (alivePlayers.All(x => Vector3.Distance(transform.position, x.playerLiving.transform.position) < 15))
                break;
        }

        _localAnimator.speed = 1;
        yield return new WaitForEndOfFrame();

        AudioManager.INSTANCE.PlaySoundLocal("bc_beast_appear", transform.position);
        AudioManager.INSTANCE.CrossFadeMusicToInstant(AudioManager.INSTANCE.beastStage1, true);

        foreach (var player in GI.GetAllPlayers())
        {
            if (player.playerLiving.isDead)
            {
                var randomPos = UnityEngine.Random.insideUnitSphere * 2;
                randomPos.y = 0;
                // alivePlayers is non-empty here, because the loop only exits with a count above
                // zero; each dead player lands within 2 units of the first alive player,
                // horizontally only.
                player.playerController.playerNetworkHelper.RpcTeleportPlayerToLocation(alivePlayers[0].playerController.transform.position + randomPos);
            }
        }

        _spawnedAtPosition = transform.position - transform.right * 22;;

        // A debug setting skips stage two: the authority spawns stage three and despawns this
        // stage.
        if (GI.debugSettings.SpeedUpBossFights && HasStateAuthority)
        {
            GI.QueueInstantiate(beastStage3, _spawnedAtPosition, Quaternion.identity);
            yield return new WaitForSeconds(0.25f);
            Runner.Despawn(networkObject);
            yield break;
        }
    }

    public IEnumerator BossRoutine()
    {
        //give me more hp
        if (HasStateAuthority)
        {
            foreach (var enemyBase in GetComponentsInChildren<EnemyBase>().Where(x => x.livingId == "boss_beast_arm"))
            {
                // Scales each arm's health by the number of players, for example 300 with 3
                // players becomes 900, stored as a short.
                enemyBase.MaxHealth = (short)(enemyBase.MaxHealth * GI.GetAllPlayers().Count);
                enemyBase.Health = enemyBase.MaxHealth;
            }
        }
        

        yield return null;
        int shotsThisRound = 0;
        while (true)
        {
            if (arms.Length == 0)
            {
                var playerCount = GameHandler.INSTANCE.GetAllAlivePlayers().Count;

                if (playerCount == 0)
                {
                    yield break;
                }

                var newGamePlusLevel = GI.playerLiving.newGamePlusLevel;
                // Records min(4, level + 1) for the current level, so level 5 stores 4.
                GI.playerLiving.statsBeastBloodCollectedThisRun[newGamePlusLevel] = Mathf.Min(4, newGamePlusLevel + 1);
                GI.playerLiving.playerHitEffect.SetBlack(true);
                
                if (HasStateAuthority)
                {
                    // Sorting on random values shuffles the rooms, and player i is sent to room i.
                    var roomChangers = FindObjectsByType<BossBeastTeleportToOutsideRoom>(FindObjectsSortMode.None).OrderBy(x => UnityEngine.Random.value).ToArray();

                    var spawners = FindObjectsByType<BossBeastSpawnEnemy>(FindObjectsSortMode.None);
                    var allPlayers = GI.GetAllPlayers();
                    for (var index = 0; index < allPlayers.Count; index++)
                    {
                        if (!allPlayers[index].playerLiving.isDead)
                        {
                            var element = roomChangers[index];

                            allPlayers[index].playerController.playerNetworkHelper.RpcTeleportPlayerToLocation(element.transform.position);
                            ADVRLogger.Log($"[ADVR] {index}: Outside room is {element.beastSpawnInformation.roomId}. Teleporting player {allPlayers[index].spawnedPlayerId} to {element.transform.position}");
                            // Only spawners whose roomId matches the chosen room spawn enemies.
                            foreach (var spawner in spawners)
                            {
                                if (spawner.beastSpawnInformation.roomId == element.beastSpawnInformation.roomId)
                                {
                                    spawner.SpawnEnemy();
                                }
                            }
                        }
                    }

                    GI.QueueInstantiate(beastStage2, _spawnedAtPosition, Quaternion.identity);
                }

                AudioManager.INSTANCE.PlaySoundLocal("bc_beast_teleport_player", GI.playerLiving.GetCenterInWorld());
                GI.playerLiving.playerHitEffect.FadeScreen(false, 0.33f);
                AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.beastStage2, 1.25f, true);
                // Waits so that the fade, sound and teleport finish before the authority despawns
                // this stage.
                yield return new WaitForSeconds(5);

                if (HasStateAuthority)
                {
                    Runner.Despawn(networkObject);
                }
                yield break;
            }

            if (HasStateAuthority)
            {
                if (shotsThisRound < 12 && arms.Length != 0)
                {
                    //Shoot from a random arm
                    shotsThisRound++;
                    // The integer Random.Range excludes its upper bound, so any arm index is
                    // valid; twelve shots at 0.9 s each take about 10.8 s.
                    Arm arm = arms[UnityEngine.Random.Range(0, arms.Length)];
                    if(arm != null && arm.head != null)
                        arm.head.ShootBeam();
                    yield return new WaitForSeconds(.9f);
                }
                else if(arms.Length != 0)
                {
                    //Cross time!!
                    _networkAnimator.SetTrigger("SpawnCrosses");
                    
                    yield return new WaitForSeconds(3);
                    // Crosses centre on the authority's own local player.
                    var player = GameHandler.INSTANCE.playerLiving;
                    var center = player.transform.position;
                    float radius = 9;

                    WorldGeneratorEvolved currentRoom = GameHandler.INSTANCE.currentWorldGenerator;
                    int crossesSpawned = 0;

                    // One floor height, read from the tile under the boss, is used for every
                    // cross.
                    var data = GI.currentWorldGenerator.GetTileAtRealPos(transform.position);

                    float floorHeight = data.GetGroundOffset() + 0.05f;
                    GI.QueueInstantiate(crossPrefab, new Vector3(center.x, floorHeight, center.z), Quaternion.identity);

                    // Tries up to 100 random points within radius 9 and keeps those on an
                    // existing, non-blocked, non-pit tile; it stops at 24 crosses, about 4.8 s at
                    // 0.2 s each.
                    for (int j = 0; j < 100; j++)
                    {
                        Vector2 offsetV2 = UnityEngine.Random.insideUnitCircle * radius;

                        Vector3 offset = new Vector3(offsetV2.x, 0f, offsetV2.y);
                        var realPos = center + offset;
                        RoomCreator.RoomFile.TileInRoom tileAtRealPos = currentRoom.GetTileAtRealPos(realPos);
                        bool data4 = tileAtRealPos != null && !currentRoom.IsEmptyOrBlocked(tileAtRealPos.tileId) &&
                                     !(tileAtRealPos.ground == "pit");

                        if (data4)
                        {
                            GI.QueueInstantiate(crossPrefab, new Vector3(realPos.x, floorHeight, realPos.z), Quaternion.identity);
                            crossesSpawned++;
                            yield return new WaitForSeconds(0.2f);
                        }

                        if (crossesSpawned >= 24)
                            break;
                    }

                    // After the crosses, pauses 3 s and resets the shot count, which starts the
                    // beam phase again.
                    yield return new WaitForSeconds(3);
                    shotsThisRound = 0;
                }
            }
            else
            {
                // Peers without authority only poll, so that they can reach the empty-arms branch.
                yield return new WaitForSeconds(0.25f);
            }
        }
    }

    private void _lb_DeathEvent(LivingBase l)
    {
        // Rebuilds arms without the dead arm, and the next pass of BossRoutine sees the shorter
        // array.
        arms = arms.Where(x => x.livingBase != l).ToArray();
    }
}
