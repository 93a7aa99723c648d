/*
 * Applies a configured set of changes to its object when chosen LivingBase events fire. Start
 * subscribes Evaluate-calling handlers to each event listed in eventsToSubscribeTo. A death
 * triggers Evaluate on every peer that receives it, while a hit does so only on the state
 * authority. Evaluate sets rigidbody constraints, can turn off kinematic mode and turn on gravity,
 * disables the listed behaviours and GameObjects, and can stop every particle system and animator
 * underneath.
 */
using UnityEngine;
using Fusion;

public class LivingBaseProcedures : MonoBehaviour
{
    public ON_EVENT[] eventsToSubscribeTo;
    public enum ON_EVENT
    {
        ON_DEATH,
        ON_HIT
    }

    [Header("RigidBody Settings")]
    public RigidbodyConstraints rigidbodyConstraints;
    public bool turnOffKinematic;
    public bool enableGravity;

    [Header("Behaviour Settings")]
    public MonoBehaviour[] monoBehavioursToDisable;

    [Header("GameObject Settings")]
    public GameObject[] gameObjectsToDisable;

    [Header("Particle Settings")]
    public bool stopAllParticlesInHierarchy;

    [Header("Animator Settings")]
    public bool stopAllAnimatorsInHierarchy;

    LivingBase _lb;

    void Start()
    {
        _lb = GetComponent<LivingBase>();
 
        // An event listed twice is subscribed twice, so Evaluate runs twice for it.
        foreach (var eon in eventsToSubscribeTo)
        {
            switch (eon)
            {
                case ON_EVENT.ON_DEATH:
                    _lb.DeathEventNetwork += _lb_DeathEvent;
                    break;

                case ON_EVENT.ON_HIT:
                    _lb.HitEventNetwork += _lb_HitEventNetwork;
                    break;
            }
        }
    }

    void _lb_HitEventNetwork(HitEventInfosNetwork infos)
    {
        if(_lb.HasStateAuthority)
        {
            Evaluate();
        }
    }

    void Evaluate()  {

        Rigidbody rb = GetComponent<Rigidbody>();

        if (rb)
        {
            // Constraints are always overwritten when a Rigidbody exists. The two flags only
            // switch their settings one way, never back.
            rb.constraints = rigidbodyConstraints;

            if (turnOffKinematic)
            {
                rb.isKinematic = false;
            }

            if (enableGravity)
            {
                rb.useGravity = true;
            }
        }

        foreach (MonoBehaviour mo in monoBehavioursToDisable)
        {
            // Unlike the GameObject list below, these entries have no null check, so every slot
            // must reference a behaviour.
            mo.enabled = false;
        }


        foreach (GameObject go in gameObjectsToDisable)
        {
            if (go)
            {
                go.SetActive(false);
            }
        }

        if (stopAllParticlesInHierarchy)
        {
            // GetComponentsInChildren includes this object but skips inactive children by default,
            // so objects disabled above are not touched.
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>())
            {
                ps.Stop();
            }
        }

        if (stopAllAnimatorsInHierarchy)
        {
            foreach (Animator a in GetComponentsInChildren<Animator>())
            {
                a.enabled = false;
            }
        }
    }

    // Used for animations...
    public void SpawnObject(GameObject obj)
    {
        // The spawned object takes this transform's rotation, so it faces forward.
        GameHandler.INSTANCE.QueueInstantiate(obj, transform.position, transform.rotation);
    }
 
    private void _lb_DeathEvent(LivingBase l)
    {
        // The death path has no authority check, so it runs on every peer that receives the event.
        Evaluate();
    }
}
