using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ConsiderDuringWallDeco : MonoBehaviour
{
    public float extends = 1f;

    private IEnumerable<Collider> _colls;
    // Start is called before the first frame update
    void Start()
    {
        if (GameHandler.INSTANCE)
        {
            //get all colliders
            _colls = GetComponentsInChildren<Collider>().Where(x => x != null && !x.isTrigger);
            
            var world = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
            if (world == null)
            {
                return;
            }
            
            // Grid cells are 4 units, so multiplying by 0.25 maps world to cell. Example: x 10
            // gives round(2.5), which is 2 due to banker's rounding.
            var position = new Vector2Int(Mathf.RoundToInt(transform.position.x * 0.25f),Mathf.RoundToInt(transform.position.z * 0.25f));
            //calculate hitbox 
            //by projecting a square from the middle. 0.25f
            //We have the ADVR prefab at scale one, thus it is already by definiton aligned with center of the grid.
            //So we can just add/subtract and then devide by the size of the grid element(which is a 4x4 tile normally) by 4. so basically by 0.25f

            var forwardOne = new Vector2Int(
                Mathf.RoundToInt(transform.position.x * 0.25f),
                Mathf.RoundToInt((transform.position.z + extends) * 0.25f)
                );

            // With extends under 2 these often round to the same cell, and the inequality checks
            // stop that cell being added twice.
            var backwardOne = new Vector2Int(
                Mathf.RoundToInt(transform.position.x * 0.25f),
                Mathf.RoundToInt((transform.position.z - extends) * 0.25f)
                );

            
            var rightOne = new Vector2Int(
                Mathf.RoundToInt((transform.position.x + extends) * 0.25f),
                Mathf.RoundToInt(transform.position.z * 0.25f)
                );

            var leftOne = new Vector2Int(
                Mathf.RoundToInt((transform.position.x - extends) * 0.25f),
                Mathf.RoundToInt(transform.position.z * 0.25f)
                );

            //The size of the collider is also irrelevant, since this adds by reference and the wall deco only checks the keys, can modify score if placed to close or something but fine... I think.
            foreach (var c in _colls)
            {
                // Each collider is registered in the centre cell plus up to four neighbours, never
                // diagonals.
                world.AddToWorldCollision(position,c);
                if (forwardOne != position)
                {
                    world.AddToWorldCollision(forwardOne,c);
                }
                
                if (backwardOne != position)
                {
                    world.AddToWorldCollision(backwardOne,c);
                }
                
                if (rightOne != position)
                {
                    world.AddToWorldCollision(rightOne,c);
                }
                
                if (leftOne != position)
                {
                    world.AddToWorldCollision(leftOne,c);
                }
            }
        }
    }
}
