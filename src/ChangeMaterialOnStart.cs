/*
 * At start, replaces the shared material of the listed renderers with the override for the floor
 * of the generator at this position. On the arena floor, it uses the arena's current region
 * instead.
 */
using System.Linq;
using UnityEngine;

public class ChangeMaterialOnStart : MonoBehaviour
{
    [System.Serializable]
    public class Overrides
    {
        public DUNGEON_FLOOR dFloor;
        public Material overrideMat;
    }

    public MeshRenderer[] renderersToAffect;
    public Overrides[] overrides;
    
    
    
    
    
    // Start is called before the first frame update
    void Start()
    {
        var worldGeneratorFloor = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position).worldGeneratorFloor;
        if (GameHandler.INSTANCE.currentFloor == DUNGEON_FLOOR.ARENA)
        {
            worldGeneratorFloor = ArenaManager.INSTANCE.runtimeValues.currentRegion;
        }
        
        // Only the first matching override is used; if nothing matches, the renderers keep their
        // materials.
        var mats = overrides.Where(x => x.dFloor == worldGeneratorFloor).ToArray();

        if (mats.Length != 0) //This is a dungeon mat
        {
            foreach (var meshRenderer in renderersToAffect)
            {
                meshRenderer.sharedMaterial = mats[0].overrideMat;
            }
        }
    }
}
