/*
 * Drives one voxel cosmetic button through three states: locked by an achievement, buyable but not
 * owned, or usable. Each state sets the button's interactability, icon tint, background and hover
 * text. Ownership comes from an ES3 key. The lock comes from the first achievement on disk that
 * unlocks this cosmetic. A press opens the buy dialog for an unowned buyable item and equips the
 * cosmetic otherwise.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class UIChangeMPPlayerLook_VoxelCosmeticButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [NonSerialized]
    public VoxelCosmeticData cosmeticData;
    public Image iconImage;
    public Image backgroundImage;
    [NonSerialized]
    public Button button;
    private UIChangeMPPlayerLook _changeLookUI;

    /// <summary>
    /// Background colours for the locked, buyable and default states set in RefreshState.
    /// </summary>
    private static readonly Color _lockedBgColor   = new Color(0.3f, 0.27f, 0.23f);
    private static readonly Color _buyableBgColor  = Colors.CreateHex("6B6634");
    private static readonly Color _defaultBgColor  = Colors.CreateHex("746B5B");

    void Awake()
    {
        button = GetComponent<Button>();
        _changeLookUI = GetComponentInParent<UIChangeMPPlayerLook>();
    }

    void OnEnable()
    {
        // Reads the Button again here as well, because OnEnable can run before code outside this
        // component assigns cosmeticData and calls RefreshState.
        button = GetComponent<Button>();
        RefreshState();
    }

    public void RefreshState()
    {
        if (cosmeticData == null) return;
        if (button == null)
            button = GetComponent<Button>();

        // An achievement lock takes priority, so a buyable item still shows as locked until its
        // achievement is completed.
        if (IsLockedByAchievement())
        {
            button.interactable = false;
            iconImage.color = Color.black;
            SetBackground(_lockedBgColor);
        }
        else if (cosmeticData.isBuyable && !IsPurchased())
        {
            button.interactable = true;
            // Grey tint marks an item that can be bought but is not yet owned.
            iconImage.color = new Color(0.4f, 0.4f, 0.4f);
            SetBackground(_buyableBgColor);
        }
        else
        {
            button.interactable = true;
            iconImage.color = Color.white;
            SetBackground(_defaultBgColor);
        }
    }

    private void SetBackground(Color color)
    {
        if (backgroundImage != null)
            backgroundImage.color = color;
    }

    public void OnButtonPressed()
    {
        if (cosmeticData == null) return;

        // A press is handled the same way whether or not RefreshState has run.
        if (cosmeticData.isBuyable && !IsPurchased())
        {
            _changeLookUI.ShowBuyCosmeticDialog(cosmeticData);
        }
        else
        {
            ADVRLogger.Log("Equipping Voxel Cosmetic "+cosmeticData.id);
            _changeLookUI.EquipVoxelCosmetic(cosmeticData);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Default text is the display name; lock and price messages replace it, using TextMeshPro
        // rich text tags.
        string text = cosmeticData != null ? cosmeticData.displayName : "Unknown";
        if (cosmeticData != null && IsLockedByAchievement())
        {
            var ach = GetLockingAchievement();
            text = ach != null
                ? $"<color=#F66>Locked behind\n{ach.GetLocalizedName()}</color>"
                : "<color=#F66>Locked</color>";
        }
        else if (cosmeticData != null && cosmeticData.isBuyable && !IsPurchased())
            text = $"<color=#{Colors.ToHex(Colors.TEXT_COINS)}>Buy {cosmeticData.price} <sprite=2></color>";
        _changeLookUI.ShowHoverInformation(text, transform.position);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _changeLookUI.HideHoverInformation();
    }

    public bool IsPurchased()
    {
        // Null, default and non-buyable cosmetics count as owned, so only buyable items need a
        // saved purchase key.
        if (cosmeticData == null || cosmeticData.isDefault || !cosmeticData.isBuyable)
            return true;
        // For example, id 12 checks the key "cosmetic_purchased_12" in the ES3 settings.
        return ES3.KeyExists("cosmetic_purchased_" + cosmeticData.id, GameHandler.INSTANCE.e3Settings);
    }

    private bool IsLockedByAchievement()
    {
        var locking = GetLockingAchievement();
        // No linked achievement means no lock.
        return locking != null && !locking.IsCompleted();
    }

    private AchievementInterpreter.AchievementDiskRepresentation GetLockingAchievement()
    {
        var achievements = GameHandler.INSTANCE.achievementInterpreter.achievementsOnDisk;
        if (achievements == null || cosmeticData == null) return null;
        // Matches on the "cosmetic:" prefix plus the id; only the first matching achievement is
        // used.
        return achievements
            .FirstOrDefault(x => x.unlocksItem == "cosmetic:" + cosmeticData.id);
    }
}
