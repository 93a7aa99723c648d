/*
 * A UI button for one augment slot of a weapon combo in the shop. Setup stores the combo, the slot
 * index and the primary/secondary flag, finds the parent shop, and draws the slot. A locked slot
 * shows its crystal price on a darkened sprite, and an unlocked slot shows the equipped augment's
 * icon. Clicking a locked slot passes the purchase to the shop. Clicking an unlocked slot fills
 * the shop's selection page with equip buttons for the matching blacksmith progress entries, plus
 * a clear entry. Setup must run before RefreshSlot, OnClick or the hover handlers, because they
 * all read the combo.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static WeaponComboInterpreter;

public class ProgressShopBeastBlood_ButtonAugmentSlot : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Image iconAugment;
    public TextMeshProUGUI txtBuyAugment;

    private WeaponComboDiskRepresentation _weaponComboDiskRepresentation;
    private ProgressShopBeastBlood _shop;
    public Sprite spriteLockedSlot;
    public Sprite spriteUnlockedSlot;
    int _slotIndex;
    bool _isPrimary;

    Image _buttonImage;
    Color _buttonImageBaseColor;

    private void Awake()
    {
        _buttonImage = GetComponent<Image>();
        // The original color is cached once, so every locked tint is computed from it and repeated
        // refreshes don't darken the button further.
        _buttonImageBaseColor = _buttonImage.color;
    }

    public void Setup(WeaponComboDiskRepresentation combo, int slotIndex, bool isPrimary)
    {
        _weaponComboDiskRepresentation = combo;
        _shop = GetComponentInParent<ProgressShopBeastBlood>();
        _slotIndex = slotIndex;
        _isPrimary = isPrimary;
        RefreshSlot();
    }

    public void RefreshSlot()
    {
        if (IsSlotUnlocked())
        {
            txtBuyAugment.gameObject.SetActive(false);
            iconAugment.gameObject.SetActive(true);
            _buttonImage.sprite = spriteUnlockedSlot;
            // When no augment is equipped in this slot, the icon object stays active but its Image
            // is disabled, so the slot looks empty.
            var equippedAugment =  _weaponComboDiskRepresentation.GetEquippedAugment(_slotIndex);;
            iconAugment.enabled = equippedAugment != null;
            iconAugment.sprite = equippedAugment != null ? equippedAugment.sprite : null;
            _buttonImage.color = _buttonImageBaseColor;
        }
        else
        {
            txtBuyAugment.gameObject.SetActive(true);
            // The crystal price comes from the slot data and is followed by the text sprite tag
            // used for crystals.
            txtBuyAugment.text = _weaponComboDiskRepresentation.GetAugmentSlotByIndex(_slotIndex).crystalPrice + "<sprite=4>";
            iconAugment.gameObject.SetActive(false);
            _buttonImage.sprite = spriteLockedSlot;
            // Multiplying a Color scales alpha as well, so alpha is forced back to 1. For example,
            // base (1, 0.5, 0.2, 0.8) becomes (0.7, 0.35, 0.14, 0.56) and then ends with alpha 1.
            var col =  _buttonImageBaseColor * 0.7f;
            col.a = 1;

            _buttonImage.color = col;
        }
    }

    public void OnClick()
    {
        //if slot is locked: buy it with crystals
        if (!IsSlotUnlocked())
        {
            _shop.OpenSlotBuyForCrystals(this, _weaponComboDiskRepresentation, _slotIndex);
            return;
        }

        //else open up augment shop
        _shop.pageSelectAugment.SetActive(true);
        _shop.CleanGroup(_shop.layoutAugmentSelection);

        // The progress key is built from the combo id and the slot side. For example, id "sword"
        // on a primary slot gives "blacksmith_sword_primary".
        var augments = GameHandler.INSTANCE.progressHandler
            .GetProgressesByNpc("blacksmith_" 
                                + _weaponComboDiskRepresentation.id 
                                + (_isPrimary 
                                    ? "_primary" 
                                    : "_secondary"));

        foreach (var res in augments)
        {
            var go = Instantiate(_shop.prefabButtonEquipAugment, _shop.layoutAugmentSelection);
            go.GetComponent<ProgressShopBeastBlood_ButtonEquipAugment>().Initialize(this, res, _weaponComboDiskRepresentation, _shop, _slotIndex, _isPrimary);
        }

        //add empty augment pick
        var initialDiskGO = Instantiate(_shop.prefabButtonEquipAugment, _shop.layoutAugmentSelection);
        initialDiskGO.GetComponent<ProgressShopBeastBlood_ButtonEquipAugment>().Initialize(this, null, _weaponComboDiskRepresentation, _shop, _slotIndex, _isPrimary);
        // The clear entry is created last but moved to the front, so it always heads the list.
        initialDiskGO.transform.SetAsFirstSibling();
    }

    bool IsSlotUnlocked()
    {
        return _weaponComboDiskRepresentation.GetAugmentSlotByIndex(_slotIndex).IsSlotBought;
    }

    /// <summary>
    /// This only writes the bought flag. The caller must call RefreshSlot afterwards to redraw the
    /// slot.
    /// </summary>
    public void SetSlotUnlocked(bool val)
    {
        _weaponComboDiskRepresentation.GetAugmentSlotByIndex(_slotIndex).IsSlotBought = val;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _shop.HideHoverInfo();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if(IsSlotUnlocked())
        {
            var repre = _weaponComboDiskRepresentation.GetEquippedAugment(_slotIndex);
            // An unlocked slot with nothing equipped shows "Empty".
            _shop.ShowHoverInfo(transform.position, repre?.GetLocalizedName() ?? "Empty");
        }
        else
        {
            _shop.ShowHoverInfo(transform.position, $"<color=#{Colors.ToHex(Colors.TEXT_CRYSTAL)}>Unlock {_weaponComboDiskRepresentation.GetAugmentSlotByIndex(_slotIndex).crystalPrice}<sprite=4>");
        }
    }
}
