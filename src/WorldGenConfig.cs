using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// The settings one floor is generated from: seed, the floor, where the floor is placed and turned
/// (set when it is attached to the previous floor), and what the run has unlocked. Encode gives the
/// text that run saves keep and the seed entry shows; Decode reads it back.
/// </summary>
public class WorldGenConfig
{
    private const char SEPARATOR = '|';

    public int seed;
    public DUNGEON_FLOOR floor = DUNGEON_FLOOR.NONE;
    public int seedRotation;
    public int offsetX;
    public float offsetY;
    public int offsetZ;
    public int poiAmount;
    public int nextEventId;
    public bool canHiddenPassagesSpawn;
    public bool canPointsOfInterestSpawn;
    public bool isAnotherInterestingPointUnlocked;
    public RunModifierInterpreter.SavedRunModifier[] runModifiers;

    /// <summary>
    /// A config for the floor from the progress bought so far: hidden passages and points of
    /// interest (one, or two with the second unlock), and the special event this seed offers there.
    /// </summary>
    public static WorldGenConfig CreateFromCurrentState(int seed, DUNGEON_FLOOR floor, Vector3Int offset = default)
    {
        WorldGenConfig config = new WorldGenConfig { seed = seed, floor = floor, offsetX = offset.x, offsetY = offset.y, offsetZ = offset.z };
        GameHandler gi = GameHandler.INSTANCE;
        if (gi == null) return config;

        bool IsBought(string id) => gi.progressHandler != null && gi.progressHandler.progressesOnDisk != null && gi.progressHandler.GetProgressById(id)?.IsBought() == true;
        config.canHiddenPassagesSpawn = IsBought(Progresses.HIDDEN_PASSAGES);
        config.canPointsOfInterestSpawn = IsBought(Progresses.A_POINT_OF_INTEREST);
        config.isAnotherInterestingPointUnlocked = IsBought(Progresses.ANOTHER_INTERESTING_POINT);
        config.poiAmount = config.canPointsOfInterestSpawn ? (config.isAnotherInterestingPointUnlocked ? 2 : 1) : 0;
        if (gi.specialEventsGraph != null)
        {
            config.nextEventId = gi.specialEventsGraph.GetPotentialSpecialEvent(floor, seed)?.id ?? 0;
        }

        return config;
    }

    public Vector3 GetOffset() => new Vector3(offsetX, offsetY, offsetZ);

    public float GetRotationDegrees() => seedRotation * 90f;

    /// <summary>
    /// seed|floor|rotation|offsetX|offsetY|offsetZ|poiAmount|nextEventId|flags|modifiers, the flags
    /// as three 0/1 digits and the run modifiers as id:level pairs joined by commas.
    /// </summary>
    public string Encode()
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        string flags = (canHiddenPassagesSpawn ? "1" : "0") + (canPointsOfInterestSpawn ? "1" : "0") + (isAnotherInterestingPointUnlocked ? "1" : "0");
        string modifiers = runModifiers == null ? "" : string.Join(",", runModifiers.Select(m => m.uniqueId + ":" + m.level));
        return string.Join(SEPARATOR, seed.ToString(inv), ((int)floor).ToString(inv), seedRotation.ToString(inv), offsetX.ToString(inv),
            offsetY.ToString("R", inv), offsetZ.ToString(inv), poiAmount.ToString(inv), nextEventId.ToString(inv), flags, modifiers);
    }

    /// <summary>
    /// Reads what Encode wrote. A plain number (a typed seed) gives a config with only that seed;
    /// missing trailing parts keep their defaults. A legacy config's run modifiers are not read:
    /// the save upgrade converts them on its own.
    /// </summary>
    public static WorldGenConfig Decode(string encoded, bool legacy = false)
    {
        WorldGenConfig config = new WorldGenConfig();
        if (string.IsNullOrWhiteSpace(encoded)) return config;

        CultureInfo inv = CultureInfo.InvariantCulture;
        string[] parts = encoded.Trim().Split(SEPARATOR);
        int Int(int index) => index < parts.Length && int.TryParse(parts[index], NumberStyles.Integer, inv, out int value) ? value : 0;

        config.seed = Int(0);
        if (parts.Length > 1) config.floor = (DUNGEON_FLOOR)Int(1);
        config.seedRotation = Int(2);
        config.offsetX = Int(3);
        if (parts.Length > 4) float.TryParse(parts[4], NumberStyles.Float, inv, out config.offsetY);
        config.offsetZ = Int(5);
        config.poiAmount = Int(6);
        config.nextEventId = Int(7);
        string flags = parts.Length > 8 ? parts[8] : "";
        config.canHiddenPassagesSpawn = flags.Length > 0 && flags[0] == '1';
        config.canPointsOfInterestSpawn = flags.Length > 1 && flags[1] == '1';
        config.isAnotherInterestingPointUnlocked = flags.Length > 2 && flags[2] == '1';
        if (!legacy && parts.Length > 9 && parts[9].Length > 0)
        {
            config.runModifiers = parts[9].Split(',').Select(pair => pair.Split(':'))
                .Select(pair => new RunModifierInterpreter.SavedRunModifier { uniqueId = byte.Parse(pair[0], inv), level = byte.Parse(pair[1], inv) })
                .ToArray();
        }

        return config;
    }
}
