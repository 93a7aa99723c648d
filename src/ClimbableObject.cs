/*
 * Gives a climbable object a faint emission glow while a collider tagged PlayerHands is inside its
 * trigger, and restores the original emission color on exit. Start caches the material and its
 * color only when highlightOnHover is set, which is why both trigger handlers check that same flag
 * first.
 */
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class ClimbableObject : MonoBehaviour
{
    public bool highlightOnHover;
    public bool isEmissionObject = false;
    
    Material mat;
    Color originalEmissionColor;

    private void Start()
    {
        if (highlightOnHover)
        {
            mat = GetComponent<MeshRenderer>().material;
            originalEmissionColor = mat.GetColor("_EmissionColor");
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (highlightOnHover && other.CompareTag("PlayerHands"))
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", new Color(0.047f, 0.037f, 0.0f));
        }
    }
    
    private void OnTriggerExit(Collider other)
    {
        if (highlightOnHover && other.CompareTag("PlayerHands"))
        {
            if (!isEmissionObject)
            {
                // Objects that glow by themselves keep emission enabled and only get their
                // original color back.
                mat.DisableKeyword("_EMISSION");
            }

            mat.SetColor("_EmissionColor", originalEmissionColor);
        }
    }
}
