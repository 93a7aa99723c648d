/*
 * Drives one plane renderer on the player controller for every screen overlay: the red hit flash,
 * colored pulsing effects, fades to and from black, a solid black screen and a steady red tint.
 * All of these share that renderer and _matOnHit, so flags keep them apart. _doesHitAnim, _red and
 * _isFadingOut make the pulse skip frames, and a hit is ignored while red or fading out. The
 * material is switched between baseHitMaterial and baseSolidMaterial, and colors are written
 * through the cached "_Color" property id.
 */
using System.Collections;
using UnityEngine;

public class PlayerHitEffect : MonoBehaviour
{
    [Sound]
    public string playerHitSound;

    public Material baseHitMaterial;
    public Material baseSolidMaterial;

    private bool _red;
    private bool _doesHitAnim;
    private Material _matOnHit;
    private bool _isFadingOut;
    [System.NonSerialized]
    public bool screenFadedOut;

    public float maxHitOpacity = 0.5f;

    private Coroutine _currentRunningRoutine;

    public void DoHitEffect()
    {
        if (!(_red || _isFadingOut))
        {
            StartCoroutine(Hit());
        }
    }

    public void SetRenderLayerFront(bool pValue)
    {
        // True puts the plane on the "Inventory" layer; false puts it on "UI".
        GameHandler.INSTANCE.playerController.hitPlaneRenderer.gameObject.layer = LayerMask.NameToLayer(pValue ? "Inventory" : "UI");
    }

    /// <summary>
    /// A running pulse is stopped first, so a new call replaces the color and timing instead of
    /// adding a second pulse.
    /// </summary>
    public void EnableActiveEffect(Color color, float speed = 6f, bool pulsate = true, float duration = 10f)
    {
        if (_flashRoutine != null)
        {
            StopCoroutine(_flashRoutine);
        }
        _flashRoutine = StartCoroutine(FlashActiveEffect(color, speed, pulsate, duration));
    }

    private Coroutine _flashRoutine;
    /// <summary>
    /// Runs for pDuration seconds of Time.time. Frames where a hit, the red tint or a fade-out owns
    /// the plane are skipped, and the pulse resumes afterwards if time remains.
    /// </summary>
    private IEnumerator FlashActiveEffect(Color pCol, float pSpeed, bool pPulaste, float pDuration)
    {
        float startTime = Time.time;
        float accumulatedTime = 0;

        MeshRenderer hitPlaneRenderer = GameHandler.INSTANCE.playerController.hitPlaneRenderer;
        Material lPulseMat = null;

        while (Time.time - startTime < pDuration)
        {
            yield return null;

            if (_doesHitAnim || _red || _isFadingOut)
            {
                continue;
            }

            // If another effect has changed the plane's material, a fresh baseHitMaterial is
            // assigned and remembered, so the pulse keeps coloring its own material.
            if (lPulseMat == null || hitPlaneRenderer.sharedMaterial != lPulseMat)
            {
                hitPlaneRenderer.material = baseHitMaterial;
                lPulseMat = hitPlaneRenderer.material;
            }
            _matOnHit = lPulseMat;
            hitPlaneRenderer.enabled = true;

            if (pPulaste)
            {
                float currentDuration = (Time.time - startTime) / pDuration;
                float speedModifier = currentDuration > 0.8f ? pSpeed + (currentDuration * 5) : pSpeed;

                accumulatedTime += Time.deltaTime * speedModifier;

                // Alpha swings between 0.05 and 0.25, and between 0.075 and 0.275 in the last 20%
                // of the duration. In that last stretch the speed also rises: at 0.9 of the way
                // with pSpeed 6, it is 10.5. Without pulsing, the color's own alpha is used.
                pCol.a = (Mathf.Sin(accumulatedTime) + 1) * 0.1f + (currentDuration > 0.8f ? 0.075f : 0.05f);
            }
            
            _matOnHit.SetColor(_color, pCol);
        }
        // At the end, the plane is hidden only if no red tint or fade-out is using it.
        if (!float.IsInfinity(pDuration) && !_red && !_isFadingOut)
        {
            hitPlaneRenderer.enabled = false;
        }
        _flashRoutine = null;
    }

    /// <summary>
    /// Hides the plane whichever effect is currently showing it.
    /// </summary>
    public void DisableActiveEffect()
    {
        if (_flashRoutine != null)
        {
            StopCoroutine(_flashRoutine);
            _flashRoutine = null;
        }

        GameHandler.INSTANCE.playerController.hitPlaneRenderer.enabled = false;
    }

    /// <summary>
    /// Restores the camera culling mask that SetBlack zeroes, switches to the solid material and
    /// replaces any running fade. fadeout = true raises alpha from 0 to 1 (to black); false lowers
    /// it from 1 to 0. At the default speed of 0.9, a full fade takes about 1.1 seconds.
    /// </summary>
    public void FadeScreen(bool fadeout, float speed = 0.9f)
    {
        MeshRenderer lHitPlane = GameHandler.INSTANCE.playerController.hitPlaneRenderer;
        if (lHitPlane == null)
        {
            return;
        }

        Camera.main.cullingMask = (int)GameHandler.INSTANCE.cameraCullingMask;
        lHitPlane.material = baseSolidMaterial;

        if (_currentRunningRoutine != null)
        {
            StopCoroutine(_currentRunningRoutine);
        }

        // Becomes true only when a fade-out completes, so callers can poll it.
        screenFadedOut = false;

        _matOnHit = lHitPlane.material;

        Color lGoalColor = fadeout ? new Color(0, 0, 0, 0f) : new Color(0, 0, 0, 1f);
        _matOnHit.SetColor(_color, lGoalColor);
        lHitPlane.enabled = true;

        _currentRunningRoutine = StartCoroutine(fadeout ? FadeOut() : FadeIn());
        IEnumerator FadeOut()
        {
            // This stays true after the fade-out ends, blocking hits and pulses until FadeIn
            // clears it.
            _isFadingOut = true;
            while (lGoalColor.a < 1f)
            {
                lGoalColor.a += GameHandler.DELTA_TIME * speed;
                _matOnHit.SetColor(_color, lGoalColor);
                yield return null;
            }

            _matOnHit.SetColor(_color, Color.black);
            screenFadedOut = true;
        }
        IEnumerator FadeIn()
        {
            while (lGoalColor.a > 0f)
            {
                lGoalColor.a -= GameHandler.DELTA_TIME * speed;
                _matOnHit.SetColor(_color, lGoalColor);
                yield return null;
            }

            // After a fade-in, the plane is hidden and baseHitMaterial is put back for later hits.
            _matOnHit.SetColor(_color, Color.clear);
            lHitPlane.enabled = false;
            _isFadingOut = false;
            lHitPlane.material = baseHitMaterial;
        }
    }

    /// <summary>
    /// Enabling shows an opaque black plane and sets the culling mask to 0, so the camera renders
    /// nothing else. Disabling restores the mask and hides the plane, unless a pulse is running and
    /// still using it.
    /// </summary>
    public void SetBlack(bool _enable)
    {
        if (!GameHandler.INSTANCE.initialized || GameHandler.INSTANCE.playerController == null) return;
        MeshRenderer hitPlaneRenderer = GameHandler.INSTANCE.playerController.hitPlaneRenderer;
        if (_enable)
        {
            hitPlaneRenderer.material = baseSolidMaterial;

            _matOnHit = hitPlaneRenderer.material;
            _matOnHit.SetColor(_color, new Color(0, 0, 0, 1));
            hitPlaneRenderer.enabled = true;

            Camera.main.cullingMask = 0;
        }
        else
        {
            Camera.main.cullingMask = (int)GameHandler.INSTANCE.cameraCullingMask;

            if (_flashRoutine == null)
            {
                hitPlaneRenderer.material = baseSolidMaterial;
                _matOnHit = hitPlaneRenderer.material;
                hitPlaneRenderer.enabled = false;
            }
        }
    }

    /// <summary>
    /// Sets or clears a steady red tint at alpha 0.5. With updateVisibilityStates, it first stops
    /// every coroutine on this component (hits, pulses and fades) and then shows or hides the plane
    /// to match. Without it, visibility is left as it is.
    /// </summary>
    public void SetRed(bool _val, bool updateVisibilityStates = true)
    {
        //If there is a HitAnim and it is different from red
        if (updateVisibilityStates)
        {
            StopAllCoroutines();
            _flashRoutine = null;
        }
        _doesHitAnim = false;
        MeshRenderer hitPlaneRenderer = GameHandler.INSTANCE.playerController.hitPlaneRenderer;
        // The colour is set on the material instance after baseSolidMaterial replaces the current one.
        _matOnHit = hitPlaneRenderer.material;
        _red = _val;
        if (_val)
        {
            hitPlaneRenderer.material = baseSolidMaterial;
            _matOnHit = hitPlaneRenderer.material;
            _matOnHit.SetColor(_color, new Color(1, 0, 0, 0.5f));
        }

        //fix bug where game gets stuck on black/red/etc UI after missing, removing, or turning off the pistol.
        if (updateVisibilityStates)
            hitPlaneRenderer.enabled = _val;
    }

    /// <summary>
    /// Plays the hit sound and a haptic pulse on both hands, then shows red at maxHitOpacity for
    /// 0.4 seconds. After that, alpha falls by 3 per second of DELTA_TIME; at the default 0.5 the
    /// fade lasts about 0.17 seconds.
    /// </summary>
    IEnumerator Hit()
    {
        MeshRenderer lHitPlane = GameHandler.INSTANCE.playerController.hitPlaneRenderer;
        _doesHitAnim = true;
        lHitPlane.material = baseHitMaterial;
        _matOnHit = lHitPlane.material;

        // Play Hit Sound
        AudioManager.INSTANCE.PlaySoundLocal(playerHitSound, transform.position);

        //bhaptics API
        GameHandler.INSTANCE.DoHapticPulse(PlayerHand.HandType.Both, 1f, 0.2f, 0.01f);

        Color lGoalColor = new Color(1, 0, 0, maxHitOpacity);

        _matOnHit.SetColor(_color, lGoalColor);
        lHitPlane.enabled = true;

        yield return new WaitForSeconds(0.4f);

        for (float lFadeOut = maxHitOpacity; lFadeOut > 0.0f; lFadeOut -= GameHandler.DELTA_TIME * 3)
        {
            lGoalColor.a = lFadeOut;
            _matOnHit.SetColor(_color, lGoalColor);
            yield return null;
        }

        lHitPlane.enabled = false;
        _doesHitAnim = false;
    }

    /// <summary>
    /// Shader property id for "_Color", used for every color write in this class.
    /// </summary>
    private static readonly int _color = Shader.PropertyToID("_Color");
}
