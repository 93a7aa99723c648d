using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MultiplayerTests
{
    static T[] Parts<T>(Transform parent, string name) where T : Component =>
        Enumerable.Range(0, 4).Select(i => { var go = new GameObject(name + i); go.transform.SetParent(parent, false); return go.AddComponent<T>(); }).ToArray();

    /// <summary>The home base's multiplayer page: its windows, texts and buttons as the scene holds them.</summary>
    static UIMultiplayerConnectDialog OpenConnectDialog(GameHandler gh)
    {

        var page = new GameObject("MultiplayerConnectDialog");
        page.SetActive(false);
        var dialog = page.AddComponent<UIMultiplayerConnectDialog>();
        dialog.buttonsConnectToRoom = Parts<Button>(page.transform, "Connect").Take(1).ToArray();
        dialog.txtPlayerNames = Parts<TextMeshProUGUI>(page.transform, "PlayerName");
        dialog.hostPlayerIndicators = Parts<Transform>(page.transform, "HostIndicator").Select(t => t.gameObject).ToArray();
        dialog.buttonsKickPlayer = Parts<Button>(page.transform, "Kick");
        for (int depth = 0; depth < 2; depth++)
            foreach (var c in page.GetComponentsInChildren<MonoBehaviour>(true)) FirstScene.FillSceneReferences(c, true);
        dialog.connectionErrorWindow.SetActive(false);
        page.SetActive(true);
        PlayerLoopRunner.RunFrames(2);
        return dialog;
    }

    [Fact]
    public void WithTheFusionDebugConnectionTheDialogCreatesASessionHostedByTheLocalPlayer()
    {
        var gh = GameBoot.Boot();
        // The debug settings as the inspector serializes them: enabled, with the Fusion debug connection.
        JsonUtility.FromJsonOverwrite($"{{\"enabled\":true,\"_connectType\":{(int)CONNECT_TYPE.FUSION_DEBUG}}}", gh.debugSettings);
        Assert.Equal(CONNECT_TYPE.FUSION_DEBUG, gh.GetConnectTypeForPlatform());
        var dialog = OpenConnectDialog(gh);

        dialog.CreateRoom("ROOM1");
        PlayerLoopRunner.RunFrames(60);

        Assert.True(dialog.isConnectedWindow.activeSelf);
        Assert.False(dialog.connectionErrorWindow.activeSelf);
        Assert.True(gh.IsMultiPlayer());
        Assert.True(gh.IsMasterClient());
        Assert.Equal("ROOM1", gh.networkHandler.GetNetworkRunner().SessionInfo.Name);
        var player = Assert.Single(gh.GetAllPlayers());
        Assert.True(player.IsSharedModeMasterClient());
        Assert.Same(gh.playerController, player.playerController);
        Assert.True(dialog.hostPlayerIndicators[0].activeSelf);
    }

    [Fact]
    public void OnSteamTheDialogShowsTheSteamErrorWhileSteamIsNotRunningAndStaysSingleplayer()
    {
        var gh = GameBoot.Boot();
        Assert.Equal(CONNECT_TYPE.STEAM, gh.GetConnectTypeForPlatform());
        var dialog = OpenConnectDialog(gh);

        dialog.CreateRoom("ROOM1");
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
            string error = "no answer";
            Object.Instantiate(gh.networkHandlerPrefab).GetComponent<NetworkHandler>()
                .TryConnectMultiplayer(r => error = r.Error, "ROOM1", "eu", (false, 4, false, true), false);
            return error;
        }

        Assert.Equal("steam_not_initialized", Connect(false, CONNECT_TYPE.FUSION_DEBUG));
        Assert.Equal("oculus_no_auth_values", Connect(true, CONNECT_TYPE.OCULUS));
        gh.oculusAuthValues = ("user", "nonce", "signature", true);
        Assert.Null(Connect(true, CONNECT_TYPE.OCULUS));
    }
}
