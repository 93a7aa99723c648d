/*
 * Turns an object into a physics ragdoll when its LivingBase raises the network death event. The
 * subscription is added in OnEnable and removed in OnDisable. The coroutine waits a frame, and for
 * humanoids it moves baseObj and the connectors under a new root. It then disables the animator
 * and scripts, destroys the listed objects and joints, and gives baseObj a Rigidbody if it has
 * none. Next it ties each connector to its connectsTo, or to baseObj, with a stiff spring joint.
 * Finally it launches the pieces away from the local player and disables the LivingBase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RagdollCreator : MonoBehaviour
{
    [Header("Configuration")]
    public Rigidbody rbToRemoveOnCreate;
    public GameObject baseObj;
    public float knockbackMultiplier = 1;
    public bool isHumanoid;
    public int massToInit = 50;
    public MonoBehaviour[] scriptsToDisable;
    public Joint[] jointsToBreak;
    public GameObject[] objectsToDestroy;
    public Animator animatorToDisable;

    [Header("Connector Info")]
    public ConnectorInfo[] connectors;

    public bool forceOnEnemyLayer;

    [Serializable]
    public class ConnectorInfo
    {
        public GameObject connector;
        public Transform connectsTo;
    }

    public LivingBase livingBase;

    GameObject _ragdollBaseObject;

    void OnEnable()
    {
        if (livingBase)
        {
            livingBase.DeathEventNetwork += LivingBase_DeathEvent;
        }
    }

    void OnDisable()
    {
        if (livingBase)
        {
            livingBase.DeathEventNetwork -= LivingBase_DeathEvent;
        }
    }

    private void LivingBase_DeathEvent(LivingBase l)
    {
        StartCoroutine(CreateRagdoll());
    }


    IEnumerator CreateRagdoll()
    {
        // All work starts on the next frame, after the death event's other handlers have returned.
        yield return null;

        if (isHumanoid)
        {
            // The new root sits at baseObj's position. Reparenting keeps each child's world pose.
            _ragdollBaseObject = new GameObject("RagdollBase_" + gameObject.name);
            _ragdollBaseObject.transform.position = baseObj.transform.position;
            baseObj.transform.parent = _ragdollBaseObject.transform;

            foreach (ConnectorInfo con in connectors)
            {
                // Only connectors that still have a parent are moved, and root-level ones stay
                // where they are.
                if (con != null && con.connector != null && con.connector.transform.parent != null)
                {
                    con.connector.transform.parent = _ragdollBaseObject.transform;
                }
            }
        }

        if (animatorToDisable)
        {
            animatorToDisable.enabled = false;
        }

        foreach (MonoBehaviour mb in scriptsToDisable)
        {
            if (mb == null)
                continue;

            mb.enabled = false;
        }

        foreach (GameObject go in objectsToDestroy)
        {
            if (go != null)
                Destroy(go.gameObject);
        }

        foreach (Joint j in jointsToBreak)
        {
            Destroy(j);
        }

        // A Rigidbody is added only when baseObj lacks one, and rbToRemoveOnCreate is destroyed
        // only in that case.
        if (baseObj.GetComponent<Rigidbody>() == null)
        {
            if (rbToRemoveOnCreate)
            {
                Destroy(rbToRemoveOnCreate);
            }

            Rigidbody rb = baseObj.AddComponent<Rigidbody>();
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.mass = massToInit;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;

            if (forceOnEnemyLayer)
            {
                baseObj.layer = LayerMask.NameToLayer("OnlyStaticAndGround");
            }

            yield return null;
        }

        foreach (ConnectorInfo con in connectors)
        {
            if (con == null || con.connector == null)
                continue;

            if (forceOnEnemyLayer)
            {
                con.connector.layer = LayerMask.NameToLayer("OnlyStaticAndGround");
            }

            Rigidbody rb = con.connector.GetComponent<Rigidbody>();

            // Connectors without a Rigidbody get one. The null check below skips any connector
            // where adding it returned null.
            if (rb == null)
            {
                rb = con.connector.AddComponent<Rigidbody>();
            }

            if (rb == null)
                continue;

            rb.mass = massToInit;
            rb.interpolation = RigidbodyInterpolation.Interpolate;

            SpringJoint joint = null;

            if (con.connectsTo == null)
            {
                joint = baseObj.AddComponent<SpringJoint>();
            }
            else
            {
                joint = con.connectsTo.gameObject.AddComponent<SpringJoint>();
            }

            Transform anchorTransform = con.connectsTo != null ? con.connectsTo : baseObj.transform;
            // The joint sits on the anchor object and connects to the connector's body. Its anchor
            // is the connector's current position in the anchor's local space, so the connector is
            // held where it stands now.
            joint.anchor = anchorTransform.InverseTransformPoint(con.connector.transform.position);

            // The very stiff spring and 0.01 maximum distance keep each piece almost rigidly
            // attached while still allowing slight give.
            joint.spring = 50000;
            joint.damper = 30000;
            joint.maxDistance = 0.01f;
            joint.enableCollision = true;
            joint.enablePreprocessing = true;
            joint.connectedBody = rb;
        }

        // The direction is normalized in 3D before the height is replaced, so a height difference
        // shrinks the horizontal part below 6. For example, a level direction (1,0,0) with a
        // random value of 7 becomes (7,0,0), then (7,13,0), and is then multiplied by
        // knockbackMultiplier.
        Vector3 knockbackForce = (baseObj.transform.position - GameHandler.INSTANCE.playerLiving.transform.position).normalized * UnityEngine.Random.Range(6f, 8f);
        knockbackForce.y = 13;
        knockbackForce *= knockbackMultiplier;

        Rigidbody mainRB = baseObj.GetComponent<Rigidbody>();
        mainRB.linearDamping = 0.15f;
        mainRB.angularDamping = 0.15f;
        mainRB.constraints = RigidbodyConstraints.None;
        mainRB.isKinematic = false;

        if (!mainRB.isKinematic)
        {
            mainRB.linearVelocity = knockbackForce;
        }
        // The LivingBase is disabled only after the launch velocity has been applied.
        livingBase.enabled = false;

        foreach (ConnectorInfo con in connectors)
        {
            // As in the loop above, entries without a connector are skipped; every connector is
            // assumed to have a Rigidbody.
            if (con == null || con.connector == null)
                continue;

            Rigidbody rb = con.connector.GetComponent<Rigidbody>();
            // Connectors get a third of the main velocity. For example, (7,13,0) becomes about
            // (2.31,4.29,0).
            rb.linearVelocity = knockbackForce * 0.33f;
            rb.linearDamping = rb.angularDamping = 0.15f;
        }
    }
}
