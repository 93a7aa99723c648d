/*
 * Runs the second stage of a networked boss fight. On spawn it scales health by player count and
 * hooks the hit and death events. On the state-authority peer it then waits until every living
 * player is on the boss's ground level, and after that it loops: drift to a random marked
 * position, then start one of two attacks. Attacks go through an RPC so every peer plays the
 * visuals, but only the state authority fires projectiles, and the _isInAttack flag tells the loop
 * when an attack has finished. On death, players are sent to shuffled outside rooms where enemies
 * spawn, stage 3 is queued at the original spawn point, and this object despawns.
 */
using System.Collections;
using System.Linq;
using Fusion;
using UnityEngine;

public class BossBeastStage2 : ADVRNetworkBehaviour
{
    public ParticleSystem beamParticles;
    public MeshRenderer[] mouthQuads, eyeQuads;
    public Transform eyePupil;
    public GameObject arcAttackProjectile;
    public GameObject beastStage3;

    LookAtPlayer _lookAtPlayer;

    BossBeastPossiblePhase2Position[] _possiblePhase2Positions;

    /// <summary>
    /// Set before MoveToNextPos starts and cleared when it ends, so only one move coroutine runs at
    /// a time.
    /// </summary>
    bool _currentlyMoving;

    bool _hasBeenHit;
    /// <summary>
    /// Set by Stage2Routine before it sends the RPC and cleared at the end of PlayAttack; the
    /// routine blocks until it clears.
    /// </summary>
    bool _isInAttack;
    /// <summary>
    /// Recorded before any movement, so stage 3 appears where this stage began, not where it
    /// drifted to.
    /// </summary>
    Vector3 _spawnedAtPosition;

    public override void Spawned()
    {
        base.Spawned();
        _possiblePhase2Positions = FindObjectsByType<BossBeastPossiblePhase2Position>(FindObjectsSortMode.None);

        _lookAtPlayer = GetComponentInChildren<LookAtPlayer>();

        LivingBase l = GetComponent<LivingBase>();
        l.DeathEventNetwork += BossBeastStage2_DeathEvent;
        l.HitEventNetwork += BossBeastStage2_HitEvent;
        _spawnedAtPosition = transform.position;

        // Example: an inspector max of 500 with 3 players gives 1500 for both Health and
        // MaxHealth, cast to short.
        l.Health = l.MaxHealth = (short)(l.GetMaxHealthFromInspector() * GI.GetAllPlayers().Count);

        // Only the state authority drives the loop; other peers see attacks only through
        // RpcPlayAttack.
        if (HasStateAuthority)
        {
            StartCoroutine(Stage2Routine());
        }

        RunInSeconds(1, () =>
        {
            // Drops the eye and mouth quads, whose materials the attacks animate, from
            // LivingBase's renderer list after a one-second delay.
            l.meshRenderers = l.meshRenderers.Where(x => !mouthQuads.Contains(x) && !eyeQuads.Contains(x)).ToArray();
        });
    }

    private void BossBeastStage2_HitEvent(HitEventInfosNetwork infos)
    {
        _hasBeenHit = true;
    }

    private void BossBeastStage2_DeathEvent(LivingBase l)
    {
        // With no living players this returns early, so there is no teleport, no stage 3 and no
        // despawn.
        if (GI.GetAllAlivePlayers().Count == 0) return;

        int a = GI.playerLiving.newGamePlusLevel;
        // The reward is 2 * min(4, level + 1): level 0 gives 2, level 2 gives 6, and level 3 or
        // higher is capped at 8.
        GI.playerLiving.statsBeastBloodCollectedThisRun[a] = 2 * Mathf.Min(4, a + 1);
        GI.playerLiving.playerHitEffect.SetBlack(true);

        if (HasStateAuthority)
        {
            // Ordering by random keys shuffles the teleporters; index i is then used for each
            // player, so there must be at least as many teleporters as players.
            BossBeastTeleportToOutsideRoom[] roomTeleporters = FindObjectsByType<BossBeastTeleportToOutsideRoom>(FindObjectsSortMode.None).OrderBy(x => UnityEngine.Random.value).ToArray();        

            BossBeastSpawnEnemy[] enemySpawners = FindObjectsByType<BossBeastSpawnEnemy>(FindObjectsSortMode.None);
            var players = GI.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                BossBeastTeleportToOutsideRoom outsideRoomTeleporter = roomTeleporters[i];
                // The lookup runs before this check, so dead players still use up a teleporter
                // slot.
                if (players[i].playerLiving.isDead) continue;
                players[i].playerController.playerNetworkHelper.RpcTeleportPlayerToLocation(outsideRoomTeleporter.transform.position);
                ADVRLogger.Log($"{i}: Outside room is {outsideRoomTeleporter.beastSpawnInformation.roomId}. Teleporting player {players[i].spawnedPlayerId} to {outsideRoomTeleporter.transform.position}");

                // Only spawners whose roomId matches the chosen room spawn, so enemies appear only
                // where a player was sent.
                foreach (BossBeastSpawnEnemy spawner in enemySpawners)
                {
                    if (spawner.beastSpawnInformation.roomId == outsideRoomTeleporter.beastSpawnInformation.roomId)
                    {
                        spawner.SpawnEnemy();
                    }                
                }
            }
        }        

        AudioManager.INSTANCE.PlaySoundLocal("bc_beast_teleport_player", GI.playerLiving.GetCenterInWorld());

        AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.beastStage3, 1.25f, true);

        if (HasStateAuthority)
        {
            GI.QueueInstantiate(beastStage3, _spawnedAtPosition, Quaternion.identity);
        }        
        GI.playerLiving.playerHitEffect.FadeScreen(false, 0.33f);
        this.DespawnAfter(5);
    }

    IEnumerator Stage2Routine()
    {
        yield return new WaitForSeconds(5);
        float lTileWhereBeastIsYOffset = GI.currentWorldGenerator.GetTileAtRealPos(transform.position).groundOffset;
        // Polls every 0.5 s until each living player's tile has exactly the same groundOffset as
        // the tile under the boss.
        while (GI.GetAllAlivePlayers().Any(x => GI.currentWorldGenerator.GetTGAtRealPos(x.playerController.transform.position).Item1.groundOffset != lTileWhereBeastIsYOffset))
        {
            yield return new WaitForSeconds(0.5f);
        }
        yield return new WaitForSeconds(2.5f);
        bool lFirstMove = true;
        while (true)
        {
            if (_possiblePhase2Positions.Length > 0)
            {
                // A position is drawn every pass, but it is thrown away while a move is still
                // running.
                BossBeastPossiblePhase2Position lPos = _possiblePhase2Positions[UnityEngine.Random.Range(0, _possiblePhase2Positions.Length)];
                if (!_currentlyMoving)
                {
                    _currentlyMoving = true;
                    StartCoroutine(MoveToNextPos(lPos.transform.position));
                }
            }            
            if (lFirstMove == true)
            {
                // Only the first pass waits an extra 3 s, giving the first move a head start
                // before the first attack.
                yield return new WaitForSeconds(3);
                lFirstMove = false;
            }            

            yield return new WaitForSeconds(1);
            // The integer Range excludes its upper bound, so this is 0 (mouth beam) or 1 (eye
            // shots).
            byte lAttackType = (byte)UnityEngine.Random.Range(0, 2);
            _isInAttack = true;
            RpcPlayAttack(lAttackType);
            yield return new WaitUntil(() => _isInAttack == false);
        }
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    public void RpcPlayAttack(byte pId)
    {
        StartCoroutine(PlayAttack());
        IEnumerator PlayAttack()
        {
            // Renderer.material returns the first quad's own material instance; giving it to every
            // quad means one SetColor changes them all.
            Material lMat = eyeQuads[0].material;
            Material lMat2 = mouthQuads[0].material;
            Color lEyeOrigCol = lMat.GetColor("_EmissionColor");
            foreach (var lQ in eyeQuads)
            {
                lQ.material = lMat;
            }
            foreach (var lQ in mouthQuads)
            {
                lQ.material = lMat2;
            }
            float lTime = 0;
            if (pId == 0)
            {
                AudioManager.INSTANCE.PlaySoundLocal("bc_beast_mouthbeam_charge", transform.position);
                Color lStartCol = lMat2.GetColor("_EmissionColor");
                Color lEndCol = Color.black;
                lTime = 0;
                float lChargeTime = 0.5f;
                float lSustainTime = 0.5f;
                // Turning is slowed while the beam charges and restored to 3 after it fires.
                _lookAtPlayer.rotationSpeed = 0.25f;
                while (lTime < 1)
                {
                    // lTime is normalised: with a 0.5 s charge it reaches 1 after about 0.5 s of
                    // frames, and Lerp clamps any overshoot.
                    lTime += GameHandler.DELTA_TIME / lChargeTime;
                    lMat2.SetColor("_EmissionColor", Color.Lerp(lStartCol, lEndCol, lTime));
                    yield return null;
                }

                lTime = 0;
                lStartCol = lEndCol;
                // Red is 4, above the usual 0–1 range, so the emission ends brighter than plain
                // red.
                lEndCol = new Color(4, 0, 0);
                while (lTime < 1)
                {
                    lTime += GameHandler.DELTA_TIME / lSustainTime;
                    lMat2.SetColor("_EmissionColor", Color.Lerp(lStartCol, lEndCol, lTime));
                    yield return null;
                }

                beamParticles.Play();
                AudioManager.INSTANCE.PlaySoundLocal("bc_beast_mouthbeam_shoot", transform.position);
                yield return new WaitForSeconds(1);
                lMat2.SetColor("_EmissionColor", lEyeOrigCol);
                _lookAtPlayer.rotationSpeed = 3;
            }
            else if (pId == 1)
            {
                // Five shots: each one squashes the pupil's y scale to 0 over 0.3 s, fires,
                // restores the scale and waits 0.25 s.
                for (int i = 0; i < 5; i++)
                {
                    Vector3 lStartScale = eyePupil.localScale;
                    Vector3 lEndScale = new Vector3(lStartScale.x, 0, lStartScale.z);
                    lTime = 0;
                    float lTransitionTime = 0.3f;
                    while (lTime < 1)
                    {
                        lTime += GameHandler.DELTA_TIME / lTransitionTime;
                        eyePupil.localScale = Vector3.Lerp(lStartScale, lEndScale, lTime);
                        yield return null;
                    }
                    AudioManager.INSTANCE.PlaySoundLocal("bc_beast_eye_shoot", eyePupil.transform.position);
                    // The projectile goes along -forward and spawns 0.1 units ahead of the pupil
                    // in that direction.
                    if (HasStateAuthority) GI.FireProjectile(networkObject, -eyePupil.forward, arcAttackProjectile, eyePupil.position - eyePupil.forward * 0.1f);
                    eyePupil.localScale = lStartScale;
                    yield return new WaitForSeconds(0.25f);
                }
            }
            // Every peer clears its own flag, but only the state authority's copy unblocks
            // Stage2Routine.
            _isInAttack = false;
        }
    }

    IEnumerator MoveToNextPos(Vector3 goal)
    {
        // The goal is flattened to the current height, so the boss only moves horizontally.
        Vector3 lGoalXZ = new Vector3(goal.x, transform.position.y, goal.z);
        if (Vector3.Distance(lGoalXZ, transform.position) < 1)
        {
            _currentlyMoving = false;
            yield break;
        }
        Vector3 lVelocity = Vector3.zero;
        float lDistance = Vector3.Distance(lGoalXZ, transform.position);
        float lMovementSpeed = 1;
        // Duration grows with distance: 20 units gives 2 s. The same value is both the loop length
        // and SmoothDamp's smooth time, so the boss eases toward the goal and stops wherever it is
        // when the counter runs out.
        float lTimeToMove = lMovementSpeed * lDistance * 0.1f;
        float lMoveCounter = lTimeToMove;
        while (lMoveCounter > 0)
        {
            lMoveCounter -= GameHandler.DELTA_TIME;
            transform.position = Vector3.SmoothDamp(transform.position, lGoalXZ, ref lVelocity, lTimeToMove);
            yield return null;
        }

        _currentlyMoving = false;
    }
}
