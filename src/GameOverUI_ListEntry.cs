/*
 * Builds a game-over list row for either a relic or an achievement. Initialize picks the type,
 * sets the localized name and color, and keeps a shared hover panel. Pointer enter moves that
 * panel onto the row, fills it with the description and plays haptic and sound feedback, and
 * pointer exit hides it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class GameOverUI_ListEntry : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler
{
    public ItemInterpreter.PickupDiskRepresentation relicRepre;

    public AchievementInterpreter.AchievementDiskRepresentation achievementRepre;

    private GameObject _hoverInfos;

    private TextMeshProUGUI _text;

    public void Initialize(GameObject pHoverInfos, GenericRepresentation pRepre, Color pTextColor)
    {
        _text = GetComponentInChildren<TextMeshProUGUI>();
        // The representation is tried as a relic first, then as an achievement; if it is neither,
        // the name text stays unchanged, but the color and hover panel are still set.
        ItemInterpreter.PickupDiskRepresentation pickupDiskRepresentation = pRepre as ItemInterpreter.PickupDiskRepresentation;
        if (pickupDiskRepresentation != null)
        {
            relicRepre = pickupDiskRepresentation;
            _text.text = relicRepre.GetLocalizedName();
        }
        else
        {
            AchievementInterpreter.AchievementDiskRepresentation achievementDiskRepresentation = pRepre as AchievementInterpreter.AchievementDiskRepresentation;
            if (achievementDiskRepresentation != null)
            {
                achievementRepre = achievementDiskRepresentation;
                _text.text = achievementRepre.GetLocalizedName();
            }
        }
        _text.color = pTextColor;
        _hoverInfos = pHoverInfos;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        GameHandler.INSTANCE.DoHapticPulseWithMainUIHand(0.25f, 0.07f, 0.01f);
        _hoverInfos.SetActive(true);
        _hoverInfos.transform.position = transform.position;
        // Only the yaw is copied from the row, so the panel turns to face the same horizontal
        // direction while keeping its own pitch and roll.
        _hoverInfos.transform.eulerAngles = new Vector3(_hoverInfos.transform.eulerAngles.x, transform.eulerAngles.y, _hoverInfos.transform.eulerAngles.z);
        AudioManager.INSTANCE.PlaySoundLocal("ui_button_hover", GameHandler.INSTANCE.playerHeadset.position, 1f, 1f, null);
        string text = ((relicRepre != null) ? relicRepre.GetLocalizedDesc() : achievementRepre.GetLocalizedDesc());
        _hoverInfos.GetComponentInChildren<TextMeshProUGUI>().text = text;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _hoverInfos.SetActive(false);
    }
}
