/*
 * Chooses what a player tag targets: the local player or the LivCamera.
 */
using UnityEngine;

public enum PlayerTagTarget
{
    LocalPlayer,
    LivCamera,
}
