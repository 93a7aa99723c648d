/*
 * Provides JSON-friendly color and trail emission values for the relic color data, rounding each
 * component to three decimals and converting back to Unity's Color.
 */
using UnityEngine;

[System.Serializable]
public class TrailEmissionData
{
    public SerializableColor color;
    public float intensity;

    public TrailEmissionData() { }

    public TrailEmissionData(Color color, float intensity)
    {
        this.color = new SerializableColor(color);
        // Example: an intensity of 1.23456 is stored as 1.235.
        this.intensity = (float)System.Math.Round(intensity, 3);
    }
}

[System.Serializable]
public class SerializableColor
{
    public float r, g, b, a;

    public SerializableColor() { }

    public SerializableColor(float r, float g, float b, float a)
    {
        // Rounding keeps stored values short, for example 0.123456 becomes 0.123.
        this.r = (float)System.Math.Round(r, 3);
        this.g = (float)System.Math.Round(g, 3);
        this.b = (float)System.Math.Round(b, 3);
        this.a = (float)System.Math.Round(a, 3);
    }

    public SerializableColor(Color color)
    {
        r = (float)System.Math.Round(color.r, 3);
        g = (float)System.Math.Round(color.g, 3);
        b = (float)System.Math.Round(color.b, 3);
        a = (float)System.Math.Round(color.a, 3);
    }

    public Color ToColor()
    {
        return new Color(r, g, b, a);
    }

    /// <summary>
    /// Matches the all-zero test RelicColorSet uses to treat a color as unset.
    /// </summary>
    public bool IsClear => r == 0 && g == 0 && b == 0 && a == 0;

    /// <summary>
    /// Builds a new instance on each access, so changing one does not affect later uses.
    /// </summary>
    public static SerializableColor Clear => new(0, 0, 0, 0);
}
