/*
 * Each frame, mirrors a sword collider's enabled state onto the sword's material and particles,
 * and snaps the sword back here when it is more than 10 units away.
 */
using UnityEngine;

public class AIPossessedArmor : MonoBehaviour
{
    public Collider enemySwordCollider;
    public Material swordEnabled;
    public Material swordDisabled;
    public MeshRenderer enemySword;
    public ParticleSystem particles;
    /// <summary>
    /// Last applied state, so material and particles change only when the collider toggles.
    /// </summary>
    private bool _enabled = true;

    void Update()
    {
        // Without a collider, the distance snap below is skipped too.
        if(enemySwordCollider == null)
        {
            return;
        }
        if(enemySwordCollider.enabled && _enabled == false)
        {
            _enabled = true;
            enemySword.sharedMaterial = swordEnabled;
            particles.Play();
        }
        else if (enemySwordCollider.enabled == false && _enabled == true)
        {
            _enabled = false;
            enemySword.sharedMaterial = swordDisabled;
            // StopEmitting lets live particles finish.
            particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
        if(enemySword != null)
        {
            if(Vector3.Distance(enemySword.transform.position, transform.position) > 10)
            {
                enemySword.transform.position = transform.position;
            }
        }
    }
}
