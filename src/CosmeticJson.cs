using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Serializable cosmetic descriptor.
/// </summary>
[Serializable]
public class CosmeticJson
{
    /// <summary>Cosmetic identification number. 0 = none/default.</summary>
    public int id;

    /// <summary>Hue channel (0-255).</summary>
    public int h;

    /// <summary>Saturation channel (0-255).</summary>
    public int s;

    /// <summary>Value/brightness channel (0-255).</summary>
    public int v;

    /// <summary>
    /// Per-instance colors keyed by color group ID, stored as "#RRGGBB" strings.
    /// </summary>
    [NonSerialized]
    public Dictionary<int, string> groupColors;

    public Color GetColor()
    {
        // Channels are stored as 0-255 integers but Color.HSVToRGB takes 0-1, so each is divided
        // by 255; for example h=128 gives a hue of about 0.502.
        return Color.HSVToRGB(h / 255f, s / 255f, v / 255f);
    }

    /// <summary>
    /// Set group colors from a dictionary of group ID -> Color32.
    /// </summary>
    public void SetGroupColors(Dictionary<int, Color32> colors)
    {
        // A null or empty input clears the overrides rather than storing an empty map, so "no
        // overrides" always reads back as null.
        if (colors == null || colors.Count == 0)
        {
            groupColors = null;
            return;
        }

        groupColors = new Dictionary<int, string>(colors.Count);
        foreach (var kvp in colors)
        {
            // ToHtmlStringRGB drops alpha, so any transparency in the supplied Color32 is lost and
            // the stored string is always six hex digits after "#".
            groupColors[kvp.Key] = "#" + ColorUtility.ToHtmlStringRGB(kvp.Value);
        }
    }

    /// <summary>
    /// Get group colors as Color32 dictionary.
    /// </summary>
    public Dictionary<int, Color32> GetGroupColors()
    {
        if (groupColors == null || groupColors.Count == 0) return null;

        var result = new Dictionary<int, Color32>(groupColors.Count);
        foreach (var kvp in groupColors)
        {
            // Entries whose string does not parse are skipped silently instead of failing the
            // whole map.
            if (ColorUtility.TryParseHtmlString(kvp.Value, out var color))
            {
                result[kvp.Key] = color;
            }
        }
        // Returns null instead of an empty map when nothing parsed, matching the null-for-none
        // rule used by SetGroupColors.
        return result.Count > 0 ? result : null;
    }
}

/// <summary>
/// Wrapper for all equipped cosmetics, serialized as a single JSON string for cloud storage.
/// </summary>
[Serializable]
public class CloudCosmeticsJson
{
    public CosmeticJson head;
    public CosmeticJson hat;
    public CosmeticJson hair;
    public CosmeticJson beard;
    public CosmeticJson torso;
    public CosmeticJson cape;

    /// <summary>
    /// Every group color the player has applied to an owned cosmetic, keyed by cosmetic id then group id.
    /// Kept so that equipping a cosmetic later restores the player's last combo.
    /// Persists into the cloud stats blob under the "oc" field.
    /// </summary>
    [NonSerialized]
    public Dictionary<int, Dictionary<int, string>> ownedColors;

    /// <summary>
    /// Returns the remembered group color map for a cosmetic id, or null if there isn't one.
    /// </summary>
    public Dictionary<int, string> GetOwnedColors(int cosmeticId)
    {
        if (ownedColors == null) return null;
        return ownedColors.TryGetValue(cosmeticId, out var dict) ? dict : null;
    }

    /// <summary>
    /// Replaces the remembered group color map for a cosmetic id with a copy of the supplied dict.
    /// Pass null or an empty dict to clear the memory for that cosmetic.
    /// </summary>
    public void SetOwnedColors(int cosmeticId, Dictionary<int, string> colors)
    {
        if (colors == null || colors.Count == 0)
        {
            ownedColors?.Remove(cosmeticId);
            return;
        }
        if (ownedColors == null) ownedColors = new Dictionary<int, Dictionary<int, string>>();
        // Stores a copy, so later edits to the caller's dictionary, such as a slot's groupColors,
        // do not change the remembered entry.
        ownedColors[cosmeticId] = new Dictionary<int, string>(colors);
    }

    /// <summary>
    /// Copies the colors currently on an equipped slot into the remembered-per-cosmetic map.
    /// Skips empty slots and slots without any group color overrides.
    /// </summary>
    public void RememberSlotColors(CosmeticJson slot)
    {
        // Id 0 means no cosmetic, so there is nothing to remember for it.
        if (slot == null || slot.id == 0) return;
        if (slot.groupColors == null || slot.groupColors.Count == 0) return;
        SetOwnedColors(slot.id, slot.groupColors);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(this, obj)) return true;
        if (obj is null || obj.GetType() != GetType()) return false;
        var other = (CloudCosmeticsJson)obj;
        return CosmeticEquals(head, other.head) &&
               CosmeticEquals(hat, other.hat) &&
               CosmeticEquals(hair, other.hair) &&
               CosmeticEquals(beard, other.beard) &&
               CosmeticEquals(torso, other.torso) &&
               CosmeticEquals(cape, other.cape) &&
               OwnedColorsEquals(ownedColors, other.ownedColors);
    }

    private static bool OwnedColorsEquals(Dictionary<int, Dictionary<int, string>> a, Dictionary<int, Dictionary<int, string>> b)
    {
        // A null map and an empty map count as equal here.
        int aCount = a?.Count ?? 0;
        int bCount = b?.Count ?? 0;
        if (aCount != bCount) return false;
        if (aCount == 0) return true;
        foreach (var kvp in a)
        {
            if (!b.TryGetValue(kvp.Key, out var otherInner)) return false;
            int innerA = kvp.Value?.Count ?? 0;
            int innerB = otherInner?.Count ?? 0;
            if (innerA != innerB) return false;
            // Null and empty inner maps are treated alike; both have count 0.
            if (innerA == 0) continue;
            foreach (var inner in kvp.Value)
            {
                if (!otherInner.TryGetValue(inner.Key, out var otherColor) || inner.Value != otherColor) return false;
            }
        }
        return true;
    }

    private static bool CosmeticEquals(CosmeticJson a, CosmeticJson b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null) return false;
        if (a.id != b.id || a.h != b.h || a.s != b.s || a.v != b.v) return false;

        var aGc = a.groupColors;
        var bGc = b.groupColors;
        // As with the outer map, null and empty groupColors compare equal, so a round trip that
        // turns one into the other is not seen as a change.
        bool aHas = aGc != null && aGc.Count > 0;
        bool bHas = bGc != null && bGc.Count > 0;
        if (aHas != bHas) return false;
        if (!aHas) return true;
        if (aGc.Count != bGc.Count) return false;
        foreach (var kvp in aGc)
        {
            if (!bGc.TryGetValue(kvp.Key, out var color) || kvp.Value != color) return false;
        }
        return true;
    }
}
