/*
 * One weapon combo's row in the shop list. SetupValues stores the combo, shows its icon with
 * unselected colors, and builds the small augment slot icons. RefreshAugmentSlotSprites rebuilds
 * those icons from scratch, and equip buttons call it after each change. OnClick deselects every
 * sibling group under the same parent, highlights this one, and asks the parent shop to lay out
 * this weapon.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static WeaponComboInterpreter;
using Object = UnityEngine.Object;

public class ProgressShopBeastBlood_WeaponGroup : MonoBehaviour
{

    public Image iconPrimary;
    public Sprite spriteLockedSlot;
    public Sprite emptySlot;
    public GameObject bgSelectedAttachment;
    public GameObject prefabIconAugment;
    public Transform layoutAugmentIcons;
    public WeaponComboDiskRepresentation weaponComboDiskRepresentation;

    public void SetupValues(WeaponComboDiskRepresentation repre)
    {
        weaponComboDiskRepresentation = repre;
        iconPrimary.sprite = repre.uiComboIcon;
        SetColors(false);

        RefreshAugmentSlotSprites();
    }

    public void RefreshAugmentSlotSprites()
    {
        foreach(Transform child in layoutAugmentIcons)
        {
            // Destroy is deferred until the end of the frame, so old icons remain briefly while
            // the new ones are added.
            Destroy(child.gameObject);
        }

        foreach (var slotInfo in weaponComboDiskRepresentation.augmentSlots)
        {
            var img = Instantiate(prefabIconAugment, layoutAugmentIcons).GetComponent<Image>();

            var isUnlocked = slotInfo.IsSlotBought;
            var equippedAugmentID = slotInfo.EquippedAugmentId;
            var equippedProgressRepresentation = GameHandler.INSTANCE.progressHandler.GetProgressById(equippedAugmentID);
            // A locked slot gets the locked sprite. An unlocked slot gets the equipped augment's
            // sprite if the id resolves to a progress entry, and otherwise the empty-slot sprite.
            img.sprite = isUnlocked ? equippedProgressRepresentation != null ? equippedProgressRepresentation.sprite : emptySlot : spriteLockedSlot;
        }
    }

    public void OnClick()
    {
        transform.parent.GetComponentsInChildren<ProgressShopBeastBlood_WeaponGroup>().ToList()
            .ForEach(x => x.SetColors(false));
        SetColors(true);
        GetComponentInParent<ProgressShopBeastBlood>().SetupLayoutForWeapon(weaponComboDiskRepresentation);
    }

    public void SetColors(bool clicked)
    {
        bgSelectedAttachment.SetActive(clicked);
        // Selected rows use an orange tint and unselected rows a pink one.
        GetComponent<Image>().color = clicked
            ? Colors.CreateHex("FFC67A")
            : Colors.CreateHex("F4B7B7");
    }
}
