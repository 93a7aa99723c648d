/*
 * Drives the game's screens and menus the way a player would and checks what they show and save.
 * Each test boots the game with GameBoot.Boot and presses buttons through their onClick events. It
 * advances frames with PlayerLoopRunner until a condition holds or a frame limit runs out. Private
 * engine callbacks are invoked by reflection through Call. Some tests also change process
 * environment variables and reset them in finally blocks, so later tests start without them.
 */
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ScreenTests
{
    /// <summary>
    /// Reflection reaches only instance members that are not public; a public or static method of
    /// that name is not found, so GetMethod returns null and Call fails with a
    /// NullReferenceException.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>A screen as its prefab holds it (under an inactive root, as assets sit): the component with its
    /// authored children (texts, buttons, entries), filled the way the first scene fills its objects. Moved to
    /// the scene root it becomes a scene object and starts.</summary>
    static T Build<T>(string name) where T : Component
    {
        // Under an inactive parent, Awake and OnEnable of the added component are held back until
        // the object is moved under an active root.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var go = new GameObject(name);
        go.transform.SetParent(prefabs.transform, false);
        var screen = go.AddComponent<T>();
        // GetComponentsInChildren is read again on each pass, so components that appear while the
        // first pass fills references are filled by the second; anything that appears during the
        // second pass is left unfilled.
        for (int depth = 0; depth < 2; depth++)
            foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true)) FirstScene.FillSceneReferences(c, true);
        return screen;
    }

    /// <summary>
    /// GetMethod looks the method up by name only, so two private overloads with that name make it
    /// throw AmbiguousMatchException. The args array is passed to Invoke as it is.
    /// </summary>
    static void Call(object target, string method, params object[] args) => target.GetType().GetMethod(method, Private).Invoke(target, args);

    [Fact]
    public void GameOverSummaryShowsTheRunsInsightAndBeastBlood()
    {
        // Run statistics are set directly on the living player before the game-over UI is spawned,
        // so the UI reads these numbers rather than the results of a real run.
        var gh = GameBoot.Boot();
        var pl = gh.playerLiving;
        gh.currentFloor = DUNGEON_FLOOR.DUNGEON_APPROACH;
        pl.statsNewWeaponPartsFoundThisRun.AddRange(new[] { "story_flail", "story_tome" });
        pl.statsBeastBloodCollectedThisRun[0] = 300;
        pl.deathsThisRun = 1;
        pl.newGamePlusLevel = 1;

        Call(pl, "SpawnGameOverUi");
        var ui = UnityEngine.Object.FindObjectOfType<GameOverUI>();
        Assert.Equal("2", ui.entryNewWeaponParts.txtEntryAmount.text);
        Assert.Equal("300", ui.entryBeastDamage.txtEntryAmount.text);
        // 300 x 0.8 (one death) x 0.33 (lost in NG+) = 79
        Assert.Equal("-221", ui.entryBeastDeathPenalties.txtEntryAmount.text);

        // Blood is read before the count-ups so the check after 120 frames sees only the 79 that
        // the count-up adds.
        int blood = pl.BeastBlood;
        ui.CountUpInsight();
        ui.CountUpBeastBlood();
        PlayerLoopRunner.RunFrames(120);
        Assert.Equal("+8<sprite=0>", ui.txtInsightGained.text);
        Assert.Equal("+79<sprite=1>", ui.txtTotalBeastBlood.text);
        Assert.Equal(blood + 79, pl.BeastBlood);
    }

    [Fact]
    public void AtTheLookStationACosmeticIsBoughtWithEnoughCoinsAndTheSupporterPackStaysLocked()
    {
        var gh = GameBoot.Boot();
        var look = UnityEngine.Object.FindAnyObjectByType<UIChangeMPPlayerLook>();
        Assert.True(PlayerLoopRunner.RunUntil(() => look.cosmeticListContent.childCount > 0, 600), "the look station listed no cosmetics");
        var cosmetics = look.cosmeticListContent.GetComponentsInChildren<UIChangeMPPlayerLook_VoxelCosmeticButton>(true);
        var hat = cosmetics.Single(c => c.cosmeticData.id == 7);
        Assert.Equal(30, hat.cosmeticData.price);

        // With 20 coins and a price of 30, the dialog still opens but its buy button stays
        // disabled.
        gh.playerLiving.GrandLibraryCoins = 20;
        hat.button.onClick.Invoke();
        Assert.True(look.buyCosmeticDialog.activeSelf);
        Assert.False(look.buyCosmeticButton.interactable);

        // With 50 coins the purchase goes through, 50 - 30 leaves 20, the purchase is recorded
        // under an ES3 key for id 7, and the hat is put on.
        gh.playerLiving.GrandLibraryCoins = 50;
        hat.button.onClick.Invoke();
        look.buyCosmeticButton.onClick.Invoke();
        Assert.True(ES3.KeyExists("cosmetic_purchased_7", gh.e3Settings));
        Assert.Equal(20, gh.playerLiving.GrandLibraryCoins);
        Assert.Equal(7, gh.playerController.GetPlayerCosmetics().hat.id);

        // The supporter pack is not owned: its category offers the pack, and a pack cosmetic tried on is taken off
        // when the player leaves the station.
        Assert.False(gh.premiumAddonManager.OwnsAddon(PremiumAddonManager.PremiumAddonId.SupporterPack));
        var offer = Assert.Single(look.cosmeticListContent.GetComponentsInChildren<BuyPremiumAddon>());
        offer.buyButton.onClick.Invoke();
        Assert.False(gh.premiumAddonManager.OwnsAddon(PremiumAddonManager.PremiumAddonId.SupporterPack));
        // Cosmetic 45 belongs to the supporter pack, which is not owned, so it can be tried on but
        // not kept.
        cosmetics.Single(c => c.cosmeticData.id == 45).button.onClick.Invoke();
        Assert.Equal(45, gh.playerController.GetPlayerCosmetics().hat.id);
        // Deactivating the station counts as the player leaving it, and the hat tried on is taken
        // off.
        look.gameObject.SetActive(false);
        Assert.NotEqual(45, gh.playerController.GetPlayerCosmetics().hat.id);
    }

    [Fact]
    public void InAFusionDebugSessionTheLookStationSellsACosmeticToTheSessionsPlayer()
    {
        var gh = GameBoot.Boot();
        // FromJsonOverwrite changes only the two fields named in the JSON on the existing settings
        // object and leaves every other field as it was.
        JsonUtility.FromJsonOverwrite($"{{\"enabled\":true,\"_connectType\":{(int)CONNECT_TYPE.FUSION_DEBUG}}}", gh.debugSettings);
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.mainMenu.inMainMenu, 60));
        gh.mainMenu.multiplayerCanvas.SetActive(true);
        PlayerLoopRunner.RunFrames(2);
        var dialog = UnityEngine.Object.FindObjectOfType<UIMultiplayerConnectDialog>();
        // Choosing the room-code option and then the first connect button starts the session; the
        // test then waits up to 120 frames for the game to report multiplayer.
        GameBoot.Button(dialog, "ButtonRoomCode").onClick.Invoke();
        dialog.buttonsConnectToRoom[0].onClick.Invoke();
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.IsMultiPlayer(), 120), "no session");

        var look = UnityEngine.Object.FindAnyObjectByType<UIChangeMPPlayerLook>();
        Assert.True(PlayerLoopRunner.RunUntil(() => look.cosmeticListContent.childCount > 0, 600), "the look station listed no cosmetics");
        // The purchase is the same one made in the single-player test, and the coins and key are
        // checked the same way, now with the session's player.
        gh.playerLiving.GrandLibraryCoins = 50;
        look.cosmeticListContent.GetComponentsInChildren<UIChangeMPPlayerLook_VoxelCosmeticButton>(true).Single(c => c.cosmeticData.id == 7).button.onClick.Invoke();
        look.buyCosmeticButton.onClick.Invoke();
        Assert.True(ES3.KeyExists("cosmetic_purchased_7", gh.e3Settings));
        Assert.Equal(20, gh.playerLiving.GrandLibraryCoins);
        Assert.Equal(7, gh.playerController.GetPlayerCosmetics().hat.id);
    }

    [Fact]
    public void TheAcolytesDialogueStartsWhenThePlayerEntersItsColliderAndTheAnswerButtonsAdvanceIt()
    {
        var gh = GameBoot.Boot();
        // The game starts in the main menu, high above the home base; leaving it puts the player back down.
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.mainMenu.inMainMenu, 60));
        GameBoot.LeaveMainMenu(gh);
        PlayerLoopRunner.RunFrames(2);
        // A new player's introduction is due, so the acolyte's force-dialogue collider is there to walk into.
        var dialogue = gh.homeBaseStoryHandler.acolyteForceDialogueCollider;
        Assert.True(dialogue.activeInHierarchy);
        var body = gh.playerController.GetComponentsInChildren<Collider>().Single(c => c.CompareTag("PlayerCollisionObject"));
        // The trigger callback is called directly with the player's collision body, because no
        // physics contact happens in the test.
        Call(dialogue.GetComponent<ForceDialogueCollider>(), "OnTriggerEnter", body);

        var bubble = dialogue.GetComponent<ForceDialogueCollider>().bubble;
        Assert.Equal("acolyte", bubble.fileName);
        Assert.True(PlayerLoopRunner.RunUntil(() => bubble.canContinue, 600));
        Assert.Equal("Welcome back, wanderer.", bubble.txtText.text);

        // Pressing the trigger while the line is shown moves the bubble to its answer buttons.
        gh.playerController.InputActions.RightHand.Trigger.Simulate(UnityEngine.InputSystem.InputActionPhase.Performed);
        var answers = bubble.buttonChoices.GetComponentsInChildren<SpeechbubbleButton>();
        Assert.Equal(new[] { "Tell me about the dungeon.", "Farewell." }, answers.Select(b => b.btnText.text));
        Assert.True(PlayerLoopRunner.RunUntil(() => bubble.canContinue, 60));
        // Picking the first answer advances the dialogue to that answer's line.
        answers[0].GetComponent<Button>().onClick.Invoke();
        Assert.True(PlayerLoopRunner.RunUntil(() => bubble.canContinue, 600));
        Assert.Equal("Its halls shift with every descent.", bubble.txtText.text);
    }

    [Fact]
    public void BugReportOpenedFromTheMenuSendsSaveLogsAndDescriptionToTheReportAddressAndFailsWithoutOne()
    {
        var gh = GameBoot.Boot();
        // A save is written first so the report has a save file to attach, and its bytes appear in
        // the metadata.
        GameHandler.SaveAllValuesToFile(false);
        GameObject.Find("ButtonReportIssue").GetComponent<Button>().onClick.Invoke();
        var screen = UnityEngine.Object.FindObjectOfType<ReportIssueScreen>();
        Assert.Contains("\"SaveFileBytes\"", screen.bugReportMetadata.text);
        void Press(string key) => screen.GetComponentsInChildren<Button>().First(b => b.name == "Key_" + key).onClick.Invoke();
        foreach (var key in new[] { "H", "I", "X", "del" }) Press(key);
        Assert.Equal("HI", screen.bugReportDescription.text);

        // With no report address set, sending fails: the button becomes usable again, the screen
        // stays open and its label returns to "Send Report".
        Environment.SetEnvironmentVariable(BugReportSender.REPORT_URL_VARIABLE, null);
        screen.buttonSendReport.onClick.Invoke();
        Assert.True(PlayerLoopRunner.RunUntil(() => screen.buttonSendReport.interactable, 60));
        Assert.True(screen.gameObject.activeSelf);
        Assert.Equal("Send Report", screen.buttonSendReport.GetComponentInChildren<TextMeshProUGUI>().text);

        // Listening on port 0 lets the OS pick a free port. The listener is stopped right away so
        // the HttpListener can bind to that port.
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        string url = $"http://localhost:{((System.Net.IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var service = new System.Net.HttpListener { Prefixes = { url } };
        service.Start();
        // The task completes with the body of the first request that arrives, and closes its
        // response so the sender gets a reply.
        var received = service.GetContextAsync().ContinueWith(t =>
        {
            string body = new System.IO.StreamReader(t.Result.Request.InputStream).ReadToEnd();
            t.Result.Response.Close();
            return body;
        });
        try
        {
            Environment.SetEnvironmentVariable(BugReportSender.REPORT_URL_VARIABLE, url);
            screen.buttonSendReport.onClick.Invoke();
            Assert.True(received.Wait(10000), "no report arrived");
            // Sleeping one millisecond in each frame lets real time pass while the sender works,
            // for at most 5000 frames.
            Assert.True(PlayerLoopRunner.RunUntil(() => { System.Threading.Thread.Sleep(1); return !screen.gameObject.activeSelf; }, 5000));
        }
        finally { Environment.SetEnvironmentVariable(BugReportSender.REPORT_URL_VARIABLE, null); }
        var report = Newtonsoft.Json.JsonConvert.DeserializeObject<BugReportPayload>(received.Result);
        Assert.Equal("HI", report.Description);
        // The payload must hold exactly the bytes of the cached save file on disk.
        Assert.Equal(System.IO.File.ReadAllBytes(System.IO.Path.Combine(Application.persistentDataPath, gh.currentlyCachedSaveFileName)), report.SaveFileBytes);
        Assert.Contains("Writing save game", report.RecentLogs);
    }

    [Fact]
    public void ARoomReadFromItsFileAndSavedAgainGivesAnEqualFile()
    {
        GameBoot.Boot();
        var creator = new GameObject("RoomCreator").AddComponent<RoomCreator>();
        var room = creator.ReadAllRoomFilesFromDisk("overgrown_gatehouse").Single(r => r.type == RoomTypes.START);
        // The second path is the first with "first" replaced by "second", in the same folder.
        string first = System.IO.Path.Combine(Application.persistentDataPath, "first.room"), second = first.Replace("first", "second");
        try
        {
            // SaveRoomFile writes wherever SFB_PATH points, so each save is sent to its own file.
            Environment.SetEnvironmentVariable("SFB_PATH", first);
            creator.SaveRoomFile(room);
            Environment.SetEnvironmentVariable("SFB_PATH", second);
            // The second file is saved from the first file parsed back, so equal text means that
            // reading and writing a room loses and changes nothing.
            creator.SaveRoomFile(JsonUtility.FromJson<RoomCreator.RoomFile>(System.IO.File.ReadAllText(first)));
        }
        finally { Environment.SetEnvironmentVariable("SFB_PATH", null); }

        Assert.Equal(System.IO.File.ReadAllText(first), System.IO.File.ReadAllText(second));
        var saved = JsonUtility.FromJson<RoomCreator.RoomFile>(System.IO.File.ReadAllText(second));
        Assert.Equal(("start", "overgrown", 9), (saved.type, saved.theme, saved.baseTiles.Count));
        // Only tiles that are doors or have a non-default door type are compared: a
        // "dont_generate" tile at (0,1) that is not a door, and a default door at (2,1).
        Assert.Equal(new[] { (new Vector2Int(0, 1), "dont_generate", false), (new Vector2Int(2, 1), "default", true) },
            saved.baseTiles.Where(t => t.isDoor || t.doorType != "default").Select(t => (t.pos, t.doorType, t.isDoor)));
    }
}
