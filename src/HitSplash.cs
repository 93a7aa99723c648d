/*
 * Shows a floating hit text that faces the player, grows in, drifts upward, shrinks out and
 * destroys itself. SetHitSplash sets the text, color and lifetime and schedules destruction;
 * Update then animates scale and height from _timeAlive.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HitSplash : MonoBehaviour
{
    public TextMeshPro textMeshPro;

    private float _scaleTimer;

    private float _timeAlive = 0f;

    private float _timeToStay;

    private float _initialScale;

    private bool _doAnimation;

    private void Start()
    {
        _initialScale = transform.localScale.x;
    }

    public void SetHitSplash(string hit)
    {
        SetHitSplash(hit, DamageType.BASE_DEFAULT);
    }

    public void SetHitSplash(string hit, DamageType damageType, bool crit = false, float timeToStay = 1f, bool doAnimation = true)
    {
        _doAnimation = doAnimation;
        _timeToStay = timeToStay;
        transform.LookAt(GameHandler.INSTANCE.playerHeadset);
        // LookAt aims at the headset; keeping only the yaw plus 180 degrees keeps the text upright
        // and turns its other side toward the player.
        transform.eulerAngles = new Vector3(0f, transform.eulerAngles.y + 180f, 0f);
        Object.Destroy(gameObject, timeToStay);
        if (textMeshPro != null)
        {
            textMeshPro.text = hit;
            // A damage type whose splash color has zero alpha falls back to red; crits override
            // this with white at a larger size.
            textMeshPro.color = ((damageType.hitSplashColor.a == 0f) ? Color.red : damageType.hitSplashColor);
            textMeshPro.fontSize = 7.22f;
            if (crit)
            {
                textMeshPro.color = Color.white;
                textMeshPro.fontSize = 12f;
            }
        }
    }

    private void Update()
    {
        if (_doAnimation)
        {
            if (_timeAlive < 0.125f)
            {
                // Scale grows at 8 times the initial scale per second for the first 0.125 s, so
                // with initial scale 1 it hits the clamp of 1 at 0.125 s; the last 0.125 s mirrors
                // this.
                _scaleTimer += GameHandler.DELTA_TIME * 8f * _initialScale;
            }
            else if (_timeAlive > _timeToStay - 0.125f)
            {
                _scaleTimer -= GameHandler.DELTA_TIME * 8f * _initialScale;
            }
            _scaleTimer = Mathf.Max(0f, Mathf.Min(1f, _scaleTimer));
            transform.localScale = Vector3.one * (_scaleTimer * _initialScale);
            _timeAlive += GameHandler.DELTA_TIME;
            // Rise speed is 1.5 divided by the lifetime, so the splash rises about 1.5 units over
            // its life whatever timeToStay is.
            transform.position += new Vector3(0f, 1.5f * GameHandler.DELTA_TIME * (1f / _timeToStay), 0f);
        }
    }
}
