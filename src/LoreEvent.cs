/*
 * On the master client only, reads a lore page ID from the room's custom data and spawns a journal
 * page carrying that ID.
 */
using UnityEngine;

public class LoreEvent : MonoBehaviour
{
    public const string LORE_PAGE_ID_PREFIX = "lore_page_id:";
    public GameObject journalPagePrefab;

    private ushort _loreId;

    private void Start()
    {
        if (!GameHandler.INSTANCE.IsMasterClient())
        {
            return;
        }

        var room = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
        // The room's customData is expected to be the prefix followed by a number, and
        // ushort.Parse throws if what is left is not a number from 0 to 65535.
        var data = room.GetRoomAtRealPos(transform.position).customData.Replace(LORE_PAGE_ID_PREFIX, string.Empty);
        _loreId = ushort.Parse(data);
        PlaceJournalPage();
    }

    private void PlaceJournalPage()
    {
        // Spawns the page 1 unit up; the callback stamps the ID onto the spawned JournalPageItem.
        GameHandler.INSTANCE.QueueInstantiate(journalPagePrefab, transform.position + Vector3.up, Quaternion.identity,
            (_, no) => { no.GetComponent<JournalPageItem>().networkedJournalId = _loreId; });
    }
}
