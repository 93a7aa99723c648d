/*
 * Hover target for one player lock icon: entering shows the text stored by Init through the owning
 * item's insight shop at half scale, and leaving hides the panel and restores full scale so the
 * item's own hover is not shrunk.
 */
using UnityEngine;

public class ProgressItemUI_LockedIcon : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
{
    string _hoverInfoText;
    ProgressItemUI _progressItemUI;
    public void Init(string hoverInfoText, ProgressItemUI progressItemUI)
    {
        _hoverInfoText = hoverInfoText;

        _progressItemUI = progressItemUI;
    }

    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
    {
        _progressItemUI.insightShop.ShowHoverInfo(transform.position, _hoverInfoText);
        _progressItemUI.insightShop.hoverInformation.transform.localScale = Vector3.one * 0.5f;
    }

    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
    {
        _progressItemUI.insightShop.hoverInformation.gameObject.SetActive(false);
        _progressItemUI.insightShop.hoverInformation.transform.localScale = Vector3.one * 1f;
    }
}
