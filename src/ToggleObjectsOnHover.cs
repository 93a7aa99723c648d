/*
 * Shows the listed objects while the pointer is over this element, or hides them when
 * enableOnHover is false. SetAllowedToDisplay(false) hides them at once and blocks pointer enter,
 * but pointer exit still toggles them.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ToggleObjectsOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    [Header("References")]
    public GameObject[] relevantObjects;

    [Header("Settings")]
    public bool enableOnHover = true;

    private bool _allowedToDisplay = true;

    public void OnPointerEnter(PointerEventData a) {
        if (!_allowedToDisplay) { return; }
        ToggleObjects(enableOnHover);
    }

    public void OnPointerExit(PointerEventData a) {
        ToggleObjects(!enableOnHover);
    }

    public void SetAllowedToDisplay(bool allowed) {
        _allowedToDisplay = allowed;

        if (allowed) {
            return;
        }

        ToggleObjects(false);
    }

    void ToggleObjects(bool active) {
        foreach (GameObject g in relevantObjects) {
            g.SetActive(active);
        }
    }
}
