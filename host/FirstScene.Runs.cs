// The player's ways out of a run and back into it: the game-over screen's and the wrist inventory's end-run buttons,
// the teammate revive on the player's body, the run panels' saved-run rows, and the home base's world map.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class FirstScene
{
    /// <summary>Called in CreatePlayer: the game-over screen's end-run button (its label names its text by key), the
    /// wrist inventory's end-run button, and the revive a teammate uses on the downed player's body.</summary>
    static void RunEndAndRevive(PlayerLiving living, GameOverUI gameOver, Inventory inventory)
    {
        New("Label", Click(gameOver.endRunButton, gameOver.EndRun).transform).AddComponent<TextMeshProUGUI>().gameObject.AddComponent<LocalizationKey>().localizationId = "end_run";
        Wire(inventory.buttonEndRun, inventory.EndRun);
        living.gameObject.AddComponent<PlayerLivingReviveInMP>();
    }

    /// <summary>A run panel's row for a saved run: its texts, its continue button and its delete button.</summary>
    static GameObject SavedRunTemplate(Transform prefabs)
    {
        var row = Part<ContinueSavedRunUI>("ContinueSavedRun", prefabs);
        row.buttons = new[] { row.btnContinueSavedGame, row.btnDeleteSavedGame };
        Click(row.btnContinueSavedGame, row.OnPressedContinue).gameObject.AddComponent<ContinueSavedRunButton>().savedRunUi = row;
        var delete = row.btnDeleteSavedGame.gameObject.AddComponent<ContinueSavedRunDeleteButton>();
        delete.savedRunUi = row;
        Click(row.btnDeleteSavedGame, delete.DeleteSavedRun);
        return row.gameObject;
    }

    /// <summary>Called in LoadHomeBaseObjects, when the game has read its POIs: the world map board with its hover text,
    /// a button for each dungeon floor the generators make (found with its page of the cartographer's journal, special
    /// events 3000 and on) and one for each POI.</summary>
    static void CreateWorldMap(Transform scene)
    {
        var map = New("WorldMap", scene).AddComponent<WorldMapUI>();
        map.hoverInformation = New("HoverInformation", map.transform).AddComponent<TextMeshProUGUI>();
        foreach (var (floor, page) in new[] { (DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, 3000), (DUNGEON_FLOOR.INFESTED_DUNGEON, 3001) })
        {
            var button = New("Floor_" + floor, map.transform);
            button.AddComponent<Image>();
            var floorButton = button.AddComponent<ButtonWorldmapFloor>();
            (floorButton.worldmapUI, floorButton.dFloor, floorButton.lockedBehindEvent, floorButton.customPrompt) = (map, floor, page, "");
        }
        foreach (var poi in GameHandler.INSTANCE.poiInterpreter.poisOnDisk)
        {
            var button = New("POI_" + poi.id, map.transform);
            button.AddComponent<Image>();
            var poiButton = button.AddComponent<ButtonPOI>();
            (poiButton.worldMapUI, poiButton.poiDiskRepresentation) = (map, poi);
        }
    }
}
