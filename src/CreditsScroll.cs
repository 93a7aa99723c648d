/*
 * Pages through a TextMeshPro text on the same object and shows "current/total" in a separate
 * label, refreshed periodically and after each button step.
 */
using TMPro;
using UnityEngine;

public class CreditsScroll : MonoBehaviour
{
    public TextMeshProUGUI pageNumberText;

    private TextMeshProUGUI _txt;

    void OnEnable()
    {
        _txt = GetComponent<TextMeshProUGUI>();
    }

    void Update()
    {
        // Refreshes every 30th frame, so a page count that changes after layout still reaches the
        // label.
        if (Time.frameCount % 30 == 0)
        {
            pageNumberText.text = _txt.pageToDisplay.ToString() + "/" +
                                  _txt.textInfo.pageCount.ToString();
        }
    }

    public void IncreasePage()
    {
        // Keeps pageToDisplay between 1 and pageCount.
        if (_txt.pageToDisplay < _txt.textInfo.pageCount)
            ++_txt.pageToDisplay;

        pageNumberText.text = _txt.pageToDisplay.ToString() + "/" +
                              _txt.textInfo.pageCount.ToString();
    }

    public void DecreasePage()
    {
        if (_txt.pageToDisplay > 1)
            --_txt.pageToDisplay;

        pageNumberText.text = _txt.pageToDisplay.ToString() + "/" +
                              _txt.textInfo.pageCount.ToString();
    }
}
