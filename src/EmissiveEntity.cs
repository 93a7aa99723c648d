/*
 * At start, sets emissionColor as the emission on this renderer's material.
 */
using UnityEngine;

public class EmissiveEntity : MonoBehaviour
{
    public Color emissionColor;

    void Start ()
    {
        GetComponent<Renderer>().material.SetColor("_EmissionColor", emissionColor);
    }
}
