// The arena's part of the first scene: its world generator, whose ground is the arena's shape-shifting tile, and the
// arena manager that its room places (gamedata/world/arena), with the wave graph asset read from gamedata/world/arena.
using System.IO;
using System.Linq;
using UnityEditor.Events;
using UnityEngine;

public static partial class FirstScene
{
    /// <summary>The ARENA floor's generator prefab: the first floor's building blocks with the arena tile as its ground.
    /// The arena room's "arena_manager" is the ArenaManager, which runs the waves of the wave graph.</summary>
    static GameObject CreateArenaGenerator(Transform parent)
    {
        var go = CreateWorldGenerator(parent, DUNGEON_FLOOR.ARENA, "arena");
        var generator = go.GetComponent<WorldGeneratorEvolved>();
        generator.generationDetails.baseGeneratorObjects.groundMappings[0] = new WorldGeneratorEvolved.GenerationDetails.GroundMapping { identifier = "arena", gameObject4x4 = CreateArenaTile(parent) };

        var manager = Networked("arena_manager", "ArenaManager", parent);
        var arena = manager.AddComponent<ArenaManager>();
        arena.waveGraph = ScriptableObject.CreateInstance<ArenaWaveGraph>();
        JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "gamedata", "world", "arena", "wave_graph.json")), arena.waveGraph);
        arena.regionChanges = new[] { new ArenaManager.RegionChange { floor = DUNGEON_FLOOR.OVERGROWN_GATEHOUSE } };
        arena.enemySpawnObject = generator.enemySpawnPositionPrefab;
        arena.soundSpawnWave = Sounds.MONSTER_SPAWN; // a wave's start: its monsters come
        arena.podestGroupArenas = CreatePodestGroup(manager.transform);
        FillSceneReferences(arena, false);
        return go;
    }

    /// <summary>The arena's relic podests: a small podest per player (at most four) that rises with an item, and the
    /// reroll podest, a button that rerolls the items.</summary>
    static PodestGroupArenaMode CreatePodestGroup(Transform arena)
    {
        var group = New("PodestGroupArenaMode", arena).AddComponent<PodestGroupArenaMode>();
        group.tinyPodests = Enumerable.Range(0, 4).Select(i => New("TinyPodest" + i, group.transform)).ToArray();
        group.rerollPodest = New("RerollPodest", group.transform);
        UnityEventTools.AddPersistentListener(group.rerollPodest.AddComponent<PropButtonObject>().OnClickedEvent, group.RerollChoices);
        FillSceneReferences(group, false);
        return group;
    }

    /// <summary>The arena's floor tile: its ground, wall, pit, raised-ground and spike pieces, each a blank placeholder
    /// (the animated ones with their Animator; the ground and the raised ground each a floor over the whole tile, its top
    /// at the tile's origin).</summary>
    static GameObject CreateArenaTile(Transform parent)
    {
        var tile = New("ArenaUniversalTile", parent).AddComponent<ArenaUniversalTile>();
        FillSceneReferences(tile, false);
        Ground(tile.groundShape, 4);
        Ground(tile.raisedGroundShape, 4);
        foreach (var shape in new[] { tile.groundShape, tile.spikesShape, tile.raisedGroundShape }) shape.AddComponent<Animator>();
        return tile.gameObject;
    }
}
