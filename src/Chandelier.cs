/*
 * Makes a destructible chandelier that falls when killed and bursts on its first qualifying
 * impact. Death releases the top chain rigidbody and zeroes velocity. Later collisions, except
 * with player weapons or objects whose name contains "chain", trigger a single explosion on the
 * state authority. The explosion spawns particles, damages LivingBase objects within 2 units,
 * turns off the light and candle particles, and despawns the chandelier.
 */
using Fusion;
using System.Linq;
using UnityEngine;

public class Chandelier : LivingBase
{
    [Header("Chandlier Config")]
    public Rigidbody topChain;
    public GameObject onGroundCollisionParticles;
    public Light chandelierLight;
    public ParticleSystem candleParticles;
    private bool _hasExploded;
    /// <summary>
    /// Set only in OnDeathNetwork, so collisions before death do nothing.
    /// </summary>
    private bool _isDead;


    public override void Spawned()
    {
        base.Spawned();
    }

    protected override void OnDeathNetwork()
    {
        base.OnDeathNetwork();
        _isDead = true;
        // Freeing the top chain lets the chandelier fall, and the velocity is reset so the drop
        // starts from rest.
        topChain.isKinematic = false;
        rigidb.linearVelocity = Vector3.zero;
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (collision.gameObject.CompareTag("PlayerWeapon"))
        {
            return;
        }

        // Skips the chandelier's chain pieces, so touching them does not count as hitting the
        // ground.
        if (collision.gameObject.name.Contains("chain"))
        {
            return;
        }

        if (_isDead && !_hasExploded && HasStateAuthority)
        {
            // Set before the effects, so further collisions during the same fall do not repeat
            // them.
            _hasExploded = true;

            GI.QueueInstantiate(onGroundCollisionParticles, transform.position, Quaternion.identity);
            var colliders = Physics.OverlapSphere(transform.position, 2f).Where(x => x.GetComponent<LivingBase>() != null).Select(x => x.GetComponent<LivingBase>()).ToList();

            foreach (var collider in colliders)
            {
                // Players take 1 damage; every other LivingBase in range takes 8 damage and also
                // gets a fire effect.
                if (collider.gameObject.IsPlayerTag())
                {
                    collider.DoHit(this.networkObject, 1);
                }
                else
                {
                    collider.DoHit(this.networkObject, 8);
                    collider.ApplyEffect(DamageType.FIRE, 12, -1, -1, true);
                }
            }

            candleParticles.Stop();
            chandelierLight.enabled = false;
            Runner.Despawn(networkObject);
        }
    }
}
