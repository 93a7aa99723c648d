/*
 * A journal page button. Locked pages show "?" and are disabled, while unlocked pages show their
 * localized title. Hovering an interactable button shows the page text in UIJournalDetails, and
 * leaving hides it again. InitButton can be called again on the same button, and it fetches the
 * Button component only once.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIButtonJournalPageDetal : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

    public TextMeshProUGUI txtTitle;
    private JournalInterpreter.JournalPage _page;
    private UIJournalDetails _jd;
    private Button _btn;

    public void InitButton(JournalInterpreter.JournalPage page, UIJournalDetails jd) {
        if (!_btn) {
            _btn = GetComponent<Button>();
        }
        _jd = jd;
        _page = page;
        if (!page.Unlocked) {
            _btn.interactable = false;
            txtTitle.text = "?";
        } else {
            txtTitle.text = page.GetLocalizedJournalTitle();
            _btn.interactable = true;
        }
    }

    public void OnPointerEnter(PointerEventData eventData) {
        if (_btn.interactable) {
            _jd.ShowJournalPageDetailed(true, _page.GetLocalizedJournalText());
        }
    }

    public void OnPointerExit(PointerEventData eventData) {
        _jd.ShowJournalPageDetailed(false, "");
    }
}
