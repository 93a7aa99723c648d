/*
 * Sets up one weapon-combo button in the beast-blood shop from the combo's unlock state: its
 * label, colors, icon and whether it can be pressed.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;

public class BestBloodShop_ButtonSelectWeapon : MonoBehaviour
{
    public TextMeshProUGUI weaponComboName;
    public Image weaponComboImage;

    private WeaponComboInterpreter.WeaponComboDiskRepresentation _combo;
    private ProgressShopBeastBlood _beastBloodShop;

    public void ApplyWeaponInfos(WeaponComboInterpreter.WeaponComboDiskRepresentation combo, ProgressShopBeastBlood beastBloodShop) 
    {
        _beastBloodShop = beastBloodShop;
        _combo = combo;

        // Unlock state comes from running the combo's "isUnlocked" entry. A locked combo gets the
        // "locked" label in dark red, a black second-child image and a non-interactable button.
        var isUnlocked = (_combo.Execute("isUnlocked").Boolean);
        weaponComboName.text = isUnlocked ? LocalizationInterpreter.GetTranslation("beast_blood_shop_augment_weapon", "") : LocalizationInterpreter.GetTranslation("locked", "");
        weaponComboName.color = isUnlocked ? weaponComboName.color : new Color(0.7f, 0.2f, 0.2f);

        weaponComboImage.sprite = combo.uiComboIcon;

        var button = GetComponent<Button>();
        button.interactable = isUnlocked;
        // Expects the button's child at index 1 to carry an Image.
        button.transform.GetChild(1).GetComponent<Image>().color =  isUnlocked ? Color.white : Color.black;
    }

    public void OnButtonPress() 
    {
    }
}
