/*
 * When its LivingBase dies, this removes the FABRIK component and then explodes each listed
 * renderer in turn, a tenth of a second apart.
 */
using UnityEngine;
using System.Collections;

public class BossBeastArm : ADVRNetworkBehaviour
{
    public LivingBase _lb;
    public MeshRenderer[] objectsToExplodeOnDeath;

    public override void Spawned()
    {
        base.Spawned();

        if (_lb == null) _lb = GetComponent<LivingBase>();
        _lb.DeathEventNetwork += BossBeastArm_DeathEvent;
    }

    void BossBeastArm_DeathEvent(LivingBase l)
    {
        Destroy(GetComponent<RootMotion.FinalIK.FABRIK>());
        StartCoroutine(DoExplode());
    }

    IEnumerator DoExplode()
    {
        yield return new WaitForSeconds(0.1f);
        foreach (var c in objectsToExplodeOnDeath)
        {
            if(c != null)
            {
                Explosion e = GameHandler.INSTANCE.SpawnObjectLocal("effect_explosion_small", c.transform.position).GetComponent<Explosion>();
                // The explosion is spawned locally and hurts players but not enemies; the renderer
                // and any collider on it are then switched off.
                e.damagePlayer = true;
                e.damagesEnemies = false;
                c.enabled = false;
                if (c.GetComponent<Collider>() != null) c.GetComponent<Collider>().enabled = false;
            }
            yield return new WaitForSeconds(0.1f);
        }
    }
}
