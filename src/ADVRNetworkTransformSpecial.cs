/*
 * Keeps a physics enemy roughly agreed between clients by mixing every player's view of it rather
 * than following a single owner. Each player controller holds a networked dictionary keyed by this
 * object's id. AfterAllTicks writes the enemy's position and tick into the dictionary on
 * GI.playerController every updateEveryNTicks ticks. Each frame, Update blends the entries of up
 * to four alive players into a target, weighted by how close each player is, and lerps the
 * rigidbody horizontally toward it. Every tenth tick a coroutine waits for fresher entries from
 * all players and sets the lerp strength from how far their centroid lies from the local entry.
 * Sword hits are sent to all clients by RPC.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Fusion;
using UnityEngine;
using Random = UnityEngine.Random;

public class ADVRNetworkTransformSpecial : ADVRNetworkBehaviourSimple, IAfterAllTicks
{
    private Rigidbody _rigidbody;

    private int _tickCounter;
    /// <summary>
    /// Player controllers cached here, rebuilt on join and leave. UpdateAuthorityCorrectionFactor
    /// takes a snapshot of it.
    /// </summary>
    private List<PlayerController> _allPlayers;

    [Range(1, 100)]
    public int updateEveryNTicks = 3;

    /// <summary>
    /// Scales the final correction factor. At 1 it leaves the factor unchanged.
    /// </summary>
    public const float CORRECTION_FACTOR_STRENGTH = 1f;

    /// <summary>
    /// Spawn position set by the authority. Update also treats a zero value as not ready and does
    /// not move.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnInitialPositionChanged))] private Vector3 _initialPosition { get; set; }

    private void OnInitialPositionChanged()
    {
        if (!HasStateAuthority)
        {
            transform.position = _initialPosition;
        }
    }

    public override void Spawned()
    {
        base.Spawned();

        _rigidbody = GetComponent<Rigidbody>();

        _allPlayers = GI.GetAllPlayers().Select(x => x.playerController).ToList();

        var lNetworkedSpecialEnemyInfos = GI.playerController.networkedSpecialEnemyInfos;
        // The entry must exist before GetPositionWish can find this id. Without it,
        // GetPositionWish returns zero and Update does not move.
        lNetworkedSpecialEnemyInfos.Add(networkObject.Id, new PlayerController.NetworkSpecialEnemyInfo());

        GI.PlayerLeft += GI_PlayerLeft;
        GI.AfterPlayerJoined += GI_AfterPlayerJoined;

        if (HasStateAuthority)
        {
            _initialPosition = transform.position;
        }
        else
        {
            OnInitialPositionChanged();
        }
    }

    private void GI_AfterPlayerJoined(PlayerRef pPlayerRef)
    {
        _allPlayers = GI.GetAllPlayers().Select(x => x.playerController).ToList();
    }

    private void GI_PlayerLeft(PlayerRef pPlayerRef)
    {
        _allPlayers = GI.GetAllPlayers().Select(x => x.playerController).Where(x => x != null).ToList();
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
        // The entry is removed only while that controller's network object is still valid.
        if (GI.playerController != null && GI.playerController.networkObject.IsValid)
        {
            GI.playerController.networkedSpecialEnemyInfos.Remove(networkObject.Id);
        }

        GI.PlayerLeft -= GI_PlayerLeft;
        GI.AfterPlayerJoined -= GI_AfterPlayerJoined;
    }

    private void FixedUpdate()
    {
        // Proxies run both per-tick steps themselves, once per new raw tick.
        if (!HasStateAuthority && _previousTick < Runner.Tick.Raw)
        {
            _previousTick = Runner.Tick.Raw;
            FixedUpdateNetwork();
            AfterAllTicks(false, 0);
        }
    }

    public void AfterAllTicks(bool resimulation, int tickCount)
    {
        _tickCounter++;

        // Example: with 3, writes happen at counter 3, 6, 9… The stored tick lets the coroutine
        // tell fresh entries from stale ones.
        if (_tickCounter % updateEveryNTicks == 0)
        {
            var lSpecialEnemyInfos = GI.playerController.networkedSpecialEnemyInfos;
            lSpecialEnemyInfos.Set(networkObject, new PlayerController.NetworkSpecialEnemyInfo
            {
                position = transform.position,
                tick = Runner.Tick
            });
        }
    }

    private void OnCollisionExit(Collision collision)
    {
        if (collision.rigidbody)
        {
            var sword = collision.rigidbody.GetComponent<SwordBase>();
            // Only the client with authority over the sword sends the state. InvokeLocal is false,
            // so its own body is not overwritten by the call.
            if (sword != null && sword.HasStateAuthority)
            {
                RpcSendProxyHitInformation(_rigidbody.position, _rigidbody.rotation, _rigidbody.linearVelocity);
            }
        }
    }

    public Vector3 GetPositionWish()
    {
        var allAlivePlayers = GI.GetAllAlivePlayers();
        // Four fixed slots match the arrays, so alive players beyond the fourth are ignored.
        for (int i = 0; i < 4; i++)
        {
            if (i < allAlivePlayers.Count)
            {
                var lSpecialEnemyInfos = allAlivePlayers[i].playerController.networkedSpecialEnemyInfos;
                if (!lSpecialEnemyInfos.TryGet(networkObject.Id, out var lNetworkSpecialEnemyInfo))
                {
                    //this enemy has not been initialized yet
                    return Vector3.zero;
                }

                // A zero position counts as no data and gets zero weight. Otherwise the weight is
                // 1/distance capped at 1. Example: a player 4 units away weighs 0.25, and anyone
                // within 1 unit weighs 1.
                if (lNetworkSpecialEnemyInfo.position != Vector3.zero)
                {
                    _positionWishPositions[i] = lNetworkSpecialEnemyInfo.position;
                    var lPlayerDistance = Vector3.Distance(transform.position, allAlivePlayers[i].playerController.transform.position);
                    _positionWishWeights[i] = Mathf.Min(1f, 1f / lPlayerDistance);
                }
                else
                {
                    _positionWishWeights[i] = 0;
                }
            }
            else
            {
                _positionWishPositions[i] = Vector3.zero;
                _positionWishWeights[i] = 0;
            }
        }

        var lCombinedPositionWishes = Vector3.zero;
        var lTotalWeight = 0f;
        for (int i = 0; i < _positionWishPositions.Length; i++)
        {
            lCombinedPositionWishes += _positionWishPositions[i] * _positionWishWeights[i];
            lTotalWeight += _positionWishWeights[i];
        }

        // Weighted mean. Example: A at weight 1 and B at 0.25 gives (A + 0.25B) / 1.25. If every
        // weight is zero this is 0/0, giving NaN components, which Update checks for.
        return lCombinedPositionWishes / lTotalWeight;
    }

    private float DistanceOfClosestOtherPlayer()
    {
        var lOtherPlayers = GI.GetAllPlayers().Where(x => x.spawnedPlayerId != Runner.LocalPlayer);

        // Stays float.MaxValue when there is no other player.
        float distance = float.MaxValue;
        foreach (var item in lOtherPlayers)
        {
            var lDistance = Vector3.Distance(item.playerController.transform.position, transform.position);
            if (lDistance < distance)
            {
                distance = lDistance;
            }
        }

        return distance;
    }

    IEnumerator UpdateAuthorityCorrectionFactor()
    {
        GI.playerController.networkedSpecialEnemyInfos.TryGet(networkObject.Id, out var pInfo);
        // Only entries stamped after the local one count as answers to this round.
        var lTickToBeat = pInfo.tick + 1;
        var lPlayers = _allPlayers;
        var lCurrentPositionWish = new Vector3[lPlayers.Count];

        bool hasPositionWishesFromEveryone = false;
        float initTimer = 2f;
        while (!hasPositionWishesFromEveryone)
        {
            for (int i = 0; i < lPlayers.Count; i++)
            {
                if (!lPlayers[i].networkObject.IsValid)
                {
                    // Players whose object is no longer valid are filled with the current position
                    // so they do not hold up the wait.
                    lCurrentPositionWish[i] = transform.position;
                    continue;
                }

                lPlayers[i].networkedSpecialEnemyInfos.TryGet(networkObject.Id, out var pInfo2);
                // Each slot is filled only once, and its height is dropped so only horizontal
                // distance matters.
                if (pInfo2.tick >= lTickToBeat && lCurrentPositionWish[i] == Vector3.zero)
                {
                    lCurrentPositionWish[i] = pInfo2.position;
                    lCurrentPositionWish[i].y = 0;
                }
            }

            // Gives up after about 2 s of frames, keeping the previous _correctionFactor.
            initTimer -= Time.deltaTime;
            if (initTimer < 0)
            {
                yield break; //emergency break
            }

            if (networkObject == null || networkObject.IsValid == false)
            {
                yield break;
            }

            hasPositionWishesFromEveryone = lCurrentPositionWish.All(x => x != Vector3.zero);

            yield return null;
        }

        //based on all players, what do we want the centroid to be
        Vector3 lCentroid = Util.ComputeCentroid(lCurrentPositionWish);
        var localWish = pInfo.position;
        localWish.y = 0;

        var lDistance = Vector3.Distance(lCentroid, localWish);

        //bigger the distance between agents
        _correctionFactor = lDistance * lDistance;

        // Within 0.1 units of the player controller on GI.playerController, the factor is
        // quartered.
        if (Vector3.Distance(transform.position, GI.playerController.transform.position) < 0.1f)
        {
            _correctionFactor = _correctionFactor * 0.25f; //don't correct too strong if hugging
        }

        _correctionFactor = _correctionFactor * CORRECTION_FACTOR_STRENGTH;
    }

    private float _correctionFactor;

    public override void FixedUpdateNetwork()
    {
        base.FixedUpdateNetwork();

        if (GI.advrObjectInterestHandler.GetState(networkObject) == false) return;

        // Starts a new coroutine every tenth tick, except in single-player.
        if (Runner.Tick % 10 == 0 && !Runner.IsSinglePlayer)
        {
            StartCoroutine(UpdateAuthorityCorrectionFactor());
        }
    }

    [System.NonSerialized] public float interruptAdjustmentTimer;

    /// <summary>
    /// Seconds during which Update skips all adjustment. Update counts it down.
    /// </summary>
    public void SetInterruptAdjustmentTimer(float pValue)
    {
        interruptAdjustmentTimer = pValue;
    }

    private void Update()
    {
        if (interruptAdjustmentTimer > 0)
        {
            interruptAdjustmentTimer -= Time.deltaTime;
            return;
        }

        if (GI.advrObjectInterestHandler.GetState(networkObject) == false) return;

        var hasWish = GetPositionWish();
        // Skips movement while the spawn position is unset or the blended target is NaN.
        if (_initialPosition == Vector3.zero || float.IsNaN(hasWish.x) || float.IsNaN(hasWish.y) || float.IsNaN(hasWish.z))
        {
            return;
        }

        var lCurrentPosition = transform.position;
        lCurrentPosition.y = 0;
        hasWish.y = 0;
        // A zero target means there were no usable entries. Only x and z move, and the current
        // height is kept.
        if (hasWish != Vector3.zero)
        {
            var lOwnPosition = new Vector3(lCurrentPosition.x, transform.position.y, lCurrentPosition.z);
            var lDesiredPosition = new Vector3(hasWish.x, transform.position.y, hasWish.z);
            _rigidbody.MovePosition(Vector3.Lerp(lOwnPosition, lDesiredPosition, _correctionFactor * GameHandler.DELTA_TIME));
        }
    }

    [Rpc(RpcSources.All, RpcTargets.All, TickAligned = false, InvokeLocal = false)]
    private void RpcSendOverwritePosition(PlayerRef pSource)
    {
        // Copies the position that the source player last wrote for this object.
        transform.position = GI.GetPlayerById(pSource).playerController.networkedSpecialEnemyInfos.Get(networkObject.Id).position;
    }

    public void ResetToAuthorityPosition()
    {
        // Snaps to the state authority player's entry, if that player and entry exist.
        var lAuthority = GI.GetPlayerById(networkObject.StateAuthority);
        if (lAuthority != null)
        {
            if (lAuthority.playerController.networkedSpecialEnemyInfos.TryGet(networkObject.Id, out var info))
            {
                transform.position = info.position;
            }
        }
    }

    [Rpc(RpcSources.All, RpcTargets.All, TickAligned = false, InvokeLocal = false)]
    private void RpcSendProxyHitInformation(Vector3 pRbPosition, Quaternion pRbRotation, Vector3 pRbVelocity)
    {
        // Sets the pose directly. Velocity is applied only to non-kinematic bodies.
        _rigidbody.position = pRbPosition;
        _rigidbody.rotation = pRbRotation;
        if (!_rigidbody.isKinematic)
        {
            _rigidbody.linearVelocity = pRbVelocity;
        }
    }

    private int _previousTick;

    private float[] _positionWishWeights;
    private Vector3[] _positionWishPositions;

    /// <summary>
    /// Allocates the four slots GetPositionWish fills.
    /// </summary>
    public ADVRNetworkTransformSpecial()
    {
        _positionWishPositions = new Vector3[4];
        _positionWishWeights = new float[4];
    }
}
