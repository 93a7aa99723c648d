using UnityEngine;

/// <summary>
/// Explosion effect that hurts and pushes what is within its radius on its first frame. Whoever
/// spawns it sets damagePlayer/damagesEnemies and the origin (which is never hurt by it) right after
/// instantiating it.
/// </summary>
public class Explosion : MonoBehaviour
{
    public float radius = 2f;
    public short damage = 1;
    public float force = 5f;
    public bool damagePlayer = true;
    public bool damagesEnemies = true;
    [System.NonSerialized] public GameObject origin;

    private void Start()
    {
        var gameHandler = GameHandler.INSTANCE;
        foreach (var living in gameHandler.GetLivingInRadius(radius, transform.position))
        {
            if (living == null || living.Health <= 0 || (origin && living.gameObject == origin))
                continue;

            if (living is PlayerLiving)
            {
                // Every peer hurts only its own player.
                if (!damagePlayer || living != gameHandler.playerLiving)
                    continue;
            }
            else if (!damagesEnemies)
            {
                continue;
            }

            if (living.rigidb)
                living.rigidb.AddExplosionForce(force, transform.position, radius, 0.5f, ForceMode.Impulse);
            living.DoHit(null, damage, DamageType.EXPLOSION, transform.position);
        }
    }
}
