/*
 * Base class for networked enemy AI. The state-authority peer checks for a target on a repeating
 * timer and replicates whether one is seen, and every peer reacts to changes of that flag in
 * Render. Spawned fills in missing component references, defaults the target to the master
 * client's player and starts the timer. CheckForTarget picks or keeps a player, measures distance,
 * tests line of sight and drives a forget timer, firing UnityEvents, C# events and the abstract
 * hooks. Clients may also take over authority by area, and static helpers pick spawn spots in a
 * room.
 */
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using UnityEngine.Events;
using Vector3 = UnityEngine.Vector3;

public abstract class AI : ADVRNetworkBehaviour
{
    public delegate void OnSeeTarget_();
    public delegate void OnLooseTarget_();

    /// <summary>
    /// Raised only on clear line of sight and on forgetting. The UnityEvents below also fire during
    /// the grace period while the target is occluded.
    /// </summary>
    public event OnSeeTarget_ OnSeesTarget ;
    public event OnLooseTarget_ OnLoosesTarget;
    
    public UnityEvent EventSeePlayer;
    public UnityEvent EventLoosePlayer;

    [Header("Basic Settings")]
    public bool preventNavmeshAuthoritySwitch = true;
    /// <summary>
    /// Compared with _forgetTimer, which grows by the check interval once per failed check. So this
    /// counts summed check intervals, not real elapsed time.
    /// </summary>
    public float timeToForget = 4f;
    /// <summary>
    /// Seconds after the last nearest-player pick during which CheckForTarget keeps the current
    /// target instead of searching again.
    /// </summary>
    public float timeToFocusOnOnePlayer = 5f;

    [Header("Death Settings")] 
    public bool disableOnDeath;
    public Collider collToDisableOnDeath;
    
    [Header("Recognition")]
    public TARGET_MODE targetMode;
    public RECOGNITION_QUALITY recognitionQuality;
    
    public LayerMask occlusionMask;
    public Transform eyesPos;
    /// <summary>
    /// In PLAYER mode, CheckForTarget returns before the sight test at or beyond this range. A hit
    /// replaces this value with looseDistance.
    /// </summary>
    public float recognitionDistance;
    public float looseDistance;
    public float stunTime;
    
    [Header("Exclamation Mark")]
    public bool showExclamationMark = true;
    public Vector3 exclamationOffset;
    
    [Header("Override only if not in same Transform")]
    public EnemyBase enemyBase;
    public Rigidbody rigidb;
    public Animator animo;
    public ADVRNetworkAnimator networkAnimator;
    public ADVRNetworkRigidbody networkRigidbody;

    private float _stunGoalTime;
    private float _lastRecognitionCheck;
    private float _recognitionCheckTime;
    private float _forgetTimer;
    private float _lastTimeFocusedOnPlayer;
    private float _lastStateAuthoritySwitchTime;

    public const float TIME_BETWEEN_STATE_AUTHORITY_SWITCH = 2f;

    /// <summary>
    /// Assigned only on the state-authority peer. Its head, or its transform, is the end point of
    /// the sight linecast.
    /// </summary>
    [Networked]
    public NetworkObject networkedCustomTarget { get; set; }
    
    /// <summary>
    /// Starts false, so a flag that is already true when this peer first renders also counts as a
    /// change.
    /// </summary>
    private bool _prevNetworkedHasSeenTarget;
    [Networked]
    public NetworkBool networkedHasSeenTarget { get; set; }

    public abstract void OnSeeTarget();
    public abstract void OnLooseTarget();

    public override void Render()
    {
        base.Render();

        if (_prevNetworkedHasSeenTarget != networkedHasSeenTarget)
        {
            OnNetworkedHasSeenTargetChanged();
            _prevNetworkedHasSeenTarget = networkedHasSeenTarget;
        }
    }

    private void OnNetworkedHasSeenTargetChanged()
    {
        // Only the change to true gives feedback, and it plays locally on each peer, so every
        // player gets the alert sound and the exclamation mark.
        if (networkedHasSeenTarget && showExclamationMark)
        {
            AudioManager.INSTANCE.PlaySoundLocal("enemy_alert", enemyBase.GetCenterInWorld());
            GameObject exclamation = GameHandler.INSTANCE.QueueInstantiate(GameHandler.INSTANCE.exclamationMark,
                        transform.position + exclamationOffset,
                        Quaternion.identity);
            exclamation.GetComponent<HitSplash>().SetHitSplash("!");
        }
    }

    public virtual void Update()
    {
        
    }
    
    public override void Spawned()
    {
        base.Spawned();
        // Inspector references left empty fall back to components on this same GameObject.
        if (animo == null)
        {
            animo = GetComponent<Animator>();
        }
        if (networkAnimator == null)
        {
            networkAnimator = GetComponent<ADVRNetworkAnimator>();
        }
        if (rigidb == null)
        {
            rigidb = GetComponent<Rigidbody>();
        }
        if (enemyBase == null)
        {
            enemyBase = GetComponent<EnemyBase>();
        }
        if (networkRigidbody == null)
        {
            networkRigidbody = GetComponent<ADVRNetworkRigidbody>();
        }

        if (enemyBase)
        {
            enemyBase.DeathEventNetwork += EnemyBase_DeathEventNetwork;
            enemyBase.HitEventNetwork += EnemyBase_HitEventNetwork;
        }
        
        PlayerRef? masterClient = GI.GetMasterClient();
        // Only the state authority writes the networked target. With none set, it defaults to the
        // master client's player so that CheckForTarget has something to measure.
        if(HasStateAuthority && networkedCustomTarget == null && masterClient != null)
        {
            networkedCustomTarget = GI.GetPlayerById(masterClient.Value).playerController.networkObject;
        }
        // Runs last, so the first CheckForTarget, 0.5 s later, finds the references and the
        // default target already set.
        InitRecognition();
    }

    public Transform GetCustomTargetHead()
    {
        // Players are tracked by their headset, so distance and sight are measured to the head;
        // other targets use their root. Callers need a non-null target, and CheckForTarget returns
        // early without one.
        var pos = networkedCustomTarget.GetComponent<PlayerController>();
        if (pos != null)
        {
            return pos.playerHeadset;
        }

        return networkedCustomTarget.transform;
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
        if (enemyBase)
        {
            enemyBase.HitEventNetwork -= EnemyBase_HitEventNetwork;
        }
        CancelInvoke();
    }

    public virtual void EnemyBase_HitEventNetwork(HitEventInfosNetwork infos)
    {
        // Each hit restarts the stun from now and sets recognitionDistance to looseDistance for
        // the rest of this enemy's life.
        _stunGoalTime = Time.time + stunTime;
        recognitionDistance = looseDistance;
    }

    private void InitRecognition()
    {
        // The chosen interval is also what each failed check adds to _forgetTimer, so forgetting
        // takes about the same time at any quality.
        switch (recognitionQuality)
        {
            case RECOGNITION_QUALITY.EXTREME:
                _recognitionCheckTime = 0.1f;
                break;
            case RECOGNITION_QUALITY.HIGH:
                _recognitionCheckTime = 0.2f;
                break;
            case RECOGNITION_QUALITY.MEDIUM:
                _recognitionCheckTime = 0.5f;
                break;
            case RECOGNITION_QUALITY.LOW:
                _recognitionCheckTime = 1.2f;
                break;
        }
        // Invoked by method name, so renaming CheckForTarget silently stops recognition.
        InvokeRepeating("CheckForTarget", 0.5f,_recognitionCheckTime);
    }

    public bool IsStunned()
    {
        return _stunGoalTime > Time.time;
    }

    private void EnemyBase_DeathEventNetwork(LivingBase l)
    {
        if (disableOnDeath)
        {
            // CheckForTarget already returns while enemyBase.isDead. Disabling also stops this
            // behaviour's Unity update callbacks.
            enabled = false;
        }

        if (collToDisableOnDeath)
        {
            collToDisableOnDeath.enabled = false;
        }
    }

    private int _previousTick;
    /// <summary>
    /// On peers without state authority, FixedUpdateNetwork is called from here at most once per
    /// new network tick, tracked by _previousTick.
    /// </summary>
    private void FixedUpdate()
    {
        if (!HasStateAuthority && _previousTick < Runner.Tick.Raw)
        {
            _previousTick = Runner.Tick.Raw;
            FixedUpdateNetwork();
        }
    }

    public override void FixedUpdateNetwork()
    {
        base.FixedUpdateNetwork();
        // Objects that the interest handler reports as not of interest skip all client-side work.
        if (!GI.advrObjectInterestHandler.GetState(networkObject))
        {
            return;
        }
        
        //IF WE ARE A CLIENT
        if (!HasStateAuthority && networkObject.IsValid && GI.currentFloor != DUNGEON_FLOOR.ARENA)
        {

            int time = 2; //SO THAT ITS EVERY 2 SECONDS
            // Staggers the check. With TickRate 60 the cycle is 120 ticks, and adding the object
            // id offsets each enemy so they don't all check on the same tick.
            var runnerTick = (Runner.Tick.Raw + networkObject.Id.Raw) % (Runner.TickRate * time);
            var modul = Runner.LocalPlayer.PlayerId % 4; //IF WE HAVE 4 PLAYERS = 0 1 2 3

            // Player slots fire 16 ticks apart in the cycle: modul 0 at 0, 1 at 16, 2 at 32, 3 at
            // 48.
            if ((modul == 0 && runnerTick == 0) ||
                (modul == 1 && runnerTick == (8 * time)) ||
                (modul == 2 && runnerTick == (16 * time)) ||
                (modul == 3 && runnerTick == (24 * time)))
            {
                NetworkHandler.SpawnedPlayerInfo potentialLocalPlayer = GI.GetPlayerById(networkObject.StateAuthority);
                if (potentialLocalPlayer == null)
                {
                    return;
                }

                if (potentialLocalPlayer.playerController == null)
                {
                    return;
                }
                
                //GET THE DIMENSIONS OF THAT PLAYE AREA
                var dimensionsPlayerOfThatArea  = (Util.GetSystemPerformanceFor(potentialLocalPlayer.playerController.networkedSystemConfiguration) == 0) 
                    ? WorldGeneratorEvolved.NAVMESH_SIZE_LOW_PERFORMANCE : WorldGeneratorEvolved.NAVMESH_SIZE_HIGH_PERFORMANCE;
                
                //IF WE ARE NOT IN, THE AREA OF THAT PLAYER
                if (!Util.IsIn3DBox(potentialLocalPlayer.playerLiving.transform.position, transform.position,
                        dimensionsPlayerOfThatArea.x * 0.5f, dimensionsPlayerOfThatArea.z * 0.5f,
                        dimensionsPlayerOfThatArea.x * 0.5f))
                {
                    
                    //GET THE DIMENSIONS OF THE STATE AUTHORITY (US). AND THEN CHECK IF WE ARE CLOSE ENOUGH
                    Vector3 myPosition = GI.playerLiving.transform.position;
                    // Reached only when the enemy is outside the owner's navmesh box. The same box
                    // test is repeated for the local player, sized from their own performance
                    // setting, where a result of 0 selects the low-performance size.
                    var dimensionsPlayerArea = (Util.GetSystemPerformanceFor(GI.playerController.networkedSystemConfiguration) == 0)
                        ? WorldGeneratorEvolved.NAVMESH_SIZE_LOW_PERFORMANCE
                        : WorldGeneratorEvolved.NAVMESH_SIZE_HIGH_PERFORMANCE;
                    
                    if (Util.IsIn3DBox(myPosition, transform.position, dimensionsPlayerArea.x * 0.5f,
                            dimensionsPlayerArea.z * 0.5f, dimensionsPlayerArea.x * 0.5f))
                    {
                        // Authority is requested only for a living enemy, when switching is
                        // allowed and more than TIME_BETWEEN_STATE_AUTHORITY_SWITCH seconds have
                        // passed since the last change.
                        var targetLiving = networkObject.GetComponent<LivingBase>();

                        //CHECK IF THE TARGET IS ALIVE, IF WE HAVE THE AUTHORITY TO SWITCH AND IF THE TIME SINCE LAST SWITCH HAS BEEN ENOUGH
                        if (targetLiving != null && !targetLiving.isDead && !preventNavmeshAuthoritySwitch &&
                            Time.time - _lastStateAuthoritySwitchTime > TIME_BETWEEN_STATE_AUTHORITY_SWITCH)
                        {
                            // Every valid, active NetworkObject in the enemy's hierarchy is
                            // requested together, so all its parts move to the same authority.
                            var AllNetworkObjectsOfEnemy = networkObject.GetComponentsInChildren<NetworkObject>();
                            foreach (var networkObj in AllNetworkObjectsOfEnemy)
                            {
                                if(networkObj.isActiveAndEnabled && networkObj.IsValid)
                                {
                                    networkObj.RequestStateAuthority();   
                                }
                            }
                        }
                    }
                }
            }
        }
        
    }

    public void Stun(float _stunTime)
    {
        // Resets the forget timer and fires OnLooseTarget and EventLoosePlayer right away, leaving
        // networkedHasSeenTarget and OnLoosesTarget untouched.
        _stunGoalTime = Time.time + _stunTime;
        _forgetTimer = 0f;
        OnLooseTarget();
        EventLoosePlayer?.Invoke();
    }

    public override void StateAuthorityChanged()
    {
        base.StateAuthorityChanged();
        // Timestamp for the authority-switch cooldown checked in FixedUpdateNetwork.
        _lastStateAuthoritySwitchTime = Time.time;
    } 
    
    /// <summary>
    /// Acts only for a living, unstunned state authority with a target set. Order matters: the
    /// distance block may retarget or forget before the NONE and SEE_ALWAYS checks and the linecast
    /// use the target.
    /// </summary>
    public virtual void CheckForTarget()
    {
        if (enemyBase != null && enemyBase.isDead)
        {
            return;
        }

        if (!HasStateAuthority)
        {
            return;
        }
        if (networkedCustomTarget == null)
        {
            return;
        }
        if (IsStunned())
        {
            return;
        }
        // Stays at float.MaxValue when no eligible player exists. That counts as out of range, so
        // the forget timer advances and the method returns.
        float dist = float.MaxValue;
   
        if (targetMode == TARGET_MODE.PLAYER)
        {  
            //CHECK IF WE ARE LOOKING FOR THE PLAYERS OR NOT
            if (Time.time - _lastTimeFocusedOnPlayer > timeToFocusOnOnePlayer ||
                !networkedHasSeenTarget)
            {
                
                // The nearest alive player not in a menu wins. Every closer find also restarts the
                // focus timer, locking that player in for timeToFocusOnOnePlayer seconds.
                foreach (var item in GameHandler.INSTANCE.networkHandler.spawnedPlayers)
                {
                    //FOR EVERY ALIVE PLAYER, NOT IN MENU
                    if (!item.playerLiving.isDead && !item.playerLiving.inMenu)
                    {
                        //GET THE DISTANCE TO PLAYER
                        float currentDist = Vector3.Distance(transform.position, item.spawnedPlayer.transform.position);
                        if (currentDist < dist)
                        {
                            dist = currentDist;
                            networkedCustomTarget = item.playerController.networkObject;
                            _lastTimeFocusedOnPlayer = Time.time; //TIMER TO START COUNTING FOR FOCUSING/CONCENTRATING ONLY ON ONE PLAYER
                        }
                    }
                }
            }
            //WE CONTINUE TO FOCUS ON THIS ONE PLAYER
            else
            {
                // While focused, a closer player is ignored until focus expires or the target is
                // forgotten.
                dist = Vector3.Distance(transform.position, GetCustomTargetHead().position);
            }
            
            if (dist >= looseDistance)
            {
                if (networkedHasSeenTarget)
                {
                    // Example: with interval 0.5 and timeToForget 4, the timer reaches 4.0 after
                    // eight checks, which is not greater than 4. The target is forgotten on the
                    // ninth check, about 4.5 s out of range.
                    _forgetTimer += _recognitionCheckTime;
                    if (_forgetTimer > timeToForget)
                    {
                        networkedHasSeenTarget = false;
                        _lastTimeFocusedOnPlayer = 0; //WE CAN START FOCUSING ON ANOTHER PLAYER
                        EventLoosePlayer?.Invoke();
                        OnLoosesTarget?.Invoke();
                        OnLooseTarget();
                    }
                }
            }
            // The recognition cutoff applies only in PLAYER mode. OTHER skips the distance block
            // and goes straight to the sight test on the existing target.
            if (dist >= recognitionDistance)
            {
                return;
            }
        }
        if (targetMode == TARGET_MODE.NONE)
        {
            return;
        }
        if (targetMode == TARGET_MODE.SEE_ALWAYS)
        {
            // Sees on every check without a sight test. The UnityEvent and the C# see event are
            // not fired.
            OnSeeTarget();
            networkedHasSeenTarget = true;
            return;
        }
        // A hit on occlusionMask means sight is blocked. The line runs from the eyes, else the
        // enemy centre, else the root, to 0.25 above the target head, and triggers are ignored.
        if (Physics.Linecast((eyesPos != null) ? eyesPos.position : (enemyBase != null) ? enemyBase.GetCenterInWorld()
            : transform.position, GetCustomTargetHead().position + Vector3.up * 0.25f, occlusionMask,
            QueryTriggerInteraction.Ignore))
        {
            // Blocked sight only matters for a seen target. Until the forget timer runs out, the
            // see callbacks keep firing, so the enemy is still treated as seeing it.
            if (networkedHasSeenTarget)
            {
                _forgetTimer += _recognitionCheckTime;
                if (_forgetTimer > timeToForget)
                {
                    networkedHasSeenTarget = false;
                    EventLoosePlayer?.Invoke();
                    OnLoosesTarget?.Invoke();
                    OnLooseTarget();
                }
                else
                {
                    EventSeePlayer?.Invoke();
                    OnSeeTarget();
                }
            }
        }
        else
        {
            // Clear sight resets forgetting and fires every see callback on each such check, not
            // only on the first sighting. Render reacts only to the change.
            _forgetTimer = 0f;
            networkedHasSeenTarget = true;
            EventSeePlayer?.Invoke();
            OnSeesTarget?.Invoke();
            
            OnSeeTarget();
        }
    }

    #region TARGET_CODE
    public Quaternion SmoothLookY(Vector3 newDirection, float strength = 4f)
    {
        // Moves strength*DELTA_TIME of the way per call (4 * 0.02 = 0.08), then keeps only the yaw
        // so the body stays upright.
        var quat = Quaternion.Lerp(transform.rotation,Quaternion.LookRotation(newDirection),strength*GameHandler.DELTA_TIME);
        quat.eulerAngles = new Vector3(0, quat.eulerAngles.y, 0);
        return quat;
    }

    public Quaternion SmoothLookXYZ(Vector3 newDirection,Vector3 up,  float strength = 4f)
    {
        var quat = Quaternion.Lerp(transform.rotation, Quaternion.LookRotation(newDirection,up), strength * GameHandler.DELTA_TIME);
        return quat;
    }

    /// <summary>
    /// Tries minimum distances of 3, 2, 1, then 0. Each pass drops spots within that horizontal
    /// distance of currentPosition or near an alive player, then returns a random survivor. With
    /// removeEntry, that spot is also taken out of the caller's list.
    /// </summary>
    public static Vector3 GetValidSpawnPositionInRoom(Vector3 currentPosition, List<Vector3> possiblePositions
        , bool removeEntry= false)
    {

        //CREATE A LIST OF PAIRS OF COORD AND INT (INDEX IN THE POSSIBILITIES)
        var possibleCoordAndInt = new List<(Vector3, int)>();
        for (int i = 0; i < possiblePositions.Count; i++)
        {
            Vector3 possibility = possiblePositions[i];
            possibleCoordAndInt.Add((possibility, i));
        }
        
        //FROM THE BIGGEST TO THE SMALLEST MINIMUM DISTANCE
        for (int i = 3; i >= 0; i--)
        {
            //TRANSLATE THE CURRENT ATTEMPT INT TO A FLOAT
            float myMinDist = i;
            // Each pass starts from the full list. Removing from the end backwards keeps index j
            // aligned between this copy and possiblePositions.
            List<(Vector3, int)> possibleCoordAndIntTemp =
                new List<(Vector3, int)>(possibleCoordAndInt); //USE TEMP LIST TO REMOVE ELEMENTS DURING THE ATTEMPT

            //FOR EVERY POSSIBILITY OF COORDS
            for (int j = possiblePositions.Count - 1; j >= 0; j--)
            {
                Vector3 possibility = possiblePositions[j];
                Vector3 possibilityAtPosition = new Vector3(currentPosition.x, possibility.y, currentPosition.z);

                //IF THE CURRENT POSSIBILITY IS TOO CLOSE OR TOO CLOSE TO A PLAYER
                if (Vector3.Distance(possibility, possibilityAtPosition) <= myMinDist ||
                    OverlapsWithPlayer(possibility, myMinDist))
                {
                    possibleCoordAndIntTemp.RemoveAt(j);
                }
            }

            //IF WE HAVE A SPOT THAT MATCHES, RETURN IT 
            if (possibleCoordAndIntTemp.Count != 0)
            {
                var chosenPossibleCoord = possibleCoordAndIntTemp[UnityEngine.Random.Range(0, possibleCoordAndIntTemp.Count)];
                //AND REMOVE IT FROM THE AVAILABLE POSSIBILITIES TOO
                if (removeEntry)
                {
                    // Item2 is the index in the caller's list, so the right entry is removed even
                    // though the copy was shortened.
                    possiblePositions.RemoveAt(chosenPossibleCoord.Item2);
                }

                return chosenPossibleCoord.Item1; //ITEM1 IS THE COORD
            }
        }

        // Fallback for when every pass removed every spot. An empty possiblePositions makes the
        // indexer below throw.
        ADVRLogger.LogWarning("Unable to find valid spawn position in room after 4 attempts! Picking random (and possibly invalid) option");
        int rndPossibility = UnityEngine.Random.Range(0, possiblePositions.Count);
        Vector3 chosenPosition = possiblePositions[rndPossibility];
        if (removeEntry)
        {
            possiblePositions.RemoveAt(rndPossibility);
        }

        return chosenPosition;
    }

    private static bool OverlapsWithPlayer(Vector3 position, float allowedDistanceToPlayer)
    {
        // A zero distance turns the player check off, so the last pass filters only on distance to
        // currentPosition.
        if (allowedDistanceToPlayer <= 0)
        {
            return false;
        }

        var players = GameHandler.INSTANCE.GetAllAlivePlayers();
        foreach (var sinfo in players)
        {
            if (Vector3.Distance(sinfo.playerLiving.transform.position, position) < allowedDistanceToPlayer)
            {
                return true;
            }
        }

        return false;
    }
    
    public static List<Vector3> FindPossibleSpawnPositions(Vector3 startPosition)
    {
        List<Vector3> possibleSpawnPositions = new List<Vector3>();
        // Candidates are the solid ground tiles of the room containing startPosition. A tile is
        // kept when a line from one unit above it to startPosition hits nothing on the Static or
        // Ground layers, and the unraised tile position is returned.
        var currentRoom = GameHandler.INSTANCE.currentWorldGenerator.GetRoomAtRealPos(startPosition, true);
        var mask = LayerMask.GetMask("Static", "Ground");

        foreach (var tile in currentRoom.baseTiles)
        {
            if (!tile.IsGroundSolid())
            {
                continue;
            }
                    
            //We want to spawn the enemy in the middle of the current tile
            Vector3 startTile = tile.GetWorldPos();
            if (Physics.Linecast(startTile + Vector3.up * 1.0f, startPosition, mask))
            {
                continue;
            }
            possibleSpawnPositions.Add(startTile);
        }
        
        return possibleSpawnPositions;
    }
    #endregion

    /// <summary>
    /// PLAYER searches and switches between players; OTHER keeps the assigned target and only tests
    /// sight; NONE never sees; SEE_ALWAYS always sees.
    /// </summary>
    public enum TARGET_MODE
    {
        PLAYER,
        OTHER,
        NONE,
        SEE_ALWAYS
    }

    public enum RECOGNITION_QUALITY
    {
        EXTREME,
        HIGH,
        MEDIUM,
        LOW
    }
}
