/*
 * Makes an enemy that cannot reach a player below it play a throw animation and hurl a projectile
 * at the closest player. The ignore-player event sets _inRoutine and, after a random delay of up
 * to half a second, fires animationToTrigger. While _inRoutine is set, Update turns the enemy
 * toward the nearest player's head. The public Throw, sound, TriggerPickupCube and EndRoutine
 * methods carry out the rest of the sequence, and EndRoutine clears the flag so the next event can
 * start another throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AICantReachPlayerThrowObject : AICantReachPlayer
{
    [Header("Configuration")]
    public string animationToTrigger;

    public GameObject projectileToThrow;
    public Transform throwPosition;
    public float throwSpeed = 8f;

    [Header("Sounds")]
    public string pickupSound;

    public string throwSound;

    /// <summary>
    /// Keeps a second throw from starting while one is underway; only EndRoutine clears it.
    /// </summary>
    bool _inRoutine = false;
    Animator _animo;
    ADVRNetworkAnimator _networkAnimator;
    Collider[] _collsToIgnore;
    Fusion.NetworkObject _networkObject;

    public override void Spawned()
    {
        base.Spawned();
        _animo = GetComponent<Animator>();
        _collsToIgnore = GetComponentsInChildren<Collider>();
        _networkObject = GetComponent<Fusion.NetworkObject>();
        _networkAnimator = GetComponent<ADVRNetworkAnimator>();
        GetComponent<LivingBase>().DeathEventNetwork += AICantReachPlayerThrowObject_DeathEvent;
    }

    private void AICantReachPlayerThrowObject_DeathEvent(LivingBase l)
    {
        // Disabling the component stops Update from turning the enemy after death.
        this.enabled = false;
    }

    public override void _aiWalkToEnemy_OnIgnorePlayerIfBelow()
    {
        if (!_inRoutine)
        {
            _inRoutine = true;
            StartCoroutine(CallAnimation());
        }
    }

    IEnumerator CallAnimation()
    {
        yield return new WaitForSeconds(UnityEngine.Random.Range(0f, 0.5f));

        _networkAnimator.SetTrigger(animationToTrigger);
    }

    public override void _aiWalkToEnemy_OnPathCalculated(bool foundPath)
    {
    }

    void Update()
    {
        if (_inRoutine)
        {
            NetworkHandler.SpawnedPlayerInfo _closestPlayer = GameHandler.INSTANCE.GetClosestPlayerFrom(transform.position);
            if (_closestPlayer != null)
            {
                transform.rotation = Util.SmoothLookY(transform, (_closestPlayer.playerHead.transform.position - transform.position), 2f);
            }
        }
    }

    public void Throw()
    {
        if (HasStateAuthority)
        {
            StartCoroutine(IThrow());
        }

        IEnumerator IThrow()
        {
            // Waits until the end of the frame, then fires only if a player is still present.
            yield return new WaitForEndOfFrame();

            NetworkHandler.SpawnedPlayerInfo _closestPlayer = GameHandler.INSTANCE.GetClosestPlayerFrom(transform.position);
            if (_closestPlayer != null)
            {
                // Aims from the throw position at a point a quarter unit below the closest
                // player's head, then hides the held object and spins the projectile.
                UnityEngine.Vector3 dir = (_closestPlayer.playerHead.transform.position + Vector3.down * 0.25f) - throwPosition.position;
                UnityEngine.GameObject thrownObject = GameHandler.INSTANCE.FireProjectile(_networkObject, dir.normalized, projectileToThrow, throwPosition.position, _collsToIgnore, throwSpeed);
                throwPosition.gameObject.SetActive(false);
                thrownObject.GetComponent<Rigidbody>().angularVelocity = new Vector3(35f, 35f, 35f);
            }
        }
    }

    public void PlayPickupSound()
    {
        AudioManager.INSTANCE.PlaySoundLocal(pickupSound, transform.position);
    }

    public void PlayThrowSound()
    {
        AudioManager.INSTANCE.PlaySoundLocal(throwSound, transform.position);
    }

    public void TriggerPickupCube()
    {
        // Toggles the held object's visibility, so each call flips it; Throw hides it directly.
        throwPosition.gameObject.SetActive(!throwPosition.gameObject.activeSelf);
    }

    public void EndRoutine()
    {
        _inRoutine = false;
    }
}
