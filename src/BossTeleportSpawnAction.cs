/*
 * Unless ModdingHandlerRooms.INSTANCE exists, strips this marker's helpers at startup and records
 * the generator room at its position.
 */
using Fusion;
using UnityEngine;
using UnityEngine.AI;

public class BossTeleportSpawnAction : MonoBehaviour {
    public RoomCreator.RoomFile currentRoom;

    private void Start() {
        if (ModdingHandlerRooms.INSTANCE != null) return;

        transform.localScale = Vector3.one;
        DestroyImmediate(GetComponent<BoxCollider>());
        // Child 1 is destroyed before child 0 because DestroyImmediate shifts later children down
        // at once.
        DestroyImmediate(transform.GetChild(1).gameObject);
        DestroyImmediate(transform.GetChild(0).gameObject);

        currentRoom = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position).GetRoomAtRealPos(transform.position);
    }
}
