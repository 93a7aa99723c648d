/*
 * Makes an enemy that is ignoring a player below it run to a distant piece of ground when hit,
 * then return to chasing. On a hit, the state authority picks a Ground-layer BoxCollider and, in
 * SEE_ALWAYS mode, points AIWalkToEnemy at a networked marker placed there. StopRunningAway runs
 * after timeToRunAway, or as soon as a path to a player is found, and restores PLAYER mode with
 * the closest player as target. The marker is despawned along with the enemy.
 */
using System.Linq;
using Fusion;
using UnityEngine;

public class AICantReachPlayerWalkAway : AICantReachPlayer
{
    public GameObject runAwayTargetPrefab;
    LivingBase _lb;

    /// <summary>
    /// Marker reused across hits: spawned once, then only moved.
    /// </summary>
    [Networked] NetworkObject _runAwayTarget { get; set; }
    [Header("Configuration")]
    public float timeToRunAway = 4f;

    public override void Start()
    {
        base.Start();
        _lb = GetComponent<LivingBase>();
        _lb.HitEventNetwork += _lb_HitEventNetwork;
    }

    void _lb_HitEventNetwork(HitEventInfosNetwork infos)
    {
        if (_aiWalkToEnemy.isIgnoringPlayerBecauseBelow && HasStateAuthority)
        {
            var boxColliders = FindObjectsByType<BoxCollider>(FindObjectsSortMode.None);
            // Candidates are Ground-layer box colliders within 16 units of the enemy, sorted
            // farthest first from the local headset, so the enemy flees to the spot farthest from
            // that player.
            BoxCollider[] collidersAround = boxColliders.Where(x => x.gameObject.layer == LayerMask.NameToLayer("Ground") && Vector3.Distance(x.transform.position, transform.position) < 16f).OrderByDescending(x => Vector3.Distance(x.transform.position, GameHandler.INSTANCE.playerHeadset.transform.position)).ToArray();
            // The mode changes even when no candidate is found, and in that case no target or
            // timer is set.
            _aiWalkToEnemy.targetMode = AI.TARGET_MODE.SEE_ALWAYS;
            if (collidersAround.Any())
            {
                if (runAwayTargetPrefab == null)
                {
                    ADVRLogger.LogError("Does not have run away target prefab set!", null);
                    return;
                }
                if (_runAwayTarget == null)
                {
                    _runAwayTarget = Runner.Spawn(runAwayTargetPrefab, collidersAround.ElementAt(0).transform.position, Quaternion.identity, Runner.LocalPlayer);
                }
                else
                {
                    _runAwayTarget.transform.position = collidersAround.ElementAt(0).transform.position;
                }
                _aiWalkToEnemy.networkedCustomTarget = _runAwayTarget;
                // Each hit that reaches this point schedules another StopRunningAway call.
                Invoke("StopRunningAway", timeToRunAway);
            }
        }
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        if (_runAwayTarget != null)
        {
            Runner.Despawn(_runAwayTarget);
        }
        base.Despawned(runner, hasState);
    }

    private void StopRunningAway()
    {
        _aiWalkToEnemy.targetMode = AI.TARGET_MODE.PLAYER;
        NetworkHandler.SpawnedPlayerInfo closestPlayer = GameHandler.INSTANCE.GetClosestPlayerFrom(transform.position);
        if (closestPlayer != null)
        {
            _aiWalkToEnemy.networkedCustomTarget = closestPlayer.playerController.networkObject;
        }
        else
        {
            _aiWalkToEnemy.networkedCustomTarget = null;
        }
        // Dropping the run-away path and the seen flag makes the walker start on the player from
        // scratch.
        _aiWalkToEnemy.ClearPath();
        _aiWalkToEnemy.networkedHasSeenTarget = false;
    }

    public override void _aiWalkToEnemy_OnIgnorePlayerIfBelow()
    {
    }

    public override void _aiWalkToEnemy_OnPathCalculated(bool foundPath)
    {
        // Target player
        if (foundPath && _aiWalkToEnemy.IsCustomTargetPlayer())
        {
            // Finding a path to a player during a run ends the run early.
            if (_aiWalkToEnemy.targetMode == AI.TARGET_MODE.SEE_ALWAYS)
            {
                StopRunningAway();
            }
        }
    }
}
