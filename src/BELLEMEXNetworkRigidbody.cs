/*
 * Synchronizes a Rigidbody's pose and physics flags over Fusion. The state authority writes
 * position, rotation, scale, gravity and kinematic state into networked properties every Update.
 * Remote copies stay kinematic, and each Render they record the networked values into a 20-slot
 * ring buffer keyed by half the network tick. They then blend between the previous and current
 * buffered states, speeding up or slowing down so playback stays about one halved tick behind.
 * MarkForStateAuthoritySwitch and StateAuthorityChanged hand physics between peers, and the RPCs
 * force values on every peer.
 */
using System;
using UnityEngine;
using Fusion;

[DisallowMultipleComponent]
public partial class BELLEMEXNetworkRigidbody : ADVRNetworkBehaviourSimple, IRemotePrefabCreated, IStateAuthorityChanged
{
    /// <summary>
    /// Target gap, in halved ticks, between the newest received snapshot and the tick being played;
    /// ComputeInterpolation steers toward it and jumps back to it after a large lag.
    /// </summary>
    public const int DESIRED_TICK_DELAY = 1;
    public SyncMap syncMap;
    
    [Networked]
    public Quaternion syncedRotation { get; set; }
    
    [Networked] public Vector3 syncedPosition { get; set; }
    /// <summary>
    /// Spawn-time position, used only to fill the slot before the spawn tick so a remote copy's
    /// first blend starts where the object appeared.
    /// </summary>
    [Networked] public Vector3 syncedInitialPosition { get; set; }
    [Networked] public Vector3 syncedScale { get; set; }

    [Networked]
    public NetworkBool syncedUseGravity { get; set; }
    
    [Networked]
    public NetworkBool syncedIsKinematic { get; set; }

    [Networked]
    public int updateEveryNTicks { get; set; } = DESIRED_TICK_DELAY;

    private Rigidbody _rigidbody;
    private bool _hasReferences = false;
    /// <summary>
    /// Set by MarkForStateAuthoritySwitch; while true remote interpolation is paused, and the timer
    /// clears it after 0.5 s if authority never arrives.
    /// </summary>
    private bool _preSwitchStateAuthority = false;
    private float _preSwitchStateAuthorityFailsafeTimer = 0f;
    /// <summary>
    /// Seconds left during which Render skips remote interpolation, set by StopSyncingFor.
    /// </summary>
    private float _dontSyncTimer = 0f;
    private int _tickWhenSpawned;
    private bool _initialKinematicState = false;
    
    
    /// <summary>
    /// Playback speed factor for _interpolationAlpha, kept between the MIN and MAX constants.
    /// </summary>
    private float _interpolationAlphaMultiplier = 1f;
    /// <summary>
    /// _currentTick is the halved tick being played, _latestTick the newest halved tick received.
    /// </summary>
    private int _currentTick;
    private int _latestTick;
    private int _currentCleanupTick = 0; // 이전 데이터 정리 기준 틱
    private Quaternion _latestInterpolatedRotation;
    private Vector3 _latestInterpolatedPosition;
    private Vector3 _latestInterpolatedScale;
    private ADVRDynamicNetworkTransform.BufferedState[] _bufferedPositions;
    /// <summary>
    /// Fraction of the way from the state at _currentTick - 1 to the state at _currentTick; each
    /// whole unit advances _currentTick.
    /// </summary>
    private float _interpolationAlpha;
    /// <summary>
    /// Reset in Update and set in Render, so interpolation runs at most once per Update frame.
    /// </summary>
    private bool _wasRenderedThisUpdate = false;
    private Tick _latestSnapshotTick;
    
    // sync descriptor
    [Serializable]
    public class SyncMap {
        /// <summary>
        /// syncIsKinematic only decides whether a new authority adopts syncedIsKinematic; the
        /// authority publishes the kinematic value every Update regardless.
        /// </summary>
        public bool syncScale = false;
        public bool syncPosition = true;
        public bool syncRotation = true;
        public bool syncUseGravity = true;
        public bool syncIsKinematic = true;
    }
    
    private void Awake() {
        _rigidbody = GetComponent<Rigidbody>();
        _initialKinematicState = _rigidbody.isKinematic;
    }

    public override void Spawned() {
        base.Spawned();
        
        // Only the authority seeds the networked values, so remote copies read what the owner had
        // at spawn.
        if(HasStateAuthority) {
            syncedPosition = transform.position;
            syncedInitialPosition = transform.position;

            syncedIsKinematic = _rigidbody.isKinematic;
            syncedUseGravity = _rigidbody.useGravity;
            syncedScale = transform.localScale;
        }

        _hasReferences = true;
        
        Initialize();

        // if we're not the state authority for this object,
        // set isKinematic to true on the remote objects
        if(!HasStateAuthority) {
            // Remote bodies stay kinematic so local physics cannot pull them away from the
            // interpolated pose.
            _rigidbody.isKinematic = true;
            if(this.syncMap.syncPosition) transform.position = syncedPosition;
            if(this.syncMap.syncRotation) transform.rotation = syncedRotation;
        }
    }

    /// <summary>
    /// Clears position, rotation, gravity and kinematic syncing, leaves syncScale as it was, and
    /// restores the kinematic state read in Awake.
    /// </summary>
    public void StopAllSyncing() {
        this.syncMap.syncIsKinematic = this.syncMap.syncPosition = this.syncMap.syncRotation = this.syncMap.syncUseGravity = false;
        this._rigidbody.isKinematic = _initialKinematicState;
    }

    private void Update() {
        _wasRenderedThisUpdate = false;
        
        // GI.bellemexObjectInterestHandler를 이용해 오브젝트가 렌더링 도중에 끼어드는 것을 방지
        if (!GI.advrObjectInterestHandler.GetState(networkObject)) {
            return;
        }
        
        if(HasStateAuthority) {
            // Kinematic is published unconditionally; the syncMap flags gate only the other
            // channels.
            syncedIsKinematic = _rigidbody.isKinematic;
            if(this.syncMap.syncPosition) syncedPosition = transform.position;
            if(this.syncMap.syncRotation) syncedRotation = transform.rotation;
            if(this.syncMap.syncUseGravity) syncedUseGravity = _rigidbody.useGravity;
            if(this.syncMap.syncScale) syncedScale = transform.localScale;
        }
    }

    public override void Render() {
        // GI.bellemexObjectInterestHandler를 이용해 오브젝트가 렌더링 도중에 끼어드는 것을 방지
        
        if (!GI.advrObjectInterestHandler.GetState(networkObject)) {
            // Without interest state, remote copies snap to the raw networked values instead of
            // interpolating.
            if (!HasStateAuthority && _hasReferences) {
                if(this.syncMap.syncPosition) transform.position = syncedPosition;
                if(this.syncMap.syncRotation) transform.rotation = syncedRotation;
                if(this.syncMap.syncScale) transform.localScale = syncedScale;
            }
            
            return;
        }
        
        if (_preSwitchStateAuthority) {
            _preSwitchStateAuthorityFailsafeTimer -= Time.deltaTime;
            // With 0.5 s set and 0.1 s frames, the flag clears on the fifth Render and the body
            // becomes kinematic again.
            if (_preSwitchStateAuthorityFailsafeTimer <= 0f) {
                _preSwitchStateAuthority = false;
                
                // 오브젝트의 권한이 이양되었음에도 불구하고 기존 authority가 isKinematic을 false로 설정해놓은 경우 대비
                _rigidbody.isKinematic = true;
            }
        }
        
        if (_dontSyncTimer > 0f) {
            _dontSyncTimer -= GameHandler.DELTA_TIME;
        }
        
        if (HasStateAuthority) {
            // Once authority has arrived the handover is over, so the failsafe never fires.
            _preSwitchStateAuthority = false;
        }
        
        // Needs references from Spawned, no connection in progress, no earlier run this frame, no
        // pending handover and an expired StopSyncingFor timer.
        if (!HasStateAuthority && _hasReferences && !NetworkHandler.IS_CONNECTING && !_wasRenderedThisUpdate && !_preSwitchStateAuthority && _dontSyncTimer <= 0) {
            _wasRenderedThisUpdate = true;
            ComputeInterpolation();

            if(this.syncMap.syncPosition) transform.position = _latestInterpolatedPosition;
            if(this.syncMap.syncRotation) transform.rotation = _latestInterpolatedRotation;
            if(this.syncMap.syncScale) transform.localScale = _latestInterpolatedScale;
            
            // Gravity follows the networked flag directly; kinematic state is left to Spawned and
            // StateAuthorityChanged.
            if(this.syncMap.syncUseGravity) _rigidbody.useGravity = syncedUseGravity;
        }
    }

    public void Initialize()
    {
        _bufferedPositions = new ADVRDynamicNetworkTransform.BufferedState[BUFFER_CAPACITY];
    }

    /// <summary>
    /// Maps a halved tick to its ring slot, e.g. tick 43 goes to slot 3 with capacity 20.
    /// </summary>
    private int GetBufferIndex(int pTick)
    {
        return pTick % BUFFER_CAPACITY;
    }

    /// <summary>
    /// While the timer runs, remote copies keep their local transform, so RPC-forced or local
    /// motion stands.
    /// </summary>
    public void StopSyncingFor(float pTime)
    {
        _dontSyncTimer = pTime;
    }

    /// <summary>
    /// Callable from any peer and run on every peer; on remote copies Render overwrites the value
    /// again once interpolation resumes.
    /// </summary>
    [Rpc(RpcSources.All, RpcTargets.All)]
    public void RpcForceValueUpdatePosition(Vector3 position)
    {
        transform.position = position;
    }

    [Rpc(RpcSources.All, RpcTargets.All)]
    public void RpcForceValueUpdateRotation(Quaternion rotation)
    {
        transform.rotation = rotation;
    }

    [Rpc(RpcSources.All, RpcTargets.All)]
    public void RpcForceValueUpdatePosRot(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }

    /// <summary>
    /// Setting velocity does not move a kinematic body, so this matters on the authority or during
    /// a pending handover.
    /// </summary>
    [Rpc(RpcSources.All, RpcTargets.All)]
    public void RpcForceValueUpdateVelocity(Vector3 linearVelocity, Vector3 angularVelocity)
    {
        if (_rigidbody != null) {
            _rigidbody.linearVelocity = linearVelocity;
            _rigidbody.angularVelocity = angularVelocity;
        }
    }

    [Rpc(RpcSources.All, RpcTargets.All)]
    public void RpcForceValueUpdatePosVel(Vector3 position, Vector3 linearVelocity, Vector3 angularVelocity) {
        transform.position = position;
        if (_rigidbody != null) {
            _rigidbody.linearVelocity = linearVelocity;
            _rigidbody.angularVelocity = angularVelocity;
        }
    }

    [Rpc(RpcSources.All, RpcTargets.All)]
    public void RpcForceValueUpdatePosVel(Vector3 position, Vector3 linearVelocity)
    {
        transform.position = position;
        if (_rigidbody != null) {
            _rigidbody.linearVelocity = linearVelocity;
        }
    }

    /// <summary>
    /// Render pauses interpolation while the flag is set and makes the body kinematic again after
    /// 0.5 s unless authority arrives first.
    /// </summary>
    public void MarkForStateAuthoritySwitch() {
        _preSwitchStateAuthority = true;
        _preSwitchStateAuthorityFailsafeTimer = 0.5f;

        // 우리가 급해서 authority를 이양받는 경우 우리 isKinematic을 true로 두면 물리를 꺼버리는 일이 생기니
        // 아직 이양되지 않았음에도 임시로 kinematic 상태를 false로 설정하기만 하고
        // 실제로 authority가 이양되어 StateAuthorityChanged가 호출되면 Kinematic 상태가 이양받은 대로 설정됨
        _rigidbody.isKinematic = false;
    }

    // 상태 버퍼 및 보간 관련 상수
    public const float MIN_INTERPOLATION_ALPHA_MULTIPLIER = 0.85f;
    /// <summary>
    /// The multiplier moves by the step once per ComputeInterpolation call, toward these bounds.
    /// </summary>
    public const float MAX_INTERPOLATION_ALPHA_MULTIPLIER = 1.15f;
    public const float INTERPOLATION_ALPHA_MULTIPLIER_INCREASE = 0.01f;
    public const int BUFFER_CAPACITY = 20;
    
    public void ComputeInterpolation() {
        // Ticks are halved, so buffer slots and _currentTick advance once per two network ticks.
        int correctedTick = (int)Runner.Tick / 2;
        // Alpha grows by elapsed time measured in halved ticks: with DELTA_TIME 1/60, TickRate 60
        // and multiplier 1 it rises 0.5 per call, advancing _currentTick every second call.
        _interpolationAlpha += GameHandler.DELTA_TIME * _interpolationAlphaMultiplier * Runner.TickRate / 2.0f;

        // 새로 받은 틱 정보 기록
        if (correctedTick > _latestSnapshotTick.Raw) {
            _latestTick = correctedTick;

            // _currentCleanupTick부터 _currentTick까지 데이터 초기화 (딜레이 허용)
            while (_currentTick > (_currentCleanupTick + 1 + 3)) {
                _currentCleanupTick++;
                _bufferedPositions[GetBufferIndex(_currentCleanupTick)].Clear();
            }

            // The first snapshot starts playback at the newest tick and records it as the spawn
            // tick.
            if (_currentTick == 0) {
                _currentTick = _latestTick;
                _tickWhenSpawned = _latestTick;
            } else if (_latestTick - _currentTick > 4) {
                // More than four ticks behind: playback jumps to one tick behind and every slot
                // gets the current networked values, so the jump holds still instead of blending
                // stale states.
                _currentTick = _latestTick - DESIRED_TICK_DELAY;

                for (int i = 0; i < BUFFER_CAPACITY; ++i) {
                    _bufferedPositions[i].Update(syncedPosition, syncedRotation,
                        syncedScale, true);
                }
            }

            // _latestTick에 해당하는 데이터의 값을 갱신
            _bufferedPositions[GetBufferIndex(_latestTick)].Update(syncedPosition, syncedRotation,
                syncedScale, true);
            // Later calls within the same halved tick skip this block.
            _latestSnapshotTick = correctedTick;
        }

        while (_interpolationAlpha >= 1) {
            _interpolationAlpha -= 1;
            _currentTick += 1;
        }

        // 이 스크립트의 Render 메서드 호출 시점이
        // 생성 후 모든 데이터 동기화가 되는 시점보다 먼저인 경우가 있어 보여
        // 생성된 틱 시점이 _currentTick 변수와 일치할 때 직접 _currentTick 직전 틱 데이터에 값을 넣어줌
        if (_currentTick == _tickWhenSpawned) {
            // E.g. spawn tick 500 writes slot 19, so the first blend runs from
            // syncedInitialPosition.
            _bufferedPositions[GetBufferIndex(_currentTick - 1)].Update(syncedInitialPosition, syncedRotation, transform.localScale, true);
        }

        int averageTickDelay = _latestTick - _currentTick;
        // Below target, playback slows by 0.01 per call down to 0.85; at exactly one it eases a
        // quarter of the way to 1, e.g. 1.1 becomes 1.075; above target it speeds up to 1.15.
        if (averageTickDelay < DESIRED_TICK_DELAY) {
            if (_interpolationAlphaMultiplier > MIN_INTERPOLATION_ALPHA_MULTIPLIER) {
                _interpolationAlphaMultiplier -= INTERPOLATION_ALPHA_MULTIPLIER_INCREASE;
            }
        } else if (averageTickDelay == DESIRED_TICK_DELAY) {
            _interpolationAlphaMultiplier = Mathf.Lerp(_interpolationAlphaMultiplier, 1, 0.25f);
        } else if (_interpolationAlphaMultiplier < MAX_INTERPOLATION_ALPHA_MULTIPLIER) {
            _interpolationAlphaMultiplier += INTERPOLATION_ALPHA_MULTIPLIER_INCREASE;
        }

        // A missing slot is filled from its neighbours before blending; if no neighbour qualifies
        // it stays empty.
        if (!_bufferedPositions[GetBufferIndex(_currentTick)].hasValue) {
            ADVRDynamicNetworkTransform.BufferedState previousData = _bufferedPositions[GetBufferIndex(_currentTick - 1)];
            ADVRDynamicNetworkTransform.BufferedState nextData = _bufferedPositions[GetBufferIndex(_currentTick + 1)];

            if (nextData.hasValue && previousData.hasValue) {
                // Midpoint of both neighbours; unsynced channels get neutral values that Render
                // never applies.
                var position = syncMap.syncPosition
                    ? Vector3.Lerp(previousData.position, nextData.position, 0.5f)
                    : Vector3.zero;
                var rotation = syncMap.syncRotation
                    ? Quaternion.Lerp(previousData.rotation.normalized, nextData.rotation.normalized, 0.5f)
                    : Quaternion.identity;
                var scale = syncMap.syncScale
                    ? Vector3.Lerp(previousData.scale, nextData.scale, 0.5f)
                    : Vector3.one;

                _bufferedPositions[GetBufferIndex(_currentTick)].Update(position, rotation, scale, true);
            }
            else if (!nextData.hasValue && previousData.hasValue) {
                ADVRDynamicNetworkTransform.BufferedState beforePreviousData = _bufferedPositions[GetBufferIndex(_currentTick - 2)];
                // Without the state two ticks back the last state is held, not extrapolated from a stale or zero one.
                if (!beforePreviousData.hasValue) beforePreviousData = previousData;
                // LerpUnclamped with 2 extends the last step by one tick: positions 0 and 1 give
                // 2.
                var position = syncMap.syncPosition
                    ? Vector3.LerpUnclamped(beforePreviousData.position, previousData.position, 2f)
                    : Vector3.zero;
                var rotation = syncMap.syncRotation
                    ? Quaternion.LerpUnclamped(beforePreviousData.rotation.normalized, previousData.rotation.normalized, 2f)
                    : Quaternion.identity;
                var scale = syncMap.syncScale
                    ? Vector3.LerpUnclamped(beforePreviousData.scale, previousData.scale, 2f)
                    : Vector3.one;

                _bufferedPositions[GetBufferIndex(_currentTick)].Update(position, rotation, scale, true);
            }
        }

        // state0 is one tick back, state1 the played tick; after the wrap, alpha below 1 keeps the
        // blend between them.
        ADVRDynamicNetworkTransform.BufferedState state1 = _bufferedPositions[GetBufferIndex(_currentTick)];
        ADVRDynamicNetworkTransform.BufferedState state0 = _bufferedPositions[GetBufferIndex(_currentTick - 1)];

        // 선형 보간으로 값 설정
        if(this.syncMap.syncPosition) _latestInterpolatedPosition = Vector3.LerpUnclamped(state0.position, state1.position, _interpolationAlpha);
        // Both rotations are normalized before blending.
        if(this.syncMap.syncRotation) _latestInterpolatedRotation = Quaternion.LerpUnclamped(state0.rotation.normalized, state1.rotation.normalized, _interpolationAlpha);
        if(this.syncMap.syncScale) _latestInterpolatedScale = Vector3.LerpUnclamped(state0.scale, state1.scale, _interpolationAlpha);
    }

    // IRemotePrefabCreated implementation
    public void RemotePrefabCreated()
    {
        if (!HasStateAuthority)
        {
            // Position is applied regardless of syncMap, scale only when syncScale is on.
            transform.position = syncedPosition;
            if(this.syncMap.syncScale) transform.localScale = syncedScale;
        }
    }

    // IStateAuthorityChanged implementation
    public void StateAuthorityChanged()
    {
        if (HasStateAuthority)
        {
            // Without syncIsKinematic, the new authority keeps its current kinematic state, such
            // as the false set by MarkForStateAuthoritySwitch.
            if (syncMap.syncIsKinematic)
            {
                _rigidbody.isKinematic = syncedIsKinematic;
            }
        }
        else
        {
            // Losing authority returns the body to the kinematic remote role.
            _rigidbody.isKinematic = true;
        }
    }
}
