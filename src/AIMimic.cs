/*
 * An enemy that stays dormant until it takes damage. Spawned freezes its popup animation at the
 * first frame, locks horizontal movement and rotation, disables the jumping component and sets
 * touch damage to zero. The first hit with positive damage turns the jumping, touch damage and
 * animation back on, loosens the constraints, and has the client of the closest player request
 * state authority.
 */
using Fusion;
using UnityEngine;

public class AIMimic : AI {
    [Header("Mimic Specific")]
    public AIJumpToEnemy jumpToEnemy;
    public ADSoundEffect soundAwaken;

    bool _open = false;

    public override void Spawned() {
        base.Spawned();
        jumpToEnemy.enabled = false;
        animo.Play("MimicPopup", 0, 0);
        animo.playbackTime = 0f;
        animo.speed = 0;
        rigidb.constraints = RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
        enemyBase.touchDamage = 0;
    }

    public override void EnemyBase_HitEventNetwork(HitEventInfosNetwork infos) {
        base.EnemyBase_HitEventNetwork(infos);
        if (infos.damage > 0) {
            if (!_open) {
                jumpToEnemy.enabled = true;
                enemyBase.touchDamage = 1;
                _open = true;
                animo.speed = 1;
                soundAwaken.PlaySoundAt(transform.position);

                // Only X and Z rotation stay frozen, so the body can now turn about Y and move.
                rigidb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;

                var pl = GI.GetClosestPlayerFrom(transform.position);
                if (pl != null) {
                    // Only the client whose own player is closest asks for authority, so a single
                    // client takes over.
                    if (pl.spawnedPlayerId == Runner.LocalPlayer) {
                        networkObject.RequestStateAuthority();
                    }
                }
            }
        }
    }

    public override void OnLooseTarget() {
        networkAnimator.SetBool("seesPlayer", false);
    }

    public override void OnSeeTarget() {
        // Sightings before the mimic opens leave the animator unchanged.
        if (_open) {
            networkAnimator.SetBool("seesPlayer", true);
        }
    }

}
