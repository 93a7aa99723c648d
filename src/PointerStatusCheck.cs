using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Tracks whether a UI pointer is over this element, so the room editor can tell clicks on its UI from clicks
/// into the world.
/// </summary>
public class PointerStatusCheck : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public bool pointerEntered;

    public void OnPointerEnter(PointerEventData eventData) => pointerEntered = true;

    public void OnPointerExit(PointerEventData eventData) => pointerEntered = false;

    // A pointer that leaves while the element is hidden sends no exit event.
    private void OnDisable() => pointerEntered = false;
}
