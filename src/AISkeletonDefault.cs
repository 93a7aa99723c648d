/*
 * Adds a jump attack to the walk-to-enemy behaviour: after the base update, when the custom target
 * is a player closer than jumpAttackDistance, it fires the running_jump_attack trigger once per
 * approach, but only if the cooldown has run out.
 */
using UnityEngine;
using Fusion;
using UnityEngine.AI;

public class AISkeletonDefault : AIWalkToEnemyExtended
{
    [Header("Skele Default Specific")]
    public float timeBetweenJumpAttacks = 2f;
    public float jumpAttackDistance = 2.5f;

    private float _timerJumpAttack;
    /// <summary>
    /// Set when the target comes into range and cleared only beyond jumpAttackDistance + 1. With
    /// 2.5, the target must go past 3.5 before another attack can fire, and entering range during
    /// the cooldown uses up the approach.
    /// </summary>
    private bool _hasReachedJumpAttackDist;

    protected override void OnReachedStopDistance()
    {
        base.OnReachedStopDistance();
    }

    public override void Update()
    {
        base.Update();
        if (!IsCustomTargetPlayer()) 
            return;

        float distanceFromPlayer = Vector3.Distance(networkedCustomTarget.transform.position, transform.position);
        if (distanceFromPlayer < jumpAttackDistance && !_hasReachedJumpAttackDist)
        {
            _hasReachedJumpAttackDist = true;
            if (_timerJumpAttack < 0)
            {
                _timerJumpAttack = timeBetweenJumpAttacks;
                networkAnimator.SetTrigger("running_jump_attack");
            }
        }
        else if (distanceFromPlayer > (jumpAttackDistance + 1f))
        {
            _hasReachedJumpAttackDist = false;
        }

        // This counts down every frame and may go far below zero; only its sign is checked.
        _timerJumpAttack -= GameHandler.DELTA_TIME;
    }
}
