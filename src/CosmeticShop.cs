/*
 * Defines a MonoBehaviour whose Start and Update hooks do nothing.
 */
using Fusion;
using UnityEngine;

public class CosmeticShop : MonoBehaviour
{
    private void Start()
    {
    }

    private void Update()
    {
    }
}
