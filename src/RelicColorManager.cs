/*
 * Loads relic_colors.json from streaming assets once and applies relic colors to a player's
 * weapons and trails through GameHandler helper methods. TryApplyColors looks up the relic, picks
 * the weapon override or the base colors, and sends only the groups that are set. The register
 * helpers change the in-memory database only; nothing here writes the file back.
 */
using UnityEngine;

public class RelicColorManager : MonoBehaviour
{
    public RelicColorDatabase colorDatabase;

    private bool _isInitialized;

    public GameHandler GI => GameHandler.INSTANCE;

    public void Initialize()
    {
        // Repeated calls do nothing, so the file is read at most once.
        if (_isInitialized) return;

        LoadColorDatabase();
        _isInitialized = true;
    }

    private void LoadColorDatabase()
    {
        var dbPath = "gamedata/relic_colors.json";
        // A missing file yields an empty database instead of null, so later lookups still work.
        if (!BetterStreamingAssets.FileExists(dbPath))
        {
            ADVRLogger.Log("No relic_colors.json found, creating empty database.");
            colorDatabase = new RelicColorDatabase();
            return;
        }

        var json = BetterStreamingAssets.ReadAllText(dbPath);
        // JsonUtility fills the relics list; the lookup is built right after because it is not
        // serialized.
        colorDatabase = JsonUtility.FromJson<RelicColorDatabase>(json);
        colorDatabase.BuildLookup();
        ADVRLogger.Log($"Loaded relic color database with {colorDatabase.relics.Count} entries.");
    }

    public bool TryApplyColors(string relicId, string weaponId, Fusion.PlayerRef playerRef)
    {
        // Returns false before Initialize has run or when the relic has no entry.
        if (colorDatabase == null ||
            !colorDatabase.TryGetRelicColors(relicId, out var relicEntry))
        {
            return false;
        }

        var colors = relicEntry.GetColorsForWeapon(weaponId);
        // A weapon override replaces the base colors wholly. An override with no colors set
        // therefore returns false even if the base colors have some.
        if (!colors.HasAnyColors)
        {
            return false;
        }

        ApplyColorSet(colors, playerRef);
        return true;
    }

    private void ApplyColorSet(RelicColorSet colors, Fusion.PlayerRef playerRef)
    {
        var helper = GI.helperMethods;

        // Apply primary weapon colors
        if (colors.HasPrimaryWeaponColors)
        {
            // The helper takes exactly seven colors, so the array is always padded to that length.
            var colorArray = ConvertToColorArray(colors.weaponColorsPrimary);
            helper.UpdateWeaponColorsPrimary(playerRef,
                colorArray[0], colorArray[1], colorArray[2], colorArray[3],
                colorArray[4], colorArray[5], colorArray[6]);
        }

        // Apply secondary weapon colors
        if (colors.HasSecondaryWeaponColors)
        {
            var colorArray = ConvertToColorArray(colors.weaponColorsSecondary);
            helper.UpdateWeaponColorsSecondary(playerRef,
                colorArray[0], colorArray[1], colorArray[2], colorArray[3],
                colorArray[4], colorArray[5], colorArray[6]);
        }

        // Apply trail colors
        if (colors.HasPrimaryTrailColor)
        {
            helper.SetTrailColorPrimary(playerRef, colors.trailColorPrimary.ToColor());
        }

        if (colors.HasSecondaryTrailColor)
        {
            helper.SetTrailColorSecondary(playerRef, colors.trailColorSecondary.ToColor());
        }

        // Apply trail emission
        if (colors.HasPrimaryTrailEmission)
        {
            var emission = colors.trailEmissionPrimary;
            helper.SetTrailEmissionPrimary(playerRef, emission.color.ToColor(), emission.intensity);
        }

        if (colors.HasSecondaryTrailEmission)
        {
            var emission = colors.trailEmissionSecondary;
            helper.SetTrailEmissionSecondary(playerRef, emission.color.ToColor(), emission.intensity);
        }
    }

    private Color[] ConvertToColorArray(SerializableColor[] serializableColors)
    {
        // Example: three stored colors fill slots 0 to 2, and slots 3 to 6 become Color.clear.
        // Entries beyond seven are ignored.
        var colorArray = new Color[7];
        for (int i = 0; i < 7; i++)
        {
            if (i < serializableColors.Length && serializableColors[i] != null)
            {
                colorArray[i] = serializableColors[i].ToColor();
            }
            else
            {
                colorArray[i] = Color.clear;
            }
        }
        return colorArray;
    }

    //Helper method to register new relics and their colors
    public void RegisterRelicColors(string relicId, RelicColorSet baseColors)
    {
        // Uses colorDatabase without a null check, so Initialize must run first. Replacing an
        // existing entry discards its earlier weapon overrides.
        var newEntry = new RelicColorEntry
        {
            relicId = relicId,
            baseColors = baseColors
        };
        colorDatabase.AddOrUpdateEntry(newEntry);
    }

    //Helper method to register weapon-specific color override
    public void RegisterWeaponOverride(string relicId, string weaponId, RelicColorSet colors)
    {
        // When the relic is unknown, an entry with default base colors is created first so the
        // override has a home.
        if (!colorDatabase.TryGetRelicColors(relicId, out var entry))
        {
            entry = new RelicColorEntry { relicId = relicId };
            colorDatabase.AddOrUpdateEntry(entry);
        }

        entry.AddOrUpdateWeaponOverride(weaponId, colors);
    }
}
