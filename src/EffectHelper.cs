using UnityEngine;

/// <summary>
/// Sits on the GameHandler object and spawns particle effects on this peer only.
/// </summary>
public class EffectHelper : MonoBehaviour
{
    /// <summary>
    /// Instantiates the effect at the position (turned like the reference, if given), swaps the
    /// material of all its particle renderers when an override is given, and destroys it after
    /// destroyAfter seconds (never, if not positive).
    /// </summary>
    public GameObject SpawnParticleEffectLocal(GameObject effect, Vector3 position, float destroyAfter,
        Material overrideMaterial = null, Transform reference = null)
    {
        var obj = Instantiate(effect, position, reference ? reference.rotation : Quaternion.identity);
        if (overrideMaterial)
        {
            foreach (var particleRenderer in obj.GetComponentsInChildren<ParticleSystemRenderer>(true))
                particleRenderer.material = overrideMaterial;
        }

        if (destroyAfter > 0f)
            Destroy(obj, destroyAfter);
        return obj;
    }
}
