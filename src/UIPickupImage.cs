using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Relic icon in the inventory: shows how many the player (or, for shared relics, the group)
/// holds and the relic's name and description in the shared hover panel.
/// </summary>
public class UIPickupImage : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [System.NonSerialized] public ItemInterpreter.PickupDiskRepresentation correspondingUpgrade;
    [System.NonSerialized] public RectTransform hoverInfos;
    public TextMeshProUGUI txtAmount;

    /// <summary>A single relic shows no number.</summary>
    public void SetAmount(int amount)
    {
        if (!txtAmount) txtAmount = GetComponentInChildren<TextMeshProUGUI>(true);
        if (!txtAmount) return;
        txtAmount.gameObject.SetActive(amount > 1);
        txtAmount.text = amount.ToString();
    }

    public void UpdateNumbers(PlayerRef player)
    {
        SetAmount(GameHandler.INSTANCE.itemInterpreter.GetUpgradeAmountFromPlayer(player, correspondingUpgrade));
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!hoverInfos || correspondingUpgrade == null) return;
        hoverInfos.gameObject.SetActive(true);
        hoverInfos.position = transform.position;
        var text = hoverInfos.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text) text.text = "<b>" + correspondingUpgrade.GetLocalizedName() + "</b>\n" + correspondingUpgrade.GetLocalizedDesc();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (hoverInfos) hoverInfos.gameObject.SetActive(false);
    }
}
