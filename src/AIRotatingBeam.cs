/*
 * Switches a set of attack beams on and off from a networked targeting flag. While the target has
 * been seen, it also spins a child part and steers the whole object toward the closest player's
 * head. Only the state authority writes _isTargeting, and every peer reacts through the
 * OnChangedRender callback, so the beams switch on each client. Death turns the beams off directly
 * without changing the flag.
 */
using Fusion;
using UnityEngine;

[NetworkBehaviourWeaved(4)]
public class AIRotatingBeam : AI
{
    [Header("Configuration")]
    public AttackBeam[] attackBeams;
    public float rotationSpeed = 10f;
    public float targetPlayerSpeed = 1f;
    public Transform rotatePart;

    [Networked, OnChangedRender(nameof(OnIsTargetingChanged))]
    private NetworkBool _isTargeting { get; set; } = false;

    public override void Spawned()
    {
        base.Spawned();
        
        GetComponent<LivingBase>().DeathEventNetwork += AIRotatingBeam_DeathEventNetwork;
    }

    private void AIRotatingBeam_DeathEventNetwork(LivingBase l)
    {
        SetBeamState(false);
    }

    private void OnIsTargetingChanged()
    {
        if (_isTargeting)
            SetBeamState(true);
        else
            SetBeamState(false);
    }

    private void SetBeamState(bool pEnabled)
    {
        foreach (AttackBeam b in attackBeams)
        {
            if (pEnabled)
                b.EnableBeam();
            else
                b.DisableBeam();
        }
    }
    
    public override void OnLooseTarget()
    {
        if (HasStateAuthority)
            _isTargeting = false;
    }

    public override void OnSeeTarget()
    {
        if (!_isTargeting && HasStateAuthority)
        {
            _isTargeting = true;
            // The spin pose is reset only on the change from not targeting to targeting, so each
            // new engagement starts from identity.
            rotatePart.transform.localRotation = Quaternion.identity;
        }
    }

    public override void Update()
    {
        base.Update();
        
        if (networkedHasSeenTarget)
        {
            // The child spins about its local X axis at rotationSpeed degrees per second.
            rotatePart.Rotate(Vector3.left * GameHandler.DELTA_TIME * -rotationSpeed);
            Vector3 nextForward = (GI.GetClosestPlayerFrom(transform.position).playerHead.transform.position - transform.position).normalized;
            // Each frame closes the fraction targetPlayerSpeed*DELTA_TIME of the gap to the player
            // direction. For example, 1 * 0.02 moves 2% of the remaining difference per frame, so
            // the turn eases in rather than snapping.
            transform.forward = Vector3.Lerp(transform.forward, nextForward, targetPlayerSpeed * GameHandler.DELTA_TIME);
        }
        
    }
}
