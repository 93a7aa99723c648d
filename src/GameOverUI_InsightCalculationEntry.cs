/*
 * Fills one row of an insight breakdown with a name, a total amount, a gained-insight value and
 * one text per player, each settable from an int or a preformatted string.
 */
using TMPro;
using UnityEngine;

public class GameOverUI_InsightCalculationEntry : MonoBehaviour
{
    public TextMeshProUGUI txtEntryName;

    public TextMeshProUGUI txtEntryAmount;

    public TextMeshProUGUI txtGainedInsight;

    public TextMeshProUGUI[] txtIndividualPlayerAmounts;

    public void ClearIndividualAmounts()
    {
        TextMeshProUGUI[] amountTexts = txtIndividualPlayerAmounts;
        foreach (TextMeshProUGUI textMeshProUGUI in amountTexts)
        {
            textMeshProUGUI.text = "";
        }
    }

    public void SetIndividualPlayerAmountsVisible(bool pValue)
    {
        // Shows or hides the parent object of the first per-player text, which affects every
        // per-player text placed under that parent; the array must not be empty.
        txtIndividualPlayerAmounts[0].transform.parent.gameObject.SetActive(pValue);
    }

    public void UpdateGainedInsight(int value)
    {
        // The int form adds a plus sign, so 5 shows "+5"; the string form shows the text as given.
        txtGainedInsight.text = "+" + value;
    }

    public void UpdateGainedInsight(string value)
    {
        txtGainedInsight.text = value.ToString();
    }

    public void UpdateTotalAmount(int value)
    {
        txtEntryAmount.text = value.ToString();
    }

    public void UpdateTotalAmount(string value)
    {
        txtEntryAmount.text = value;
    }

    public void UpdateIndividualAmount(int pIndex, string pText)
    {
        txtIndividualPlayerAmounts[pIndex].text = pText;
    }

    public void UpdateIndividualAmount(int pIndex, int pText)
    {
        txtIndividualPlayerAmounts[pIndex].text = pText.ToString();
    }
}
