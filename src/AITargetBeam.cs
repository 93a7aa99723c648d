/*
 * A beam enemy whose state authority turns it toward its target while the target is seen. The
 * networked _isTargeting flag is set on first sighting and cleared on loss, and its change
 * callback switches every attack beam on or off on each peer. Predicted and networked death events
 * both switch the beams off locally, and spawning sets a default despawn time of 0.25 seconds.
 */
using UnityEngine;
using Fusion;

public class AITargetBeam : AI
{
    [Header("Configuration")]
    public AttackBeam[] attackBeams;
    public float targetingStrength;
    [Range(0f, 2f)]public float maxRotationPerFrame = 2f;

    [Networked, OnChangedRender(nameof(OnIsTargetingChanged))]
    public NetworkBool _isTargeting { get; set; }

    public override void Spawned()
    {
        base.Spawned();
        enemyBase.DeathEventNetwork += EnemyBase_DeathEventNetwork;
        enemyBase.DeathEventPredicted += EnemyBase_DeathEventPredicted;
		GetComponent<LivingBase>().SetDefaultDespawnAfterTime(0.25f);
    }

    private void EnemyBase_DeathEventPredicted(LivingBase l)
    {
        SetBeamState(false);
    }

    private void EnemyBase_DeathEventNetwork(LivingBase l)
    {
        SetBeamState(false);
    }

    public override void OnLooseTarget()
    {
        if(Object.HasStateAuthority)
        _isTargeting = false;
    }

    public override void OnSeeTarget()
    {
        if (!_isTargeting && Object.HasStateAuthority)
        {
            transform.forward = (transform.position - GameHandler.INSTANCE.playerHeadset.transform.position).normalized;
            _isTargeting = true;
        }
    }

    private void OnIsTargetingChanged()
    {
        if (_isTargeting)
        {
            SetBeamState(true);
        }
        else
        {
            SetBeamState(false);
        }
    }

    private void SetBeamState(bool pEnabled)
    {
        foreach (var item in attackBeams)
        {
            if (pEnabled)
                item.EnableBeam();
            else
                item.DisableBeam();
        }
    }

    public override void Update()
    {
        base.Update();

        if (Object.HasStateAuthority && networkedHasSeenTarget)
        {
            RotateTowardsPlayer();
        }
    }

    private void RotateTowardsPlayer()
    {
        //Rotate the gameobject towards the target
        if (GameHandler.INSTANCE.playerHeadset != null)
        {
            // Points from the target's head to this object, so it is negated below to look at the
            // head.
            var pos = transform.position - GetCustomTargetHead().transform.position;
            var _objectDirection = pos.normalized;

            // In single player the smoothed rotation is applied with no limit.
            if (GI.IsSinglePlayer())
            {
                transform.rotation = SmoothLookXYZ(-_objectDirection, Vector3.up, targetingStrength);
            }
            else
            {
                var q = SmoothLookXYZ(-_objectDirection, Vector3.up, targetingStrength);
                var a = Quaternion.Angle(transform.rotation, q);
                // In multiplayer the turn is limited. If the smoothed rotation would move more
                // than maxRotationPerFrame degrees, targetingStrength is scaled by
                // maxRotationPerFrame / a; for example, a = 6 with the default 2 uses a third of
                // the strength.
                if (a > maxRotationPerFrame && a != 0)
                {
                    q = SmoothLookXYZ(-_objectDirection, Vector3.up, targetingStrength * (maxRotationPerFrame / a));
                }
                transform.rotation = q;
            }
        }
    }
}
