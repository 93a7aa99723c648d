/*
 * Drives the room editor end to end through its own buttons, panels and keys. Boot starts the
 * editor on a fresh data folder and waits for its first generated room. ClickWithFile presets the
 * path the file dialog will return, presses Open or Save, and waits for the room to be
 * regenerated. The single test copies a shipped room into the data folder, opens it, and edits a
 * tile, a room flag, an enemy spawn and a prop. It then checks that a save without a north door is
 * refused, saves, reopens and saves again, and compares the two saved files' extra objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RLD;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class RoomEditorTests
{
    /// <summary>The room editor's start, as the host's --room-editor builds it, up to its first generated room.</summary>
    static ModdingHandlerRooms Boot()
    {
        // Both static resets run before the load so that state left by an earlier test in the same
        // process does not reach this editor.
        PlayerLoopRunner.Reset();
        SaveGameHandler.ClearMetadataCache();
        // Each boot gets its own new data folder. A false result from RunUntilInitialized fails
        // the test here rather than at a later null reference.
        Assert.True(FirstScene.RunUntilInitialized(FirstScene.LoadRoomEditor(FirstScene.FindStreamingAssets(), GameBoot.NewDataFolder(), "index")));
        var editor = ModdingHandlerRooms.INSTANCE;
        Generated(editor);
        return editor;
    }

    /// <summary>
    /// Polls until the generator exists and is ready for world objects, giving up at the limit of
    /// 600. Testing the Unity object with &amp;&amp; uses Unity's implicit bool, which is false for
    /// a destroyed generator as well as for null.
    /// </summary>
    static void Generated(ModdingHandlerRooms editor) =>
        Assert.True(PlayerLoopRunner.RunUntil(() => editor.currentWorldGenerator && editor.currentWorldGenerator._canGenerateWorldObjects, 600), "the room was not generated");

    /// <summary>
    /// Single throws unless exactly one active button under the owner has that name, so a renamed
    /// or duplicated button fails the test instead of clicking the wrong one.
    /// </summary>
    static void Click(Component owner, string name) => owner.GetComponentsInChildren<Button>().Single(b => b.name == name).onClick.Invoke();

    /// <summary>The file dialog answers with the path; the room is generated again.</summary>
    static void ClickWithFile(ModdingHandlerRooms editor, string button, string path)
    {
        // Environment variables are process-wide, which is why the test clears this one in its
        // finally block.
        Environment.SetEnvironmentVariable("SFB_PATH", path);
        Click(editor, button);
        // Open and Save both regenerate the room, so every file click waits for that before the
        // test reads editor state.
        Generated(editor);
    }

    [Fact]
    public void ARoomOpenedEditedAndSavedKeepsEveryEditAndIsSavedAgainWhole()
    {
        var editor = Boot();
        var exceptions = new List<string>();
        // F1, pressed between two frames, shows or hides the editor's hints in the next.
        bool hints = editor.hintsObject.activeSelf;
        // The key is pressed before the frame and released after it, so it is down for exactly one
        // frame and the hints toggle once.
        UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.F1].Simulate(true);
        PlayerLoopRunner.Frame();
        UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.F1].Simulate(false);
        Assert.NotEqual(hints, editor.hintsObject.activeSelf);
        // Subscribed only after boot and the F1 check, so only exceptions raised from opening the
        // room onward are collected.
        Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message + stack); };
        string folder = Application.persistentDataPath, original = Path.Combine(folder, "gatehouse_start.room");
        string edited = Path.Combine(folder, "edited.room"), again = Path.Combine(folder, "again.room");
        File.Copy(Path.Combine(Application.streamingAssetsPath, "gamedata", "world", "overgrown_gatehouse", "rooms", "gatehouse_start.room"), original);
        try
        {
            ClickWithFile(editor, "ButtonOpen", original);
            // The shipped start room loads as type "start" with nine base tiles; a different count
            // means the asset itself changed.
            Assert.Equal(("start", 9), (editor._loadedRoomFile.type, editor._loadedRoomFile.baseTiles.Count));
            Assert.Empty(exceptions);

            // The tile the click selects: its ground and wall from the tile panel's buttons; a room flag's toggle.
            editor.currentSelectedTile = editor._loadedRoomFile.GetTileAt(1, 0);
            // Setting the selection directly bypasses the click, so the tile panels are refreshed
            // by hand before their buttons are used.
            editor.UpdateTileSettings();
            // Each panel must hold exactly one button with the given value, or Single throws.
            foreach (var (panel, value) in new[] { (editor.parentLayoutGroundSettings, "ground"), (editor.parentLayoutWallSettings, "wall") })
                panel.GetComponentsInChildren<ButtonSelectTileSetting>().Single(b => b.value == value).GetComponent<Button>().onClick.Invoke();
            Generated(editor);
            // Assigning Toggle.isOn fires its onValueChanged, which is what applies the flag; the
            // room is regenerated after that.
            UnityEngine.Object.FindObjectsOfType<ToggleRoomFlag>().Single(t => t.flag == "NOWALLDECO").GetComponent<Toggle>().isOn = true;
            Generated(editor);
            // An enemy spawn placed on the tile, selected, and given an enemy from the enemy panel; an object from the
            // prefab library.
            Click(editor, "ButtonAddEnemySpawns");
            // Exactly one spawn must exist after the add button. It is selected first so that the
            // enemy button pressed next applies to it.
            RTObjectSelection.Get.SetSelectedObjects(new() { UnityEngine.Object.FindObjectsOfType<EnemySpawnPosition>().Single().gameObject });
            // The first enemy button is used; its entry's registry id is what the saved spawn must
            // list.
            var enemy = editor.enemySettingsPanel.GetComponentsInChildren<ButtonSetEnemy>().First();
            enemy.GetComponent<Button>().onClick.Invoke();
            // The prop is spawned at (4, 1, 4) through the prefab library, the same way the editor
            // spawns any prefab.
            RTPrefabLibDb.Get.SpawnPrefab(new RTPrefab { UnityPrefab = editor.hangingRing }, new Vector3(4, 1, 4));

            // Without a north door the save is refused, with the editor's popup.
            ClickWithFile(editor, "ButtonSave", edited);
            // The refused save writes nothing. The same path is reused by the next save, so the
            // file must not exist yet.
            Assert.False(File.Exists(edited));
            Assert.True(editor.popupObject.activeSelf);
            Assert.StartsWith("No north door", editor.popupObject.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);

            // Marking the selected tile (1, 0) as a door satisfies the check; the saved tile at
            // that position must then have isDoor true.
            editor.isDoorToggle.isOn = true;
            ClickWithFile(editor, "ButtonSave", edited);
            var saved = JsonUtility.FromJson<RoomCreator.RoomFile>(File.ReadAllText(edited));
            var tile = saved.baseTiles.Single(t => t.pos == new Vector2Int(1, 0));
            Assert.Equal(("ground", "wall", true), (tile.ground, tile.wall, tile.isDoor));
            Assert.Equal(new[] { "NOWALLDECO" }, saved.roomFlags);
            var spawn = saved.baseExtraObjects.Single(o => o.identifier == Objects.ENEMY_SPAWN);
            // A spawn's customData is itself JSON of EnemiesInRoom, and its list must hold only
            // the chosen enemy's id.
            Assert.Equal(new[] { enemy._entry.registryId }, JsonUtility.FromJson<RoomCreator.RoomFile.EnemiesInRoom>(spawn.customData).possibleEnemies);
            Assert.Single(saved.baseExtraObjects, o => o.identifier == Objects.PROP_HANGING_RING);
            // Assert.Subset takes the superset first, so every identifier in the opened file must
            // still be among the saved identifiers: the edits dropped no kind of object.
            Assert.Subset(saved.baseExtraObjects.Select(o => o.identifier).ToHashSet(),
                JsonUtility.FromJson<RoomCreator.RoomFile>(File.ReadAllText(original)).baseExtraObjects.Select(o => o.identifier).ToHashSet());

            // The saved room opened and saved again keeps its enemy spawns and objects.
            ClickWithFile(editor, "ButtonOpen", edited);
            ClickWithFile(editor, "ButtonSave", again);
            // Both lists are sorted by identifier, then x, then z, so write order does not matter.
            // For example, two spawns at x=2 and x=5 compare in that order. Identifier, position
            // and customData must then match pairwise.
            Assert.Equal(saved.baseExtraObjects.OrderBy(o => (o.identifier, o.pos.x, o.pos.z)).Select(o => (o.identifier, o.pos, o.customData)),
                JsonUtility.FromJson<RoomCreator.RoomFile>(File.ReadAllText(again)).baseExtraObjects.OrderBy(o => (o.identifier, o.pos.x, o.pos.z)).Select(o => (o.identifier, o.pos, o.customData)));
            // This covers exceptions raised while reopening and resaving.
            Assert.Empty(exceptions);
        }
        finally { Environment.SetEnvironmentVariable("SFB_PATH", null); }
    }
}
