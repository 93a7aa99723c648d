/*
 * Gives every child MeshRenderer the base material of the world generator found at this object's
 * position; renderers stay unchanged when no generator is found.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class PotBreakMaterial : MonoBehaviour
{
    void Start()
    {
        MeshRenderer[] renderers = transform.GetComponentsInChildren<MeshRenderer>();
        foreach (MeshRenderer renderer in renderers)
        {
            WorldGeneratorEvolved gen = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
            if (gen != null)
                renderer.sharedMaterial = gen.generationDetails.baseMaterial;
        }
    }


}
