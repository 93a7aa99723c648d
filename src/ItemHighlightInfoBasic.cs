/*
 * Fills an item highlight panel with the item's localized name and description, turns on the
 * badges that apply, and rebuilds the layout so sizes match the new content.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ItemHighlightInfoBasic : MonoBehaviour
{
    [Header("Configuration")]
    public TextMeshProUGUI itemName;

    public TextMeshProUGUI itemDesc;

    public GameObject activeItemInfo;

    public GameObject vanishItemInfo;

    public GameObject sharedItemInfo;

    public GameObject curseItemInfo;

    public GameObject loreItemInfo;

    public GameObject iconNotFoundYet;

    public void UpdateBasicInfos(ItemBase itemBase, ItemHightlightInfo highlightInfo)
    {
        itemName.text = itemBase.GetLocalizedName();
        itemDesc.text = itemBase.GetLocalizedDesc();
        // Every badge is switched off first, so none stays on from the item shown before.
        activeItemInfo.SetActive(false);
        vanishItemInfo.SetActive(false);
        sharedItemInfo.SetActive(false);
        curseItemInfo.SetActive(false);
        loreItemInfo.SetActive(false);
        if (itemBase is ItemUpgrade itemUpgrade)
        {
            if (itemUpgrade.rolledItem == null)
            {
                // An upgrade with no rolled item returns here, leaving all badges off and skipping
                // the not-found icon update and the layout rebuild.
                return;
            }
            GameObject obj = activeItemInfo;
            ItemInterpreter.PickupDiskRepresentation rolledItem = itemUpgrade.rolledItem;
            obj.SetActive(rolledItem != null && rolledItem.isActivateItem);
            // Vanish and shared badges are shown only in multiplayer.
            if (GameHandler.INSTANCE.IsMultiPlayer())
            {
                vanishItemInfo.SetActive(itemUpgrade.rolledItem.isVanishItem);
                sharedItemInfo.SetActive(itemUpgrade.rolledItem.isSharedItem);
            }
            curseItemInfo.SetActive(itemUpgrade.rolledItem.IsArenaCurse);
            iconNotFoundYet.SetActive(!itemUpgrade.rolledItem.HasFoundItem());
        }
        else
        {
            // Items other than upgrades never show the not-found icon.
            iconNotFoundYet.SetActive(false);
        }
        if (itemBase is JournalPageItem)
        {
            loreItemInfo.SetActive(true);
        }
        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
    }
}
