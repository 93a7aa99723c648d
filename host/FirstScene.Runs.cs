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
}
