/*
 * Shows a cosmetic's icon and, on hover, asks the nearest parent UIChangeMPPlayerLook to show its
 * display name at this icon's position.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIChangeMPPlayerLook_IconCosmetic : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Image iconImage;
    private string _displayName;

    public void SetIcon(VoxelCosmeticData voxelData, Color? tint = null)
    {
        // A null cosmetic leaves the name null, so hovering later shows nothing.
        _displayName = voxelData?.displayName;
        // Without a uiIcon the image keeps its previous sprite and colour.
        if (voxelData != null && voxelData.uiIcon != null)
        {
            iconImage.sprite = voxelData.uiIcon;
            // Without a tint the icon is drawn in its own colours.
            iconImage.color = tint ?? Color.white;
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (string.IsNullOrEmpty(_displayName))
            return;
        GetComponentInParent<UIChangeMPPlayerLook>()
            .ShowHoverInformation(_displayName, transform.position);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        GetComponentInParent<UIChangeMPPlayerLook>()
            .HideHoverInformation();
    }
}
