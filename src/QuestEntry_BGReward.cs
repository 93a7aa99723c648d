/*
 * Fills the shared reward tooltip owned by QuestUI while the pointer is over a quest row's reward
 * area. On enter it finds the parent QuestEntry, shows hoverInfos at this object's position and
 * writes a description chosen by reward type: the cosmetic's name, the coin or insight amount with
 * its inline sprite, or for any other type the localized name of the pickup. Leaving hides the
 * tooltip again.
 */
using static AchievementInterpreter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class QuestEntry_BGReward : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

    public void OnPointerEnter(PointerEventData eventData) {
        GameHandler.INSTANCE.DoHapticPulseWithMainUIHand();
        AudioManager.INSTANCE.PlaySoundLocal("ui_button_hover", GameHandler.INSTANCE.playerHeadset.position);
        QuestEntry questEntry = GetComponentInParent<QuestEntry>();
        questEntry.questUI.hoverInfos.SetActive(true);
        // Every row shares one hoverInfos object, so it is moved to this reward area on each
        // enter.
        questEntry.questUI.hoverInfos.transform.position = transform.position;

        string text = "";

        AchievementDiskRepresentation repre = questEntry.questRepresentation;
        AchievementDiskRepresentation.RewardType rewardType = repre.GetRewardType();
        string rewardColor = repre.GetRewardColor(rewardType);
        if (rewardType == AchievementDiskRepresentation.RewardType.Cosmetic) {
            int cosmeticId = Util.ExtractNumber(repre.unlocksItem);
            VoxelCosmeticData cosmetic = VoxelCosmeticsDatabase.INSTANCE.GetById(cosmeticId);
            // A cosmetic id with no database entry shows as "???".
            string cosmeticName = cosmetic != null ? cosmetic.displayName : "???";

            text += LocalizationInterpreter.GetTranslation("achievement_ui_unlocks_cosmetic", "This achievement unlocks the cosmetic") + " " + cosmeticName;
        }
        else if (rewardType == AchievementDiskRepresentation.RewardType.Coins) {
            int amount = repre.GetRewardAmount();

            text += $"<color=#{rewardColor}>{LocalizationInterpreter.GetTranslation("achievement_ui_unlocks_coins", "This achievement gives the player")} {amount}</color><sprite=2>";
        }
        else if (rewardType == AchievementDiskRepresentation.RewardType.Insight) {
            int amount = repre.GetRewardAmount();

            text += $"<color=#{rewardColor}>{LocalizationInterpreter.GetTranslation("achievement_ui_unlocks_insight", "This achievement gives the player")} {amount}</color><sprite=0>";
        }
        else {
            string unlocksItem = GameHandler.INSTANCE.itemInterpreter.GetPickupById(repre.unlocksItem).GetLocalizedName();

            text += LocalizationInterpreter.GetTranslation("achievement_ui_unlocks_item", "This achievement unlocks the item") + " " + unlocksItem;
        }

        // The text goes into the first TextMeshProUGUI found under hoverInfos.
        questEntry.questUI.hoverInfos.GetComponentInChildren<TextMeshProUGUI>().text = text;
    }

    public void OnPointerExit(PointerEventData eventData) {
        GetComponentInParent<QuestEntry>().questUI.hoverInfos.SetActive(false);
    }
}
