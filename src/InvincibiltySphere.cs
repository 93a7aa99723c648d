/*
 * Grows a sphere trigger from zero scale and makes enemies inside it invincible under one shared
 * ID. Every 20th frame of trigger contact it finds the EnemyBase behind a collider, either
 * directly or through an EnemyBaseReference. It registers invincibility only where that enemy has
 * state authority and the linked living is still alive. It tracks every enemy found in
 * _enemiesInside so that leaving the sphere, the linked living's death or disabling the sphere can
 * remove the invincibility again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class InvincibiltySphere : MonoBehaviour
{
    /// <summary>
    /// Used as the key for registering and unregistering, so this sphere's entries can be told
    /// apart from any others.
    /// </summary>
    private const string _invincibilityId = "InvincibiltySphere";

    public float goalSize = 8f, growTime = 3f;

    public LivingBase livingToCheck;
    /// <summary>
    /// Filled on every peer, not just the authoritative one, so each later cleanup sees the same
    /// enemies.
    /// </summary>
    private HashSet<EnemyBase> _enemiesInside;
    private bool _livingDead;

    private void Start()
    {
        _enemiesInside = new HashSet<EnemyBase>();
        transform.localScale = Vector3.zero;
        StartCoroutine(Grow());

        if (livingToCheck != null)
        {
            livingToCheck.DeathEventNetwork += LivingToCheck_DeathEventNetwork;
        }
    }

    private void LivingToCheck_DeathEventNetwork(LivingBase livingBase)
    {
        // Once set, no new enemies are made invincible, and those already inside lose it.
        _livingDead = true;
        foreach (var e in _enemiesInside)
        {
            if (e.HasStateAuthority)
            {
                if (e.HasInvincibilityRegistered(_invincibilityId))
                {
                    e.UnregisterInvincibility(_invincibilityId);
                }
            }
        }
    }

    /// <summary>
    /// SmoothDamp eases the scale toward goalSize, with growTime as the smoothing time.
    /// </summary>
    IEnumerator Grow()
    {
        float currentSize = 0;
        float velocity = 0;
        while (currentSize < goalSize)
        {
            currentSize = Mathf.SmoothDamp(currentSize, goalSize, ref velocity, growTime);
            transform.localScale = Vector3.one * currentSize;
            yield return null;
        }
    }

    private void OnTriggerStay(Collider other)
    {
        // Checks only every 20th frame to keep the cost of the stay callback down.
        if (Time.frameCount % 20 != 0)
        {
            return;
        }

        if (other.attachedRigidbody == null)
        {
            return;
        }

        var enemyBase = other.attachedRigidbody.GetComponent<EnemyBase>();
        if (enemyBase == null)
        {
            var reference = other.attachedRigidbody.GetComponent<EnemyBaseReference>();
            if (reference != null)
            {
                enemyBase = reference.enemy;
            }
        }

        if (enemyBase != null && enemyBase.IsValid())
        {
            if (enemyBase.GetComponent<IgnoreInvincibilityTome>() != null)
            {
                return;
            }

            if (enemyBase.HasStateAuthority && !_livingDead)
            {
                if (!enemyBase.HasInvincibilityRegistered(_invincibilityId))
                {
                    enemyBase.RegisterInvincibility(_invincibilityId);
                }
            }

            _enemiesInside.Add(enemyBase);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.attachedRigidbody == null)
        {
            return;
        }

        var enemyBase = other.attachedRigidbody.GetComponent<EnemyBase>();
        if (enemyBase == null)
        {
            var reference = other.attachedRigidbody.GetComponent<EnemyBaseReference>();
            if (reference != null)
            {
                enemyBase = reference.enemy;
            }
        }

        if (enemyBase != null && enemyBase.IsValid())
        {
            _enemiesInside.Remove(enemyBase);
            if (enemyBase.HasStateAuthority)
            {
                if (enemyBase.HasInvincibilityRegistered(_invincibilityId))
                {
                    enemyBase.UnregisterInvincibility(_invincibilityId);
                }
            }
        }
    }

    private void OnDisable()
    {
        foreach (var e in _enemiesInside)
        {
            if (e.HasStateAuthority)
            {
                if (e.HasInvincibilityRegistered(_invincibilityId))
                {
                    e.UnregisterInvincibility(_invincibilityId);
                }
            }
        }
    }
}
