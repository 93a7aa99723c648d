/*
 * One entry on the augment selection page, created and initialized by a slot button. A null entry
 * acts as the clear option. A bought entry shows its full icon and is disabled if the augment is
 * already equipped in any slot of this combo. An unbought entry shows its price with a currency
 * sprite: dimmed if the player can afford it, black if not. Clicking a null or bought entry equips
 * it, refreshes the slot and the weapon group icons, and closes the page. Clicking an unbought
 * entry opens the detail page, whose buy button is rewired to BuyAugment.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static WeaponComboInterpreter;
using Debug = UnityEngine.Debug;

public class ProgressShopBeastBlood_ButtonEquipAugment : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [System.NonSerialized]
    public ProgressHandler.ProgressDiskRepresentation _progressDiskRepresentation;
    public Image icon;

    private Button _button;
    int _slotIndex;
    WeaponComboDiskRepresentation _weaponComboRepresentation;
    public GameHandler GI => GameHandler.INSTANCE;

    private ProgressShopBeastBlood_ButtonAugmentSlot _slotButton;
    private ProgressShopBeastBlood _shop;
    TextMeshProUGUI _txtPrice;
    private bool _isPrimary;

    public void Initialize(
        ProgressShopBeastBlood_ButtonAugmentSlot slotButton, 
        ProgressHandler.ProgressDiskRepresentation repre, 
        WeaponComboDiskRepresentation weaponComboRepresentation,
        ProgressShopBeastBlood shop,
        int slotIndex,
        bool isPrimary)
    {
        _slotButton = slotButton;
        _button = GetComponent<Button>();
        var img = _button.GetComponent<Image>();
        _progressDiskRepresentation = repre;
        _slotIndex = slotIndex;
        _weaponComboRepresentation = weaponComboRepresentation;
        _shop = shop;
        // Inactive children are included so the price text is found even while it is hidden.
        _txtPrice = GetComponentInChildren<TextMeshProUGUI>(true);

        // Enabled by default; only the equipped-already case below disables it.
        _button.interactable = true;
        _isPrimary = isPrimary;

        if (repre == null)
        {
            icon.sprite = null;
            icon.enabled = false;
            _txtPrice.gameObject.SetActive(false);
            return;
        }

        icon.sprite = repre.sprite;
            
        if (repre.IsBought())
        {
            icon.color = Colors.WHITE;
            _txtPrice.gameObject.SetActive(false);
            // The check covers every slot of the combo, not just this one, so an augment equipped
            // elsewhere on the same weapon cannot be picked again.
            if (IsEquipped())
            {
                _button.interactable = false;
            }
        }
        else
        {
            _txtPrice.gameObject.SetActive(true);
            _txtPrice.text = repre.price.ToString();
            switch (repre.currency)
            {
                case "beastblood":
                    // The sprite tag is left open here. One of the branches below closes it with
                    // ">", or with " color=#…>" to tint the currency sprite.
                    _txtPrice.text += "<sprite=1";
                    _txtPrice.color = Colors.TEXT_BEAST_BLOOD;
                    break;
                
                case "gold":
                    _txtPrice.text += "<sprite=2";
                    _txtPrice.color = Colors.TEXT_COINS;
                    break;
            }
            if (CanBuy())
            {
                img.color = Colors.CreateHex("2F1F19");
                icon.color = Colors.Create(0.3f, 0.3f, 0.3f);
                _txtPrice.text += ">";
            }
            else
            {
                img.color = Colors.BLACK;
                icon.color = Colors.BLACK;
                // This halves all four channels, alpha included, so alpha is restored to 1 on the
                // next line.
                _txtPrice.color *= 0.5f;
                _txtPrice.color = _txtPrice.color.NewA(1f);
                // For an unaffordable gold price of 50, the text becomes "50<sprite=2
                // color=#RRGGBBAA>", where the hex is the halved price color.
                _txtPrice.text += $" color=#{Colors.ToHex(_txtPrice.color)}>";
            }
        }
    }

    bool IsEquipped()
    {
        // Requires a non-null entry. Initialize only calls this after handling the null case.
        return
            _weaponComboRepresentation.augmentSlots.Any(x => x.EquippedAugmentId == _progressDiskRepresentation.id);
    }

    bool CanBuy()
    {
        // A locked entry is never buyable, whatever the player's funds.
        if (!_progressDiskRepresentation.IsUnlocked())
        {
            return false;
        }

        switch (_progressDiskRepresentation.currency)
        {
            case "beastblood":
                return GameHandler.INSTANCE.playerLiving.BeastBlood >= _progressDiskRepresentation.price;

            case "gold":
                return GameHandler.INSTANCE.playerLiving.GrandLibraryCoins >= _progressDiskRepresentation.price;
        }

        // Any currency string other than "beastblood" or "gold" counts as unaffordable.
        return false;
    }

    public void OnClick()
    {
        if (_progressDiskRepresentation == null || _progressDiskRepresentation.IsBought())
        {
            // For the clear entry, the null-conditional passes a null id to EquipAugment.
            _weaponComboRepresentation.EquipAugment(_slotIndex, _progressDiskRepresentation?.id);
            _slotButton.RefreshSlot();
            
            //Update lower section weapon icon augment icons
            var groups = _shop.GetComponentsInChildren<ProgressShopBeastBlood_WeaponGroup>();
            // The group is matched by reference to the same combo object. If no group is found,
            // the icon refresh is skipped.
            var group = groups.FirstOrDefault(x => x.weaponComboDiskRepresentation == _weaponComboRepresentation);
            group?.RefreshAugmentSlotSprites();
            
            _shop.HideHoverInfo();
            _shop.pageSelectAugment.gameObject.SetActive(false);
        }
        else
        {
            UpdateShopToItem(_progressDiskRepresentation);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        string txt = "";
        if (_progressDiskRepresentation != null)
        {
            if(_progressDiskRepresentation.IsBought())
            {
                if (IsEquipped())
                {
                    txt += "<size=70%><color=lightblue>(Equipped)</color><size=100%>\n";
                }
                txt += _progressDiskRepresentation.GetLocalizedName() + "\n<color=#aaa><size=75%><i>" +
                       _progressDiskRepresentation.GetLocalizedDesc();
            }
            else
            {
                txt = "<color=#aaa>" + _progressDiskRepresentation.GetLocalizedName() + "\n<color=#666><size=75%><i>" +
                      _progressDiskRepresentation.GetLocalizedDesc();
            }
        }
        else
        {
            txt = "Clear";
        }
        _shop.ShowHoverInfo(transform.position, txt);
    }

    public void BuyAugment()
    {
        AudioManager.INSTANCE.PlaySoundLocal("upgrade_unlock", transform.position);

        _progressDiskRepresentation.OnBuy();
        // The modding event fires before the currency is deducted.
        GI.InvokeModdingEvent(GI.e_onProgressBought, _progressDiskRepresentation.npcId, _progressDiskRepresentation);
        _shop.detailPage.SetActive(false);

        // Any currency other than "gold" is deducted from BeastBlood.
        if (_progressDiskRepresentation.currency == "gold")
        {
            GameHandler.INSTANCE.playerLiving.GrandLibraryCoins -= _progressDiskRepresentation.price;
        }
        else
        {
            GameHandler.INSTANCE.playerLiving.BeastBlood -= _progressDiskRepresentation.price;
        }


        _shop.UpdateCurrencyAmounts();

        // Re-running the slot's click rebuilds the selection list, so this entry now appears
        // bought. The slot is unlocked, so that click takes the list path and not the crystal
        // purchase.
        _slotButton.OnClick();
    }

    public void UpdateShopToItem(ProgressHandler.ProgressDiskRepresentation progressRepresentation)
    {
        _shop.detailPage.SetActive(true);
        _shop.txtName.text = progressRepresentation.GetLocalizedName();
        _shop.txtDesc.text = progressRepresentation.GetLocalizedDesc();
        _shop.imgItemSprite.sprite = progressRepresentation.sprite;

        bool isBought = progressRepresentation.IsBought();
        _shop.buyButton.gameObject.SetActive(!isBought);

        bool canBuy = CanBuy();
        _shop.buyButton.interactable = canBuy;
        string amt = progressRepresentation.price.ToString();
        switch (progressRepresentation.currency)
        {
            case "beastblood":
                amt += "<sprite=1>";
                break;
            case "gold":
                amt += "<sprite=2>";
                break;
        }

        // For a beast blood price of 30, an affordable item reads "Buy for 30<sprite=1>".
        _shop.buyButtonText.text = canBuy
            ? "Buy for " + amt
            : "Can't afford! (" + amt + ")";

        _shop.buyButtonText.color = canBuy
            ? Color.white
            : new Color(0.2f, 0, 0);

        // The shop's single buy button is shared by all entries, so old listeners are removed.
        // Otherwise one click would also buy items viewed earlier.
        _shop.buyButton.onClick.RemoveAllListeners();
        _shop.buyButton.onClick.AddListener(BuyAugment);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _shop.HideHoverInfo();
    }
}
