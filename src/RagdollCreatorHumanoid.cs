/*
 * Turns a humanoid into a physics ragdoll when its LivingBase dies, on either the predicted death
 * or the networked one. It strips the network rigidbody, the animator, IK and the chosen
 * behaviours, colliders and rigidbodies, and can move the whole hierarchy to the
 * OnlyStaticAndGround layer. Then it makes every child rigidbody dynamic and pushes the chosen
 * ones away from the player.
 */
using System.Collections;
using RootMotion.FinalIK;
using UnityEngine;

[RequireComponent(typeof(LivingBase))]
public class RagdollCreatorHumanoid : MonoBehaviour
{
    [Header("Configuration")] public Animator animatorToDisable;

    public MonoBehaviour[] behavioursToDisable;
    public Rigidbody[] rigidbodiesToRemove;
    public Collider[] collidersToRemove;
    public Rigidbody[] rbsToKnockback;
    public bool setOnOnlyStaticAndGroundLayer = true;
    public float knockbackStrength = 8;
    /// <summary>
    /// Makes the second of the two death events, predicted or networked, do nothing.
    /// </summary>
    private bool _hasCreatedRagdoll;

    private void Start()
    {
        LivingBase lb = GetComponent<LivingBase>();
        lb.DeathEventNetwork += OnDeath;
        lb.DeathEventPredicted += OnPredictDeath;
    }

    private void OnPredictDeath(LivingBase l)
    {
        CreateRagdoll(true);
    }


    private void OnDeath(LivingBase l)
    {
        CreateRagdoll(false);
    }

    public void CreateRagdoll(bool pIsPredicted)
    {
        if (_hasCreatedRagdoll)
            return;

        _hasCreatedRagdoll = true;

        ADVRNetworkRigidbody nrb = GetComponent<ADVRNetworkRigidbody>();
        if (nrb != null)
            Destroy(nrb); //will cause over-syncing and movement jitter while physicallly moving;

        animatorToDisable.enabled = false;

        FullBodyBipedIK ik = GetComponent<FullBodyBipedIK>();
        if (ik != null)
            ik.enabled = false;

        Vector3 lKnockbackDir;
        foreach (MonoBehaviour lToDisable in behavioursToDisable)
        {
            if (lToDisable is LivingBase && pIsPredicted)//living base should stay active since its disabled via network or after it reconciles
                StartCoroutine(DeactivateWhenDead(lToDisable));
            else
                lToDisable.enabled = false;
        }

        foreach (Collider c in collidersToRemove)
        {
            Destroy(c);
        }

        foreach (Rigidbody rb in rigidbodiesToRemove)
        {
            Destroy(rb);
        }

        if (setOnOnlyStaticAndGroundLayer)
        {
            foreach (Transform tb in transform.GetComponentsInChildren<Transform>())
                tb.gameObject.layer = LayerMask.NameToLayer("OnlyStaticAndGround");
        }


        // Destroy takes effect at the end of the frame, so bodies listed for removal are still
        // found and switched here.
        foreach (Rigidbody rb in transform.GetComponentsInChildren<Rigidbody>())
            rb.isKinematic = false;

        // Horizontal push away from the player, scaled randomly between 75% and 100% of
        // knockbackStrength. With the default 8 that is 6 to 8, and then y is replaced by a fixed
        // 2 upward.
        lKnockbackDir = (transform.position - GameHandler.INSTANCE.playerLiving.transform.position).normalized * Random.Range(knockbackStrength * 0.75f, knockbackStrength);
        lKnockbackDir.y = knockbackStrength * 0.25f;
        foreach (Rigidbody rb in rbsToKnockback)
        {
            // Kinematic bodies ignore velocity, so they are skipped.
            if (!rb.isKinematic)
                rb.linearVelocity = lKnockbackDir;
        }
    }

    /// <summary>
    /// WaitUntil checks isDead once per frame and disables the LivingBase only once the death is
    /// confirmed.
    /// </summary>
    IEnumerator DeactivateWhenDead(MonoBehaviour lToDisable)
    {
        yield return new WaitUntil(() => ((LivingBase)lToDisable).isDead);
        lToDisable.enabled = false;
    }
}
