/*
 * Runs a fire trap that switches its lights, particle emission, damage collider and sound together
 * through SetFiring. With continuousShoot set, enabling only makes the sound loop and nothing here
 * starts firing, so SetFiring has to be called for it. Otherwise OnEnable starts ShootingRoutine,
 * which waits for a player to exist, fires for shootTimeOn, fades the sound out and then waits out
 * the rest of the off time. OnDisable stops the routine, leaving the trap in whatever state it was
 * last set to.
 */
using System.Collections;
using UnityEngine;

public class FireShootingTrap : MonoBehaviour
{
    public float shootTimeOn = 2f, shootTimeOff = 2f;
    public bool continuousShoot;

    public ParticleSystem particles;
    /// <summary>
    /// Cached in OnEnable from particles.emission, so SetFiring must not run before OnEnable.
    /// </summary>
    private ParticleSystem.EmissionModule _emissionModule;

    public BoxCollider damageCollider;

    private DamageArea _dmgArea;
    private AudioSource _audioSource;

    public GameObject[] lights;

    /// <summary>
    /// Multiplier on the per-frame volume drop, so the fade lasts about 1 / _fadeOutTime seconds
    /// (0.5 s at 2).
    /// </summary>
    private float _fadeOutTime = 2f;

    /// <summary>
    /// Turns every part of the trap on or off in one call so that the visuals, damage and sound
    /// stay in step.
    /// </summary>
    public void SetFiring(bool val)
    {
        foreach (var c in lights)
        {
            c.SetActive(val);
        }

        _emissionModule.enabled = val;
        damageCollider.enabled = val;

        if (val)
        {
            _audioSource.Play();
        }
        else
        {
            _audioSource.Stop();
        }
    }

    private void OnEnable()
    {
        _emissionModule = particles.emission;

        _audioSource = GetComponent<AudioSource>();

        if (continuousShoot)
        {
            _audioSource.loop = true;
        }
        else
        {
            StartCoroutine(ShootingRoutine());
        }
    }

    private void OnDisable()
    {
        StopAllCoroutines();
    }

    IEnumerator ShootingRoutine()
    {
        while (true)
        {
            // Does nothing until a player exists, since the distance check below reads the
            // player's position.
            while (GameHandler.INSTANCE.playerLiving == null)
            {
                yield return null;
            }

            // A player more than 15 m away adds a 1.5 s pause before the next burst.
            if (Vector3.Distance(transform.position, GameHandler.INSTANCE.playerLiving.transform.position) > 15f)
            {
                yield return new WaitForSeconds(1.5f);
            }

            _audioSource.volume = 1;
            _audioSource.Play();
            SetFiring(true);

            yield return new WaitForSeconds(shootTimeOn);
            SetFiring(false);
            float volumeFadeOut = 1f;

            // Volume drops by GameHandler.DELTA_TIME × _fadeOutTime each frame, e.g. at 0.02 s per
            // frame it falls 0.04 per frame and reaches zero after about 25 frames.
            while (volumeFadeOut > 0)
            {
                _audioSource.volume = volumeFadeOut;
                yield return null;
                volumeFadeOut -= GameHandler.DELTA_TIME * _fadeOutTime;
            }
            _audioSource.Stop();

            // The fade already used about 1 / _fadeOutTime seconds, so that is taken off the off
            // time, e.g. 2 − 0.5 = 1.5 s.
            yield return new WaitForSeconds(shootTimeOff - 1f / _fadeOutTime);
        }
    }
}
