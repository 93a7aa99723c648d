using System.Collections;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Flier that roams to random reachable points until it has seen a target, then steers toward the
/// target's head; movement runs only on the state authority.
/// </summary>
public class AIFlyToPlayer : AI {

    public const int MAX_TRIES_TO_FLY_AROUND = 5;
    public const int TOO_FAR_AWAY_TO_NOTICE_THRESHOLD = 22;

#region Inspector
    [Header("Fly Around Specific")]
    public float moveSpeed = 2f;
    public float accellerationStrength = 5f;
    public float cooldownStun = 0.5f;
    public float randomizeMovespeed = 0.1f;
    public float nextTargetDist = 3f;
    public bool flyAroundRandomly = true;
    public bool randomizePlayerTargetHeight = false;
    public float flyAroundNewPositionDistance = 2f;

    [Header("Stop Logic")]
    public float stopDistance = -1;
    public UnityEvent OnReachedStopDistance;

    [Header("Erratic Movement Settings")]
    public bool flyErraticallyToPlayer = false;
    public float erraticMovementRadius = 2f;
    public float erraticMovementUpdateInterval = 0.5f;
#endregion

#region Counters
    private float _erraticMovementTimer = 0f;
    private float _stunCooldown = 0f;
    private Vector3 _targetPosition;
    private Vector3 _randPlayerTargetHeight;

    private bool _tooFarAwayToNotice;
#endregion

#region Events
    public override void Spawned() {
        base.Spawned();
        // Spreads speeds between fliers, e.g. moveSpeed 2 with randomizeMovespeed 0.1 gives a
        // value between 1.8 and 2.2.
        moveSpeed += moveSpeed * Random.Range(-randomizeMovespeed, randomizeMovespeed);
        if (randomizePlayerTargetHeight) {
            _randPlayerTargetHeight.y = Random.Range(-1f, 0f);
        }
        if (flyAroundRandomly) {
            _targetPosition = GetNewTargetPos(flyAroundNewPositionDistance);
        }

        // Runs for the object's whole life and refreshes the distance flag once per second rather
        // than every frame.
        StartCoroutine(TooFarAwayCheck());

        // Applied after the random spread so a frozen enemy stays at exactly zero speed.
        if (GI.debugSettings.FreezeEnemyMovement) {
            moveSpeed = 0f;
        }

        enemyBase.HitEventPredicted += EnemyBase_HitEventPredicted;
    }

    private void EnemyBase_HitEventPredicted(HitEventInfosNetwork infos) {
        // A client that predicts a non-lethal hit makes the body dynamic before the knockback
        // velocity is set, since a kinematic body ignores it.
        if (infos.damage < enemyBase.Health && !HasStateAuthority) {
            rigidb.isKinematic = false;
        }
        if (infos.damageType.doKnockbackAnimations) {
            //guessy knockback
            var closestSword = GI.inventory.TryGetComponentFromWeapons<SwordBase>();
            if (closestSword) {
                var estimator = closestSword.tipVelocity.GetComponent<VelocityEstimator>();
                // Knockback follows the sword tip's direction with its speed divided by 10 and
                // clamped to 2..5, e.g. a tip at 40 gives 4 and one at 80 gives 5.
                rigidb.linearVelocity = estimator.GetVelocityEstimate().normalized * Mathf.Min(5, Mathf.Max(2, estimator.GetVelocityEstimate().magnitude / 10));
            }
        }

        // A client that predicts a non-lethal hit briefly simulates the body itself and pushes the
        // new position and velocity so the authority does not snap it back.
        if (infos.damage < enemyBase.Health && !HasStateAuthority) {
            networkRigidbody.StopSyncingFor(0.66f);
            networkRigidbody.RpcForceValueUpdatePosVel(rigidb.position, rigidb.linearVelocity);
        }

        rigidb.AddTorque(new Vector3(Random.Range(-10f, 10f), Random.Range(-10f, 10f), 0), ForceMode.Impulse);

    }

    private IEnumerator TooFarAwayCheck() {
        //checks every second if the player is too far away to notice
        while (true) {
            if (HasStateAuthority) {
                var closestPlayer = GI.GetClosestPlayerFrom(transform.position);
                if (closestPlayer != null) {
                    // Beyond 22 units the enemy freezes in place; with no player at all it also
                    // counts as too far.
                    _tooFarAwayToNotice = Vector3.Distance(transform.position, closestPlayer.playerLiving.transform.position) > TOO_FAR_AWAY_TO_NOTICE_THRESHOLD;
                } else {
                    _tooFarAwayToNotice = true;
                }
            }

            yield return new WaitForSeconds(1f);
        }
    }

    public void RefreshTargetPos() {
        _targetPosition = GetNewTargetPos(flyAroundNewPositionDistance);
    }
    #endregion

    #region Overrides
    public override void OnLooseTarget() {
        if (flyAroundRandomly) {
            _targetPosition = GetNewTargetPos(flyAroundNewPositionDistance);
        } else {
            // Vector3.zero means "no target" and turns off steering in Update.
            _targetPosition = Vector3.zero;
        }
    }

    public override void OnSeeTarget() {
        if (flyAroundRandomly && _targetPosition == Vector3.zero) {
            _targetPosition = GetNewTargetPos(flyAroundNewPositionDistance);
        }
    }

    public override void EnemyBase_HitEventNetwork(HitEventInfosNetwork infos) {
        base.EnemyBase_HitEventNetwork(infos);
        // Blocks steering for cooldownStun seconds so the hit's knockback can play out.
        _stunCooldown = cooldownStun;
    }

    public override void Update() {
        base.Update();
        // Counts down on every peer, but only the state authority acts on it.
        _stunCooldown -= GameHandler.DELTA_TIME;

        if (!HasStateAuthority) {
            return;
        }

        if (_stunCooldown > 0) {
            return;
        }

        if (_tooFarAwayToNotice) {
            if (!rigidb.isKinematic) {
                // Setting velocity on a kinematic body is skipped.
                rigidb.linearVelocity = Vector3.zero;
                rigidb.angularVelocity = Vector3.zero;
            }
            
            return;
        }

        if (rigidb.linearVelocity.magnitude > 0) {
            var angVel = rigidb.linearVelocity;
            angVel = angVel.normalized;
            // Guards against a velocity so tiny that normalizing it yields zero, which would give
            // an invalid forward.
            if (angVel.magnitude > 0) {
                transform.forward = rigidb.linearVelocity.normalized;
            }   
        }
        
        // Roaming picks a new point once it comes within 0.5 units of the current one.
        if (!networkedHasSeenTarget && flyAroundRandomly && Vector3.Distance(transform.position, _targetPosition) < 0.5f) {
            _targetPosition = GetNewTargetPos(flyAroundNewPositionDistance);
        }

        if (networkedHasSeenTarget && networkedCustomTarget != null) {
            if (flyErraticallyToPlayer) {
                _erraticMovementTimer -= GameHandler.DELTA_TIME;
                // Erratic mode picks a new point around the head only every
                // erraticMovementUpdateInterval seconds instead of tracking it each frame.
                if (_erraticMovementTimer <= 0) {
                    _erraticMovementTimer = erraticMovementUpdateInterval;
                    var playerPos = GetCustomTargetHead().position + _randPlayerTargetHeight;
                    _targetPosition = GetRandomPositionNearPlayer(playerPos, erraticMovementRadius);
                }
            } else {
                _targetPosition = GetCustomTargetHead().position + _randPlayerTargetHeight;
            }
        }

        if (_targetPosition != Vector3.zero) {
            // Force grows with distance to the target, so the speed cap below keeps far targets
            // from producing runaway velocity.
            rigidb.AddForce((_targetPosition - transform.position) * accellerationStrength, ForceMode.Acceleration);
            if (rigidb.linearVelocity.magnitude > moveSpeed) {
                // Scales the velocity back to exactly moveSpeed while keeping its direction.
                rigidb.linearVelocity = rigidb.linearVelocity * (moveSpeed / rigidb.linearVelocity.magnitude);
            }

            // A negative stopDistance, the default, disables this check; the event fires every
            // frame while within range.
            if (stopDistance > 0 && Vector3.Distance(eyesPos.position, _targetPosition) <= stopDistance) {
                //fully stop current movement
                if (!rigidb.isKinematic) {
                    rigidb.linearVelocity = Vector3.zero;                    
                }
                OnReachedStopDistance?.Invoke();
            }
        }

        #endregion

    }
    #region MovementFunctions
    /// <summary>
    /// Tries up to MAX_TRIES_TO_FLY_AROUND points; if none fits, the current position is returned
    /// and the enemy stays put.
    /// </summary>
    public Vector3 GetNewTargetPos(float distance) {
        int maxTries = MAX_TRIES_TO_FLY_AROUND;
        for (int i = 0; i < maxTries; i++) {
            //Here we will determine a random spot in space around the enemy within flyAroundNewPositionDistance 
            Vector3 randomPoint = Random.insideUnitSphere * distance;

            //then it will make it flat so it creates a disk around the enemy with flyAroundNewPositionDistance as radius
            randomPoint.y *= 0.25f;

            //this is to make sure that if its close to the floor it wont fly off to extreme lengths
            Vector3 target = transform.position + randomPoint;
            Vector3 direction = (target - transform.position).normalized;

            //Room Check for the initial Chosing of the next target
            WorldGeneratorEvolved currWorldGen = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
            var spawnTile = currWorldGen.GetTileAtRealPos(target);
            // Rejects points in empty or blocked tiles and points below the tile's ground or above
            // its ceiling.
            if (currWorldGen.IsEmptyOrBlocked(spawnTile)) {
                continue;
            } else if (spawnTile.GetGroundOffset() > target.y || spawnTile.GetCeilOffset() < target.y) {
                continue;
            }

            // We will send out a raycast calling out the maximum range of the enemey and with the occulsionmask so we cant fly through walls
            if (Physics.Linecast(transform.position, target + direction, (int)occlusionMask)) {
                //if something is hit reset the movement
                continue;
            } else {
                return target;
            }
        }
        return transform.position;

    }

    /// <summary>
    /// Same checks as GetNewTargetPos, but samples around the player and line-tests from the
    /// enemy's own position.
    /// </summary>
    public Vector3 GetRandomPositionNearPlayer(Vector3 playerPosition, float radius) {
        int maxTries = MAX_TRIES_TO_FLY_AROUND;
        for (int i = 0; i < maxTries; i++) {
            //Here we will determine a random spot in space around the enemy within flyAroundNewPositionDistance 
            Vector3 randomPoint = Random.insideUnitSphere * radius;

            //then it will make it flat so it creates a disk around the enemy with flyAroundNewPositionDistance as radius
            randomPoint.y *= 0.25f;

            Vector3 target = playerPosition + randomPoint;
            Vector3 direction = (target - transform.position).normalized;

            //Room Check for the initial Chosing of the next target
            WorldGeneratorEvolved currWorldGen = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
            var spawnTile = currWorldGen.GetTileAtRealPos(target);
            if (currWorldGen.IsEmptyOrBlocked(spawnTile)) {
                continue;
            } else if (spawnTile.GetGroundOffset() > target.y || spawnTile.GetCeilOffset() < target.y) {
                continue;
            }

            // We will send out a raycast calling out the maximum range of the enemey and with the occlusionMask so we can't fly through walls
            if (Physics.Linecast(transform.position, target + direction, (int)occlusionMask)) {
                // If something is hit, reset the movement
                continue;
            } else {
                return target;
            }
        }
        return transform.position;
    }
    #endregion

}
