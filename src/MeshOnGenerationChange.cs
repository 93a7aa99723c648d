/*
 * Swaps in a replacement mesh at Start when the world generator at this position builds the floor
 * set in dFloorToChangeOn; otherwise the original mesh stays.
 */
using UnityEngine;

public class MeshOnGenerationChange : MonoBehaviour
{
    public DUNGEON_FLOOR dFloorToChangeOn;
    public Mesh mesh;
    // Start is called before the first frame update
    void Start()
    {
        ChangeMesh(WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position));
    }

    public void ChangeMesh(WorldGeneratorEvolved wge) {
        if(wge != null && wge.worldGeneratorFloor == dFloorToChangeOn) {
            // Assigns sharedMesh, so the mesh asset is referenced directly rather than copied for
            // each object.
            gameObject.GetComponent<MeshFilter>().sharedMesh = mesh;
        }
    }
}
