/*
 * A networked companion orb that follows the player who holds its state authority and, on that
 * peer only, periodically picks a nearby enemy to chase, hits it on contact, then goes back to the
 * owner. Spawned caches the starting scale and color, resolves the owner and starts TargetRoutine
 * on the authority peer. Other peers follow the target replicated through NetworkTargetId. Update
 * steers the rigidbody toward whatever _target holds every frame. A static set shared by all wisps
 * records claimed enemies, so the routine skips an enemy already held in that set. MergedWispCount
 * sets size and tint and serves as hit charges before death.
 */
using System.Collections;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

public class AICompanionWisp : ADVRNetworkBehaviourSimple
{
    [Header("Settings")] public float detectRange = 6f;
    public float moveSpeed = 3.5f;
    public float accelerationStrength = 5f;
    public bool killOnCollide = true;
    public float timeBetweenHits = 1.5f;
    public float targetMergedScaleMultiplier = .4f;

    public const int MAXIMUM_WISPS_PER_PLAYER = 4;
    private const ushort _defaultMergedWispCount = 1;
    public Color[] mergedWispTierColors;
    
    private LivingBase _lb;
    private LivingBase _target;
    private PlayerLiving _owner;
    private Rigidbody _rigidb;
    private Color _initialColor;
    private Vector3 _initialScale;
    private Vector3 _randPlayerTargetHeight;
    private float _lastHit;
    private static readonly int _shaderEmissionId = Shader.PropertyToID("_EmissionColor");

    [Networked, OnChangedRender(nameof(OnNetworkTargetIdChanged))] 
    public NetworkId NetworkTargetId { get; set; }
    /// <summary>
    /// Only non-authority peers apply the replicated id, because the authority already set _target
    /// locally before writing it.
    /// </summary>
    private void OnNetworkTargetIdChanged() { if (!HasStateAuthority) ChangeTarget(Runner.TryGetNetworkedBehaviourFromNetworkedObjectRef<LivingBase>(NetworkTargetId)); }

    [Networked, OnChangedRender(nameof(OnMergedWispCountChanged))] 
    public ushort MergedWispCount { get; set; } = _defaultMergedWispCount;
    private void OnMergedWispCountChanged()
    {
        // curviness approaches 1 as merges grow: a count of 2 gives 1/3 and a count of 4 gives
        // 3/5, so with a multiplier of .4 the scale factor is about 1.133, then 1.24.
        float count = MergedWispCount - 1, curviness = count / (count + 2f);
        transform.localScale = _initialScale * (curviness * targetMergedScaleMultiplier + 1f);
        Color targetColor = TryGetWispTierColor(out Color tierColor) ? tierColor : _initialColor;
        wispMesh.material.SetColor(_shaderEmissionId, targetColor);
        wispTrail.material.SetColor(_shaderEmissionId, targetColor);
    }

    /// <summary>
    /// Shared by every wisp instance; the enemy search in TargetRoutine skips enemies in this set.
    /// </summary>
    private static readonly HashSet<NetworkId> _targets = new();

    public MeshRenderer wispMesh;
    public TrailRenderer wispTrail;

    public override void Spawned()
    {
        base.Spawned();

        _initialScale = transform.localScale;
        _initialColor = wispMesh.material.GetColor(_shaderEmissionId);

        // Added to the player target position in Update, so each wisp following a player hovers at
        // its own slight height offset.
        _randPlayerTargetHeight.y = Random.Range(-.175f, .125f);

        _lb = GetComponent<LivingBase>();
        _rigidb = GetComponent<Rigidbody>();

        NetworkHandler.SpawnedPlayerInfo player = GI.GetPlayerById(networkObject.StateAuthority);
        _owner = player.playerLiving;

        ChangeTarget(player.playerLiving);

        // Non-authority peers start just in front of the owner and then move toward the replicated
        // target.
        if (HasStateAuthority) StartCoroutine(TargetRoutine());
        else _rigidb.position = _owner.GetCenterInWorld() + _owner.transform.forward;
    }

    private IEnumerator TargetRoutine()
    {
        while (true)
        {
            // _target is cleared after a hit, a dead target or a teleport; falling back to the
            // owner is also replicated.
            if (_target == null)
            {
                ChangeTarget(_owner);
                NetworkTargetId = _owner.networkObject.Id;
            }

            yield return new WaitForSeconds(0.75f);

            // Following a player uses a slow, soft pull, while chasing an enemy is faster with a
            // very strong pull.
            moveSpeed = _target is PlayerLiving ? 3.5f : 5.5f;
            accelerationStrength = _target is PlayerLiving ? 2f : 200f;

            StayNearOwner();

            // A new enemy is picked only while the wisp is idle at the owner and the hit cooldown
            // has passed; the first eligible enemy returned wins.
            if (_target == _owner && Time.time - _lastHit >= timeBetweenHits)
                foreach (EnemyBase enemy in GI.GetEnemiesInRadius(detectRange, _owner.GetCenterInWorld()))
                {
                    if (enemy.isDead || enemy.Health <= 0 || !enemy.canBeTargetedByWisps || _targets.Contains(enemy.networkObject)) continue;
                    ChangeTarget(enemy);
                    NetworkTargetId = enemy.networkObject.Id;
                    break;
                }
        }
        // ReSharper disable once IteratorNeverReturns
    }

    private void StayNearOwner()
    {
        // Beyond 33 units the wisp snaps to the owner and clears its target, so the next loop pass
        // reassigns the owner.
        if (Vector3.Distance(transform.position, _owner.transform.position) <= 33f) return;

        _rigidb.position = _owner.GetCenterInWorld();
        ChangeTarget(null);
    }

    private void Update()
    {
        // face the direction the wisp is moving in
        if (_rigidb.linearVelocity.magnitude > 0) { var velocity = _rigidb.linearVelocity.normalized; if (velocity.magnitude > 0) transform.forward = velocity; }
        
        if (_target != null)
        {
            // if our target is dead drop it
            short targetHealth = _target.Health;
            // Players are judged by RealHealth instead of Health.
            if (_target is PlayerLiving playerLiving) targetHealth = playerLiving.RealHealth;
            if (_target.isDead || targetHealth <= 0) { ChangeTarget(null); return; }

            Vector3 targetPos = _target is not PlayerLiving playerTarget
                ? _target.GetCenterInWorld()
                : playerTarget.playerController.playerHeadset.position + Vector3.down * .50f + _randPlayerTargetHeight;
            // The pull grows with distance, and the velocity is then scaled back to moveSpeed; for
            // example, a speed of 7 with moveSpeed 3.5 is halved.
            _rigidb.AddForce((targetPos - transform.position) * accelerationStrength, ForceMode.Acceleration);
            if (_rigidb.linearVelocity.magnitude > moveSpeed)
                _rigidb.linearVelocity *= moveSpeed / _rigidb.linearVelocity .magnitude;
        }
        
        if (GI.currentFloor == DUNGEON_FLOOR.HOME_BASE && HasStateAuthority && networkObject.IsValid) Runner.Despawn(networkObject);
    }

    private void OnTriggerStay(Collider other)
    {
        // Hits happen only on the authority peer, respect the cooldown and ignore trigger
        // colliders.
        if (!HasStateAuthority || Time.time - _lastHit < timeBetweenHits || other.isTrigger) return;
        Rigidbody rb = other.attachedRigidbody;
        if (rb == null || !rb.gameObject.CompareTag("Enemy")) return;
        // An ArmorPiece takes the hit first, then EnemyBase, then the enemy an EnemyBaseReference
        // points to.
        ArmorPiece armorPiece = rb.GetComponent<ArmorPiece>();
        if (armorPiece) HitEnemy(armorPiece);
        else
        {
            EnemyBase enemyBase = rb.GetComponent<EnemyBase>();
            if (enemyBase) HitEnemy(enemyBase);
            else if (rb.TryGetComponent(out EnemyBaseReference enemyRef)) HitEnemy(enemyRef.enemy);
        }
    }

    private void HitEnemy(LivingBase enemy)
    {
        short damage = GI.playerLiving.GetSecondaryDamageWithPickupModifiers();
        enemy.DoHit(networkObject, damage, DamageType.BASE_DEFAULT, transform.position);
        _lastHit = Time.time;

        // reset targeting
        ChangeTarget(null);

        if (!killOnCollide || _lb == null) return;
        // Merged wisps act as charges: a count of 3 drops to 2 and survives, while a count of 1
        // drops to 0 and dies. A count of 0 goes straight to death.
        if (MergedWispCount > 0 && --MergedWispCount > 0) return;
        _lb.OnDeath();
    }

    private void ChangeTarget(LivingBase newTarget)
    {
        // The old target's claim is released before a new one is added; the owner is never added
        // to the set.
        if (_target != null) _targets.Remove(_target.networkObject);
        
        if (newTarget != null && newTarget != _owner) _targets.Add(newTarget.networkObject);
        
        _target = newTarget;
    }

    private bool TryGetWispTierColor(out Color color)
    {
        if (MergedWispCount <= 1 || mergedWispTierColors.Length == 0) { color = default; return false; }
        // The tier index wraps: with 3 colors, a count of 2 uses index 1 and a count of 4 wraps
        // back to index 0.
        color = mergedWispTierColors[(MergedWispCount - 1) % mergedWispTierColors.Length];
        return true;
    }
}
