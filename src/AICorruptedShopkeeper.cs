/*
 * Runs a corrupted shopkeeper boss. On spawn it hides the regular shopkeeper on every peer and
 * despawns it on that shopkeeper's authority, records doors within 25 units, and on its own state
 * authority starts a loop that keeps up to two crystal enemies around it. When it sees its target
 * it runs a beam attack, or an explosion once accumulated damage passes damageUntilExplosion;
 * _doesRoutine lets only one such routine run at a time. Hits may teleport it to a random shop
 * spot, and past the threshold it turns invincible until the explosion ends. Its death opens the
 * recorded doors, and the player's death despawns it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

[NetworkBehaviourWeaved(3)]
public class AICorruptedShopkeeper : AI
{
    /// <summary>
    /// Key under which SetInvincible registers and clears this class's own invincibility entry on
    /// the LivingBase.
    /// </summary>
    private const string _invincibilityId = "AICorruptedShopkeeper";

    [Header("Combat")]
    public float attackDelay;
    public float explosionDelay;
    /// <summary>
    /// Damage total that must be strictly exceeded before invincibility and the explosion; with 20,
    /// hits totalling 21 qualify and 20 does not.
    /// </summary>
    public int damageUntilExplosion = 20;

    [Header("Prefabs")]
    public GameObject projectile;
    public Transform shootPos;
    public GameObject enemySpawnPosition;
    public GameObject crystalPrefab;
    public ParticleSystem shootPosParticles;
    public GameObject explosionPrefab;
    public GameObject[] armorParts;
    public Collider[] nonArmorColliders;
    public GameObject spawnObjectOnExplosion;

    /// <summary>
    /// True while an attack or explosion coroutine runs; OnSeeTarget ignores calls until the
    /// routine clears it.
    /// </summary>
    bool _doesRoutine = false;

    LivingBase _lb;

    /// <summary>
    /// Damage accumulated since the last explosion; AttackRoutine compares snapshots of it to
    /// detect being hit mid-attack.
    /// </summary>
    int _damageLost = 0;
    /// <summary>
    /// Explosions so far; each explosion spawns this many spawnObjectOnExplosion copies, so the
    /// third spawns three.
    /// </summary>
    int _amountExplosions = 0;

    DoorPropRoomActivator[] _doorsNearby;

    bool _inTeleport = false;

    /// <summary>
    /// Each crystal mapped to its snapped spawn position, used to cap crystals at two and to keep
    /// new ones off occupied spots.
    /// </summary>
    Dictionary<GameObject, Vector3> _spawnedCrystals = new Dictionary<GameObject, Vector3>();

    public override void Spawned()
    {
        base.Spawned();

        _lb = GetComponent<LivingBase>();
        _lb.HitEventNetwork += _lb_HitEventNetwork;
        _lb.DeathEventNetwork += _lb_DeathEvent;

        // Captured once at spawn; OpenDoors forces exactly these doors open.
        _doorsNearby = FindObjectsByType<DoorPropRoomActivator>(FindObjectsSortMode.None).Where(x => Vector3.Distance(x.transform.position, transform.position) < 25f).ToArray();

        Shopkeeper lShopkeeper = FindAnyObjectByType<Shopkeeper>();
        if (lShopkeeper != null)
        {
            // Every peer hides the shopkeeper at once, but only its state authority despawns it,
            // after 3 seconds in DespawnShopKeeper.
            lShopkeeper.LivingBase.DisableObjectLocally();
            if (lShopkeeper.HasStateAuthority)
            {
                StartCoroutine(DespawnShopKeeper(lShopkeeper));
            }
        }

        if (HasStateAuthority)
        {
            StartCoroutine(TrySpawnCrystal());
            // Subscribed only on the authority and removed in Despawned under the same check,
            // keeping the pairing balanced.
            GI.playerLiving.DeathEventNetwork += PlayerLiving_DeathEventNetwork;
        }
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);

        if (HasStateAuthority)
            GI.playerLiving.DeathEventNetwork -= PlayerLiving_DeathEventNetwork;
    }

    IEnumerator DespawnShopKeeper(Shopkeeper shopkeeper)
    {
        yield return new WaitForSeconds(3f);
        Runner.Despawn(shopkeeper.networkObject);
    }

    void PlayerLiving_DeathEventNetwork(LivingBase l)
    {
        // Started on GameHandler so the relocation keeps running after this object is despawned on
        // the next line.
        if (GI.GetAllAlivePlayers().Count > 0)
            GameHandler.INSTANCE.StartCoroutine(PlayerDiedRoutine());

        Runner.Despawn(networkObject);
    }

    IEnumerator PlayerDiedRoutine()
    {
        var lGenerator = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
        var lPreviousRoom = lGenerator.GetRoomAtRealPos(transform.position, true)?.predecessor;
        var lCurrentPlayerRoom = lGenerator.GetRoomAtRealPos(GI.playerLiving.transform.position, true);

        // Selects a door whose right side, 2 units out, lies in the previous room and whose left
        // side lies in the player's current room.
        IEnumerable<DoorPropRoomActivator> doors = FindObjectsByType<DoorPropRoomActivator>(FindObjectsSortMode.None).Where(x => lGenerator.GetRoomAtRealPos(x.transform.position + x.transform.right * 2f, true) == lPreviousRoom && lGenerator.GetRoomAtRealPos(x.transform.position - x.transform.right * 2f, true) == lCurrentPlayerRoom);
        if (doors.Any())
        {
            print("TELEPORTING DIRECTLY IN FRONT OF DOOR");
            // Places the player 2 units out on the previous-room side of that door and ends
            // without the later tile correction.
            GI.TeleportTo(doors.ElementAt(0).transform.position + (doors.ElementAt(0).transform.right * 2f), true);
            yield break;
        }
        else if (lPreviousRoom != null && lCurrentPlayerRoom != null && lCurrentPlayerRoom.type == "shop")
        {
            GI.TeleportTo(lPreviousRoom.GetWorldPosBase());
        }
        else
            yield break;

        yield return new WaitForSeconds(0.25f);
        // After a short wait, moves the player from the fallback position to the nearest solid
        // tile.
        GI.playerLiving.TeleportToNearestSolidTile();
    }

    void OpenDoors()
    {
        foreach (DoorPropRoomActivator d in _doorsNearby)
            d.ForceOpen();
    }

    private void _lb_HitEventNetwork(HitEventInfosNetwork infos)
    {
        if (!HasStateAuthority)
            return;

        // Hits whose damage type does knockback animations start a teleport only when
        // Util.IsValid(0.33f) passes; other hits always start one, which TeleportToRandomPoint
        // drops if one is already running.
        if (infos.damageType.doKnockbackAnimations)
        {
            if (Util.IsValid(0.33f))
                StartCoroutine(TeleportToRandomPoint());
        }
        else
            StartCoroutine(TeleportToRandomPoint());

        _damageLost += infos.damage;

        // Invincibility stays on until ExplosionRoutine clears it and resets _damageLost.
        if (_damageLost > damageUntilExplosion)
            SetInvincible(true);
    }

    void _lb_DeathEvent(LivingBase l)
    {
        // Doors open on every peer, while music, the shop discount addend and the crystal spawn
        // happen only on the authority.
        OpenDoors();

        if (HasStateAuthority)
        {
            AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.GetCurrentFloorMusic(), 1.25f);
            GameHandler.INSTANCE.playerLiving.ShopDiscount.RegisterAddend("corruptedShopkeeper", -0.33f, false);
            GI.specialEventsGraph.TrySpawnCrystal(AugmentCrystalId.KilledMadMerchant, transform.position, true);
        }
    }

    void SetInvincible(bool i)
    {
        // Armor objects are shown and non-armor colliders disabled while invincible, and the
        // reverse when cleared.
        _lb.ChangeRegisteredInvincibility(_invincibilityId, i, false);

        foreach (GameObject g in armorParts)
            g.SetActive(i);

        foreach (Collider c in nonArmorColliders)
            c.enabled = !i;
    }

    /// <summary>
    /// Losing the target does nothing, so a running routine continues to its end.
    /// </summary>
    public override void OnLooseTarget()
    {
    }

    public override void OnSeeTarget()
    {
        if (_doesRoutine)
            return;

        // Over the threshold the explosion runs; otherwise a beam attack.
        if (_damageLost > damageUntilExplosion)
            StartCoroutine(ExplosionRoutine());
        else
            StartCoroutine(AttackRoutine());

        _doesRoutine = true;
    }

    public override void Update()
    {
        // Only the authority rotates, turning around Y toward the player's center.
        if ((bool)networkedHasSeenTarget && HasStateAuthority)
            transform.rotation = SmoothLookY(GameHandler.INSTANCE.playerLiving.GetCenterInWorld() - transform.position, 8f);
    }

    /// <summary>
    /// Every 8 seconds, spawns a crystal through an EnemySpawnPosition if fewer than two are alive;
    /// the loop runs as long as this component does.
    /// </summary>
    IEnumerator TrySpawnCrystal()
    {
        while (true)
        {
            yield return new WaitForSeconds(8f);
            if (_spawnedCrystals.Count < 2)
            {
                Vector3 lSpawnPos = GetValidPositionInShop(12f, 3f, 0f);
                var lPos1 = GI.QueueInstantiate(enemySpawnPosition, lSpawnPos, Quaternion.identity, GI.currentWorldGenerator.transform).GetComponent<EnemySpawnPosition>().SpawnEnemy(crystalPrefab);
                _spawnedCrystals.Add(lPos1, lSpawnPos);

                // The death handler removes the crystal's entry, freeing a slot for a later cycle.
                lPos1.GetComponent<EnemyBase>().DeathEventNetwork += AICorruptedShopkeeper_DeathEvent;
            }
        }
    }

    /// <summary>
    /// Recursive random search: each rejection retries with both minimum distances lowered by one,
    /// loosening the rules; once _try exceeds 25 it returns the boss's own position, so there are
    /// at most 27 calls.
    /// </summary>
    Vector3 GetValidPositionInShop(float radius, float mindDistToShopeeker, float minDistToPlayer = 0f, int _try = 0)
    {
        Vector2 lRand = UnityEngine.Random.insideUnitCircle * radius;
        Vector3 lPos = transform.position + new Vector3(lRand.x, 0f, lRand.y);
        // Snaps X and Z to a 4-unit grid by subtracting the remainder; C# % keeps the sign, so 9.5
        // becomes 8 and -9.5 becomes -8.
        lPos = new Vector3(lPos.x - (lPos.x % 4), lPos.y, lPos.z - (lPos.z % 4));

        if (_try > 25)
            return transform.position;

        if (_spawnedCrystals.Count > 0)
        {
            foreach (var c in _spawnedCrystals)
            {
                // Rejects a spot whose snapped X and Z match an existing crystal's.
                if (Mathf.Approximately(c.Value.x, lPos.x) && Mathf.Approximately(c.Value.z, lPos.z))
                    return GetValidPositionInShop(radius, mindDistToShopeeker - 1f, minDistToPlayer - 1f, _try + 1);
            }
        }

        if (Vector3.Distance(lPos, transform.position) < mindDistToShopeeker)
            return GetValidPositionInShop(radius, mindDistToShopeeker - 1f, minDistToPlayer - 1f, _try + 1);

        if (minDistToPlayer > 0 && Vector3.Distance(lPos, transform.position) < minDistToPlayer)
            return GetValidPositionInShop(radius, mindDistToShopeeker - 1f, minDistToPlayer - 1f, _try + 1);

        var lGenerator = GameHandler.INSTANCE.currentWorldGenerator;

        // Without a current generator, the position is accepted without tile or room checks.
        if (lGenerator == null)
            return lPos;

        RoomCreator.RoomFile lRoom = lGenerator.GetRoomAtRealPos(lPos);
        RoomCreator.RoomFile.TileInRoom lTile = lGenerator.GetTileAtRealPos(lPos);

        if (lTile != null)
        {
            // Rejects pit ground and filler tiles.
            if (lTile.ground.Contains("pit") || lTile.isFillerTile)
                return GetValidPositionInShop(radius, mindDistToShopeeker - 1f, minDistToPlayer - 1f, _try + 1);
        }

        if (lRoom != null && lRoom.type == "shop")
        {
            if (Physics.Linecast(transform.position + Vector3.up, lPos + Vector3.up, LayerMask.GetMask("Static", "Ground")))
                return GetValidPositionInShop(radius, mindDistToShopeeker - 1f, minDistToPlayer - 1f, _try + 1);

            return lPos;
        }

        // Positions outside a shop room, or in no known room, are retried.
        return GetValidPositionInShop(radius, mindDistToShopeeker - 1f, minDistToPlayer - 1f, _try + 1);
    }

    void AICorruptedShopkeeper_DeathEvent(LivingBase l)
    {
        _spawnedCrystals.Remove(l.gameObject);
    }

    IEnumerator ExplosionRoutine()
    {
        networkAnimator.SetTrigger("explosion");

        // Counted before the delay, so this explosion is included in the spawn count below.
        _amountExplosions++;

        yield return new WaitForSeconds(explosionDelay);

        AudioManager.INSTANCE.PlaySoundNetwork("enemy_corrupted_shopkeeper_explosion", enemyBase.GetCenterInWorld());
        GI.QueueInstantiate(explosionPrefab, transform.position + Vector3.up * 0.35f, Quaternion.identity, onBeforeSpawned: null, useLocal: true).GetComponent<Explosion>();

        if (spawnObjectOnExplosion)
        {
            for (int i = 0; i < _amountExplosions; i++)
                GI.QueueInstantiate(spawnObjectOnExplosion, shootPos.position + (transform.up * 0.75f), Quaternion.identity, onBeforeSpawned: null, useLocal: true);
        }

        // Lifting invincibility and zeroing the damage makes the next sighting run an attack
        // again.
        SetInvincible(false);

        _damageLost = 0;
        _doesRoutine = false;
    }

    IEnumerator AttackRoutine()
    {
        // Snapshot of damage; any hit during the wind-up or the beam changes _damageLost and
        // cancels the attack.
        int lLastDamageReceived = _damageLost;

        networkAnimator.SetTrigger("attack");

        AudioManager.INSTANCE.PlaySoundNetwork("enemy_corrupted_shopkeeper_shoot", enemyBase.GetCenterInWorld());

        float lSize = 0f;
        shootPos.localScale = Vector3.zero;

        shootPosParticles.Play();

        // Wind up
        while (lSize < 1f)
        {
            shootPos.localScale = Vector3.one * lSize;
            // Grows the charge from 0 to 1 over attackDelay seconds; with attackDelay 2 it adds
            // 0.5 per second.
            lSize += GameHandler.DELTA_TIME * 1f / attackDelay;
            yield return null;
        }
        shootPosParticles.Stop();

        shootPos.localScale = Vector3.zero;

        // Hit during the wind-up: no beam is fired, and after 1.2 seconds the next routine may
        // start.
        if (lLastDamageReceived != _damageLost)
        {
            animo.speed = 1f;
            yield return new WaitForSeconds(1.2f);
            _doesRoutine = false;
            yield break;
        }

        // Bullet
        var lObj = GameHandler.INSTANCE.FireProjectile(networkObject, (GameHandler.INSTANCE.playerLiving.GetCenterInWorld() - transform.position).normalized, projectile, shootPos.position);
        AttackBeam lBeam = lObj.GetComponent<AttackBeam>();

        // Animator is nearly frozen while the beam is held and is set back to 1 on every exit
        // path.
        animo.speed = 0.05f;

        float lTimeLeft = 3f;
        // The beam is held for up to 3 seconds and is told to stay 2.5 seconds after colliding.
        lBeam.timeAliveAfterCollide = lTimeLeft - 0.5f;
        lBeam.EnableBeam();
        while (lTimeLeft > 0f)
        {
            lTimeLeft -= GameHandler.DELTA_TIME;

            if (lBeam != null)
            {
                // Each frame the beam turns toward the player's headset at a rate scaled by 3.2
                // and stays pinned to the shoot point.
                lBeam.transform.forward = Vector3.Lerp(lBeam.transform.forward, (GameHandler.INSTANCE.playerHeadset.position - lBeam.transform.position).normalized, GameHandler.DELTA_TIME * 3.2f);
                lBeam.transform.position = shootPos.position;
            }

            yield return null;

            // Checked after the yield, so a hit during the beam despawns it early.
            if (lLastDamageReceived != _damageLost)
            {
                if (lBeam != null && lBeam.gameObject != null)
                    Runner.Despawn(lBeam.GetComponent<NetworkObject>());

                animo.speed = 1f;
                break;
            }
        }

        animo.speed = 1f;

        yield return new WaitForSeconds(1.2f);
        _doesRoutine = false;
    }

    IEnumerator TeleportToRandomPoint()
    {
        // Drops overlapping teleports caused by rapid hits.
        if (_inTeleport)
            yield break;

        _inTeleport = true;

        // The target is chosen before the wait: radius 12, at least 3 units from the boss, and at
        // least 5 for the third check.
        Vector3 lPos = GetValidPositionInShop(12f, 3f, 5f);

        yield return new WaitForSeconds(0.3f);
        AudioManager.INSTANCE.PlaySoundNetwork("boss_rabid_bestiary_teleport", enemyBase.GetCenterInWorld());
        yield return null;

        // Lifted 30 units up for 0.6 seconds to vanish, then placed at the chosen spot.
        transform.position += Vector3.up * 30f;

        yield return new WaitForSeconds(0.6f);

        transform.position = lPos;
        yield return null;

        AudioManager.INSTANCE.PlaySoundNetwork("boss_rabid_bestiary_teleport", enemyBase.GetCenterInWorld());
        animo.speed = 1f;
        _inTeleport = false;
    }
}
