using UnityEngine;
using UnityEngine.AI;
using TMPro;

#if UNITY_EDITOR
using UnityEditor;
#endif

public class ProjectileArcaneRiftSpawnEnemy : ADVRNetworkBehaviourSimple
{
    public GameObject deathParticles;
    BulletBase _bulletBase;
    AIPOIArcaneRift _aiPOIArcaneRift;

    public override void Spawned()
    {
        base.Spawned();

        _aiPOIArcaneRift = FindAnyObjectByType<AIPOIArcaneRift>();
        _bulletBase = GetComponent<BulletBase>();

        if (HasStateAuthority)
        {
            _bulletBase.DeathEventNetwork += _bulletBase_DeathEventNetwork;
        }
    }

    private void Update()
    {
        if (!HasStateAuthority)
        {
            return;
        }

        transform.position += new Vector3(0, -GameHandler.DELTA_TIME * 1f, 0);
    }

    private void _bulletBase_DeathEventNetwork(LivingBase l)
    {
        if (_aiPOIArcaneRift != null)
        {
            AudioManager.INSTANCE.PlaySoundNetwork("ghost_sword_spawn", transform.position);
            ADVRLogger.Log("Spawning enemy at " + transform.position.ToString());
            _aiPOIArcaneRift.SpawnEnemy(transform.position);
            Instantiate(deathParticles, transform.position, Quaternion.identity);
        }
    }
}
