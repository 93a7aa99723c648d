/*
 * Entry in the room editor's enemy list that toggles one EnemyRegistry entry on the selected enemy
 * spawn point. SetupButton picks a tint from the entry id and the generator's floor and hides the
 * button when no rule matches, so only enemies of the current floor, or poi enemies in a poi room,
 * stay visible. SelectEnemy adds or removes the entry on the spawn position, refreshes the green
 * highlight through UpdateColor, and stores the spawn option and the list of registry ids as JSON
 * in the extra object's customData.
 */
using UnityEngine;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using System.Linq;

public class ButtonSetEnemy : MonoBehaviour
{
    public TextMeshProUGUI txt;
    public EnemyRegistry.EnemyRegistryEntry _entry;
    /// <summary>
    /// Tint for the unselected state; white also serves as the marker that no floor rule matched.
    /// </summary>
    private Color _baseColor = Color.white;

    public void SetupButton(EnemyRegistry.EnemyRegistryEntry entry)
    {
        _entry = entry;
        txt.text = _entry.registryId;
        DUNGEON_FLOOR floor = ModdingHandlerRooms.INSTANCE.currentWorldGenerator.worldGeneratorFloor;
        // Each branch needs both an id fragment and the matching floor; for example an id
        // containing "_og" on OVERGROWN_GATEHOUSE gets a light green tint, while the same id on
        // any other floor falls through to the next test.
        if(entry.registryId.Contains("_fg") && floor == DUNGEON_FLOOR.FORGOTTEN_LIBRARY)
        {
            _baseColor = new Color(0.9f,0.9f,1f);
        } 
        else if (entry.registryId.Contains("_id") && floor == DUNGEON_FLOOR.INFESTED_DUNGEON)
        {
            _baseColor = new Color(1f,0.9f,0.9f);
        } 
        else if (entry.registryId.Contains("_og") && floor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE)
        {
            _baseColor = new Color(0.8f,0.95f,0.7f);
        } 
        else if (entry.registryId.Contains("_gm") && floor == DUNGEON_FLOOR.GLOAMING_MINES)
        {
            _baseColor = new Color(0.85f,0.85f,0.9f);
        } 
        else if (entry.registryId.Contains("_ld") && floor == DUNGEON_FLOOR.LUMINOUS_DEPTHS)
        {
            _baseColor = new Color(0.8f,0.8f,0.975f);
        } 
        else if (entry.registryId.Contains("_bc") && floor == DUNGEON_FLOOR.THE_CRADLE)
        {
            _baseColor = new Color(0.7f,0.7f,0.7f);
        } 
        else if (entry.registryId.Contains("_ns") && floor == DUNGEON_FLOOR.NOXIOUS_SEWERS)
        {
            _baseColor = new Color(0.7f,1f,0.9f);
        } 
        else if (entry.registryId.Contains("poi_") && ModdingHandlerRooms.INSTANCE._loadedRoomFile.type == "poi")
        {
            _baseColor = new Color(0.9f,0.9f,0.9f);
        } 
        // No rule matched, so the entry belongs to neither this floor nor this room type and its
        // button is hidden.
        if(_baseColor == Color.white)
        {
            gameObject.SetActive(false);
        }
        GetComponent<Image>().color = _baseColor;
    }

    public void UpdateColor()
    {
        // Green means the entry is in the current active enemy's list; objects without an
        // EnemySpawnPosition leave the colour unchanged.
        EnemySpawnPosition obj = ModdingHandlerRooms.INSTANCE.currentActiveEnemy.GetComponent<EnemySpawnPosition>();
        if (obj != null)
        {
            if (obj.enemyEntries.Contains(_entry))
            {
                GetComponent<Image>().color = Color.green;
                return;
            }
            GetComponent<Image>().color = _baseColor;
        }
    }

    public void SelectEnemy()
    {
        ModdingHandlerRooms mi = ModdingHandlerRooms.INSTANCE;
        // With left Ctrl held the toggle applies to every active extra object sharing the current
        // enemy's identifier; each one flips on its own, so objects that started in different
        // states end up in opposite states.
        if (Keyboard.current[Key.LeftCtrl].isPressed)
        {
            foreach (ExtraObject obj in mi.GetAllActiveExtraObjects().Where(x => x.extraObject.identifier == mi.currentActiveEnemy.GetComponent<ExtraObject>().extraObject.identifier))
            {
                SelectEnemy(obj.gameObject);
            }
        }
        else
        {
            SelectEnemy(mi.currentActiveEnemy);
        }
    }

    public void SelectEnemy(GameObject pEnemyObject)
    {
        EnemySpawnPosition enemySpawnPos = pEnemyObject.GetComponent<EnemySpawnPosition>();
        if (enemySpawnPos != null)
        {
            if (enemySpawnPos.enemyEntries.Contains(_entry))
            {
                enemySpawnPos.enemyEntries.Remove(_entry);
            }
            else
            {
                enemySpawnPos.enemyEntries.Add(_entry);
            }
            enemySpawnPos.UpdateModderInfos(enemySpawnPos.enemyEntries.ToArray());
            // The highlight is recomputed from the current active enemy, not from pEnemyObject.
            UpdateColor();
        }

        RoomCreator.RoomFile.ExtraObjectsInRoom extraObj = pEnemyObject.GetComponent<ExtraObject>().extraObject;
        RoomCreator.RoomFile.EnemiesInRoom customData;
        // Existing customData is parsed first so fields other than spawnOption and possibleEnemies
        // survive the rewrite; null or empty data starts from a new object.
        if (extraObj.customData != null && extraObj.customData.Length > 0)
        {
            customData = JsonUtility.FromJson<RoomCreator.RoomFile.EnemiesInRoom>(extraObj.customData);
        }
        else
        {
            customData = new RoomCreator.RoomFile.EnemiesInRoom();
        }
        customData.spawnOption = enemySpawnPos.spawnOption;
        customData.possibleEnemies = enemySpawnPos.enemyEntries.Select(x => x.registryId).ToList();

        extraObj.customData = JsonUtility.ToJson(customData);
    }
}
