/*
 * Runs a boss fight that alternates between a floating ghost and a fallen adventurer. While the
 * ghost is active, OnSeeTarget runs three basic attacks, each either a bullet volley or a wisp
 * summon, and then a sword sequence. Parrying every sword shrinks the ghost and makes the
 * adventurer vulnerable. Damage to the adventurer first triggers one minion wave, then sends
 * control back to the ghost once it passes 40. The shared flags _inAttack, _isShrunk and
 * _adventurerSpawning keep these coroutines from overlapping, and the adventurer's death spawns a
 * freed NPC ghost.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

[RequireComponent(typeof(ChangeModel))]
public class AIChallengeGhost : AI
{
    /// <summary>
    /// Key used to both register and unregister the adventurer's invincibility, so each Unregister
    /// here undoes exactly this class's Register.
    /// </summary>
    private const string _invincibilityId = nameof(AIChallengeGhost);
    
    [Header("Ghost Vars")]
    public int amountWispsToSpawn = 4;
    public int amountSwordsToSpawn = 3;
    public int amountBulletsToSpawn = 7;
    public int minionsToSpawn = 4;

    [Header("Prefabs")]
    public GameObject[] wispPrefabs;
    public GameObject swordPrefab;
    public GameObject[] bulletPrefabs;
    public GameObject npcGhost;
    public GameObject enemySpawnPosition;
    public Animator fallenAdventurerAnimator;
    public Transform shootPos;
    public Material endlessGhostMaterial;
    public Material endlessGhostParticleMaterial;
    public Color endlessGhostLightColor;

    [Header("Adventurer Vars")]
    public SpawnInfos[] minionSpawnInfos;
    public ParticleSystem magicParticles;

    private static readonly int _summonWisps = Animator.StringToHash("summonWisps");
    private static readonly int _shootProjectiles = Animator.StringToHash("shootProjectiles");
    
    private static readonly int _activated = Animator.StringToHash("activated");
    private static readonly int _attack = Animator.StringToHash("attack");
    private static readonly int _shrink = Animator.StringToHash("shrink");
    private static readonly int _standup = Animator.StringToHash("standup");
    
    private static readonly int _cover = Animator.StringToHash("cover");
    private static readonly int _inCover = Animator.StringToHash("inCover");
    private static readonly int _dead = Animator.StringToHash("dead");

    /// <summary>
    /// Wisps from SpawnWispsRoutine are kept here so SpawnSwordAttacks can kill any still alive
    /// before the player is teleported.
    /// </summary>
    private readonly List<EnemyBase> _wispsAlive = new List<EnemyBase>();
    
    /// <summary>
    /// Every collider on this object and its children, passed to FireProjectile so the ghost's own
    /// bullets don't hit it.
    /// </summary>
    private Collider[] _collsToIgnore;
    /// <summary>
    /// Position at the end of GetReferences, used later to orient the ghost when it pulls the
    /// player in front of it.
    /// </summary>
    private Vector3 _startSpawnPosition;
    private HumanBase _fallenAdventurerHumanBase;
    
    private LivingBase _ghost;
    
    private bool _fightStarted;
    private bool _isShrunk;
    private bool _inAttack;

    /// <summary>
    /// Count of swords parried in the current sword sequence, reset to 0 before each sequence
    /// spawns swords.
    /// </summary>
    private int _swordsParried;

    /// <summary>
    /// Damage to the adventurer summed across hits since the last SwitchToGhost; the 20 and 40
    /// thresholds in the hit handler read it.
    /// </summary>
    private int _adventurerDamageDealt;
    /// <summary>
    /// Number of bullet or wisp attacks since the last full parry; at 3 the ghost moves on to the
    /// sword sequence.
    /// </summary>
    private int _basicAttacksCompleted;

    /// <summary>
    /// Minion deaths counted during a wave; after the wave it stays at minionsToSpawn, which blocks
    /// a second wave until SwitchToGhost resets it.
    /// </summary>
    private int _minionsKilled;
    private bool _adventurerSpawning;

    /// <summary>
    /// The room's customData string; it names the freed ghost's speech bubble file and marks the
    /// endless variant.
    /// </summary>
    private string _speechbubbleToSpawn;

    public override void Spawned()
    {
        base.Spawned();
        StartCoroutine(GetReferences());
    }

    /// <summary>
    /// Caches the ghost's LivingBase at once, then waits two frames before it touches the
    /// adventurer and the room lookup.
    /// </summary>
    private IEnumerator GetReferences()
    {
        _ghost = GetComponent<LivingBase>();
        if (_ghost == null)
        { 
            ADVRLogger.LogError("Ghost has no LivingBase component!");
        }
        
        yield return null;
        yield return null;
        
        _fallenAdventurerHumanBase = fallenAdventurerAnimator.GetComponent<HumanBase>();
        _collsToIgnore = GetComponentsInChildren<Collider>();
        
        //connect hit event to adventurer
        _fallenAdventurerHumanBase.HitEventNetwork += _fallenAdventurerHumanBase_HitEventNetwork;
        // The adventurer starts invincible, harmless and kinematic; SwitchToAdventurer undoes all
        // three.
        _fallenAdventurerHumanBase.RegisterInvincibility(_invincibilityId);
        _fallenAdventurerHumanBase.touchDamage = 0;
        _fallenAdventurerHumanBase.rigidb.isKinematic = true;
        // Hook in a tiny offset to prevent model like the Zombie from starting at ceiling height -- unit under us will decide actual position, that seems the more natural place to handle this
        _fallenAdventurerHumanBase.transform.position += Vector3.up * 0.01f;

        _fallenAdventurerHumanBase.DeathEventNetwork += _fallenAdventurerHumanBase_DeathEvent;
        
        _startSpawnPosition = transform.position;
        _speechbubbleToSpawn = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position).GetRoomAtRealPos(transform.position, true).customData;
        if (IsEndlessGhost())
        { 
            GetComponent<ChangeModel>().ChangeModelMaterials(endlessGhostMaterial, endlessGhostParticleMaterial, endlessGhostLightColor);
        }
    }

    /// <summary>
    /// Damage is added before the health check, so a killing blow still counts. Example: hits of 15
    /// then 10 reach 25, which starts the minion wave; later hits pushing the total to 45 start
    /// SwitchToGhost. A total of exactly 20 or 40 fires neither branch.
    /// </summary>
    private void _fallenAdventurerHumanBase_HitEventNetwork(HitEventInfosNetwork infos)
    {
        _adventurerDamageDealt += infos.damage;
        if(_fallenAdventurerHumanBase.Health <= 0) return; // if we've died, do not run the rest of this

        if (HasStateAuthority)
        {
            // if the amount of damage dealt is sufficient, and we haven't spawned enemies already, and not spawning already
            if (_adventurerDamageDealt > 20 && _adventurerDamageDealt < 40 && _minionsKilled == 0 && !_adventurerSpawning)
            {
                _adventurerSpawning = true;
                StartCoroutine(SpawnAdventurerMinions());
            }
            // otherwise, if we're not in the above conditions and enough damage was dealt, switch BACK to ghost
            else if (_adventurerDamageDealt > 40)
            {
                StartCoroutine(SwitchToGhost());
                // Clearing the kill count here allows a minion wave again on the next adventurer
                // phase.
                _minionsKilled = 0;
            }
        }
    }

    /// <summary>
    /// Puts the freed NPC ghost one unit behind the adventurer, points its speech bubble at this
    /// room's file, returns the music to the floor track and records the kill under the ghost's
    /// livingId.
    /// </summary>
    private void _fallenAdventurerHumanBase_DeathEvent(LivingBase l)
    {
        GameObject freedGhost = Instantiate(npcGhost, _fallenAdventurerHumanBase.transform.position - _fallenAdventurerHumanBase.transform.forward, Quaternion.identity);
        _fallenAdventurerHumanBase.touchDamage = 0;
        freedGhost.GetComponentInChildren<SpeechbubbleNew>().fileName = $"speechbubble_ghost_{_speechbubbleToSpawn}";
        AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.GetCurrentFloorMusic(), 1.25f, true);
        if (IsEndlessGhost())
        {
            var model = freedGhost.GetComponent<ChangeModel>();
            if (model != null)
            {
                model.ChangeModelMaterials(endlessGhostMaterial, endlessGhostParticleMaterial, endlessGhostLightColor);
            }
            else
            {
                ADVRLogger.LogError($"Freed ghost has no {typeof(ChangeModel)} component! Unable to change look.");
            }
        }
        if (_ghost != null)
        {
            Bestiary.RecordKill(_ghost.livingId);
        }
    }

    /// <summary>
    /// Relies on _speechbubbleToSpawn, which GetReferences sets once its two frames have passed.
    /// </summary>
    public bool IsEndlessGhost()
    {
        return _speechbubbleToSpawn.EndsWith(SpecialEventGraph.ENDLESS_GHOST_FIGHT_ID.ToString()); // the room's customData is "id_" and its special event's id
    }

    /// <summary>
    /// Holds _inAttack for about 3.6 seconds in total. Each wisp appears one unit from the enemy
    /// centre, because normalizing insideUnitSphere gives a point on the unit sphere.
    /// </summary>
    private IEnumerator SpawnWispsRoutine()
    {
        //wait, then play animation and wait
        _inAttack = true;
        yield return new WaitForSeconds(0.5f);
        animo.SetTrigger(_summonWisps);
        yield return new WaitForSeconds(1.1f);

        //spawn wisps around
        for (var i = 0; i < amountWispsToSpawn; i++)
        {
            NetworkObject wisp = Runner.Spawn(wispPrefabs[Random.Range(0, wispPrefabs.Length)], enemyBase.GetCenterInWorld() + Random.insideUnitSphere.normalized, Quaternion.identity);
            _wispsAlive.Add(wisp.GetComponent<EnemyBase>());
        }
        AudioManager.INSTANCE.PlaySoundLocal("challenge_ghost_shoot", transform.position);
        yield return new WaitForSeconds(2);
        _inAttack = false;
    }

    /// <summary>
    /// The muzzle position is read once after the animation, so every bullet in the volley starts
    /// from that same point.
    /// </summary>
    private IEnumerator ShootBulletsRoutine()
    {
        //play animation
        _inAttack = true;
        animo.SetTrigger(_shootProjectiles);
        yield return new WaitForSeconds(1.55f);
        yield return new WaitForEndOfFrame();
        Vector3 muzzlePos = shootPos.position;
        yield return null;

        //shoot as many bullets as amountBulletsToSpawn
        for (int i = 0; i < amountBulletsToSpawn; i++)
        {
            //create dir towards player and edit it a bit
            Vector3 dir = (GameHandler.INSTANCE.playerHeadset.position - muzzlePos) + Vector3.down * 0.125f; 
            // The int overload of Random.Range excludes the max, so yaw is -26 to 25 degrees and
            // pitch below is 0 to 9.
            dir = Quaternion.AngleAxis(Random.Range(-26,26), Vector3.up) * dir; //left right rotation;
            dir = Quaternion.AngleAxis(Random.Range(0, 10), Vector3.right) * dir; //up rotation;
            
            GameHandler.INSTANCE.FireProjectile(
                                                                 networkObject, 
                                                                 dir.normalized, 
                                                                 bulletPrefabs[i % bulletPrefabs.Length], 
                                                                 muzzlePos, 
                                                                 _collsToIgnore, 
                                                                 11f);
            // The volley spreads over about 1.7 seconds whatever the count; with 7 bullets that is
            // roughly 0.24 s between shots.
            yield return new WaitForSeconds(1.7f/amountBulletsToSpawn);
        }

        yield return new WaitForSeconds(0.6f);
        _inAttack = false;
    }

    public override void OnLooseTarget()
    {

    }

    /// <summary>
    /// The first call starts the fight: the ghost stays aggroed by setting recognitionDistance to
    /// 999, switches the music and activates. Later calls only start a new attack while _inAttack
    /// is false and the ghost isn't shrunk.
    /// </summary>
    public override void OnSeeTarget()
    {
        //activate adventurer and activate animation
        if (!_fightStarted)
        {
            _fightStarted = true;
            recognitionDistance = 999;
            AudioManager.INSTANCE.CrossFadeMusicToInstant(AudioManager.INSTANCE.challengeGhostMusic, true);
            animo.SetTrigger(_activated);
        }
        //override if already shrunk
        if (_isShrunk) return;
        if (GI.debugSettings.SpeedupGhostFights) _basicAttacksCompleted = 99;

        //if not busy and not shrunk
        if (!_inAttack)
        {
            //do 3 vertical attacks
            if (_basicAttacksCompleted < 3)
            {
                // Util.IsValid(.5f) picks between bullets and wisps. The counter rises either way,
                // so three basic attacks happen before the swords.
                if(Util.IsValid(.5f)) StartCoroutine(ShootBulletsRoutine());
                else StartCoroutine(SpawnWispsRoutine());
                _basicAttacksCompleted++;
            }
            //do horizontal attack
            else
            {
                // The sword sequence doesn't raise or reset _basicAttacksCompleted, so it repeats
                // on later calls until every sword in one sequence is parried.
                StartCoroutine(SpawnSwordAttacks());
            }
        }
    }

    /// <summary>
    /// Clears the wisps, fades the screen, teleports the player 4.5 units in front of the ghost and
    /// freezes their movement. It then spawns swords to parry and restores movement. The
    /// player-dead checks leave the routine early.
    /// </summary>
    private IEnumerator SpawnSwordAttacks()
    {
        //kill wisps
        foreach (EnemyBase e in _wispsAlive)
        {
            if(e != null)
                e.OnDeath();
        }
        _wispsAlive.Clear();

        //play attack animation
        animo.SetTrigger(_attack);
        _inAttack = true;

        if (GameHandler.INSTANCE.playerLiving.isDead) yield break;
        
        AudioManager.INSTANCE.PlaySoundLocal("challenge_ghost_scream", transform.position);
        GameHandler.INSTANCE.playerLiving.playerHitEffect.FadeScreen(true, 4.1f);
        yield return new WaitForSeconds(0.25f);
            
        //face the spawn position
        Vector3 dir = _startSpawnPosition - transform.position;
        // Flattened to the horizontal plane so the ghost only yaws toward its start position.
        dir = new Vector3(dir.x, 0, dir.z);
        transform.forward = dir;
        yield return null;

        if (GameHandler.INSTANCE.playerLiving.isDead) yield break;
        
        //teleport player in front of ghost
        GameHandler.INSTANCE.TeleportTo(transform.position + transform.forward * 4.5f, true);
        // Adding 180 to the ghost's yaw makes the player face back toward the ghost.
        GameHandler.INSTANCE.FaceInDir(transform.eulerAngles.y + 180);
        yield return null;

        AudioManager.INSTANCE.PlaySoundLocal("challenge_ghost_teleport", GameHandler.INSTANCE.playerHeadset.position);
        GameHandler.INSTANCE.ChangePlayerMoveSpeed(0);
        GameHandler.INSTANCE.playerLiving.playerHitEffect.FadeScreen(false, 4.1f);
        GameHandler.INSTANCE.DoHapticPulse(PlayerHand.HandType.Both, 0.5f, 4, 0.33f);

        //wait a bit
        yield return new WaitForSeconds(1.5f);

        //spawn attacks
        if (GI.debugSettings.SpeedupGhostFights)
        {
            // The debug shortcut counts every sword as parried and goes straight to the adventurer
            // phase.
            _swordsParried = amountSwordsToSpawn;
            StartCoroutine(SwitchToAdventurer());
        }
        else
        {
            _swordsParried = 0;
            for (int i = 0; i < amountSwordsToSpawn; i++)
            {
                yield return new WaitForSeconds(0.7f);
                // Even-indexed swords get a pitch of -100 to -21 and odd ones 20 to 99, so
                // consecutive swords come from opposite sides.
                int angle = (i % 2 == 0) ? Random.Range(-100, -20) : Random.Range(20, 100);
                GameObject sword = Instantiate(swordPrefab, enemyBase.GetCenterInWorld() + enemyBase.transform.forward * 0.5f,Quaternion.Euler(angle,transform.eulerAngles.y - 90,0));
                sword.GetComponentInChildren<ChallengeGhostSword>().SwordParryEvent += AIChallengeGhost_SwordParryEvent;
                // Each sword lives 3 seconds; only parries raised through its SwordParryEvent
                // count.
                Destroy(sword.gameObject, 3);
            }
            yield return new WaitForSeconds(1.5f);
        }

        //rotate towards player and enable movement and edit player move speed
        GameHandler.INSTANCE.RotateTowardsClosestSnapTurnAngle(4f);
        GameHandler.INSTANCE.ChangePlayerMoveSpeed(GameHandler.INSTANCE.playerLiving.MoveSpeed.GetValueFloat(false));

        yield return new WaitForSeconds(1f);
        // If every sword was parried, SwitchToAdventurer has set _isShrunk and will itself clear
        // _inAttack, so the ghost doesn't attack again here.
        if (!_isShrunk)
        {
            animo.SetTrigger(_attack);
            _inAttack = false;
        }
    }

    /// <summary>
    /// Makes the adventurer physical and damaging, shrinks the ghost, and after 2 seconds stands
    /// the adventurer up and drops its invincibility. While _isShrunk is true, OnSeeTarget starts
    /// no ghost attacks.
    /// </summary>
    private IEnumerator SwitchToAdventurer()
    {
        //re-enable adventurer collider and touch damage
        _fallenAdventurerHumanBase.rigidb.isKinematic = false;
        _fallenAdventurerHumanBase.touchDamage = 1;

        //set ghost to shrink and change model accordingly
        _isShrunk = true;
        animo.SetTrigger(_shrink);

        AudioManager.INSTANCE.PlaySoundLocal("challenge_ghost_death", transform.position);
        
        yield return new WaitForSeconds(2);
        
        _fallenAdventurerHumanBase.distToStartSmoothLook = 14;
        fallenAdventurerAnimator.SetTrigger(_standup);
        _fallenAdventurerHumanBase.UnregisterInvincibility(_invincibilityId);
        _inAttack = false;
    }

    /// <summary>
    /// Makes the adventurer invincible and in cover while minionsToSpawn enemies appear on random
    /// tiles of the current room. It polls every 0.5 s until all have died, then restores the
    /// adventurer.
    /// </summary>
    private IEnumerator SpawnAdventurerMinions()///// ADVENTURER VERSION
    {
        //play animation and reset var
        _fallenAdventurerHumanBase.RegisterInvincibility(_invincibilityId);
        _fallenAdventurerHumanBase.distToStartSmoothLook = 0;
        fallenAdventurerAnimator.SetTrigger(_cover);
        fallenAdventurerAnimator.SetBool(_inCover, true);
        _minionsKilled = 0;

        magicParticles.transform.position = _fallenAdventurerHumanBase.transform.position;
        magicParticles.Play();

        //get room tiles
        RoomCreator.RoomFile room = GameHandler.INSTANCE.currentWorldGenerator.GetRoomAtRealPos(transform.position, true);
        var tiles = room.baseTiles.ToList();

        //spawn minions
        for (int i = 0; i < minionsToSpawn; i++)
        {
            // Takes the first SpawnInfos for the current floor, then one of its enemies by a
            // random shuffle; First throws if no entry matches the floor.
            GameObject g = minionSpawnInfos.First(x => x.dFloor == GameHandler.INSTANCE.currentFloor).possibleEnemies.OrderBy(a => Random.value).ElementAt(0);
            int index = Random.Range(0, tiles.Count);
            RoomCreator.RoomFile.TileInRoom tileInRoom = tiles[index];
            // Tile coordinates are multiplied by 4 to get room-local world units, then shifted by
            // the room's base position.
            Vector3 worldPos = new Vector3(tileInRoom.pos.x * 4, tileInRoom.groundOffset, tileInRoom.pos.y * 4);
            worldPos += room.GetWorldPosBase();

            Instantiate(enemySpawnPosition, worldPos, Quaternion.identity).GetComponent<EnemySpawnPosition>().SpawnEnemyWithAnimation(g, enemy => AddSpawnedEnemy(enemy.GetComponent<EnemyBase>()));
            // Used tiles are removed so minions don't share a tile; the last remaining tile is
            // kept so later minions can still use it.
            if (tiles.Count >= 2) tiles.RemoveAt(index);
        }

        //wait until all minions killed
        while(_minionsKilled < minionsToSpawn)
            yield return new WaitForSeconds(0.5f);
        // Clamped so the count stays at minionsToSpawn, which blocks the hit handler's first
        // branch from starting another wave.
        _minionsKilled = minionsToSpawn;
        
        //safety catch; stops VFX if all enemies are forcefully killed for some reason
        magicParticles.Stop();

        //stand back up
        fallenAdventurerAnimator.SetBool(_inCover, false);
        _fallenAdventurerHumanBase.UnregisterInvincibility(_invincibilityId);
        _fallenAdventurerHumanBase.distToStartSmoothLook = 14;
        _adventurerSpawning = false;
    }

    private void AddSpawnedEnemy(LivingBase livingBase)
    {
        livingBase.DeathEventNetwork += SpawnedEnemyDeathEvent;
        livingBase.LivingBaseTransformed += OnSpawnedEnemyTransformed;
    }

    /// <summary>
    /// A minion that transforms passes its subscriptions to the new LivingBase, so its final death
    /// is still counted once.
    /// </summary>
    private void OnSpawnedEnemyTransformed(LivingBase old, LivingBase newLiving)
    {
        ClearSpawnedEnemyEvents(old);
        AddSpawnedEnemy(newLiving);
    }

    private void ClearSpawnedEnemyEvents(LivingBase livingBase)
    {
        livingBase.DeathEventNetwork -= SpawnedEnemyDeathEvent;
        livingBase.LivingBaseTransformed -= OnSpawnedEnemyTransformed;
    }
    
    /// <summary>
    /// Deaths count only during a wave; unsubscribing first stops the same LivingBase from being
    /// counted twice.
    /// </summary>
    private void SpawnedEnemyDeathEvent(LivingBase livingBase)
    {
        ClearSpawnedEnemyEvents(livingBase);
        if (_adventurerSpawning)
        {
            _minionsKilled++;
        }
    }

    /// <summary>
    /// Resets the damage total and makes the adventurer inert and invincible. After the 4-second
    /// death animation it moves the ghost one unit behind the adventurer and clears _isShrunk and
    /// _inAttack, so OnSeeTarget resumes basic attacks.
    /// </summary>
    private IEnumerator SwitchToGhost()
    {
        //play death animation and deactivate collider
        _fallenAdventurerHumanBase.touchDamage = 0;
        _adventurerDamageDealt = 0;
        _fallenAdventurerHumanBase.rigidb.isKinematic = true;
        _fallenAdventurerHumanBase.RegisterInvincibility(_invincibilityId);
        _fallenAdventurerHumanBase.distToStartSmoothLook = 0;
        fallenAdventurerAnimator.SetTrigger(_dead);
        yield return new WaitForSeconds(4);
            
        //switch model and set variables
        transform.position = fallenAdventurerAnimator.transform.position - fallenAdventurerAnimator.transform.forward;
        animo.SetTrigger(_shrink);
        AudioManager.INSTANCE.PlaySoundLocal("challenge_ghost_death", transform.position);

        _isShrunk = false;
        _inAttack = false;
    }

    /// <summary>
    /// Uses == so parries beyond the required count don't start SwitchToAdventurer a second time.
    /// </summary>
    private void AIChallengeGhost_SwordParryEvent()
    {
        _swordsParried++;
        if(_swordsParried == amountSwordsToSpawn)
        {
            _basicAttacksCompleted = 0;
            StartCoroutine(SwitchToAdventurer());
        }
    }

    /// <summary>
    /// Lists the enemies a minion wave may spawn on one dungeon floor.
    /// </summary>
    [System.Serializable]
    public class SpawnInfos
    {
        public DUNGEON_FLOOR dFloor;
        public GameObject[] possibleEnemies;
    }
}
