using UnityEngine;

/// <summary>
/// Journal screen that swaps the selection view for one character's detail page.
/// </summary>
public class UIJournalPages : MonoBehaviour
{
    public UIButtonJournalSelection[] journalSelectionButtons;

    public UIJournalDetails journalDetails;

    public GameObject behindObjects;

    private Animator _animo;

    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        _animo = GetComponent<Animator>();
    }

    public void DisplayJournalDetails(string belongsTo)
    {
        // Filled before activation, so the page shows the new list from its first frame.
        journalDetails.InitJournalDetailsPage(belongsTo);
        journalDetails.gameObject.SetActive(true);
        behindObjects.gameObject.SetActive(false);
    }

    public void Refresh()
    {
        // Each selection button updates its own state.
        foreach(var b in journalSelectionButtons)
        {
            b.Refresh();
        }
    }
}
