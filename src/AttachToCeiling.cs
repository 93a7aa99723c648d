using UnityEngine;

public class AttachToCeiling : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // Only Static and Ground layers count, up to 25 units above.
        if (Physics.Raycast(new Ray(transform.position, Vector3.up), out RaycastHit hit, 25f, LayerMask.GetMask("Static", "Ground")))
        {
            // With no hit the object keeps its placed position.
            transform.position = hit.point;
        }
    }
}
