/*
 * Acts as an enemy that swells up and dies when a player lingers nearby. On the state authority, a
 * player-tagged collider that stays inside its trigger and can be seen sets the networked _growing
 * flag. The change callback then plays the grow sound and scales the object up on the peer that
 * renders the change. Once the scale passes 1.5, the authority calls OnDeath on its LivingBase. A
 * second after spawning, the authority despawns the goo if the local player is within 5 units.
 */
using Fusion;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EnemyExplodingGoo : ADVRNetworkBehaviourSimple
{
    [Sound]
    public string growSound;

    [Networked, OnChangedRender(nameof(OnGrowingChanged))]
    public NetworkBool _growing { get; set; }

    public override void Spawned()
    {
        base.Spawned();
        if (HasStateAuthority == true)
        {
            // The check runs once, one second after spawn, and only on the state authority.
            Invoke("CheckIfPlayerIsTooNearOnSpawn", 1);
        }
    }

    void OnGrowingChanged()
    {
        StartCoroutine(GrowNExplode());
    }

    void CheckIfPlayerIsTooNearOnSpawn()
    {
        // Only the player held by GameHandler on this peer is measured, so other players never
        // cause a despawn.
        if (Vector3.Distance(transform.position, GameHandler.INSTANCE.playerLiving.GetCenterInWorld()) < 5f)
        {
            Runner.Despawn(networkObject);
        }
    }

    private void OnTriggerStay(Collider other)
    {
        if (HasStateAuthority == false)
            return;
        // Once growing has started, further contacts are ignored, so the flag is set at most once
        // per spawn.
        if (Util.IsPlayerOrMPPlayerTag(other.gameObject) == false || _growing == true)
            return;


        PlayerLiving pl = other.GetComponentInChildren<PlayerLiving>();

        if (pl == null)
            return;

        if (pl.isDead == true)
            return;

        // The line-of-sight test runs only on every 8th frame while the player stays inside the
        // trigger, so it can take a few frames to react.
        if (Time.frameCount % 8 == 0)
        {
            // Any Static or Ground geometry between a point 0.2 in front of the goo and the
            // player's headset cancels this frame's attempt.
            if (Physics.Linecast(transform.position + transform.forward * 0.2f, pl.playerController.playerHeadset.position, LayerMask.GetMask("Static", "Ground")) == true)
            {
                return;
            }

            _growing = true;
        }
    }

    IEnumerator GrowNExplode()
    {
        AudioManager.INSTANCE.PlaySoundLocal(growSound, transform.position, 1, 1, null);

        while (transform.localScale.x < 1.5f)
        {
            // Scale grows by 0.25 per second on each axis, so going from a scale of 1 to 1.5 takes
            // about 2 seconds.
            transform.localScale += Vector3.one * GameHandler.DELTA_TIME * 0.25f;

            yield return null;
        }

        if (HasStateAuthority == true)
        {
            GetComponent<LivingBase>().OnDeath();
        }
    }
}
