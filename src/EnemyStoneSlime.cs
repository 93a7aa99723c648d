/*
 * Makes a jumping enemy spawn a networked spike attack in front of itself. SpawnAttack acts only
 * on the state authority, and only when the AIJumpToEnemy target is a player. If Static geometry
 * lies between a point 1 unit above the slime and the player's center, no attack is spawned.
 */
using Fusion;
using UnityEngine;

 
public class EnemyStoneSlime : NetworkBehaviour
{

    public GameObject spikeAttack;

    AIJumpToEnemy _aiJumpToEnemy;

    public override void Spawned()
    {
        base.Spawned();

        _aiJumpToEnemy = GetComponent<AIJumpToEnemy>();
    }

    public void SpawnAttack()
    {
        if(HasStateAuthority == true && _aiJumpToEnemy.IsCustomTargetPlayer() == true)
        {
            PlayerLiving pl = _aiJumpToEnemy.networkedCustomTarget.GetComponent<PlayerController>().playerLiving;

            if (Physics.Linecast(transform.position + Vector3.up, pl.GetCenterInWorld(), LayerMask.GetMask("Static")) == true)
            {
                return;
            }

            // The spike appears 0.85 units ahead, using the slime's rotation.
            Runner.Spawn(spikeAttack, transform.position + transform.forward * 0.85f, transform.rotation);
        }
    }
}
