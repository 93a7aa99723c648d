/*
 * Shoots volleys of projectiles at a target from a flying enemy. The networked _shootDelayCounter
 * grows only on the state authority, and only while a target is seen and the enemy is alive. Once
 * it passes shootDelay, FireMultiProjectile fires and the counter resets, while every peer scales
 * projectileVis from the counter.
 */
using Fusion;
using UnityEngine;

public class AIFlyingBook : AI
{
    [Header("Flying Book Specific")]
    public GameObject bulletToShoot;
    public int projectilesToShootAtOnce = 1;
    public float projectileDegrees = 20f;
    public float shootDelay, bulletSpeed;
    public Transform shootPos, projectileVis;
    public float xProjectileDegrees; 
    
    [Header("Audio")]
    [Sound] public string shootingSound;
    
    [Networked(defaultValue:nameof(shootDelay))] [DrawIf(nameof(IsEditorWritable), true)]
    private new float _shootDelayCounter { get; set; }

    public override void Spawned()
    {
        base.Spawned();
        // Starting one second short of shootDelay makes the first shot come one second after a
        // target is spotted; losing the target restores this value.
        _shootDelayCounter = shootDelay - 1f;
        transform.rotation = Quaternion.identity;
    }

    public override void OnLooseTarget()
    {
        _shootDelayCounter = shootDelay - 1f;
    }

    public override void OnSeeTarget()
    {
    }

    public override void Update()
    {
        base.Update();
        // The projectile grows over the last 1.25 seconds before a shot. With shootDelay 3, a
        // counter of 2.5 gives scale 0.75, a counter of 3 gives 1.25, and 0 after firing gives 0.
        projectileVis.localScale = Vector3.one * Mathf.Max(0, 1.25f - (shootDelay - _shootDelayCounter));
        
        if (!HasStateAuthority)
            return;
        
        if (networkedHasSeenTarget && enemyBase.Health > 0)
        {
            var dirr = (GetCustomTargetHead().position - Vector3.up * 0.3f - transform.position).normalized;
            _shootDelayCounter += GameHandler.DELTA_TIME;
            if (_shootDelayCounter > shootDelay)
            {
                _shootDelayCounter = 0;
                GameHandler.INSTANCE.FireMultiProjectile(projectilesToShootAtOnce, projectileDegrees, networkObject, dirr,
                    bulletToShoot, shootPos.position, null, bulletSpeed, shootingSound, xProjectileDegrees);
            }
            
            var forw = SmoothLookY(dirr, 7);
            transform.eulerAngles = new Vector3(rigidb.rotation.eulerAngles.x, forw.eulerAngles.y, rigidb.rotation.eulerAngles.z);
        }
    }
}
