/*
 * Forwards a hit to a Final IK HitReaction, multiplying the force direction by hitForce first.
 */
using RootMotion.FinalIK;
using UnityEngine;

public class HitReactionReference : MonoBehaviour
{
    public float hitForce = 3;

    public HitReaction hitReaction;

    public void DoHitReaction(Collider hitCollider, Vector3 forceDir, Vector3 hitPoint)
    {
        hitReaction.Hit(hitCollider, forceDir * hitForce, hitPoint);
    }
}
