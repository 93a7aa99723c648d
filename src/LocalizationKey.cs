using TMPro;
using UnityEngine;

/// <summary>
/// Replaces the text of a TextMeshProUGUI on the same object with the translation of
/// localizationId, once at Start; nothing changes if the language is switched later.
/// </summary>
public class LocalizationKey : MonoBehaviour
{
    public string localizationId;
    // Start is called once before the first execution of Update.
    private void Start()
    {
        LocalizationInterpreter _localizationInterpreter = GameHandler.INSTANCE.localizationInterpreter;
        if (_localizationInterpreter != null && _localizationInterpreter.currentlySelectedLanguage != null)
        {
            TextMeshProUGUI textMesh = GetComponent<TextMeshProUGUI>();
            if (textMesh != null)
            {
                string translation = LocalizationInterpreter.GetTranslation(localizationId);
                // A null or empty translation leaves the text set in the editor in place.
                if (!string.IsNullOrEmpty(translation))
                {
                    textMesh.text = translation;
                }
            }
        }
    }
}
