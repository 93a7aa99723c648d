/*
 * Fills a journal detail page for one owner. It clears the old page buttons, then creates one
 * button per saved journal page that belongs to that owner, in journalId order, passing itself to
 * each button. ShowJournalPageDetailed toggles a single detail panel and sets its text.
 */
using UnityEngine;
using TMPro;
using System.Linq;
using Fusion;

public class UIJournalDetails : MonoBehaviour
{
    [Header("General")]
    public GameObject prefabPage;
    public Transform layoutCollectedPages;
    public TextMeshProUGUI txtNPCDescription;
    public TextMeshProUGUI txtNPCName;
    [Header("Details")]
    public GameObject detailsPage;
    public TextMeshProUGUI detailsText;

    public void InitJournalDetailsPage(string belongsTo)
    {
        txtNPCName.text = belongsTo;

        // DestroyImmediate lowers childCount at once, so GetChild(0) reaches each child in turn;
        // at most 99 children are removed per call.
        for(int i = 0; i < 99; i++)
        {
            if(layoutCollectedPages.childCount <= 0) break;
            DestroyImmediate(layoutCollectedPages.GetChild(0).gameObject);
        }

        var journalPutOrder = GameHandler.INSTANCE.journalInterpreter.journalPagesOnDisk
            .Where(x => x.belongsTo == belongsTo)   // <-- ONLY matching ones
            .OrderBy(x => x.journalId)
            .ToList();

        foreach (var book in journalPutOrder)
        {
            var go = Instantiate(prefabPage, layoutCollectedPages, false);
            var obj = go.GetComponent<UIButtonJournalPageDetal>();
            obj.InitButton(book, this);
        }
    }

    /// <summary>
    /// Calling this with only false hides the panel and also clears its text.
    /// </summary>
    public void ShowJournalPageDetailed(bool show, string text = "")
    {
        detailsPage.SetActive(show);
        detailsText.text = text;
    }
}
