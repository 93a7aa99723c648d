using UnityEngine;

/// <summary>
/// Put on a collider of a creature: weapon hits on that collider are multiplied by this value
/// (weak spots above 1, armoured parts below).
/// </summary>
public class DamageMultiplier : MonoBehaviour
{
    public float multiplier = 1f;
}
