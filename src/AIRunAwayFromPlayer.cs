using System.Collections;
using Fusion;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Flees once it sees a player. It moves a networked target object to a reachable point far from
/// the player and makes the AI follow that target.
/// </summary>
[RequireComponent(typeof(AIWalkToEnemy))]
public class AIRunAwayFromPlayer : ADVRNetworkBehaviour
{
    #region Inspector Variables

    [Header("Flee Settings")]
    [SerializeField] private float _fleeDistance     = 8f;    // Distance to move away from target
    [SerializeField] private float _arrivalDistance  = 2f;    // How close before repositioning
    [SerializeField] private float _searchInterval   = 1f;    // How often it recalculates the best direction
    [SerializeField] private int   _sampleDirections = 8;      // How many directions to check when finding the best spot

    [Header("References")]
    [SerializeField] private GameObject _runAwayTargetPrefab;

    [Sound]
    public string fleeSound;

    #endregion

    #region Private Variables

    [Networked] private NetworkBool _seenPlayer { get; set; }
    [Networked] private NetworkObject _runAwayTarget{get;set;}

    private AI _ai;
    private AIWalkToEnemy _aiWalkToEnemy;
    // The player seen first; the AI's own target becomes the flee point after the first search.
    private PlayerLiving _fleeFromPlayer;

    #endregion

    #region Unity Callbacks

    public override void Spawned()
    {
        base.Spawned();

        _ai = GetComponent<AI>();
        _aiWalkToEnemy = GetComponent<AIWalkToEnemy>();

        _ai.OnSeesTarget += OnSeesTarget;
        _seenPlayer = false;
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        if (_ai)
        {
            _ai.OnSeesTarget -= OnSeesTarget;
        }

        StopAllCoroutines();
        DespawnRunAwayTarget();
        base.Despawned(runner, hasState);
    }

    #endregion

    #region AI Callbacks

    private void OnSeesTarget()
    {
        // Runs only on the first sighting. After that, FleeRoutine keeps going for as long as
        // _seenPlayer stays true.
        if (_seenPlayer)
        {
            return;
        }
        _seenPlayer = true;
        _fleeFromPlayer = _ai.networkedCustomTarget.GetComponent<PlayerController>().playerLiving;
        if (!string.IsNullOrEmpty(fleeSound))
        {
            AudioManager.INSTANCE.PlaySoundNetwork(fleeSound, transform.position, 1, Random.Range(.95f, 1.1f), networkObject);
        }
        StartCoroutine(FleeRoutine());
    }

    #endregion

    #region Private Logic

    IEnumerator FleeRoutine()
    {
        while (_seenPlayer)
        {
            TryFindFleePoint();
            yield return new WaitForSeconds(_searchInterval);
        }
    }

    private void TryFindFleePoint()
    {
        var player = _fleeFromPlayer;
        if (player == null)
            return;

        // Only look for a new point if we don't have a runaway target or if we've reached the current one
        if (_runAwayTarget != null && Vector3.Distance(transform.position, _runAwayTarget.transform.position) > _arrivalDistance)
        {
            return;
        }

        var playerPos = player.GetCenterInWorld();

        // Direction away from player (on XZ plane)
        Vector3 awayDir = (transform.position - playerPos).normalized;
        // The y part is zeroed after normalising, so this vector can be shorter than 1 when the
        // player is above or below. That shortens the sample offset.
        awayDir.y = 0f;

        // Sample multiple directions around the away direction, pick the one that
        // maximises distance from the player and is navigable
        Vector3 bestPoint = Vector3.zero;
        float bestScore = -1f;
        var path = new NavMeshPath();

        for (int i = 0; i < _sampleDirections; i++)
        {
            // Spread candidates evenly in a 360° circle, starting from the away direction
            float angle = (360f / _sampleDirections) * i;
            var rotatedDir = Quaternion.Euler(0f, angle, 0f) * awayDir;

            // The snap radius is half the flee distance, so a candidate 8 units out may move up to
            // 4 units to reach the NavMesh.
            if (NavMesh.SamplePosition(transform.position + (rotatedDir * _fleeDistance), out var hit, _fleeDistance * 0.5f, NavMesh.AllAreas))
            {
                // Check a valid path to that point exists
                if (NavMesh.CalculatePath(transform.position + Vector3.up * 0.3f, hit.position, NavMesh.AllAreas, path) && path.status != NavMeshPathStatus.PathInvalid)
                {
                    float score = Vector3.Distance(hit.position, playerPos);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestPoint = hit.position;
                    }
                }
            }
        }

        // If no candidate was reachable, nothing changes and the AI keeps its previous target.
        if (bestScore < 0f)
        {
            return;
        }

        SpawnOrRepositionTarget(bestPoint);
        // The AI must see its target at all times, or it would lose the flee point when it leaves
        // line of sight.
        _ai.networkedCustomTarget = _runAwayTarget;
        _ai.targetMode = AI.TARGET_MODE.SEE_ALWAYS;
    }

    private void SpawnOrRepositionTarget(Vector3 position)
    {
        if (_runAwayTarget == null)
        {
            if (_runAwayTargetPrefab == null)
            {
                ADVRLogger.LogError("AIRunAwayFromPlayer: runAwayTargetPrefab is not set!");
                return;
            }
            _runAwayTarget = Runner.Spawn(_runAwayTargetPrefab, position, Quaternion.identity, Runner.LocalPlayer);
        }
        else
        {
            _runAwayTarget.transform.position = position;
        }
    }

    private void DespawnRunAwayTarget()
    {
        if (_runAwayTarget != null && Runner != null)
        {
            Runner.Despawn(_runAwayTarget);
            _runAwayTarget = null;
        }
    }

    #endregion
}
