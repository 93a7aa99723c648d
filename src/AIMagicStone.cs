/*
 * A stone that waits until the player lines up with it on the x or z axis, then slides toward the
 * player at attackMoveSpeed until it dies. It dies when it collides with anything on the Static
 * layer.
 */
using System.Collections;
using UnityEngine;

public class AIMagicStone : AI {
    public float attackMoveSpeed;

    bool _launched = false;

    LivingBase _lb;

    public override void Spawned() {
        base.Spawned();
        _lb = GetComponent<LivingBase>();
    }

    public override void OnLooseTarget() {
    }
    public override void OnSeeTarget() {
    }

    public override void Update() {
        base.Update();

        if (networkedHasSeenTarget && !_launched) {
            if (GameHandler.INSTANCE.playerLiving == null) {
                return;
            }

            var playerPos = GameHandler.INSTANCE.playerLiving.GetCenterInWorld();
            // Within 0.2 on either axis counts as lined up, e.g. the player at x 3.1 and the stone
            // at x 3.0.
            if (Mathf.Abs(playerPos.x-transform.position.x) < 0.2f || Mathf.Abs(playerPos.z - transform.position.z) < 0.2f) {
                _launched = true;
                StartCoroutine(Launch());
            }
        }
    }

    private void OnCollisionEnter(Collision collision) {
        if (collision.gameObject.layer == LayerMask.NameToLayer("Static")) {
            _lb.OnDeath();
        }
    }

    IEnumerator Launch() {
        var dir = transform.position - GameHandler.INSTANCE.playerLiving.transform.position;
        dir.y = 0;

        // At most one small horizontal offset is zeroed, so the move runs along a single axis. The
        // vector points from the player to the stone and is negated below to head at the player.
        if (Mathf.Abs(dir.x) < 0.1f) {
            dir.x = 0;
        } else if (Mathf.Abs(dir.z) < 0.1f) {
            dir.z = 0;
        }


        dir = -dir.normalized;

        while (!_lb.isDead) {
            // Velocity is set again every frame until death, so the stone keeps a constant speed.
            rigidb.linearVelocity = dir * attackMoveSpeed;
            yield return null;
        }
    }
}
