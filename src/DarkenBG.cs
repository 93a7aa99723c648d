/*
 * Fades a UI image and darkens child text based on headset distance, polling on a coroutine.
 * Enabling captures components and starts the loop. Disabling stops it.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DarkenBG : MonoBehaviour
{
    private Image _img;
    private TextMeshPro _text;
    private Color _textStartColor;
    private bool _textColorSet;

    void OnEnable()
    {
        _img = GetComponent<Image>();
        // Stops the overlay from catching UI raycasts.
        if (_img)
            _img.raycastTarget = false;

        _text = GetComponentInChildren<TextMeshPro>();
        // Stores the text's colour only on the first enable, before any darkening is applied.
        if (_text && !_textColorSet)
        {
            _textStartColor = _text.color;
            _textColorSet = true;
        }

        StartCoroutine(CheckDistance());
    }

    void OnDisable()
    {
        StopAllCoroutines();
    }

    IEnumerator CheckDistance()
    {
        float distance = 15.5f;
        // Fading runs between 8.5 and 15.5 units.
        float closest = distance - 7f;
        // The base colour is read once, and only its alpha is changed afterwards.
        Color c = _img != null ? _img.color : _text != null ? _text.color : Color.black;
        var wait = new WaitForSeconds(0.07f);
        while (true)
        {
            if (GameHandler.INSTANCE.playerHeadset)
            {
                float d = Vector3.Distance(GameHandler.INSTANCE.playerHeadset.position, transform.position);
                // Lerp clamps the factor to 0..1. For example, d=10 gives 1.5/7≈0.214, which is
                // then scaled.
                float cNum = Mathf.Lerp(0, 1, (d - closest) / (distance - closest));

                if (cNum < 0.5f)
                {
                    // 0.214 becomes 0.343. Factors from about 0.31 up to 0.5 flatten to 0.5.
                    cNum *= 1.6f;
                    cNum = Mathf.Min(cNum, 0.5f);
                }

                if (_img)
                {
                    // The image is hidden at a factor of 0, which means 8.5 units or closer.
                    if (cNum <= 0f && _img.enabled)
                        _img.enabled = false;
                    else if (!_img.enabled && cNum > 0f)
                        _img.enabled = true;

                    c.a = cNum;
                    _img.color = c;
                }

                if (_text)
                {
                    cNum = Mathf.Clamp01(cNum);
                    // Farther away means darker text.
                    _text.color = Color.Lerp(_textStartColor, Color.black, cNum);
                }
            }
            else
            {
                // Without a headset it retries after the same delay.
                ADVRLogger.LogWarning("DarkenBG: We never got a player headset!");
                yield return wait;
                continue;
            }

            yield return wait;
        }
    }
}
