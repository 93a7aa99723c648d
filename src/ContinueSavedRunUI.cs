/*
 * Panel for one saved run, identified by GameMode and SaveSlotIndex. UpdateAvailableState checks
 * which joined players fit a multiplayer save, refreshes the text fields and enables or disables
 * the buttons. GetCantContinueReason then reports why continuing is blocked, using the state that
 * call left behind. The panel re-checks whenever a player joins or leaves while it is enabled, and
 * continuing goes through the prepare screen's start checks before RunSaveManager loads the run.
 */
using System.Collections.Generic;
using System.Text;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ContinueSavedRunUI : MonoBehaviour
{
    public enum CANT_CONTINUE_REASON
    {
        NOT_ALL_PLAYERS_READY,
        INCOMPATIBLE_PLAYERS,
        NOT_ALL_PLAYERS_JOINED,
        NONE
    }

    [Header("Settings")]
    public Button[] buttons;
    public TextMeshProUGUI txtSaveName;
    public TextMeshProUGUI txtSaveDate;
    public TextMeshProUGUI txtSaveGameMode;
    public TextMeshProUGUI txtSavePlayerList;
    public TextMeshProUGUI txtSaveDungeonFloor;
    public TextMeshProUGUI txtArenaScore;
    public TextMeshProUGUI txtSeerRunName;
    public Button btnDeleteSavedGame;
    public Button btnContinueSavedGame;

    /// <summary>
    /// Set by RefreshTextFields from the saved player count and compared with the current player
    /// count.
    /// </summary>
    private int _amountPlayersInSaveFile;

    public SavedGameMode GameMode { get; set; }

    public int SaveSlotIndex { get; set; }

    public UIPrepareBase RunPrepareScreen { get; set; }

    private void OnEnable()
    {
        // These subscriptions exist only while the panel is enabled and are removed in OnDisable,
        // so a join or leave triggers one re-check.
        GameHandler.INSTANCE.AfterPlayerJoined += OnPlayerCountChanged;
        GameHandler.INSTANCE.PlayerLeft += OnPlayerCountChanged;
    }

    private void OnDisable()
    {
        GameHandler.INSTANCE.AfterPlayerJoined -= OnPlayerCountChanged;
        GameHandler.INSTANCE.PlayerLeft -= OnPlayerCountChanged;
    }

    public void DeleteSavedRun()
    {
        RunSaveManager.RemoveSavedRun(GameMode, SaveSlotIndex);
        RunPrepareScreen.RefreshContinueSavedRunButtons();
    }

    private void OnPlayerCountChanged(PlayerRef a)
    {
        UpdateAvailableState();
    }

    /// <summary>
    /// Checks run in a fixed priority: incompatible players first, then readiness, then whether the
    /// current player count equals the saved count. For example, three saved players with two
    /// present gives NOT_ALL_PLAYERS_JOINED once everyone is ready and compatible.
    /// </summary>
    public CANT_CONTINUE_REASON GetCantContinueReason()
    {
        if (_incompatiblePlayers.Count > 0)
            return CANT_CONTINUE_REASON.INCOMPATIBLE_PLAYERS;
        if (!RunPrepareScreen.AllPlayersReady)
            return CANT_CONTINUE_REASON.NOT_ALL_PLAYERS_READY;
        if (_amountPlayersInSaveFile != GameHandler.INSTANCE.GetAllPlayers().Count)
            return CANT_CONTINUE_REASON.NOT_ALL_PLAYERS_JOINED;
        return CANT_CONTINUE_REASON.NONE;
    }

    public void OnPressedContinue()
    {
        // If any prepare panel has already pressed start, this panel only disables its buttons and
        // does nothing else.
        if (UIPrepareBase.HasAnyPanelPressedStart())
        {
            ToggleInteractable(false);
            return;
        }

        string errorMessage;
        if (!RunPrepareScreen.CanStartRun(out errorMessage))
        {
            if (!string.IsNullOrEmpty(errorMessage))
                GameHandler.INSTANCE.ShowMessageInWorld(errorMessage);
            return;
        }

        // PressedStart is set and the buttons disabled before loading begins.
        RunPrepareScreen.PressedStart = true;
        ToggleInteractable(false);
        RunSaveManager runSaveManager = GameHandler.INSTANCE.runSaveManager;
        if (GameMode == default(SavedGameMode))
        {
            ADVRLogger.LogError("Unable to load an unknown game mode!");
            return;
        }
        runSaveManager.LoadRun(GameMode, SaveSlotIndex);
    }

    private void ToggleInteractable(bool enable)
    {
        foreach (var btn in buttons)
        {
            btn.interactable = enable;
        }
    }

    public void UpdateAvailableState()
    {
        // Both lists are cleared first so results from an earlier check don't remain.
        _incompatiblePlayers.Clear();
        _validPlayers.Clear();
        // In single player the save validation is skipped and the lists stay empty, so only
        // readiness decides; in multiplayer, IsValidMultiplayerSave also fills the two lists.
        var interactable = (!GameHandler.INSTANCE.IsMultiPlayer() ||
                            RunSaveManager.IsValidMultiplayerSave(GameMode, SaveSlotIndex, _incompatiblePlayers,
                                _validPlayers)) && RunPrepareScreen.AllPlayersReady;
        RefreshTextFields();
        ToggleInteractable(interactable);
    }

    private readonly List<PlayerRef> _incompatiblePlayers = new List<PlayerRef>();
    private readonly List<PlayerRef> _validPlayers = new List<PlayerRef>();

    private void RefreshTextFields()
    {
        RunSaveManager.SavedRun run = RunSaveManager.GetSavedRun(GameMode, SaveSlotIndex);
        // Without a saved run, the fields keep their previous contents.
        if (run == null)
            return;

        // All three mode-specific fields are hidden first, and only the one matching the run data
        // type is shown again.
        txtArenaScore.gameObject.SetActive(false);
        txtSeerRunName.gameObject.SetActive(false);
        txtSaveDungeonFloor.gameObject.SetActive(false);
        switch (run.GlobalData)
        {
            case RunSaveManager.SavedRun.ChallengeRunData cData:
                txtSeerRunName.gameObject.SetActive(true);
                txtSeerRunName.text = LocalizationInterpreter.GetTranslation(cData.ChallengeIdentifier + "_name", "");
                break;
            case RunSaveManager.SavedRun.ArenaRunData arenaData:
                txtArenaScore.gameObject.SetActive(true);
                txtArenaScore.text = "Arena Score: " + arenaData.ArenaTotalKills;
                break;
            case RunSaveManager.SavedRun.RegularRunData:
                txtSaveDungeonFloor.gameObject.SetActive(true);
                break;
        }
        _amountPlayersInSaveFile = run.SavedPlayers.Count;
        // The slot index is zero-based, so slot 0 is shown as "Saved Run 1".
        txtSaveName.text = string.Format("Saved Run {0}", SaveSlotIndex + 1);
        txtSaveGameMode.text = GameHandler.INSTANCE.IsMultiPlayer() ? "Multiplayer" : "Singleplayer";
        txtSaveDate.text = run.GlobalData.SaveDate != default ? run.GlobalData.SaveDate.ToString("MMM dd, yyyy - HH:mm") : "";
        txtSaveDungeonFloor.text = Util.GetDungeonTitle(run.GlobalData.DungeonFloor);
        // Reads the first saved player, so the run needs at least one. A level above zero replaces
        // the floor title; for example, level 2 shows "(NG+ 2)".
        int ngPlusLevel = run.SavedPlayers[0].newGamePlusLevel;
        if (ngPlusLevel > 0)
            txtSaveDungeonFloor.text = string.Format("(NG+ {0})", ngPlusLevel);

        StringBuilder sb = new StringBuilder();
        // Account ids of the players in the current session, used to mark which saved players are
        // present.
        HashSet<string> allPlayerIds = new HashSet<string>();
        foreach (var player in GameHandler.INSTANCE.GetAllPlayers())
        {
            string accountId = GameHandler.INSTANCE.GetPlayerAccountId(player.spawnedPlayerId);
            allPlayerIds.Add(accountId);
        }

        for (int i = 0; i < run.SavedPlayers.Count; i++)
        {
            RunSaveManager.SavedPlayerInformation prevPlayerInfo = run.SavedPlayers[i];
            // Present players are green and absent ones white, joined with ", ". For example, a
            // present first player and an absent second player give "<color=green>first</color>,
            // <color=white>second</color>".
            string color = allPlayerIds.Contains(prevPlayerInfo.PlayerAccountId) ? "green" : "white";
            sb.Append("<color=" + color + ">" + prevPlayerInfo.playerDisplayName + "</color>");
            if (i < run.SavedPlayers.Count - 1)
            {
                sb.Append(", ");
            }
        }

        txtSavePlayerList.text = sb.ToString();
    }
}
