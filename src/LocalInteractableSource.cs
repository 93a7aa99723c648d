/*
 * Marks an attached object with the item that currently holds it.
 */
using UnityEngine;

public class LocalInteractableSource : MonoBehaviour
{
    public LocalInteractableItem Source { get; set; }
}
