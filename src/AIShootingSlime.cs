/*
 * Makes a slime fire a projectile from each of its shoot positions after every few jumps reported
 * by a sibling AIJumpToEnemy. The jump counter is networked. Only the state authority changes it
 * and schedules the shot, which runs timeAfterJumpToShoot seconds later through Invoke.
 */
using Fusion;
using UnityEngine;

[NetworkBehaviourWeaved(1)]
public class AIShootingSlime : ADVRNetworkBehaviourSimple
{
    [Header("Configuration")]
    public GameObject bulletToShoot;
    public Transform[] shootPositions;
    public float projectileSpeed;
    public float projectileDistance;
    public int jumpsBetweenNextShoot = 1;
    public float timeAfterJumpToShoot = 0.25f;

    [Sound]
    public string shootSound;
    
    [Networked]
    private int nJumps {get;set;} = 0;

    private Collider _collToIgnore;
    private Animator _animo;

    private static readonly int _spit = Animator.StringToHash("spit");

    public override void Spawned()
    {
        base.Spawned();
        AIJumpToEnemy jump = GetComponent<AIJumpToEnemy>();
        // Without an AIJumpToEnemy, nothing is subscribed and the slime never shoots.
        if (jump)
        {
            jump.JumpEvent += _jump_JumpEvent;
        }

        _collToIgnore = GetComponent<Collider>();
        _animo = GetComponent<Animator>();
    }

    private void _jump_JumpEvent()
    {
        if (!HasStateAuthority)
        {
            return;
        }
        
        nJumps += 1;
        // With jumpsBetweenNextShoot 1 the count goes to 1 with no shot, then to 2, which fires
        // and resets to 0, so every second jump shoots.
        if (nJumps > jumpsBetweenNextShoot)
        {
            nJumps = 0;
            
            if (_animo)
            {
                _animo.SetTrigger(_spit);
            }
            
            // Invoke finds the method by name. The spit trigger is set first, so it plays during
            // the delay.
            Invoke(nameof(ShootProjectile), timeAfterJumpToShoot);
        }
    }

    private void ShootProjectile()
    {
        foreach (Transform shootTransform in shootPositions)
        {
            // The slime's own collider is passed as ignored, so its bullets pass through it.
            GameHandler.INSTANCE.FireProjectile(networkObject, shootTransform.forward,
                bulletToShoot, shootTransform.position, new[] {_collToIgnore}, projectileSpeed, shootSound, projectileDistance);
        }
    }
}
