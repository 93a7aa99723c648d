/*
 * Fills one achievement row with the achievement's localized name and, when the achievement
 * unlocks something, that cosmetic's or pickup's icon. On hover it moves the owning
 * AchievementUI's shared hover panel onto this row and plays haptic and sound feedback.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[System.Obsolete]
public class AchievmentEntry : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public AchievementInterpreter.AchievementDiskRepresentation repre;
    public TextMeshProUGUI text;
    public Image bg;
    public Image checkmark;
    public Image unlocksItemImg;

    public Sprite locked;
    public Sprite unlocked;
    
    private AchievementUI _achievementUI;

    /// <summary>
    /// Must run before any pointer event, because the hover handlers read the stored AchievementUI.
    /// </summary>
    public void InitEntry(AchievementInterpreter.AchievementDiskRepresentation _repre, AchievementUI ui)
    {
        repre = _repre;
        _achievementUI = ui;
      
        text.text = repre.GetLocalizedName();

        if (string.IsNullOrEmpty(_repre.unlocksItem) == false)
        {
            // Ids containing "cosmetic" are resolved through the number inside them in the
            // cosmetics database; if no cosmetic matches, the image keeps its current sprite and
            // stays enabled.
            if (_repre.unlocksItem.Contains("cosmetic"))
            {
                var cosmeticId = Util.ExtractNumber(_repre.unlocksItem);
                var cosmetic = VoxelCosmeticsDatabase.INSTANCE.GetById(cosmeticId);

                if (cosmetic != null)
                {
                    unlocksItemImg.sprite = cosmetic.uiIcon;
                }
            }
            else
            {
                // Any other id is looked up as a pickup; an unknown id is logged and the icon
                // hidden.
                var pickup = GameHandler.INSTANCE.itemInterpreter.GetPickupById(_repre.unlocksItem);

                if (pickup != null)
                {
                    unlocksItemImg.sprite = pickup.sprite;
                }
                else
                {
                    ADVRLogger.LogError("Could not find item id in unlocks: " + _repre.unlocksItem);
                    unlocksItemImg.enabled = false;
                }
            }
        }
        else
        {
            unlocksItemImg.enabled = false;
        }
    }

    public void RefreshEntry()
    {        
    }


    public void OnPointerEnter(PointerEventData eventData)
    {
        GameHandler.INSTANCE.DoHapticPulseWithMainUIHand();
        _achievementUI.hoverInfos.SetActive(true);
        // One panel serves every entry, so it is moved to whichever row the pointer entered.
        _achievementUI.hoverInfos.transform.position = transform.position;
        AudioManager.INSTANCE.PlaySoundLocal("ui_button_hover", GameHandler.INSTANCE.playerHeadset.position);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _achievementUI.hoverInfos.SetActive(false);
    }
}
