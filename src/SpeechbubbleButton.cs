/*
 * Shows one dialogue choice on a SpeechbubbleNew. When the choice is picked, it moves the bubble
 * to that choice's next page and clears the choice buttons.
 */
using TMPro;
using UnityEngine;

public class SpeechbubbleButton : MonoBehaviour
{
    public TextMeshProUGUI btnText;

    public SpeechbubbleNew.PageChoice.Choice choice;
    private SpeechbubbleNew _bubble;

    public void SetChoice(SpeechbubbleNew.PageChoice.Choice _choice, SpeechbubbleNew _bubble)
    {
        // canContinue lives on the bubble, so each new choice blocks selection on every button of
        // that bubble for 0.25 real-time seconds, unaffected by time scale.
        _bubble.canContinue = false;
        StartCoroutine(ChoiceRoutine(_choice, _bubble));
    }

    private System.Collections.IEnumerator ChoiceRoutine(SpeechbubbleNew.PageChoice.Choice _choice, SpeechbubbleNew _bubble)
    {
        choice = _choice;
        this._bubble = _bubble;

        btnText.text = choice.GetLocalizedText();

        yield return new WaitForSecondsRealtime(0.25f);
        this._bubble.canContinue = true;
    }

    public void SelectChoice()
    {
        if(_bubble.canContinue)
        {
            StartCoroutine(SelectChoiceRoutine());
        }
    }

    private System.Collections.IEnumerator SelectChoiceRoutine()
    {
        _bubble.DisplayText(choice.nextID);
        yield return null;

        int max = 10;
        // DestroyImmediate lowers childCount at once, so each pass removes the first remaining
        // child, up to ten in total.
        for (int i = 0; i < max; i++)
        {
            if (_bubble.buttonChoices.childCount > 0)
            {
                DestroyImmediate(_bubble.buttonChoices.GetChild(0).gameObject);
            }
        }
        yield return null;
    }
}
