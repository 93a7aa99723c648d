/*
 * Drives one row of the quest board. InitEntry must run first: it stores the achievement record
 * and the owning QuestUI, then fills the title, description, progress bar and reward display.
 * Hovering the row marks a newly unlocked quest as seen, and for a completed but unclaimed quest
 * it shows the claim button. Pressing that button calls ClaimQuest, whose coroutine marks the
 * quest claimed, plays feedback and credits coins, then after a one-second real-time pause asks
 * QuestUI to rebuild the active list and the tab counts. UpdateHint, UpdateColors and the hover
 * logic all read the record's CompletionStatus, so the status must be changed before they are
 * called.
 */
using static AchievementInterpreter;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class QuestEntry : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

    /// <summary>
    /// The record this row displays. InitEntry must set it before any hover or claim reads its
    /// status, and QuestEntry_BGReward and QuestEntry_ProgressBar reach it through
    /// GetComponentInParent.
    /// </summary>
    public AchievementDiskRepresentation questRepresentation;
    public TextMeshProUGUI txtTitle;
    public TextMeshProUGUI txtDescription;
    public Image imgProgressBar;
    /// <summary>
    /// UpdateHint sets this text, hovering an unseen quest hides it, and Update makes it pulse
    /// while it is active in the hierarchy.
    /// </summary>
    public TextMeshProUGUI hint;

    [Header("Reward")]
    public GameObject buttonClaimReward;
    public TextMeshProUGUI buttonClaimRewardText;
    public GameObject bgReward;
    public TextMeshProUGUI txtCashRewardNumber;
    [FormerlySerializedAs("unlocksItemImg")]
    public Image imgRewardIcon;

    [Header("Animation Stuff")]
    public GameObject particlesComplete;

    [Header("Colors")]
    public Image[] bgsToColor;
    public TextMeshProUGUI[] txtsToColor;

    public Color colorUnlocked;
    public Color colorUnlockedText;

    public Color colorCompleted;
    public Color colorCompletedText;

    /// <summary>
    /// InitEntry sets this at runtime because QuestUI instantiates the rows from prefabs.
    /// </summary>
    [System.NonSerialized]
    public QuestUI questUI;

    public void InitEntry(AchievementDiskRepresentation repre, QuestUI ui) {
        questRepresentation = repre;
        questUI = ui;

        txtTitle.text = repre.GetLocalizedName();
        txtDescription.text = repre.GetLocalizedDesc();

        UpdateColors();
        UpdateHint();

        // The fill image is the bar's first child. A completed quest is drawn full whatever the
        // fraction in Item3. When showProgressBar is false, the bar keeps the prefab's state.
        if (repre.showProgressBar) {
            imgProgressBar.gameObject.SetActive(true);
            imgProgressBar.transform.GetChild(0).GetComponent<Image>().fillAmount = repre.IsCompleted() ? 1 : repre.GetProgressInfo().Item3;
        }

        AchievementDiskRepresentation.RewardType rewardType = repre.GetRewardType();
        // The color is placed after '#' inside a TextMeshPro color tag, so it is a bare hex
        // string.
        string rewardColor = repre.GetRewardColor(rewardType);

        if (rewardType != AchievementDiskRepresentation.RewardType.None) {
            bgReward.SetActive(true);

            // Coins and Insight show a number followed by an inline sprite from the TextMeshPro
            // sprite asset (index 2 for coins, 0 for insight) instead of the icon image.
            if (rewardType == AchievementDiskRepresentation.RewardType.Coins) {
                imgRewardIcon.gameObject.SetActive(false);
                txtCashRewardNumber.gameObject.SetActive(true);
                txtCashRewardNumber.text = $"<color=#{rewardColor}>{repre.GetRewardAmount()}</color><sprite=2>";
            }
            else if (rewardType == AchievementDiskRepresentation.RewardType.Insight) {
                imgRewardIcon.gameObject.SetActive(false);
                txtCashRewardNumber.gameObject.SetActive(true);
                txtCashRewardNumber.text = $"<color=#{rewardColor}>{repre.GetRewardAmount()}</color><sprite=0>";
            }
            else {
                txtCashRewardNumber.gameObject.SetActive(false);
                imgRewardIcon.gameObject.SetActive(true);

                // unlocksItem holds the cosmetic id as text, which is parsed to an int before the
                // lookup. If no cosmetic or pickup matches, the icon keeps the prefab's sprite.
                if (rewardType == AchievementDiskRepresentation.RewardType.Cosmetic) {
                    int cosmeticId = Util.ExtractNumber(repre.unlocksItem);
                    VoxelCosmeticData cosmetic = VoxelCosmeticsDatabase.INSTANCE.GetById(cosmeticId);
                    if (cosmetic != null) {
                        imgRewardIcon.sprite = cosmetic.uiIcon;
                    }
                }
                else {
                    // Every other reward type, Relic included, is looked up as a pickup id.
                    ItemInterpreter.PickupDiskRepresentation pickup = GameHandler.INSTANCE.itemInterpreter.GetPickupById(repre.unlocksItem);
                    if (pickup != null)
                        imgRewardIcon.sprite = pickup.sprite;
                }
            }
        }
        else {
            // With no reward, the whole reward block is hidden.
            bgReward.SetActive(false);
            imgRewardIcon.gameObject.SetActive(false);
            txtCashRewardNumber.gameObject.SetActive(false);
        }
    }

    public void ClaimQuest() {
        StartCoroutine(ClaimQuestCoroutine());
    }

    /// <summary>
    /// The status is set to CompletedAndClaimed first, so UpdateHint clears the hint and a later
    /// hover no longer shows the claim button.
    /// </summary>
    private IEnumerator ClaimQuestCoroutine() {
        questRepresentation.CompletionStatus = AchievementDiskRepresentation.CompletionStatusEnum.CompletedAndClaimed;
        buttonClaimReward.SetActive(false);
        UpdateHint();

        AudioManager.INSTANCE.PlaySoundLocal("journal_page_unlock", transform.position, 1, 1);
        // The particles spawn at the row with no parent, get their scale forced to one, and are
        // destroyed after 2.5 seconds.
        GameObject anim = Instantiate(particlesComplete, transform.position, transform.rotation);
        anim.transform.localScale = Vector3.one;
        Destroy(anim, 2.5f);

        AchievementDiskRepresentation.RewardType rewardType = questRepresentation.GetRewardType();
        if (rewardType != AchievementDiskRepresentation.RewardType.None)
            ShowQuestRewardMessage(rewardType);

        // Coins is the one reward type this coroutine credits, and it adds the same amount the row
        // displays.
        if (rewardType == AchievementDiskRepresentation.RewardType.Coins)
            GameHandler.INSTANCE.playerLiving.GrandLibraryCoins += questRepresentation.GetRewardAmount();

        // THIS MAKES SURE THE QUEST SUCC MESSAGE IS VISIBLE BEFORE THE QUEST REMOVES ITSELF IN THE UI
        yield return new WaitForSecondsRealtime(1);

        // WaitForSecondsRealtime ignores Time.timeScale, so the pause lasts one second even when
        // game time is slowed or stopped.
        questUI.SetToActiveQuests();
        questUI.UpdateButtonAmounts();
    }

    /// <summary>
    /// Builds a two-line rich-text message: a localized header in the default text color, then the
    /// reward in italics in the reward color. The header key comes from the enum name, so
    /// RewardType.Coins gives "quest_ui_reward_claimed_coins".
    /// </summary>
    private void ShowQuestRewardMessage(AchievementDiskRepresentation.RewardType rewardType) {
        string headerColor = Colors.ToHex(Colors.TEXT_DEFAULT);
        string rewardColor = questRepresentation.GetRewardColor(rewardType);
        string headerText = LocalizationInterpreter.GetTranslation($"quest_ui_reward_claimed_{rewardType.ToString().ToLowerInvariant()}", "");
        string rewardText;

        switch (rewardType) {
            case AchievementDiskRepresentation.RewardType.Coins:
                rewardText = $"+{questRepresentation.GetRewardAmount()} <sprite=2>";
                break;
            case AchievementDiskRepresentation.RewardType.Insight:
                rewardText = $"+{questRepresentation.GetRewardAmount()} <sprite=0>";
                break;
            case AchievementDiskRepresentation.RewardType.Cosmetic: {
                int cosmeticId;
                // A failed parse is logged, and the break leaves the switch with rewardText set to
                // "ERROR", so the message is still shown.
                try {
                    cosmeticId = Util.ExtractNumber(questRepresentation.unlocksItem);
                }
                catch (System.Exception) {
                    ADVRLogger.LogError($"Unable to parse cosmetic ID \"{questRepresentation.unlocksItem}\" to an int, this is an error!", null);
                    rewardText = "ERROR";
                    break;
                }

                VoxelCosmeticData cosmetic = VoxelCosmeticsDatabase.INSTANCE.GetById(cosmeticId);
                if (cosmetic == null) {
                    ADVRLogger.LogError($"Unable to find cosmetic with ID \"{cosmeticId}\", this is an error!", null);
                    rewardText = "ERROR";
                    break;
                }

                rewardText = cosmetic.displayName;
                break;
            }
            case AchievementDiskRepresentation.RewardType.Relic: {
                ItemInterpreter.PickupDiskRepresentation achievementRelic = GameHandler.INSTANCE.itemInterpreter.GetPickupById(questRepresentation.unlocksItem);
                if (achievementRelic == null) {
                    ADVRLogger.LogError($"Unable to find relic ID \"{questRepresentation.unlocksItem}\", this is an error!", null);
                    rewardText = "ERROR";
                    break;
                }

                rewardText = achievementRelic.GetLocalizedName();
                break;
            }
            // Any type not handled above throws. None does not reach this point, because
            // ClaimQuestCoroutine only calls this method when the reward is not None.
            default:
                throw new System.NotSupportedException($"Reward type {rewardType} is not supported");
        }

        string fullText = $"<color=#{headerColor}>{headerText}</color>\n<color=#{rewardColor}><i>{rewardText}</i></color>";
        GameHandler.INSTANCE.ShowMessageInWorld(fullText,
                              2.0f,
                              6.0f,
                              default,
                              1f,
                              true);
    }

    /// <summary>
    /// Only UnlockedNotSeenOnBoard and CompletedButNotClaimed produce a hint; every other status
    /// gets an empty string.
    /// </summary>
    private void UpdateHint() {
        hint.text = questRepresentation.CompletionStatus switch {
            AchievementDiskRepresentation.CompletionStatusEnum.UnlockedNotSeenOnBoard => LocalizationInterpreter.GetTranslation("achievement_ui_hint_unlocked_not_seen_on_board",
                                                                                                                                "UI Hint Unlocked, but not yet seen in the quest log"),
            AchievementDiskRepresentation.CompletionStatusEnum.CompletedButNotClaimed => LocalizationInterpreter.GetTranslation("achievement_ui_hint_completed_but_not_claimed",
                                                                                                                                "UI Hint Quest is completed, but not claimed yet, so no reward was given to the player yet"),
            _ => "",
        };
    }
    public void UpdateColors() {
        Color colorText = colorUnlockedText;
        Color colorBg = colorUnlocked;

        // Both completed statuses use the completed palette, and the default case covers every
        // other status.
        switch (questRepresentation.CompletionStatus) {
            default:
                colorText = colorUnlockedText;
                colorBg = colorUnlocked;
                break;
            case AchievementDiskRepresentation.CompletionStatusEnum.CompletedButNotClaimed:
            case AchievementDiskRepresentation.CompletionStatusEnum.CompletedAndClaimed:
                colorText = colorCompletedText;
                colorBg = colorCompleted;
                break;
        }

        foreach (var txt in txtsToColor) {
            txt.color = colorText;
        }
        foreach (var bg in bgsToColor) {
            bg.color = colorBg;
        }
    }

    void Update() {
        if (hint.gameObject.activeInHierarchy) {
            // The scale swings between 0.9 and 1.1. With the argument Time.time * 7, one full
            // cycle takes 2π/7 ≈ 0.9 seconds.
            hint.gameObject.transform.localScale = Vector3.one * (1.0f + Mathf.Sin(Time.time * 7.0f) * 0.1f);
        }
    }

    public void OnPointerEnter(PointerEventData eventData) {
        GameHandler.INSTANCE.DoHapticPulseWithMainUIHand();
        AudioManager.INSTANCE.PlaySoundLocal("ui_button_hover", GameHandler.INSTANCE.playerHeadset.position);
        // Hovering is what moves a quest from unseen to seen, and the hint is hidden directly here
        // rather than through UpdateHint.
        if (questRepresentation.CompletionStatus == AchievementDiskRepresentation.CompletionStatusEnum.UnlockedNotSeenOnBoard) {
            questRepresentation.CompletionStatus = AchievementDiskRepresentation.CompletionStatusEnum.UnlockedSeenOnBoard;
            hint.gameObject.SetActive(false);
        }

        // The claim button shows only while a completed, unclaimed quest is hovered, and the
        // shared reward tooltip is hidden at the same time. Its label depends on whether the
        // reward type is None.
        if (questRepresentation.CompletionStatus == AchievementDiskRepresentation.CompletionStatusEnum.CompletedButNotClaimed) {
            questUI.hoverInfos.SetActive(false);
            string keyTranslation = questRepresentation.GetRewardType() == AchievementDiskRepresentation.RewardType.None ? "quest_ui_claim_no_reward_available" : "quest_ui_claim_reward_available";
            buttonClaimRewardText.text = LocalizationInterpreter.GetTranslation(keyTranslation, "");
            buttonClaimReward.gameObject.SetActive(true);
        } else {
            buttonClaimReward.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Leaving the row hides the shared tooltip and the claim button, so the pointer has to stay on
    /// the row to claim.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData) {
        questUI.hoverInfos.SetActive(false);
        buttonClaimReward.gameObject.SetActive(false);
    }
}
