using System.Collections;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

/// <summary>
/// Trigger volume that hurts what stands in it: once on entering, or again every damageInterval
/// while it stays. Each peer damages only its own player; creatures are damaged unless
/// enemiesImmune.
/// </summary>
public class DamageArea : MonoBehaviour
{
    public enum DAMAGE_MODE
    {
        ON_ENTER,
        OVER_TIME
    }

    public DAMAGE_MODE damageMode = DAMAGE_MODE.OVER_TIME;
    public short damage = 1;
    public byte damageType = DamageType.TRAP.id;
    public float damageInterval = 1f;
    public NetworkBool playerImmune;
    public bool enemiesImmune;
    [Tooltip("Bullets fly through the area instead of hitting it")]
    public bool bulletsImmune;

    private readonly List<LivingBase> _inArea = new();

    private void OnTriggerEnter(Collider other)
    {
        var living = GetLiving(other);
        if (living == null || _inArea.Contains(living))
            return;
        _inArea.Add(living);

        if (damageMode == DAMAGE_MODE.ON_ENTER)
            TryDamage(living);
        else if (_inArea.Count == 1 && gameObject.activeInHierarchy)
            StartCoroutine(DamageOverTime());
    }

    private void OnTriggerExit(Collider other)
    {
        var living = GetLiving(other);
        if (living != null)
            _inArea.Remove(living);
    }

    /// <summary>
    /// Forgets everything inside; used when the area's collider is switched off, which sends no
    /// exit events.
    /// </summary>
    public void ClearArea()
    {
        _inArea.Clear();
        StopAllCoroutines();
    }

    private IEnumerator DamageOverTime()
    {
        while (_inArea.Count > 0)
        {
            _inArea.RemoveAll(x => x == null || !x.gameObject.activeInHierarchy);
            foreach (var living in _inArea.ToArray())
                TryDamage(living);
            yield return new WaitForSeconds(damageInterval);
        }
    }

    private static LivingBase GetLiving(Collider other)
    {
        if (other.gameObject.IsPlayerTag())
            return GameHandler.INSTANCE.playerLiving;
        var living = other.GetComponentInParent<LivingBase>();
        var reference = living ? null : other.GetComponentInParent<EnemyBaseReference>();
        return reference ? reference.enemy : living;
    }

    private void TryDamage(LivingBase living)
    {
        // Trigger messages also reach a disabled component.
        if (!enabled || living == null || living.Health <= 0 || living.IsInvincible)
            return;
        if (living is PlayerLiving)
        {
            if (playerImmune || living != GameHandler.INSTANCE.playerLiving)
                return;
        }
        else if (enemiesImmune)
        {
            return;
        }

        living.DoHit(null, damage, DamageType.GetDamageTypeById(damageType), living.GetCenterInWorld());
    }
}
