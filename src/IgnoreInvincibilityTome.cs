/*
 * Empty marker component; InvincibiltySphere skips any enemy that carries it.
 */
using UnityEngine;

public class IgnoreInvincibilityTome : MonoBehaviour
{
}
