/*
 * An empty MonoBehaviour with no members; attached to an object, it adds no behavior.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ProgressShopBeastBlood_WeaponVisual : MonoBehaviour
{
}
