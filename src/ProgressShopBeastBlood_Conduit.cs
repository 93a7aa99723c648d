/*
 * An empty MonoBehaviour; attached as a component, it adds no behavior.
 */
using UnityEngine;

public class ProgressShopBeastBlood_Conduit : MonoBehaviour
{
}
