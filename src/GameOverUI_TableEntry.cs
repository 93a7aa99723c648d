/*
 * Builds a game-over table row with a name, an amount and a hover text. On pointer enter and exit
 * it passes the hover text to the parent GameOverUI, unless hover has been turned off.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class GameOverUI_TableEntry : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler
{
    public TextMeshProUGUI txtEntryName;

    public TextMeshProUGUI txtEntryAmount;

    public string hoverInfoText;

    private bool _disabledHover = false;

    public void SetAmount(int amount)
    {
        txtEntryAmount.text = amount.ToString();
    }

    public void SetAmountText(string text)
    {
        txtEntryAmount.text = text;
    }

    public void SetHoverInfo(string text)
    {
        hoverInfoText = text;
    }

    public void DisableHover()
    {
        _disabledHover = true;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!_disabledHover)
        {
            if (string.IsNullOrEmpty(hoverInfoText))
            {
                // An empty or null hover text is replaced with "???" and stored, so later hovers
                // show the same placeholder until SetHoverInfo sets new text.
                hoverInfoText = "???";
            }
            GetComponentInParent<GameOverUI>().ShowHoverInfo(hoverInfoText, transform.position);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (!_disabledHover)
        {
            GetComponentInParent<GameOverUI>().HideHoverInfo();
        }
    }
}
