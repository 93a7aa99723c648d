/*
 * Replaces this GameObject's text once, at Start, with the translation of localizationId, but only
 * while a language is selected. The same translation goes to every text component present: UI
 * TextMeshPro, world-space TextMeshPro and legacy Text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LocalizationKeyFallback : MonoBehaviour
{
    public string localizationId;
    private void Start()
    {
        if(GameHandler.INSTANCE.localizationInterpreter.currentlySelectedLanguage != null){
            string text = LocalizationInterpreter.GetTranslation(localizationId); 
            // A null or empty translation returns early, so the text set in the editor stays.
            if (string.IsNullOrEmpty(text)) { return; }
            // check for TMP
            TextMeshProUGUI textMesh = GetComponent<TextMeshProUGUI>();
            if (textMesh != null)
            {               
                textMesh.text = text;
            }
            // check for tmp
            TextMeshPro textMeshPro = GetComponent<TextMeshPro>();
            if (textMeshPro != null)
            {
                textMeshPro.text = text;
            }
            // check for legacy text
            Text legacyText = GetComponent<Text>();
            if (legacyText != null)
            {
                legacyText.text = text;
            }
        }
    }
}
