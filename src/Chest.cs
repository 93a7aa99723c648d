/*
 * Runs a networked loot chest that opens when player damage reaches it once its optional lock is
 * gone, or when that lock dies. On spawn it hooks the lock's network death event, may schedule its
 * own despawn based on the player's newGamePlusLevel, turns itself toward a nearby wall and
 * registers a minimap icon. A hit first plays the open effects locally as a prediction. The
 * networked hit then confirms the opening, makes the chest invincible, fires ChestOpen, removes
 * the icon and spawns loot on the state authority. Loot comes from itemToSpawn when it is set,
 * otherwise from dropTable.
 */
using System.Collections;
using Fusion;
using UnityEngine;

public class Chest : LivingBase
{
    /// <summary>
    /// Hashed once so every SetTrigger call reuses the id instead of hashing the string again.
    /// </summary>
    private static readonly int _chestOpen = Animator.StringToHash("ChestOpen");
    
    /// <summary>
    /// Key passed to RegisterInvincibility once the chest has opened.
    /// </summary>
    private const string _invincibilityId = "Chest";
    
    [Header("Chest Infos")]
    public Transform spawnParent;
    public Lock correspondingLock;
    public string dropTable;
    public Minimap.MinimapIconType iconType;
    
    [Header("If no Drop table is set")]
    public GameObject itemToSpawn;
    public ParticleSystem newItemParticles;

    public delegate void OnChestOpen();
    public event OnChestOpen ChestOpen;

    private Animator _animo;
    private bool _open;
    /// <summary>
    /// Set when ShowVisualHitIndicators already played the open effects locally, so OnHitNetwork
    /// does not play them or count the statistic a second time.
    /// </summary>
    private bool _predictedOpen;
    /// <summary>
    /// Its health decides whether a hit opens the chest or works on the lock; it stays null when no
    /// lock is assigned.
    /// </summary>
    private LivingBase _lockLivingBase;

    private RotateWhenIdle _spawnedRotWhenIdle;

    public override void Spawned()
    {
        base.Spawned();
        _animo = GetComponent<Animator>();
        
        if(correspondingLock)
        {
            _lockLivingBase = correspondingLock.GetComponent<LivingBase>();
            // The lock's death opens the chest on each peer that receives this event, see
            // Lock_DeathEventNetwork.
            _lockLivingBase.DeathEventNetwork += Lock_DeathEventNetwork;
        }

        bool hasBeenDeleted = false;
        
        if (GameHandler.INSTANCE.playerLiving)
        {
            // This is a Challenge chest, don't despawn it ever
            if (GetComponent<ChallengeChest>() != null)
            {
                // Returning here also skips orientation and the minimap icon for challenge chests.
                return;
            }
            
            // Level 0 gives 0, 1 gives 0.25, 2 gives 0.5, and 3 or more gives 1; Util.IsValid
            // decides from this value whether the chest is removed.
            var probability = GameHandler.INSTANCE.playerLiving.newGamePlusLevel switch
            {
                0 => 0f,
                1 => 0.25f,
                2 => 0.5f,
                _ => 1
            };
            
            // Only the state authority schedules the despawn, one second later; hasBeenDeleted
            // keeps the removed chest off the minimap on that peer.
            if (Util.IsValid(probability) && HasStateAuthority)
            {
                hasBeenDeleted = true;
                
                RunInSeconds(1, () =>
                {
                    Runner.Despawn(networkObject);
                });
            }
        }
        
        StartCoroutine(OrientAutomatically());

        if (!hasBeenDeleted)
        {
            GI.playerController.minimap.AddObjectToShowOnMap(gameObject, iconType);
        }
    }

    // Orient the Chest to the closest wall
    private IEnumerator OrientAutomatically()
    {
        yield return new WaitForSeconds(1f);
        float maxRayDistance = 1.5f;
        Vector3[] horizontalSearchDirections = new Vector3[4] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
        Vector3 finalDirection = Vector3.zero;
        float shortestRayHit = float.MaxValue;
        foreach (Vector3 dir in horizontalSearchDirections)
        {
            // Each ray starts 0.25 up and 0.2 behind the chest and only hits the Static layer
            // within 1.5 units. One direction is tested per frame and the nearest hit wins, e.g.
            // hits at 0.8 forward and 0.4 left pick left.
            if (Physics.Raycast(new Ray(this.transform.position + Vector3.up * 0.25f - this.transform.forward * 0.2f, dir), out RaycastHit raycast, maxRayDistance, LayerMask.GetMask("Static")))
            {
                if (raycast.distance < shortestRayHit)
                {
                    shortestRayHit = raycast.distance;
                    finalDirection = dir;
                }
            }
            yield return null;
        }

        // With no wall within 1.5 units in any direction, the rotation is left as it was.
        if (finalDirection != Vector3.zero)
        {
            Quaternion rot = Quaternion.LookRotation(finalDirection, Vector3.up);
            transform.rotation = rot * Quaternion.Euler(0, 180, 0); //rotation of 180 on the top of what it already has for models that don't face us
        }
    }

    private void SpawnLoot()
    {
        LockAuthority();

        // Only the peer holding state authority spawns items, so a call from the lock death event
        // on other peers creates nothing.
        if (HasStateAuthority)
        {
            if (itemToSpawn)
            {
                var item = GameHandler.INSTANCE.QueueInstantiate(itemToSpawn, spawnParent.transform.position, Quaternion.identity, null, true);
                item.GetComponent<BaseInteract>()?.SetDistanceOverGround(GI.defaultItemHoverHeight, 0.125f);
            }
            else
            {
                // The drop table call also receives a hash of the chest position.
                var drops = GameHandler.INSTANCE.DropItemsFromTable(dropTable, transform.position,
                    new Vector3(0, 0.5f, 0), Util.GetHashFromPosition(transform.position));
                // A single drop stays where the table placed it; two or more are each moved by a
                // small random offset to spread them out.
                if(drops.Length > 1)
                {
                    foreach(GameObject drop in drops)
                        drop.transform.position += Util.RandVector(-0.25f, 0.25f, -0.05f, 0.05f, -0.1f, 0.1f);
                }
            }
        }
    }

    public override void ShowVisualHitIndicators(Vector3 localHitPos, DamageType damageType, bool isCritical, short damage)
    {
        base.ShowVisualHitIndicators(localHitPos, damageType, isCritical, damage);

        if (_open)
        {
            return;
        }

        if (!DamageType.IsPlayerDamage(damageType))
        {
            return;
        }

        if (_lockLivingBase && _lockLivingBase.Health > 0)
        {
            return;
        }

        // Prediction: the same guards as OnHitNetwork have passed, so effects and the chest
        // statistic happen now, and _predictedOpen stops OnHitNetwork from repeating them.
        _predictedOpen = true;
        newItemParticles.Play();
        GameHandler.INSTANCE.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.CHESTS_OPENED, 1);
        _animo.SetTrigger(_chestOpen);
        AudioManager.INSTANCE.PlaySoundLocal("prop_chest_open", transform.position);
    }

    protected override void OnHitNetwork(HitEventInfosNetwork infos)
    {
        base.OnHitNetwork(infos);

        if (_open)
        {
            return;
        }

        if (!DamageType.IsPlayerDamage(infos.damageType))
        {
            return;
        }
        
        // While the lock still has health, the hit only starts picking on the authority and the
        // chest stays closed.
        if (_lockLivingBase && _lockLivingBase.Health > 0)
        {
            // Chest is locked, start "picking" it
            if (HasStateAuthority)
            {
                correspondingLock.OnUseStart();
            }
            return;
        }

        if (!_predictedOpen)
        {
            newItemParticles.Play();
            _animo.SetTrigger(_chestOpen);
            GameHandler.INSTANCE.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.CHESTS_OPENED, 1);
            AudioManager.INSTANCE.PlaySoundLocal("prop_chest_open", transform.position);
        }

        // Marked open before loot spawns so later hits return early at the first guard.
        _open = true;
        RegisterInvincibility(_invincibilityId);
        
        ChestOpen?.Invoke();

        GI.playerController.minimap.RemoveObjectToShowOnMap(gameObject);
        if (HasStateAuthority)
        {
            SpawnLoot();
        }
    }

    /// <summary>
    /// Shows the chest as already opened, despawns its lock and makes later hits return early,
    /// without loot, statistics, ChestOpen or any minimap change.
    /// </summary>
    public void OpenChestVisuallyNoLoot()
    {
        _open = true;
        if (correspondingLock)
        {
            Runner.Despawn(correspondingLock.networkObject);
        }
        _animo.SetTrigger(_chestOpen);
    }

    /// <summary>
    /// Opens the chest when its lock dies, without checking _open or raising ChestOpen; SpawnLoot
    /// itself limits item creation to the state authority.
    /// </summary>
    private void Lock_DeathEventNetwork(LivingBase l)
    {
        GameHandler.INSTANCE.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.CHESTS_OPENED, 1);
        _animo.SetTrigger(_chestOpen);
        RegisterInvincibility(_invincibilityId);
        AudioManager.INSTANCE.PlaySoundLocal("prop_chest_open", transform.position);

        _open = true;
        newItemParticles.Play();
        GI.playerController.minimap.RemoveObjectToShowOnMap(gameObject);

        SpawnLoot();
    }
}
