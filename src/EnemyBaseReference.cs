/*
 * Stores an EnemyBase reference on this GameObject for other components.
 */
using UnityEngine;

public class EnemyBaseReference : MonoBehaviour
{
    public EnemyBase enemy;
}
