/*
 * Destroys its game object at start unless Util.IsValidWithHash passes for probabilityToStay and a
 * hash of the world position.
 */
using UnityEngine;

public class ChanceToDestroyOnSpawn : MonoBehaviour
{
    [Range(0f,1f)]
    public float probabilityToStay;

    private void Start()
    {
        Execute();
    }

    public void Execute()
    {
        if (!Util.IsValidWithHash(probabilityToStay, Util.GetHashFromPosition(transform.position)))
        {
            // Outside play mode, the object is removed immediately.
            if (!Application.isPlaying)
            {
                DestroyImmediate(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}
