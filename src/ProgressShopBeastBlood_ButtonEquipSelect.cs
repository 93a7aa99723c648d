/*
 * Marked obsolete. It stores the shop, combo, button type and index. On click it opens the shop's
 * augment selection page and empties it. On hover it shows either a localized no-augments message
 * or the name and description of its progress entry.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[Obsolete]
public class ProgressShopBeastBlood_ButtonEquipSelect : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Image icon;
    public TextMeshProUGUI text;
    ProgressHandler.ProgressDiskRepresentation _progressDiskRepresentation;
    ProgressShopBeastBlood _shop;
    WeaponComboInterpreter.WeaponComboDiskRepresentation _weaponComboRepresentation;
    int _index;
    ButtonType _type;

    /// <summary>
    /// Selects which kind of equipment the button stands for. It is stored in Initialize.
    /// </summary>
    public enum ButtonType { Augment, Special, Cosmetic }

    public void Initialize(ProgressShopBeastBlood shop, WeaponComboInterpreter.WeaponComboDiskRepresentation weaponComboRepresentation, ButtonType type, int index)
    {
        _shop = shop;
        _index = index;
        _weaponComboRepresentation = weaponComboRepresentation;
        _type = type;

        // The text label is hidden and the icon reset to white on every initialization.
        text.gameObject.SetActive(false);
        icon.color = Color.white;
    }

    public void OnClick()
    {
        _shop.pageSelectAugment.SetActive(true);
        _shop.CleanGroup(_shop.layoutAugmentSelection);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // An empty string is passed as the fallback for the translation lookup.
        string txt = LocalizationInterpreter.GetTranslation("augmentshop_hover_info_no_augments", "");
        if (_progressDiskRepresentation != null)
        {
            // The entry is labelled "(Equipped)" whenever it is present.
            txt = _progressDiskRepresentation.GetLocalizedName() + "\n<size=60%><color=#99F>(Equipped)</color></size>\n<color=#aaa><size=75%><i>" +
                  _progressDiskRepresentation.GetLocalizedDesc();
        }
        _shop.ShowHoverInfo(transform.position, txt);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _shop.HideHoverInfo();
    }
}
