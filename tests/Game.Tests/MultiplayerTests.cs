/*
 * Drives the main menu's multiplayer dialog and NetworkHandler.TryConnectMultiplayer to check how
 * the connect type is chosen and what each connection attempt leaves behind. The tests overwrite
 * gh.debugSettings from JSON to switch between the debug connection types. The dialog is opened as
 * the game opens it, and its buttons are pressed by name. A session created through the debug
 * connection is disconnected, and a reload returns the game to single player.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MultiplayerTests
{
    /// <summary>The main menu's multiplayer dialog, opened as the game opens it (its canvas activated), at the room
    /// code window.</summary>
    static UIMultiplayerConnectDialog OpenConnectDialog(GameHandler gh)
    {
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.mainMenu.inMainMenu, 60));
        // The dialog is opened by activating its canvas. The 2 frames let it set itself up before
        // it is searched for.
        gh.mainMenu.multiplayerCanvas.SetActive(true);
        PlayerLoopRunner.RunFrames(2);
        var dialog = Object.FindObjectOfType<UIMultiplayerConnectDialog>();
        Press(dialog, "ButtonRoomCode");
        return dialog;
    }

    /// <summary>
    /// First throws if no child button has that name.
    /// </summary>
    static void Press(UIMultiplayerConnectDialog dialog, string button) =>
        dialog.GetComponentsInChildren<Button>().First(b => b.name == button).onClick.Invoke();

    [Fact]
    public void WithTheFusionDebugConnectionTheDialogCreatesASessionAndItsDisconnectReloadsSingleplayer()
    {
        var gh = GameBoot.Boot();
        // The debug settings as the inspector serializes them: enabled, with the Fusion debug connection.
        JsonUtility.FromJsonOverwrite($"{{\"enabled\":true,\"_connectType\":{(int)CONNECT_TYPE.FUSION_DEBUG}}}", gh.debugSettings);
        Assert.Equal(CONNECT_TYPE.FUSION_DEBUG, gh.GetConnectTypeForPlatform());
        var dialog = OpenConnectDialog(gh);

        dialog.buttonsConnectToRoom[0].onClick.Invoke();
        PlayerLoopRunner.RunFrames(60);

        Assert.True(dialog.isConnectedWindow.activeSelf);
        Assert.False(dialog.connectionErrorWindow.activeSelf);
        Assert.True(gh.IsMultiPlayer());
        Assert.True(gh.IsMasterClient());
        // The runner's session is named after the room code held in the dialog's input field.
        Assert.Equal(dialog.inputFieldRoomCode.text, gh.networkHandler.GetNetworkRunner().SessionInfo.Name);
        var player = Assert.Single(gh.GetAllPlayers());
        Assert.True(player.IsSharedModeMasterClient());
        Assert.Same(gh.playerController, player.playerController);
        Assert.True(gh.playerController.HasLoadedPlayerServerInfo());
        Assert.Equal(("Player 1", true), (dialog.txtPlayerNames[0].text, dialog.hostPlayerIndicators[0].activeSelf));

        Press(dialog, "ButtonDisconnect");
        // After the disconnect, the reload comes back with a single local player in single-player
        // mode.
        gh = SaveTests.Reloaded(gh);
        Assert.True(gh.IsSinglePlayer());
        Assert.Same(gh.playerController, Assert.Single(gh.GetAllPlayers()).playerController);
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.mainMenu.inMainMenu, 60));
    }

    [Fact]
    public void OnSteamTheDialogShowsTheSteamErrorWhileSteamIsNotRunningAndStaysSingleplayer()
    {
        var gh = GameBoot.Boot();
        // With the debug settings untouched, the platform's connect type is Steam.
        Assert.Equal(CONNECT_TYPE.STEAM, gh.GetConnectTypeForPlatform());
        var dialog = OpenConnectDialog(gh);
        // The keys type ROOMX and "del" removes the X, which leaves "ROOM1".
        foreach (var key in new[] { "R", "O", "O", "M", "X", "del", "1" }) Press(dialog, "Key_" + key);
        Assert.Equal("ROOM1", dialog.inputFieldRoomCode.text);

        dialog.buttonsConnectToRoom[0].onClick.Invoke();
        PlayerLoopRunner.RunFrames(60);

        Assert.True(dialog.connectionErrorWindow.activeSelf);
        Assert.False(dialog.isConnectedWindow.activeSelf);
        Assert.Equal("Steam is not running. Start Steam to play online.", dialog.textErrorCode.text);
        Assert.True(gh.IsSinglePlayer());
        Assert.Single(gh.GetAllPlayers());
    }

    [Fact]
    public void ConnectChecksFollowTheDebugConnectTypeOnlyWhileDebugSettingsAreEnabled()
    {
        var gh = GameBoot.Boot();
        string Connect(bool debugEnabled, CONNECT_TYPE connectType)
        {
            JsonUtility.FromJsonOverwrite($"{{\"enabled\":{(debugEnabled ? "true" : "false")},\"_connectType\":{(int)connectType}}}", gh.debugSettings);
            // "no answer" stays only if the callback never runs. The callback must run before
            // TryConnectMultiplayer returns, because error is read right after the call.
            string error = "no answer";
            // Each check uses a new NetworkHandler made from the prefab.
            Object.Instantiate(gh.networkHandlerPrefab).GetComponent<NetworkHandler>()
                .TryConnectMultiplayer(r => error = r.Error, "ROOM1", "eu", (false, 4, false, true), false);
            return error;
        }

        // With debug disabled, the Fusion debug type is ignored and the Steam check fails. With
        // debug enabled, the Oculus check fails until auth values are set, and then it reports no
        // error.
        Assert.Equal("steam_not_initialized", Connect(false, CONNECT_TYPE.FUSION_DEBUG));
        Assert.Equal("oculus_no_auth_values", Connect(true, CONNECT_TYPE.OCULUS));
        gh.oculusAuthValues = ("user", "nonce", "signature", true);
        Assert.Null(Connect(true, CONNECT_TYPE.OCULUS));
    }
}
