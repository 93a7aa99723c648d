/*
 * Builds and filters the quest board. Once GameHandler is initialized, RefreshQuests destroys any
 * existing rows, LoadQuests creates one QuestEntry per listed main or secondary quest in that
 * quest's own layout, and SetToActiveQuests shows the active ones. Each tab method turns rows on
 * or off by status, then UpdateQuestLayout hides empty sections with their headings and
 * UpdateButtonAmounts rewrites the tab labels with counts. QuestEntry calls SetToActiveQuests and
 * UpdateButtonAmounts again after a claim.
 */
using static AchievementInterpreter;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class QuestUI : MonoBehaviour {

    public GameHandler GI => GameHandler.INSTANCE;

    [Header("Main Buttons")]
    public Button btnActiveQuests, btnCompletedQuests;

    [Header("Misc")]
    public GameObject questEntry;
    public GameObject mainQuestEntry;
    public Transform layoutQuests;
    public Transform layoutMainQuests;
    public GameObject textMainQuest;
    public GameObject textQuest;
    public GameObject moreQuestsHint;
    public GameObject hoverInfos;

    /// <summary>
    /// Holds every row on the board, main and secondary alike. The tab methods iterate it, and
    /// LoadQuests replaces it.
    /// </summary>
    List<QuestEntry> _questEntries = new List<QuestEntry>();

    void Start() {
        // Loading waits until GameHandler is ready, because the quest list comes from its
        // achievement interpreter; the listener runs again at each run's end, so the board is
        // rebuilt rather than added to.
        GI.EnsureGameHandlerInitialized(RefreshQuests);
    }

    void InitializeQuests() {
        LoadQuests();
        SetToActiveQuests();
    }

    public void RefreshQuests() {
        foreach (var entry in _questEntries) {
            Destroy(entry.gameObject);
        }
        InitializeQuests();
    }

    void LoadQuests() {
        _questEntries = new List<QuestEntry>();

        AchievementDiskRepresentation[] aq = GI.achievementInterpreter.achievementsOnDisk;
        // Quests flagged isSpecialProgressionOnlyMilestone never get a row.
        IEnumerable<AchievementDiskRepresentation> mainQuests = aq.Where(q => q.isMainQuest && !q.isSpecialProgressionOnlyMilestone);
        IEnumerable<AchievementDiskRepresentation> secondaryQuests = aq.Where(q => !q.isMainQuest && !q.isSpecialProgressionOnlyMilestone);
        foreach (var mainQuest in mainQuests) {
            var status = mainQuest.CompletionStatus;
            // A quest is listed once it is completed, when it has no threshold
            // (hideIfProgressIsBelowNumber ≤ 0), or when its progress reaches the threshold. With
            // a threshold of 5, progress 3 hides the quest and progress 5 shows it.
            if (status is AchievementDiskRepresentation.CompletionStatusEnum.CompletedButNotClaimed or AchievementDiskRepresentation.CompletionStatusEnum.CompletedAndClaimed ||
                mainQuest.hideIfProgressIsBelowNumber <= 0 ||
                mainQuest.GetProgressInfo().Item1 >= mainQuest.hideIfProgressIsBelowNumber) {
                QuestEntry smEntry = Instantiate(mainQuestEntry, layoutMainQuests).GetComponent<QuestEntry>();
                smEntry.InitEntry(mainQuest, this);
                _questEntries.Add(smEntry);
            }
        }
        foreach (var secondaryQuest in secondaryQuests) {
            var status = secondaryQuest.CompletionStatus;
            if (status is AchievementDiskRepresentation.CompletionStatusEnum.CompletedButNotClaimed or AchievementDiskRepresentation.CompletionStatusEnum.CompletedAndClaimed ||
                secondaryQuest.hideIfProgressIsBelowNumber <= 0 ||
                secondaryQuest.GetProgressInfo().Item1 >= secondaryQuest.hideIfProgressIsBelowNumber) {
                QuestEntry seEntry = Instantiate(questEntry, layoutQuests).GetComponent<QuestEntry>();
                seEntry.InitEntry(secondaryQuest, this);
                _questEntries.Add(seEntry);
            }
        }
    }

    public void SetToActiveQuests() {
        foreach (var entry in _questEntries) {
            entry.gameObject.SetActive(entry.questRepresentation.IsActiveQuestInUI());
        }

        // Two passes of SetAsFirstSibling move unseen quests to the top, then move
        // completed-but-unclaimed quests above them. Within each group the list order is reversed,
        // because each moved row goes in front of the one moved before it.
        foreach (var newQuest in _questEntries) {
            if (newQuest.questRepresentation.CompletionStatus == AchievementDiskRepresentation.CompletionStatusEnum.UnlockedNotSeenOnBoard) {
                newQuest.transform.SetAsFirstSibling();
            }
        }

        foreach (var newQuest in _questEntries) {
            if (newQuest.questRepresentation.CompletionStatus == AchievementDiskRepresentation.CompletionStatusEnum.CompletedButNotClaimed) {
                newQuest.transform.SetAsFirstSibling();
            }
        }

        moreQuestsHint.SetActive(true);
        UpdateQuestLayout();
    }

    /// <summary>
    /// Only CompletedAndClaimed rows show here, so a completed but unclaimed quest does not appear
    /// in this tab.
    /// </summary>
    public void SetToCompletedQuests() {
        foreach (var entry in _questEntries) {
            entry.gameObject.SetActive(entry.questRepresentation.CompletionStatus == AchievementDiskRepresentation.CompletionStatusEnum.CompletedAndClaimed);
        }

        moreQuestsHint.SetActive(false);
        UpdateQuestLayout();
    }

    /// <summary>
    /// A layout with no active rows is hidden together with its heading. HasActiveChild checks
    /// activeSelf, so the result does not depend on whether the layout itself was active.
    /// </summary>
    void UpdateQuestLayout() {
        layoutQuests.gameObject.SetActive(HasActiveChild(layoutQuests));
        layoutMainQuests.gameObject.SetActive(HasActiveChild(layoutMainQuests));
        
        textMainQuest.SetActive(layoutMainQuests.gameObject.activeSelf);
        textQuest.SetActive(layoutQuests.gameObject.activeSelf);
        UpdateButtonAmounts();
    }

    /// <summary>
    /// Both counts come from the interpreter's full achievement array, not from _questEntries, so
    /// quests skipped by the threshold in LoadQuests still count. Only the completed count filters
    /// out milestones here.
    /// </summary>
    public void UpdateButtonAmounts() {
        btnCompletedQuests.GetComponentInChildren<TextMeshProUGUI>().text = "Completed <color=#B4DA5D>" + $"({GI.achievementInterpreter.achievementsOnDisk.Count(q => !q.isSpecialProgressionOnlyMilestone && q.CompletionStatus == AchievementDiskRepresentation.CompletionStatusEnum.CompletedAndClaimed)})";
        btnActiveQuests.GetComponentInChildren<TextMeshProUGUI>().text = "Active <color=#B4DA5D>" + $"({GI.achievementInterpreter.achievementsOnDisk.Count(q => q.IsActiveQuestInUI())})";
    }

    bool HasActiveChild(Transform parent) {
        for (int i = 0; i < parent.childCount; i++) {
            if (parent.GetChild(i).gameObject.activeSelf) {
                return true;
            }
        }
        return false;
    }
}
