/*
 * Turns a spawned creature into a follower that rewards exploration. Half a second after spawning
 * it leaves the floor-kill list and the global enemy and living lists, and it subscribes to its
 * AI's sighting event. On the state authority, a sighting starts a loop that keeps it near the
 * player. That loop counts the distinct rooms it has stood in and spawns an item and plays a sound
 * cue at certain counts.
 */
using Fusion;
using Steamworks;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

public class AIClarence : ADVRNetworkBehaviourSimple
{
    private HashSet<RoomCreator.RoomFile> _roomsVisited = new HashSet<RoomCreator.RoomFile>();
    public GameObject sign;
    public override void Spawned()
    {
        base.Spawned();
        var roomPos = GI.currentWorldGenerator.GetRoomAtRealPos(transform.position);
        // Adds the room's rotation plus 180 degrees to its yaw; outside any room the spawn
        // rotation is kept.
        if (roomPos != null)
            transform.Rotate(0, roomPos.rotation + 180, 0);
        RunInSeconds(() =>
        {
            // Detaching the sign leaves it standing at the spawn point once this object starts
            // moving.
            sign.transform.parent = null;
            GI.killAfterFloorComplete[GI.currentFloor].Remove(gameObject);
            GI.globalEnemyList.Remove(GetComponent<EnemyBase>());
            GI.globalLivingList.Remove(GetComponent<LivingBase>());
            transform.parent = null;
            GetComponent<AI>().OnSeesTarget += AIClarence_OnSeesTarget;
            return;

        }, 0.5f);
        _enemyBase = GetComponent<EnemyBase>();
    }

    private EnemyBase _enemyBase;


    private void AIClarence_OnSeesTarget()
    {
        if (HasStateAuthority)
            StartCoroutine(ClarenceRoutine());
    }

    IEnumerator ClarenceRoutine()
    {
        while (true)
        {
            // Teleports to the player controller whenever it is more than 12 units away, checked
            // once per second.
            if (Vector3.Distance(transform.position, GI.playerLiving.transform.position) > 12)
                transform.position = GI.playerController.transform.position;


            var room = GI.currentWorldGenerator.GetRoomAtRealPos(transform.position);

            // The set ignores revisits, so only new rooms raise the count. Entering the third
            // distinct room spawns a yam, and the tenth, 25th and 50th each spawn an all-upgrade
            // item one unit above.
            if (room != null && !_roomsVisited.Contains(room))
            {
                _roomsVisited.Add(room);
                if (_roomsVisited.Count == 3)
                {
                    GI.SpawnObjectNetwork("item_food_yam", transform.position + Vector3.up);

                    StartCoroutine(DoClarenceSound());
                }
                else if (_roomsVisited.Count == 10)
                {
                    GI.SpawnObjectNetwork("item_upgrade_all", transform.position + Vector3.up);
                    StartCoroutine(DoClarenceSound());
                }
                else if (_roomsVisited.Count == 25)
                {
                    GI.SpawnObjectNetwork("item_upgrade_all", transform.position + Vector3.up);
                    StartCoroutine(DoClarenceSound());
                }
                else if (_roomsVisited.Count == 50)
                {
                    GI.SpawnObjectNetwork("item_upgrade_all", transform.position + Vector3.up);
                    StartCoroutine(DoClarenceSound());
                }
            }

            yield return new WaitForSeconds(1);
        }
    }

    IEnumerator DoClarenceSound()
    {
        AudioManager.INSTANCE.PlaySoundNetwork("enemy_og_slime_idle", transform.position, 1, 1.6f);
        yield return new WaitForSeconds(0.6f);
        AudioManager.INSTANCE.PlaySoundNetwork("enemy_og_slime_idle", transform.position, 1, 1.4f);
        yield return new WaitForSeconds(0.6f);
        AudioManager.INSTANCE.PlaySoundNetwork("enemy_og_slime_idle", transform.position, 1, 1.7f);
        yield return new WaitForSeconds(0.6f);
        AudioManager.INSTANCE.PlaySoundNetwork("sacrifice_statue_sacrifice", transform.position, 0.6f, 1.2f);
    }

}
