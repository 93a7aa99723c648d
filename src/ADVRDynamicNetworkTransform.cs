/*
 * Smooths a networked object's transform on peers without state authority. The authority copies
 * its transform into networked properties each Update, but only every eighth tick when distance
 * optimization is on and the nearest other player is beyond 18 units. Proxies call
 * ComputeInterpolation from Render once per Update. It records each new snapshot, keyed by half
 * the simulation tick, into a 20-slot ring buffer, advances a playback tick by frame time, fills
 * gaps by midpoint or extrapolation, and blends the two slots around the playback tick. Spawned
 * must run first, since it allocates the buffer and enables Render.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public partial class ADVRDynamicNetworkTransform : ADVRNetworkBehaviourSimple, Fusion.IRemotePrefabCreated
{
    /// <summary>
    /// Used as seconds: the wait between distance checks in DoTrafficOptimization.
    /// </summary>
    public const int DESIRED_TICK_DELAY = 1;

    /// <summary>
    /// Each flag gates one part of the transform in Update, Render and ComputeInterpolation, so a
    /// cleared flag leaves that part untouched on the authority and on proxies.
    /// </summary>
    [System.Serializable]
    public class SyncMap
    {
        public bool syncPosition = true;
        public bool syncRotation = true;
        public bool syncScale = false;
    }

    [Fusion.Networked]
    public new Quaternion syncedRotation { get; set; }
    [Fusion.Networked] public Vector3 syncedPosition { get; set; }
    /// <summary>
    /// Written once by the authority in Spawned; ComputeInterpolation seeds the slot before the
    /// spawn tick with it, so playback starts from the spawn point.
    /// </summary>
    [Fusion.Networked] public Vector3 syncedInitialPosition { get; set; }
    [Fusion.Networked] public Vector3 syncedScale { get; set; }

    public bool optimizeNetworkTrafficBasedOnDistance = false;
    public SyncMap syncMap;

    private Quaternion _latestInterpolatedRotation;
    private Vector3 _latestInterpolatedPosition;
    private Vector3 _latestInterpolatedScale;
    /// <summary>
    /// Ring of received states indexed through GetBufferIndex; allocated by Initialize.
    /// </summary>
    private BufferedState[] _bufferedPositions;

    /// <summary>
    /// The authority writes only on ticks divisible by this: 1 normally, 8 when no other player is
    /// near.
    /// </summary>
    private int _updateRate = 1;
    /// <summary>
    /// Playback speed scale that ComputeInterpolation nudges to keep the playback tick about one
    /// step behind the newest snapshot.
    /// </summary>
    private float _interpolationAlphaMultiplier = 1f;

    private bool _hasReferences = false;

    /// <summary>
    /// Set by Render and reset in Update, so interpolation runs at most once per Update even if
    /// Render is called more often.
    /// </summary>
    private bool _wasRenderedThisUpdate = false;

    /// <summary>
    /// Snapshot tick where playback started; the slot just before it gets the initial position.
    /// </summary>
    private int _tickWhenSpawned;

    /// <summary>
    /// The authority publishes its start position, and proxies jump to the synced position and
    /// rotation. Initialize follows so the buffer exists before Render, which _hasReferences gates,
    /// first reaches ComputeInterpolation.
    /// </summary>
    public override void Spawned()
    {
        base.Spawned();

        if (HasStateAuthority)
        {
            this.syncedPosition = transform.position;
            this.syncedInitialPosition = transform.position;
        }
        else
        {
            transform.position = syncedPosition;
            transform.rotation = syncedRotation;
        }

        _hasReferences = true;

        Initialize();

        if (optimizeNetworkTrafficBasedOnDistance)
        {
            StartCoroutine(DoTrafficOptimization());
        }
    }

    public const int DIST_TO_START_OPTIMIZING = 18;

    /// <summary>
    /// Skips null entries and the local player's controller, so with no other players it returns
    /// float.MaxValue, which counts as far away.
    /// </summary>
    public float GetClosestPlayerDistanceFrom(Vector3 pPosition)
    {
        List<NetworkHandler.SpawnedPlayerInfo> spawnedPlayerInfos = GameHandler.INSTANCE.GetAllPlayers();

        float closestDistance = float.MaxValue;

        foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in spawnedPlayerInfos)
        {
            if (spawnedPlayerInfo != null && spawnedPlayerInfo.playerController && spawnedPlayerInfo.playerController != GameHandler.INSTANCE.playerController)
            {
                float distance = Vector3.Distance(spawnedPlayerInfo.playerController.transform.position, pPosition);

                if (closestDistance > distance)
                {
                    closestDistance = distance;
                }
            }
        }

        return closestDistance;
    }

    /// <summary>
    /// Loops for the component's lifetime; only the authority acts, re-evaluating the send rate
    /// once per second.
    /// </summary>
    private IEnumerator DoTrafficOptimization()
    {
        while (true)
        {
            if (HasStateAuthority)
            {
                float closestDist = GetClosestPlayerDistanceFrom(transform.position);

                // Example: nearest player at 25 units gives a rate of 8, so Update writes only on
                // ticks divisible by 8.
                _updateRate = closestDist > DIST_TO_START_OPTIMIZING ? 8 : 1;
            }

            yield return new WaitForSeconds(DESIRED_TICK_DELAY);
        }
    }

    /// <summary>
    /// When the interest handler reports false for this object, proxies copy the raw synced values
    /// with no smoothing. Otherwise they apply the interpolated result.
    /// </summary>
    public override void Render()
    {
        base.Render();

        if (!GameHandler.INSTANCE.advrObjectInterestHandler.GetState(networkObject))
        {
            if(!HasStateAuthority && _hasReferences)
            {
                if (syncMap.syncPosition)
                {
                    transform.position = syncedPosition;
                }

                if (syncMap.syncRotation)
                {
                    transform.rotation = syncedRotation;
                }

                if (syncMap.syncScale)
                {
                    transform.localScale = syncedScale;
                }
            }

            return;
        }

        if (!HasStateAuthority && _hasReferences && !NetworkHandler.IS_CONNECTING && !_wasRenderedThisUpdate)
        {
            _wasRenderedThisUpdate = true;

            ComputeInterpolation();

            if (syncMap.syncPosition)
            {
                transform.position = _latestInterpolatedPosition;
            }

            if (syncMap.syncRotation)
            {
                transform.rotation = _latestInterpolatedRotation;
            }

            if (syncMap.syncScale)
            {
                transform.localScale = _latestInterpolatedScale;
            }
        }
    }

    public void Initialize()
    {
        // All slots start empty; ComputeInterpolation fills them as snapshots arrive.
        _bufferedPositions = new BufferedState[BUFFER_CAPACITY];
    }

    public const float MIN_INTERPOLATION_ALPHA_MULTIPLIER = 0.85f;
    public const float MAX_INTERPOLATION_ALPHA_MULTIPLIER = 1.15f;
    public const float INTERPOLATION_ALPHA_MULTIPLIER_INCREASE = 0.01f;
    public const int BUFFER_CAPACITY = 20;

    private int _currentTick = 0;
    private int _latestTick = 0;
    private int _currentCleanupTick = 0;
    private float _interpolationAlpha = 0f;

    private Fusion.Tick _latestSnapshotTick;

    /// <summary>
    /// Ticks map to slots by modulo, so tick 23 lands in slot 3 and overwrites tick 3.
    /// </summary>
    private int GetBufferIndex(int pTick)
    {
        return pTick % BUFFER_CAPACITY;
    }
    private int _tickDifferenceSinceLastUpdate = 0;

    /// <summary>
    /// Position and rotation stop syncing; scale keeps whatever setting it had.
    /// </summary>
    public void StopAllSyncing()
    {
        syncMap.syncPosition = syncMap.syncRotation = false;
    }

    public void ComputeInterpolation()
    {
        // Halving the simulation tick means two simulation ticks share one snapshot slot.
        int latestReceivedTickAsInt = (int)Runner.Tick / 2;

        // Alpha advances in those half-rate ticks. Example: TickRate 60, frame time 1/60 s and
        // multiplier 1 add 0.5 per frame, so playback moves one slot every two frames.
        _interpolationAlpha += (GameHandler.DELTA_TIME * _interpolationAlphaMultiplier * Runner.TickRate / 2f);

        // Record only when the halved tick has moved past the last recorded one.
        if (latestReceivedTickAsInt > _latestSnapshotTick.Raw)
        {
            _latestTick = latestReceivedTickAsInt;

            // cleanup old positions we don't care about anymore
            while ((_currentTick > _currentCleanupTick + 1 + 3))
            {
                // Clears slots left behind playback, keeping the four from current-3 to current.
                // Example: current 10 and cleanup 0 clear ticks 1 to 6.
                _currentCleanupTick++;
                _bufferedPositions[GetBufferIndex(_currentCleanupTick)].Clear();
            }

            // First snapshot: playback starts here, and this becomes the spawn tick.
            if (_currentTick == 0)
            {
                _currentTick = _latestTick;
                _tickWhenSpawned = _latestTick;
            }
            else
            {
                int ticksToCatchUp = _latestTick - _currentTick;

                // More than four snapshots behind: jump to one before the newest and overwrite
                // every slot with the current values, so the next blends sit on one state instead
                // of sweeping through stale ones.
                if (ticksToCatchUp > 4)
                {
                    _currentTick = _latestTick - 1;

                    for (int i = 0; i < BUFFER_CAPACITY; i++)
                    {
                        _bufferedPositions[i].Update(syncedPosition, syncedRotation, syncedScale);
                    }
                }
            }

            // The newest snapshot is stored in its slot whichever branch ran above.
            _bufferedPositions[GetBufferIndex(_latestTick)].Update(syncedPosition, syncedRotation, syncedScale);

            _latestSnapshotTick = latestReceivedTickAsInt;
        }

        // Each whole unit of alpha moves playback forward one tick, and the fraction carries over.
        while (_interpolationAlpha >= 1f)
        {
            _interpolationAlpha -= 1;

            _currentTick += 1;
        }

        // At the spawn tick the older slot holds no received state, so it gets the authority's
        // initial position to blend from.
        if (_currentTick == _tickWhenSpawned)
        {
            _bufferedPositions[GetBufferIndex(_currentTick - 1)].Update(syncedInitialPosition, syncedRotation, transform.localScale);
        }

        int tickDif = _latestTick - _currentTick;

        // At or past the newest snapshot, slow down by 0.01 per call while above 0.85.
        if (tickDif < 1)
        {
            if(_interpolationAlphaMultiplier > MIN_INTERPOLATION_ALPHA_MULTIPLIER)
            {
                _interpolationAlphaMultiplier -= INTERPOLATION_ALPHA_MULTIPLIER_INCREASE;
            }
        }
        else if(tickDif == 1)
        {
            // On target, ease back toward normal speed by closing a quarter of the gap each call.
            _interpolationAlphaMultiplier = Mathf.Lerp(_interpolationAlphaMultiplier, 1f, 0.25f);
        }
        else
        {
            // Falling behind, speed up by 0.01 per call while below 1.15.
            if (_interpolationAlphaMultiplier < MAX_INTERPOLATION_ALPHA_MULTIPLIER)
            {
                _interpolationAlphaMultiplier += INTERPOLATION_ALPHA_MULTIPLIER_INCREASE;
            }
        }

        // calculate missed positions
        if (!_bufferedPositions[GetBufferIndex(_currentTick)].hasValue)
        {
            // The playback slot is empty. With both neighbours known, use their midpoint; with
            // only the previous one known, extrapolate.
            BufferedState current = _bufferedPositions[GetBufferIndex(_currentTick - 1)];
            BufferedState next = _bufferedPositions[GetBufferIndex(_currentTick + 1)];

            if (next.hasValue && current.hasValue)
            {
                Vector3 missedPositionMiddle = Vector3.Lerp(current.position, next.position, 0.5f);
                // Rotation and scale default when not synced; they are never applied then.
                Quaternion missedRotationMiddle = syncMap.syncRotation ? Quaternion.Lerp(current.rotation.normalized, next.rotation.normalized, 0.5f) : default;
                Vector3 missedScaleMiddle = syncMap.syncScale ? Vector3.Lerp(current.scale, next.scale, 0.5f) : default;

                _bufferedPositions[GetBufferIndex(_currentTick)].Update(missedPositionMiddle, missedRotationMiddle, missedScaleMiddle);
            }
            else if (!next.hasValue && current.hasValue)
            {
                BufferedState recent = _bufferedPositions[GetBufferIndex(_currentTick - 2)];

                // A t of 2 continues the line from tick-2 through tick-1 to this tick. Example:
                // positions 0 and 1 predict 2.
                Vector3 predicted = Vector3.LerpUnclamped(recent.position, current.position, 2f);
                Quaternion rotPred = syncMap.syncRotation ? Quaternion.LerpUnclamped(recent.rotation.normalized, current.rotation.normalized, 2f) : default;
                Vector3 scalePred = syncMap.syncScale ? Vector3.LerpUnclamped(recent.scale, current.scale, 2f) : default;

                _bufferedPositions[GetBufferIndex(_currentTick)].Update(predicted, rotPred, scalePred);
            }
        }

        BufferedState newerBufferedPosition = _bufferedPositions[GetBufferIndex(_currentTick)];
        BufferedState olderBufferedPosition = _bufferedPositions[GetBufferIndex(_currentTick - 1)];

        if (syncMap.syncPosition)
        {
            // Alpha is the fraction of the way from the previous tick's slot to the current one.
            _latestInterpolatedPosition = Vector3.LerpUnclamped(olderBufferedPosition.position, newerBufferedPosition.position, _interpolationAlpha);
        }

        if (syncMap.syncRotation)
        {
            _latestInterpolatedRotation = Quaternion.LerpUnclamped(olderBufferedPosition.rotation.normalized, newerBufferedPosition.rotation.normalized, _interpolationAlpha);
        }

        if (syncMap.syncScale)
        {
            _latestInterpolatedScale = Vector3.LerpUnclamped(olderBufferedPosition.scale, newerBufferedPosition.scale, _interpolationAlpha);
        }
    }

    /// <summary>
    /// Fusion callback: proxies take position and, when synced, scale from networked state.
    /// </summary>
    public void RemotePrefabCreated()
    {
        if (!HasStateAuthority)
        {
            transform.position = syncedPosition;

            if (syncMap.syncScale)
            {
                transform.localScale = syncedScale;
            }
        }
    }

    /// <summary>
    /// The authority publishes its transform, skipping ticks off the send rate when optimizing.
    /// Every instance then clears the Render guard.
    /// </summary>
    public void Update()
    {
        if (HasStateAuthority)
        {
            if (optimizeNetworkTrafficBasedOnDistance && Runner.Tick.Raw % _updateRate != 0)
            {
                return;
            }

            if (syncMap.syncPosition)
            {
                syncedPosition = transform.position;
            }

            if (syncMap.syncRotation)
            {
                syncedRotation = transform.rotation;
            }

            if (syncMap.syncScale)
            {
                syncedScale = transform.localScale;
            }
        }

        _wasRenderedThisUpdate = false;
    }
}
