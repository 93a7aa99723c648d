/*
 * Shows one player stat on the overlay: the value text, plus a stat name and icon taken from the
 * current weapon combo. While the pointer hovers, it also shows a panel with a localized hint and
 * a breakdown of what makes up the stat. The UpdateStatUi overloads all end in the string/bool
 * version, and the PlayerStat overloads also rebuild the breakdown. Start captures the hover
 * panel's local pose, and OnPointerEnter restores it each time the panel opens. The full breakdown
 * appears only once the "introspecd" progress is bought; without it, only the "defaultValue"
 * entries are listed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Changes Text to specified value
/// </summary>
public partial class OverlayStat : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Settings")]
    public STAT_TYPE statType;
    public RectTransform hoverInfos;
    public RectTransform hoverInfosDetailInfo;

    public string hoverTextId;
    public TextMeshProUGUI txtValue;
    public TextMeshProUGUI txtStatName;
    /// <summary>
    /// Set in Start from the Image on this GameObject, and used by UpdateStatUi for the damage-stat
    /// icons.
    /// </summary>
    private Image _statIcon; // grabbed from component of the gameobject

    /// <summary>
    /// Set by pointer enter and exit; the breakdown is rebuilt only while this is true.
    /// </summary>
    private bool _isPointerEntered;
    private Vector3 _initialHoverInfoPosition;

    void Start()
    {
        // Grab the icon from imageComponent
        _statIcon = GetComponent<Image>();
        // Without a hover panel, the stored position and rotation stay at their defaults.
        if (hoverInfos != null)
        {
            // Initial values of hoverInfos uiElement
            Transform hoverInfoTransform = hoverInfos.transform;
            _initialHoverInfoPosition = hoverInfoTransform.localPosition;
            _initialHoverInfoRotation = hoverInfoTransform.localRotation;
        }
    }

    /// <summary>
    /// The panel's local rotation from Start, reapplied each time the panel opens.
    /// </summary>
    private Quaternion _initialHoverInfoRotation;
    public void OnPointerEnter(PointerEventData eventData)
    {
        _isPointerEntered = true;

        GameHandler.INSTANCE.DoHapticPulseWithMainUIHand();

        hoverInfos.gameObject.SetActive(true);

        Transform hoverInfoTransform = hoverInfos.transform;

        hoverInfoTransform.position = Vector3.zero;
        hoverInfoTransform.rotation = Quaternion.identity;
        hoverInfoTransform.localRotation = _initialHoverInfoRotation;
        // If Singleplayer, wn't do complicated horizon calculations
        if(GameHandler.INSTANCE.TotalConnectedPlayers == 1){
            hoverInfoTransform.localPosition = _initialHoverInfoPosition;
            hoverInfoTransform.position = new Vector3(hoverInfoTransform.position.x, transform.position.y, hoverInfoTransform.position.z);
        } else {
            // Just use normal postion
            hoverInfoTransform.localPosition = _initialHoverInfoPosition;
        }
        AudioManager.INSTANCE.PlaySoundLocal("ui_button_hover", GameHandler.INSTANCE.playerHeadset.position , 1, 1);
        // Load text into the text component of the gameobject, wich is calld "hoverInfoText"
        string text = LocalizationInterpreter.GetTranslation(hoverTextId);
        hoverInfos.GetComponentInChildren<TextMeshProUGUI>().text = text;

        // This runs after _isPointerEntered is set, so a breakdown update made during this refresh
        // is not skipped.
        GameHandler.INSTANCE.inventory.RefreshDetailInfos();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isPointerEntered = false;
        // Hide Hovermechanics
        if (hoverInfos != null)
        {
            hoverInfos.gameObject.SetActive(false);
        }
    
    }

    /// <summary>
    /// True when the values differ by less than 0.01. It is used to decide whether a number is
    /// whole: for 3.004, 3.004 % 1 = 0.004 passes and prints as "3".
    /// </summary>
    private static bool CustomApproximately(float f, float compare)
    {
        return Mathf.Abs(f - compare) < 0.01f;
    }

    // Introspecd
    private void UpdateIntrospecdVisuals(PlayerLiving.PlayerStat playerStat, List<(string, float)> pickupModifiersAsList)
    {
        // When not hovered, the old entries are left as they are.
        if (!_isPointerEntered)
        {
            return;
        }

        bool boughtUpgrade = GameHandler.INSTANCE.progressHandler.GetProgressById("introspecd").IsBought();

        // Without the upgrade, only the "defaultValue" key passes, for addends and multipliers
        // alike.
        bool MayProcessPlayerStat(string stat)
        {
            return boughtUpgrade || stat.Equals("defaultValue");
        }

        // Every call destroys the previous entries and rebuilds the whole list.
        foreach(Transform child in hoverInfosDetailInfo)
        {
            Destroy(child.gameObject);
        }

        // addend (+x)
        foreach(KeyValuePair<string, List<float>> pair in playerStat.statAddends)
        {
            // Keys that are not allowed, or that have no values, are skipped.
            if (!(MayProcessPlayerStat(pair.Key) && pair.Value.Count != 0))
            {
                continue;
            }

            // Each key shows the sum of its values. For example, 0.25 and 0.25 give 0.5, which is
            // shown as "50%" on a percentage stat that also displays the sign.
            float value = pair.Value.Sum();

            if (value != 0)
            {
                GameObject statEntry = Instantiate(GameHandler.INSTANCE.inventory.hoverInfoStatsEntry, hoverInfosDetailInfo.transform);
                if (playerStat.IsPercentageStat)
                {
                    // IsPercentageStat scales a fraction to percent, while ShouldDisplayPercentage
                    // only appends the sign; the two flags act independently.
                    value *= 100;
                }

                string o = value.ToString(CultureInfo.InvariantCulture);
                if (playerStat.ShouldDisplayPercentage)
                {
                    o += "%";
                }

                statEntry.GetComponent<StatScreen_HoverDetailInfos>().SetValues(pair.Key, o);
            }
        }

        // multiplier (x)
        for (int i = 0; i < playerStat.statMultipliers.Count; i++)
        {
            // Walking by position, instead of foreach, lets the loop multiply in every group that
            // comes before position i.
            KeyValuePair<string, List<float>> pair = playerStat.statMultipliers.ElementAt(i);
            if (pair.Value.Count == 0 || !MayProcessPlayerStat(pair.Key))
            {
                continue;
            }

            float previousMultipliers = 1;
            // previousMultipliers is the product of all groups before i, including groups skipped
            // above; an empty group counts as 1. With groups [2] and [1.5], i = 1 gives 2.
            if(i > 0){
                // Multiply all elements between 0 and previous one
                previousMultipliers = playerStat.statMultipliers.Take(i).Select(x => x.Value.Aggregate(1f, (a, b) => a * b)).Aggregate(1f, (p, q) => p * q);
            }

            // All addends count here, allowed or not, scaled by the earlier groups. With addends
            // 10, an earlier product of 2 and a current 1.5, the change is 20 × 1.5 − 20 = 10,
            // shown as "x1.50 (10)".
            float totalAddends = playerStat.statAddends.Sum(x => x.Value.Sum()) * previousMultipliers;
            // Aggregate without a seed only sees non-empty lists, because empty ones were skipped
            // above.
            float currentMultiplier = pair.Value.Aggregate((a, b) => a * b);

            float beforeAfterDifference = totalAddends * currentMultiplier - totalAddends;
            if (beforeAfterDifference == 0)
            {
                continue;
            }

            GameObject statEntry = Instantiate(GameHandler.INSTANCE.inventory.hoverInfoStatsEntry, hoverInfosDetailInfo.transform);
            if (playerStat.IsPercentageStat)
            {
                beforeAfterDifference *= 100;
            }

            // Whole differences print without decimals and others with one, so 12.5 prints as
            // "12.5". Percentage stats are multiplied by 100 first.
            string sb = CustomApproximately(beforeAfterDifference % 1, 0) ? beforeAfterDifference.ToString("0") : beforeAfterDifference.ToString("0.0");
            if (playerStat.ShouldDisplayPercentage)
            {
                sb += "%";
            }

            statEntry.GetComponent<StatScreen_HoverDetailInfos>().SetValues(pair.Key, $"x{currentMultiplier:0.00} ({sb})");
        }

        // Pickup modifiers are listed only when the upgrade is bought.
        if (!boughtUpgrade)
        {
            return;
        }

        // pickup modifiers
        if(pickupModifiersAsList == null || !(playerStat == GameHandler.INSTANCE.playerLiving.PrimaryDamage || playerStat == GameHandler.INSTANCE.playerLiving.SecondaryDamage || playerStat == GameHandler.INSTANCE.playerLiving.Mortality)){ return; }
        // Only primary damage, secondary damage and mortality reach this loop. Each non-zero
        // modifier gets its own entry, labelled with the modifier's name.
        foreach (var modifier in pickupModifiersAsList)
        {
            bool isMortality = playerStat == GameHandler.INSTANCE.playerLiving.Mortality;

            if (modifier.Item2 != 0)
            {
                float pickupValue = modifier.Item2;

                GameObject statEntry = Instantiate(GameHandler.INSTANCE.inventory.hoverInfoStatsEntry, hoverInfosDetailInfo.transform);
                if (playerStat.IsPercentageStat)
                {
                    pickupValue *= 100;
                }

                // Up to two decimals here: 0.125 on a percentage stat becomes 12.5, which prints
                // as "12.50".
                string sb = CustomApproximately(pickupValue % 1, 0) ? pickupValue.ToString("0") : pickupValue.ToString("0.00");
                if (playerStat.ShouldDisplayPercentage)
                {
                    sb += "%";
                }

                statEntry.GetComponent<StatScreen_HoverDetailInfos>().SetValues(modifier.Item1, sb);
            }
        }
    }

    /// <summary>
    /// Integer values are formatted with the invariant culture and then passed to the string
    /// overload.
    /// </summary>
    public void UpdateStatUi(int value, PlayerLiving.PlayerStat playerStat, ref Inventory.InventoryWeaponInfo networkedWeaponInfo, List<(string, float)> pickupModifiersAsList = null)
    {
        UpdateStatUi(value.ToString(CultureInfo.InvariantCulture), playerStat, ref networkedWeaponInfo, pickupModifiersAsList);
    }

    /// <summary>
    /// The value, name and icon are updated first, then the breakdown, which is skipped unless
    /// hovered.
    /// </summary>
    public void UpdateStatUi(string text, PlayerLiving.PlayerStat playerStat, ref Inventory.InventoryWeaponInfo networkedWeaponInfo, List<(string, float)> pickupModifiersAsList = null)
    {
        UpdateStatUi(text, playerStat.ShouldDisplayPercentage, ref networkedWeaponInfo);

        UpdateIntrospecdVisuals(playerStat, pickupModifiersAsList);
    }

    public void UpdateStatUi(int value, bool percentage, ref Inventory.InventoryWeaponInfo networkedWeaponInfo)
    {
        UpdateStatUi(value.ToString(CultureInfo.InvariantCulture), percentage, ref networkedWeaponInfo);
    }

    /// <summary>
    /// Appends "%" when asked and writes the value. If the current weapon combo id is not found,
    /// the name and icon keep their last values.
    /// </summary>
    public void UpdateStatUi(string text, bool percentage, ref Inventory.InventoryWeaponInfo networkedWeaponInfo)
    {
        if (percentage)
        {
            text += "%";
        }

        // Damage bouns
        txtValue.text = text;

        // Icon shows current weapon combo
        if (!GameHandler.INSTANCE.weaponComboInterpreter.TryGetWeaponComboById(networkedWeaponInfo.currentWeaponComboId.Value, out var weaponComboElement))
        {
            return;
        }
        // Damage stats set both the icon and the name, and crit stats set only the name. Names are
        // looked up as the combo id followed by a suffix such as "_primary_crit_stat_name". Any
        // other statType leaves both unchanged.
        switch (statType)
        {
            case STAT_TYPE.PRIMARY_DMG:
                _statIcon.sprite = weaponComboElement.uiStatIconPrimary;
                txtStatName.text = LocalizationInterpreter.GetTranslation(weaponComboElement.id + "_primary_damage_stat_name");
                break;
            case STAT_TYPE.SECONDARY_DMG:
                _statIcon.sprite = weaponComboElement.uiStatIconSecondary;
                txtStatName.text = LocalizationInterpreter.GetTranslation(weaponComboElement.id + "_secondary_damage_stat_name");
                break;
            case STAT_TYPE.PRIMARY_CRIT:
                txtStatName.text = LocalizationInterpreter.GetTranslation(weaponComboElement.id + "_primary_crit_stat_name");
                break;
            case STAT_TYPE.SECONDARY_CRIT:
                txtStatName.text = LocalizationInterpreter.GetTranslation(weaponComboElement.id + "_secondary_crit_stat_name");
                break;
        }
    }
}
