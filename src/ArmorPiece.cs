/*
 * Links this armour piece to another living object: it listens for that object's network death
 * while spawned, and gives it a short hit cooldown when the piece is hit. When that object dies,
 * the piece stops colliding and may move onto another object.
 */
using Fusion;
using UnityEngine;

public class ArmorPiece : LivingBase {
    [Header("Armor Piece Specific")]
    public LivingBase livingToWatch;

    public GameObject objToAttachToOnDeath;

    public override void Spawned() {
        base.Spawned();
        _defaultDespawnAfterTime = 0.25f;

        // Callbacks
        if (livingToWatch) {
            // Paired with the unsubscribe in Despawned, so the watched object holds no handler for
            // a despawned piece.
            livingToWatch.DeathEventNetwork += LivingToWatch_DeathEvent;
        }
    }


    public override void Despawned(NetworkRunner runner, bool hasState) {
        base.Despawned(runner, hasState);

        // Callbacks
        if (livingToWatch) {
            livingToWatch.DeathEventNetwork -= LivingToWatch_DeathEvent;
        }
    }

    protected override void OnHitNetwork(HitEventInfosNetwork infos) {
        base.OnHitNetwork(infos);
        // Handle hit cooldown
        if (livingToWatch is HumanBase)
        {
            ((HumanBase)livingToWatch).SetHitcooldown(0.15f);
        }
    }


    // When the thing we are watching for death is dead
    void LivingToWatch_DeathEvent(LivingBase l) {
        this.GetComponent<Collider>().enabled = false;

        // Passing true keeps the piece's current world position, rotation and scale under the new
        // parent.
        if (objToAttachToOnDeath)
            transform.SetParent(objToAttachToOnDeath.transform, true);
    }
}
