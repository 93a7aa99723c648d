/*
 * Grows a beam along its local forward axis by stretching its Z scale a little each frame, up to
 * maxDistance. A raycast along the same axis limits the distance to the first hit. A sound source
 * is kept along the beam at whichever is nearer: the beam's end or the player's headset distance.
 * EnableBeam activates the object and starts the Beam coroutine, and DisableBeam stops it and
 * deactivates the object.
 */
using System.Collections;
using UnityEngine;

public class AttackBeam : MonoBehaviour
{
    public LayerMask layerMask;

    public float maxDistance = 30.0f;
    public float moveSpeed = 20.0f;

    /// <summary>
    /// Values of 999 or more turn off timed destruction; lower values schedule Destroy after that
    /// many seconds once the beam hits something or reaches full length.
    /// </summary>
    public float timeAliveAfterCollide = 9999;

    public GameObject particles;

    public AudioSource beamSoundSource;


    public void DisableBeam()
    {
        StopAllCoroutines();
        gameObject.SetActive(false);
    }

    public void EnableBeam()
    {
        gameObject.SetActive(true);
        StartCoroutine(Beam());
    }

    IEnumerator Beam()
    {
        float distance = 0.1f;

        // Runs once per frame, because of the yield at the end, for as long as this component
        // stays enabled.
        while (enabled)
        {

            distance += GameHandler.DELTA_TIME * moveSpeed;

            distance = Mathf.Min(distance, maxDistance);

            transform.localScale = new Vector3(transform.localScale.x, transform.localScale.y, distance);

            if (Physics.Raycast(new Ray(transform.position, transform.forward), out RaycastHit hit, maxDistance, layerMask, QueryTriggerInteraction.Collide))
            {
                // The hit limits the distance used below for the sound position and the
                // full-length check.
                distance = Mathf.Min(hit.distance, distance);

                if (timeAliveAfterCollide < 999)
                {
                    Destroy(gameObject, timeAliveAfterCollide);
                }
            }

            if (beamSoundSource)
            {
                float beamSoundDistance = Mathf.Min(distance, Vector3.Distance(transform.position, GameHandler.INSTANCE.playerHeadset.position));

                // The sound source's local position is in its parent's scaled units, so the
                // distance is divided by the parent's Z scale; for example, 5 world units with a
                // parent Z scale of 10 gives a local Z of 0.5.
                beamSoundSource.transform.localPosition = new Vector3(0.0f, 0.0f, beamSoundDistance / beamSoundSource.transform.parent.localScale.z);
            }


            if (timeAliveAfterCollide < 999 && distance >= maxDistance)
            {
                Destroy(gameObject, timeAliveAfterCollide);
            }

            yield return null;
        }
    }

}
