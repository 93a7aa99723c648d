using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Class <c> UIButtonJournalSelection </c> used for each button to select a journal
/// Has different displays depending on whether the journal is unlocked
/// </summary>
public class UIButtonJournalSelection : MonoBehaviour
{
    public TextMeshProUGUI txtTitle;
    public TextMeshProUGUI txtAmountFound;
    public string belongsTo;
    public UIJournalPages uiJournalPages;

    private Button _btn;

    #region Unity Functions
    /// <summary>
    /// The Button is cached before Refresh runs because Refresh sets its interactable state.
    /// </summary>
    private void Awake()
    {
        _btn = GetComponent<Button>();

        Refresh();
    }
    #endregion

    public void Refresh()
    {
        JournalInterpreter journalInterpreter = GameHandler.INSTANCE.journalInterpreter;

        // If the journal entry is not unlocked
        if (!IsJournalUnlocked())
        {
            _btn.interactable = false;

            txtTitle.text = "?";
            txtAmountFound.text = "";

            return;
        }

        _btn.interactable = true;

        // Update ui visuals
        txtTitle.text = journalInterpreter.GetPagesFrom(belongsTo)[0].GetLocalizedBelongsTo();
        // Shown as found over total, for example 2 unlocked of 5 pages gives "2/5".
        txtAmountFound.text = journalInterpreter.GetUnlockedPagesFrom(belongsTo).Length + "/" + journalInterpreter.GetPagesFrom(belongsTo).Length;
    }

    private bool IsJournalUnlocked()
    {
        JournalInterpreter.JournalPage[] journals = GameHandler.INSTANCE.journalInterpreter.GetPagesFrom(belongsTo);

        // An empty page list is logged as an error and treated as locked, so the button stays
        // disabled and the title shows "?".
        if (journals.Length == 0)
        {
            ADVRLogger.LogError("No journal pages found for: " + belongsTo, null);
            return false;
        }

        foreach (JournalInterpreter.JournalPage page in journals)
        {
            if (page.Unlocked)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Function <c> OnClick </c> used by unity on click event
    /// </summary>
    public void OnClick()
    {
        uiJournalPages.DisplayJournalDetails(belongsTo);
    }
}
