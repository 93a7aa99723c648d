/*
 * On its state authority, waits for the slime's death, then casts a 2.5-unit ray down from half a
 * unit above it against Ground and Static layers and, on a hit, spawns deathParticles locally at
 * that ground point.
 */
using Fusion;
using UnityEngine;

[NetworkBehaviourWeaved(0)]
public class AICrystalSlime : ADVRNetworkBehaviourSimple
{
    public GameObject deathParticles;

    public override void Spawned()
    {
        base.Spawned();

        if (HasStateAuthority)
        {
            GetComponent<LivingBase>().DeathEventNetwork += AICrystalSlime_DeathEventNetwork;
        }
    }

    void AICrystalSlime_DeathEventNetwork(LivingBase l)
    {
        if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit lInfo, 2.5f, LayerMask.GetMask("Ground", "Static"), QueryTriggerInteraction.Ignore))
            GI.QueueInstantiate(deathParticles, lInfo.point, transform.rotation, onBeforeSpawned: null, useLocal: true);
    }
}
