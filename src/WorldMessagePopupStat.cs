using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Stat change popup (icon, name and amount) that keeps its slot beside the player's head while
/// it is shown; slots are handed out and freed by GameHandler.
/// </summary>
public class WorldMessagePopupStat : WorldMessagePopup
{
    public Image statIcon;
    public TMPro.TMP_Text statNameText;
    public Color positiveColor = new Color(0.45f, 0.9f, 0.45f);
    public Color negativeColor = new Color(0.9f, 0.3f, 0.3f);

    private float _yOffset;
    private float _horizontalOffset;

    public void InitPopup(string message, Vector3 newOrigin, Vector3 viewerDirection, float duration, Sprite icon,
        string statName, bool positive, float startDelay, float yOffset, float horizontalOffset)
    {
        _yOffset = yOffset;
        _horizontalOffset = horizontalOffset;
        SetText(message, positive ? positiveColor : negativeColor);
        if (statIcon) statIcon.sprite = icon;
        if (statNameText) statNameText.text = statName;
        Place(newOrigin, viewerDirection);
        StartPopup(duration, 6f, 1f, startDelay);
    }

    private void LateUpdate()
    {
        // Follows the head: same level right vector and slot offsets that GameHandler spawned it with.
        var head = GameHandler.INSTANCE ? GameHandler.INSTANCE.playerHeadset : null;
        if (!head) return;
        Vector3 right = head.right;
        right.y = 0f;
        if (right.sqrMagnitude > 0f) right.Normalize();
        Place(head.position + right * _horizontalOffset + Vector3.up * _yOffset, -head.forward);
    }

    private void OnDestroy()
    {
        if (GameHandler.INSTANCE) GameHandler.INSTANCE.UnregisterStatPopupInWorld(this);
    }
}
