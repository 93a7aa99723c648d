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
        TextMeshProUGUI[] array = txtIndividualPlayerAmounts;
        foreach (TextMeshProUGUI textMeshProUGUI in array)
        {
            textMeshProUGUI.text = "";
        }
    }

    public void SetIndividualPlayerAmountsVisible(bool pValue)
    {
        ((Component)((TMP_Text)txtIndividualPlayerAmounts[0]).transform.parent).gameObject.SetActive(pValue);
    }

    public void UpdateGainedInsight(int value)
    {
        ((TMP_Text)txtGainedInsight).text = "+" + value;
    }

    public void UpdateGainedInsight(string value)
    {
        ((TMP_Text)txtGainedInsight).text = value.ToString();
    }

    public void UpdateTotalAmount(int value)
    {
        ((TMP_Text)txtEntryAmount).text = value.ToString();
    }

    public void UpdateTotalAmount(string value)
    {
        ((TMP_Text)txtEntryAmount).text = value;
    }

    /// <summary>
    /// pIndex must be a valid index into txtIndividualPlayerAmounts, or the array access throws.
    /// </summary>
    public void UpdateIndividualAmount(int pIndex, string pText)
    {
        ((TMP_Text)txtIndividualPlayerAmounts[pIndex]).text = pText;
    }

    public void UpdateIndividualAmount(int pIndex, int pText)
    {
        ((TMP_Text)txtIndividualPlayerAmounts[pIndex]).text = pText.ToString();
    }
}
