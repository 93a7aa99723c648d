/*
 * One row in the mod list. InitModButton fills in the name, the version and its colour, and the
 * on/off sprite from the Mod. OnClick toggles the mod, marks the settings menu dirty, and calls
 * InitModButton again so the row shows the new state. Hovering shows the mod description through
 * the owning SettingsMod, with a fallback text when the description is null.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ModLoader;

public class SettingsModButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

    public TextMeshProUGUI txtModName;
    public TextMeshProUGUI txtModVersion;
    public Sprite spriteOn;
    public Sprite spriteOff;
    public Image isOnImage;
    Mod _mod;
    SettingsMod _settings;


    public void InitModButton(Mod mod, SettingsMod settings) {
        _mod = mod;
        _settings = settings;
        txtModName.text = mod.modName;
        txtModVersion.text = mod.modVersion;
        txtModVersion.color = GetVersionColor(mod.modVersion, GameHandler.GetGameVersionString());
        isOnImage.sprite = mod.IsEnabled() ? spriteOn : spriteOff;
    }

    public void OnClick() {
        _mod.ToggleMod();
        _settings.SetDirty();
        InitModButton(_mod, _settings);
    }

    static Color GetVersionColor(string modVersion, string gameVersion) {
        // Returns green for an exact match. Otherwise it returns yellow when both versions have at
        // least three dot-separated parts and the third parts match, for example "1.2.3" against
        // "2.0.3", and red in every other case.
        if (modVersion == gameVersion) {
            return Color.green;
        }

        // Split into x.y.z
        string[] modVersionParts = modVersion.Split('.');
        string[] gameVersionParts = gameVersion.Split('.');

        // Ensure the format is valid
        if (modVersionParts.Length > 2 && gameVersionParts.Length > 2) {
            if (modVersionParts[2] == gameVersionParts[2]) {
                return Color.yellow;
            }
        }

        return Color.red;
    }

    public void OnPointerEnter(PointerEventData eventData) {
        string txt = "No information available";
        if (_mod.modDesc != null) {
            txt = _mod.modDesc;
        }
        _settings.SetHoverInformation(txt, transform.position);
    }

    public void OnPointerExit(PointerEventData eventData) {
        _settings.SetHoverInformation(null, Vector3.zero);
    }
}
