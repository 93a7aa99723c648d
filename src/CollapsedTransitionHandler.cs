/*
 * At start, gives the first renderer the base material of the current world generator and the
 * second renderer the base material of the generator at this position.
 */
using UnityEngine;

public class CollapsedTransitionHandler : MonoBehaviour
{
    public MeshRenderer firstRenderer;
    public MeshRenderer secondRenderer;
    public GameObject totallyCollapsed;
    public GameObject multiplayerBlocker;
    
    public void EnableTotallyCollapsedPart()
    {
        totallyCollapsed.SetActive(true);
    }

    // Start is called before the first frame update
    void Start()
    {
        var worldGenerator = GameHandler.INSTANCE.currentWorldGenerator.generationDetails.baseMaterial;
        var other = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position).generationDetails.baseMaterial;

        if (firstRenderer)
        {
            // Assigning material rather than sharedMaterial gives each renderer its own material
            // instance.
            firstRenderer.material = worldGenerator;
        }

        if (secondRenderer)
        {
            secondRenderer.material = other;
        }
    }
}
