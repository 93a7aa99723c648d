/*
 * A part can be hit only when its watched armor is absent or below zero health.
 */
using UnityEngine;

public class ArmoredPart : MonoBehaviour
{
    [Header("Configuration")]
    public ArmorPiece armorPieceToWatch;

    public bool CanHitPart()
    {
        if (armorPieceToWatch == null || armorPieceToWatch.Health < 0)
        {
            return true;
        }

        return false;
    }
}
