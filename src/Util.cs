using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Static helpers shared by the game: deterministic hashes (the same on every peer and every run, unlike
/// string.GetHashCode), chance rolls, tag checks, small vector maths and UI highlights.
/// </summary>
public static class Util
{
    private const string PLAYER_TAG = "PlayerCollisionObject";
    private const string MP_PLAYER_TAG = "OtherMPPlayer";
    /// <summary>Positions are snapped to this grid before hashing, so tiny float drift gives the same hash.</summary>
    private const float POSITION_HASH_GRID = 0.1f;

    #region Hashing

    /// <summary>Mixes an int into a well spread, non-negative int (usable as index with %).</summary>
    public static int Hash(int value)
    {
        unchecked
        {
            uint x = (uint)value + 0x9E3779B9; // offset, so that 0 does not map to 0
            x ^= x >> 16;
            x *= 0x7feb352d;
            x ^= x >> 15;
            x *= 0x846ca68b;
            x ^= x >> 16;
            return (int)(x & 0x7fffffff);
        }
    }

    /// <summary>A string hash that does not change between runs or machines.</summary>
    public static int GetDeterministicStringHash(string text)
    {
        unchecked
        {
            int hash1 = (5381 << 16) + 5381;
            int hash2 = hash1;
            for (int i = 0; i < text.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ text[i];
                if (i == text.Length - 1) break;
                hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }

    /// <summary>The position snapped to the hash grid; it hashes the same as the position itself.</summary>
    public static Vector3 GetPositionForHashFromPosition(Vector3 position) =>
        new Vector3(Mathf.Round(position.x / POSITION_HASH_GRID), Mathf.Round(position.y / POSITION_HASH_GRID),
            Mathf.Round(position.z / POSITION_HASH_GRID)) * POSITION_HASH_GRID;

    public static int GetHashFromPosition(Vector3 position)
    {
        unchecked
        {
            int x = Mathf.RoundToInt(position.x / POSITION_HASH_GRID);
            int y = Mathf.RoundToInt(position.y / POSITION_HASH_GRID);
            int z = Mathf.RoundToInt(position.z / POSITION_HASH_GRID);
            return Hash(x * 73856093 ^ y * 19349663 ^ z * 83492791);
        }
    }

    /// <summary>A number in [min, max] (both inclusive) picked by the hash.</summary>
    public static int GetRandomNumberFromHash(int hash, int min, int max) =>
        max <= min ? min : min + Hash(hash) % (max - min + 1);

    #endregion

    #region Chance rolls

    /// <summary>True with the given probability (0..1), e.g. a critical-hit chance.</summary>
    public static bool IsValid(this float probability) => probability > 0f && UnityEngine.Random.value <= probability;

    /// <summary>True with the given probability, drawn from a seeded random so it repeats for a seed.</summary>
    public static bool IsValid(float probability, System.Random random) => random.NextDouble() < probability;

    /// <summary>True with the given probability, decided by a hash instead of a random draw.</summary>
    public static bool IsValidWithHash(float probability, int hash) => Mathf.Abs(hash % 10000) / 10000f < probability;

    /// <summary>The chance goes from minChance at 0 luck to maxChance at 1 luck; luck outside 0..1 is clamped.</summary>
    public static bool IsValidWithLuck(float luck, float minChance, float maxChance) =>
        IsValid(Mathf.Lerp(minChance, maxChance, luck));

    /// <summary>As above, but luck outside 0..1 rolls defaultValue as the chance.</summary>
    public static bool IsValidWithLuck(float luck, float minChance, float maxChance, float defaultValue) =>
        IsValid(LuckChance(luck, minChance, maxChance, defaultValue));

    public static bool IsValidWithLuckHash(float luck, float minChance, float maxChance, float defaultValue, int hash) =>
        IsValidWithHash(LuckChance(luck, minChance, maxChance, defaultValue), hash);

    private static float LuckChance(float luck, float minChance, float maxChance, float defaultValue) =>
        luck < 0f || luck > 1f || float.IsNaN(luck) ? defaultValue : Mathf.Lerp(minChance, maxChance, luck);

    public static float RandomRange(float min, float max, System.Random random) => min + (max - min) * (float)random.NextDouble();

    public static Vector3 RandVector(Vector3 min, Vector3 max) =>
        RandVector(min.x, max.x, min.y, max.y, min.z, max.z);

    public static Vector3 RandVector(float minX, float maxX, float minY, float maxY, float minZ, float maxZ) =>
        new Vector3(UnityEngine.Random.Range(minX, maxX), UnityEngine.Random.Range(minY, maxY), UnityEngine.Random.Range(minZ, maxZ));

    #endregion

    #region Tags

    /// <summary>The local player's body collider.</summary>
    public static bool IsPlayerTag(this GameObject gameObject) => gameObject != null && gameObject.CompareTag(PLAYER_TAG);

    /// <summary>Another player's body in multiplayer.</summary>
    public static bool IsMPPlayerTag(this GameObject gameObject) => gameObject != null && gameObject.CompareTag(MP_PLAYER_TAG);

    public static bool IsPlayerOrMPPlayerTag(this GameObject gameObject) => IsPlayerTag(gameObject) || IsMPPlayerTag(gameObject);

    public static bool IsAnyTag(Component component, params string[] tags) =>
        component != null && tags.Any(component.CompareTag);

    #endregion

    #region Geometry

    public static bool AreVectorsRoughlyEqual(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 0.0001f;

    public static Vector3 ComputeCentroid(IList<Vector3> points)
    {
        if (points.Count == 0) return Vector3.zero;
        Vector3 sum = Vector3.zero;
        foreach (Vector3 p in points) sum += p;
        return sum / points.Count;
    }

    /// <summary>Unit offset on the ground plane for an angle in degrees (0 = +z, turning clockwise seen from above).</summary>
    public static Vector3 AngleToOffset(float degrees) =>
        new Vector3(Mathf.Sin(degrees * Mathf.Deg2Rad), 0f, Mathf.Cos(degrees * Mathf.Deg2Rad));

    /// <summary>Fills points with count positions evenly spread on a horizontal circle around center.</summary>
    public static void GetPointsOnCircle(List<Vector3> points, Vector3 center, float radius, int count)
    {
        for (int i = 0; i < count; i++)
            points.Add(center + AngleToOffset(360f * i / count) * radius);
    }

    /// <summary>True if point lies within the box of the given half sizes around center.</summary>
    public static bool IsIn3DBox(Vector3 point, Vector3 center, float halfX, float halfY, float halfZ) =>
        Mathf.Abs(point.x - center.x) <= halfX && Mathf.Abs(point.y - center.y) <= halfY && Mathf.Abs(point.z - center.z) <= halfZ;

    public static Vector3 GetMiddleOfMesh(Mesh mesh) => mesh == null ? Vector3.zero : mesh.bounds.center;

    /// <summary>Direction from the transform to the local player's headset.</summary>
    public static Vector3 GetDirToPlayer(Transform transform) =>
        (GameHandler.INSTANCE.playerHeadset.position - transform.position).normalized;

    /// <summary>Turns the transform about the y axis only, a step towards the direction (speed per second).</summary>
    public static Quaternion SmoothLookY(Transform transform, Vector3 direction, float speed = 5f)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.000001f) return transform.rotation;
        return Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction), speed * Time.deltaTime);
    }

    /// <summary>Angle of the hit direction around the body, -180..180 degrees, 0 = in front, positive = right.</summary>
    public static float GetSignedHapticAngle(Vector3 forward, Vector3 hitDirection)
    {
        forward.y = 0f;
        hitDirection.y = 0f;
        return Vector3.SignedAngle(forward, hitDirection, Vector3.up);
    }

    #endregion

    #region Game

    /// <summary>The first whole number in the text, e.g. 50 from "coins:50"; 0 if there is none.</summary>
    public static int ExtractNumber(string text)
    {
        Match match = Regex.Match(text ?? "", @"-?\d+");
        return match.Success && int.TryParse(match.Value, out int number) ? number : 0;
    }

    public static string GetDungeonTitle(DUNGEON_FLOOR floor)
    {
        if (floor == DUNGEON_FLOOR.NONE) return "";
        string id = floor.ToString().ToLowerInvariant();
        string fallback = string.Join(" ", id.Split('_').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1)));
        return LocalizationInterpreter.GetTranslation("dungeon_floor_" + id, fallback);
    }

    /// <summary>Standalone Quest headsets run the low performance settings (smaller navmesh area).</summary>
    public static SystemPerformance GetSystemPerformanceFor(SystemConfiguration configuration) =>
        configuration is SystemConfiguration.OCULUS_QUEST or SystemConfiguration.OCULUS_QUEST_2
            ? SystemPerformance.LOW_PERFORMANCE
            : SystemPerformance.HIGH_PERFORMANCE;

    /// <summary>Vive and WMR controller presets equip with the grip button instead of the face button.</summary>
    public static bool UsesGripAsEquip()
    {
        string preset = ES3.Load("settings_controller_preset", "rift", GameHandler.INSTANCE.e3Settings);
        return preset == "vive" || preset == "wmr";
    }

    public static bool HasParameter(string parameterName, Animator animator) =>
        animator != null && animator.parameters.Any(p => p.name == parameterName);

    #endregion

    #region UI

    private static readonly Color HIGHLIGHT_COLOR = new Color(0.8f, 0.9f, 1f);

    /// <summary>Tints the button's normal colour to mark it as the selected one.</summary>
    public static void HighlightButton(Button button, bool highlight)
    {
        if (button == null) return;
        ColorBlock colors = button.colors;
        colors.normalColor = highlight ? HIGHLIGHT_COLOR : Color.white;
        button.colors = colors;
    }

    /// <summary>Marks the selected button of a choice group by its graphic: full colour when selected, dimmed otherwise.</summary>
    public static void HighlightButtonAlt(Button button, bool highlight)
    {
        if (button == null || button.targetGraphic == null) return;
        button.targetGraphic.color = highlight ? Color.white : new Color(0.5f, 0.5f, 0.5f);
    }

    #endregion

    #region Extensions

    public static Color NewA(this Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);

    private static readonly Dictionary<AudioSource, Coroutine> _audioFades = new Dictionary<AudioSource, Coroutine>();

    /// <summary>Starts playing from silence and raises the volume to targetVolume over duration seconds.</summary>
    public static void FadeIn(this AudioSource source, float duration, float targetVolume)
    {
        source.volume = 0f;
        if (!source.isPlaying) source.Play();
        StartFade(source, FadeRoutine(source, duration, targetVolume, false));
    }

    /// <summary>Lowers the volume to silence over duration seconds, then stops the source.</summary>
    public static void FadeOut(this AudioSource source, float duration) =>
        StartFade(source, FadeRoutine(source, duration, 0f, true));

    private static void StartFade(AudioSource source, IEnumerator routine)
    {
        // The game handler hosts the fade, so it runs on while the source's own object is inactive.
        MonoBehaviour host = GameHandler.INSTANCE;
        if (_audioFades.TryGetValue(source, out Coroutine running) && running != null) host.StopCoroutine(running);
        _audioFades[source] = host.StartCoroutine(routine);
    }

    private static IEnumerator FadeRoutine(AudioSource source, float duration, float targetVolume, bool stopAtEnd)
    {
        float start = source.volume;
        for (float t = 0f; t < duration && source != null; t += Time.deltaTime)
        {
            source.volume = Mathf.Lerp(start, targetVolume, t / duration);
            yield return null;
        }
        _audioFades.Remove(source);
        if (source == null) yield break;
        source.volume = targetVolume;
        if (stopAtEnd) source.Stop();
    }

    #endregion
}
