// The hit numbers and the alert mark that the game spawns over a hit or alerted enemy: blank placeholders with the game's HitSplash.
using UnityEngine;

public static partial class FirstScene
{
    /// <summary>A HitSplash prefab with the text it writes the number (or "!") into.</summary>
    static GameObject CreateHitSplash(string name, Transform parent)
    {
        var splash = New(name, parent).AddComponent<HitSplash>();
        splash.textMeshPro = New("Text", splash.transform).AddComponent<TMPro.TextMeshPro>();
        return splash.gameObject;
    }
}
