/*
 * Stopped at start, after 3.3 seconds the particle system is parked far above the level and waits
 * until the current world generator is on floorToAttach; it then plays while following the
 * player's headset, and once the generator leaves that floor or is gone it stops and destroys its
 * object.
 */
using System.Collections;
using UnityEngine;

public class AttachAmbianceParticles : MonoBehaviour
{
    public DUNGEON_FLOOR floorToAttach;

    ParticleSystem _particles;

    private IEnumerator Start()
    {
        _particles = GetComponent<ParticleSystem>();
        _particles.Stop();
        yield return new WaitForSeconds(3.3f);
        transform.position = new Vector3(0, 10000, 0);

        // Polls every half second; a missing generator counts as not yet on the floor.
        while (GameHandler.INSTANCE.currentWorldGenerator == null || GameHandler.INSTANCE.currentWorldGenerator.worldGeneratorFloor != floorToAttach)
        {
            yield return new WaitForSeconds(.5f);
        }

        _particles.Play();

        ParticleSystem child = GetComponent<ParticleSystem>();
        if (child != null)
        {
            // Parented to the headset with a zeroed local pose, so the effect moves with the
            // player's head.
            child.transform.SetParent(GameHandler.INSTANCE.playerHeadset.transform);
            child.transform.localPosition = Vector3.zero;
            child.transform.localRotation = Quaternion.identity;
        }

        while (GameHandler.INSTANCE.currentWorldGenerator != null && GameHandler.INSTANCE.currentWorldGenerator.worldGeneratorFloor == floorToAttach)
        {
            yield return new WaitForSeconds(.5f);
        }

        _particles.Stop();
        Destroy(gameObject);

    }
}
