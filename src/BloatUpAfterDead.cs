/*
 * When its LivingBase dies, this turns on emission for each child mesh renderer and waits. It then
 * scales the object up evenly while the emission brightens in step. Finally it plays a sound, may
 * spawn an effect at the mesh centre, and disables the object locally.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(LivingBase))]
public class BloatUpAfterDead : MonoBehaviour
{
    public string explosionSound;

    public GameObject spawnOnExplode;

    public float bloatUpFinalScale = 1.35f;
    public float bloatUpSpeed = 0.7f;
    public float timeUntilBloatStart = 1.25f;
    public Color bloatEmissionColor;

    LivingBase _lb;

    static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");

    void Start()
    {
        _lb = this.GetComponent<LivingBase>();

        _lb.DeathEventNetwork += BloatUpAfterDead_DeathEvent;

    }

    private void BloatUpAfterDead_DeathEvent(LivingBase l)
    {
        StartCoroutine(BloatThenExplode());
    }

    IEnumerator BloatThenExplode()
    {
        var allRender = GetComponentsInChildren<MeshRenderer>();
        foreach (var renderer in allRender)
        {
            renderer.material.EnableKeyword("_EMISSION");
        }

        yield return new WaitForSeconds(timeUntilBloatStart);
        float cuScale = transform.localScale.x;

        float startScale = cuScale;
        // Scale grows each frame at bloatUpSpeed units per second; from scale 1 with the defaults
        // of 1.35 and 0.7, growth lasts about 0.5 seconds.
        while (cuScale < bloatUpFinalScale)
        {
            cuScale += GameHandler.DELTA_TIME * bloatUpSpeed;
            transform.localScale = Vector3.one * cuScale;
            foreach (var item in allRender)
            {
                if (item)
                {
                    // Emission follows progress from the start scale to the final scale, so scale
                    // 1.175 on the way from 1 to 1.35 gives half of bloatEmissionColor.
                    item.material.SetColor(_emissionColor, bloatEmissionColor * ((cuScale - startScale) / (bloatUpFinalScale - startScale)));
                }
            }
            
            yield return null;
        }

        AudioManager.INSTANCE.PlaySoundLocal(explosionSound, transform.position);
        if (spawnOnExplode != null)
            Instantiate(spawnOnExplode, _lb.GetMeshCenterInWorld(), Quaternion.identity);

        _lb.DisableObjectLocally();
    }
    
}
