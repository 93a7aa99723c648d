/*
 * Places a message as world-space text in front of the viewer and animates its scale with a
 * coroutine. After an optional delay it grows from zero to popupScale, stays at that size for
 * duration seconds, shrinks back to zero and destroys its GameObject. InitPopup calls SetText,
 * Place and StartPopup in that order, and subclasses can reuse those protected steps.
 */
using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// Text that pops up in front of the viewer, stays for a while, shrinks away and removes itself.
/// </summary>
public class WorldMessagePopup : MonoBehaviour
{
    public TMP_Text text;
    [Tooltip("Distance from the origin (the viewer's head) at which the popup floats.")]
    public float distanceToViewer = 1.5f;

    /// <param name="viewerDirection">Direction from the popup towards the viewer (the negated view direction).</param>
    public void InitPopup(string message, Vector3 newOrigin, Vector3 viewerDirection, float duration, float popupSpeed,
        Color textOverrideColor, float popupScale, float startDelay, bool allowRichTextTags)
    {
        // Unless rich text is allowed, noparse tags make TextMeshPro show any tags in the message
        // literally.
        SetText(allowRichTextTags ? message : "<noparse>" + message + "</noparse>", textOverrideColor);
        Place(newOrigin, viewerDirection);
        StartPopup(duration, popupSpeed, popupScale, startDelay);
    }

    protected void SetText(string message, Color color)
    {
        // When no text is assigned, the first TMP_Text among the children is used, including
        // inactive ones.
        if (!text) text = GetComponentInChildren<TMP_Text>(true);
        text.text = message;
        text.color = color;
    }

    protected void Place(Vector3 origin, Vector3 viewerDirection)
    {
        viewerDirection.Normalize();
        // A zero direction normalizes to zero, which leaves the popup at the origin with its
        // rotation unchanged.
        transform.position = origin - viewerDirection * distanceToViewer;
        // World-space text reads correctly when its forward points away from the viewer.
        if (viewerDirection != Vector3.zero) transform.rotation = Quaternion.LookRotation(-viewerDirection);
    }

    protected void StartPopup(float duration, float popupSpeed, float popupScale, float startDelay)
    {
        transform.localScale = Vector3.zero;
        StartCoroutine(PopupRoutine(duration, popupSpeed, popupScale, startDelay));
    }

    private IEnumerator PopupRoutine(float duration, float popupSpeed, float popupScale, float startDelay)
    {
        if (startDelay > 0f) yield return new WaitForSeconds(startDelay);
        // t rises by popupSpeed per second, so a popupSpeed of 6 grows the popup in about 1/6 s;
        // with zero speed, t stays at 0 and the loop keeps running.
        for (float t = 0f; t < 1f; t += Time.deltaTime * popupSpeed)
        {
            transform.localScale = Vector3.one * (popupScale * t);
            yield return null;
        }
        // Sets the exact scale, because the loop ends with t just below 1.
        transform.localScale = Vector3.one * popupScale;
        yield return new WaitForSeconds(duration);
        for (float t = 1f; t > 0f; t -= Time.deltaTime * popupSpeed)
        {
            transform.localScale = Vector3.one * (popupScale * t);
            yield return null;
        }
        Destroy(gameObject);
    }
}
