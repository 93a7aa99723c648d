/*
 * Moves the effect down onto Ground or Static geometry found by a 3-unit ray that starts 1 unit
 * above the spawn point, so ground up to 2 units below is found. The effect is destroyed after 5
 * seconds, or at once when no ground is found.
 */
using Fusion;
using UnityEngine;

public class CrystalSlimeDeathAnim : MonoBehaviour
{
    public ParticleSystem impactStoneParticles;
    public ParticleSystem chargeParticles;

    private void Start()
    {
        if (Physics.Raycast(transform.position + Vector3.up, Vector3.down, out RaycastHit h, 3, LayerMask.GetMask("Ground","Static")))
        {
            transform.position = h.point;
            Destroy(gameObject, 5);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public void PlayImpactStoneParticles()
    {
        impactStoneParticles.Play();
    }

    public void PlayChargeParticles()
    {
        chargeParticles.Play();
    }
}
