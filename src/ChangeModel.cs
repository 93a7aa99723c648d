/*
 * Reskins an object in one call: every listed mesh renderer gets the model material, every
 * particle renderer gets the particle material, and every light gets the new color. Assigning
 * through .material gives each renderer its own material instance instead of changing the shared
 * asset.
 */
using UnityEngine;

public class ChangeModel : MonoBehaviour
{
    public MeshRenderer[] models;
    public ParticleSystemRenderer[] particleSystems;
    public Light[] lights;
    
    public void ChangeModelMaterials(Material modelMaterial, Material particleMaterial, Color lightColor)
    {
        foreach (MeshRenderer model in models)
        {
            model.material = modelMaterial;
        }

        foreach (ParticleSystemRenderer particleSystem in particleSystems)
        {
            particleSystem.material = particleMaterial;
        }

        foreach (Light light in lights)
        {
            light.color = lightColor;
        }

    }
}
