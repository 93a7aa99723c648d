/*
 * Shows one colour group's name and current colour, and forwards a press to the parent look UI
 * with the group id stored by Setup.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIChangeMPPlayerLook_GroupColorButton : MonoBehaviour
{
    public Image colorSwatch;
    public TMPro.TextMeshProUGUI nameLabel;

    private UIChangeMPPlayerLook _changeLookUI;
    private int _groupId;

    /// <summary>
    /// Call this before OnButtonPressed; _changeLookUI is only assigned here.
    /// </summary>
    public void Setup(int groupId, string groupName, Color currentColor, UIChangeMPPlayerLook parent)
    {
        _groupId = groupId;
        _changeLookUI = parent;

        if (nameLabel != null)
            nameLabel.text = groupName;

        // Missing label or swatch references are skipped, so the button still works without them.
        if (colorSwatch != null)
            colorSwatch.color = currentColor;
    }

    public void UpdateColor(Color color)
    {
        if (colorSwatch != null)
            colorSwatch.color = color;
    }

    public void OnButtonPressed()
    {
        _changeLookUI.SelectColorGroup(_groupId);
    }
}
