/*
 * Implements a humanoid enemy on top of EnemyBase. At spawn it caches its AI, HitReaction and
 * FullBodyBipedIK. It also gives each configured armor piece its health and decides whether that
 * piece is active. Every frame it turns to face the AI's target when the target is close and has
 * been seen. On death it turns off the animator, hit reaction and IK. Hit animations are skipped
 * while the animator's fallenDown flag is set. Animation events drive PlayStepSound, CanDealDamage
 * and OnStandUp.
 */
using Fusion;
using RootMotion.FinalIK;
using System;
using UnityEngine;

public class HumanBase : EnemyBase
{
    /// <summary>
    /// The hash is computed once, so each parameter access skips the string lookup.
    /// </summary>
    static readonly int _fallenDown = Animator.StringToHash("fallenDown");

    [Header("Human Infos")]
    public float distToStartSmoothLook = 4;
    public float smoothLookStrength = 0.5f;
    public float attackDistance;
    [Sound]
    public string stepSound;

    [HideInInspector]
    public bool canDealDamage;
    public float minHitStrengthForSweep = 5;
    AI _ai;

    bool _hasFallenDownParameter;

    [Header("Armor Setup")]
    public ArmorInfo[] armorInfos;

    [Header("Sweeping Mechanics")]
    public GameObject[] partsThatEnableSweep;

    [System.Serializable]
    public struct ArmorInfo
    {
        public ArmorPiece armorPiece;
        public short health;
        [Range(0, 1)]
        public float probToBeEnabled;
    }
    
    HitReaction _hitReaction;

    float _distanceToTarget = 0;

    FullBodyBipedIK _fullBodyBipedIK;

    public override void Spawned()
    {
        base.Spawned();

        _ai = GetComponent<AI>();
        _hitReaction = GetComponentInChildren<HitReaction>();
        _fullBodyBipedIK = GetComponentInChildren<FullBodyBipedIK>();

        foreach (var a in armorInfos)
        {
            // ArmorInfo is a struct, but armorPiece is a reference, so these writes reach the
            // actual component. Each spawn starts the armor at full health.
            a.armorPiece.MaxHealth = a.armorPiece.Health = a.health;
            a.armorPiece.gameObject.SetActive(Util.IsValid(a.probToBeEnabled));
        }

        // This is checked once, so HandleHitAnimation never reads a parameter the controller
        // lacks.
        _hasFallenDownParameter = Util.HasParameter("fallenDown", animo);
    }

    public void PlayStepSound()
    {
        AudioManager.INSTANCE.PlaySoundLocal(stepSound, transform.position + Vector3.up * 0.05f, 1f, 1f);
    }


    public override void OnDeath()
    {
        base.OnDeath();

        if (animo)
        {
            animo.enabled = false;
        }

        if (_hitReaction)
        {
            _hitReaction.enabled = false;
        }

        if (_fullBodyBipedIK)
        {
            _fullBodyBipedIK.enabled = false;
        }
    }

    protected override void OnDeathNetwork()
    {
        base.OnDeathNetwork();

        if (_fullBodyBipedIK)
        {
            // The networked death path disables only the IK, leaving the animator and hit reaction
            // as they are.
            _fullBodyBipedIK.enabled = false;
        }
    }

    public void CanDealDamage(int b)
    {
        // Animation events pass an int: any nonzero value enables damage, and 0 disables it.
        canDealDamage = Convert.ToBoolean(b);
    }

    // Called by stand animations
    public void OnStandUp()
    {
        animo.SetBool(_fallenDown, false);
    }

    public override void HandleHitAnimation(NetworkObject pSource)
    {
        // Prevent hit anims if we are currently fallen down and getting up
        if(_hasFallenDownParameter && animo.GetBool(_fallenDown))
        {
            return;
        }

        base.HandleHitAnimation(pSource);
    }

    public override void Update()
    {
        base.Update();

        // Without an AI component the target counts as seen. Otherwise the AI must have seen it,
        // must not be stunned and must be enabled.
        bool hasSeenTarget = !_ai || (_ai.networkedHasSeenTarget && !_ai.IsStunned() && _ai.enabled);

 
        // Distance is refreshed only every 50th frame, so the check below can use a stale value.
        // Because the field starts at 0, the check passes until the first refresh.
        if (Time.frameCount % 50 == 0 && _ai && _ai.networkedCustomTarget)
        {
            _distanceToTarget = Vector3.Distance(transform.position, _ai.networkedCustomTarget.transform.position);
        }

        if (_distanceToTarget < distToStartSmoothLook && hasSeenTarget && _ai && _ai.networkedCustomTarget)
        {
            // We do smooth looking for our enemies... :)

            SmoothLook(_ai.networkedCustomTarget.transform.position - transform.position, smoothLookStrength);
            // Only the yaw is kept, so smooth looking never tilts the body.
            transform.rotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
        }
    }
}
