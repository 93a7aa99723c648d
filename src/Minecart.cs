/*
 * Runs a networked minecart that a player can launch by hitting it with a weapon, and that dies on
 * hard impacts. Weapon hits are checked on every peer. The peer owning the weapon, or any peer in
 * single player, asks for authority over the cart and then launches it along the headset's
 * flattened forward direction. The crash check runs only where the cart has state authority.
 * AdjustVolume ties the rolling sound to the cart's speed until it nearly stops.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Minecart : ADVRNetworkBehaviour
{
    [Header("Settings")] public float minimumNeededImpactMagnitude = 6f;
    public float maximumLaunchMagnitude = 10f;
    public float launchMagnitudeMultiplier = 1.5f;

    private LivingBase _lb;
    private Rigidbody _rb;
    private AudioSource _audio;
    private ADVRNetworkRigidbody _netRb;

    private void Start()
    {
        _lb = GetComponent<LivingBase>();
        _rb = GetComponent<Rigidbody>();
        _audio = GetComponent<AudioSource>();
        _netRb = GetComponent<ADVRNetworkRigidbody>();
    }

    private void FixedUpdate()
    {
        if (_rb.linearVelocity.magnitude > 0.01f)
        {
            var realAngularVelocity = _rb.angularVelocity;
            // While moving, yaw spin is scaled by 2 × dt², e.g. 0.0008 at a 0.02 s step, so the
            // cart barely turns about Y.
            realAngularVelocity.y *= Time.fixedDeltaTime / (0.5f / Time.fixedDeltaTime);
            _rb.angularVelocity = realAngularVelocity;
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (_rb == null)
        {
            return;
        }

        // Handled before the authority check so that a non-owning peer can still start a launch.
        HandleWeaponImpact(collision);
        if (!HasStateAuthority)
        {
            return;
        }

        if (_rb.linearVelocity.magnitude <= 1.5f)
        {
            return;
        }

        // Only the Static and NonStatic layers can destroy the cart, and only when it moves faster
        // than 1.5 m/s and the collision's relative speed is over 5.
        if (collision.gameObject.layer != LayerMask.NameToLayer("Static") &&
            collision.gameObject.layer != LayerMask.NameToLayer("NonStatic")) return;

        if (collision.relativeVelocity.magnitude <= 5f) return;

        _lb.OnDeath();
    }

    private void HandleWeaponImpact(Collision collision)
    {
        if (!collision.gameObject.CompareTag("PlayerWeapon")) return;
        var weapon = collision.gameObject.GetComponentInParent<WeaponBase>();
        if (weapon == null) return;
        if (!weapon.networkObject.HasStateAuthority && !GI.IsSinglePlayer()) return;

        float magnitude = weapon.handleVelocity.GetVelocityEstimate().magnitude;
        if (magnitude < minimumNeededImpactMagnitude)
        {
            return;
        }

        _netRb.MarkForStateAuthoritySwitch();
        RunActionAsAuthorityOrRequestSwitch(() =>
        {
            Vector3 forwardNoY = GameHandler.INSTANCE.playerHeadset.forward;
            forwardNoY.y = 0;
            forwardNoY = forwardNoY.normalized;

            _rb.linearDamping = 0f;
            transform.forward = forwardNoY;
            // Zero damping keeps the cart rolling, and its speed is the weapon speed × 1.5,
            // capped, e.g. 8 → 12 → 10.
            _rb.linearVelocity = forwardNoY * Mathf.Min(magnitude * launchMagnitudeMultiplier, maximumLaunchMagnitude);
            _audio.Play();
            StartCoroutine(AdjustVolume());
        });
    }

    private IEnumerator AdjustVolume()
    {
        // Skips one frame before reading the speed the launch just set.
        yield return null;
        while (_rb.linearVelocity.magnitude > 0.25f)
        {
            // Volume follows speed, e.g. 0.4 m/s gives 0.8, and the sound stops once the cart
            // slows to 0.25 m/s or less.
            _audio.volume = Mathf.Min(1f, _rb.linearVelocity.magnitude * 2f);
            yield return null;
        }

        _audio.Stop();
    }
}
