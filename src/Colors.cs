using System;
using UnityEngine;

/// <summary>
/// The game's named colours and colour helpers. Not static: Lua mods get it as the "colors" global.
/// </summary>
public class Colors
{
    public static readonly Color BLACK = Color.black;
    public static readonly Color WHITE = Color.white;
    public static readonly Color RED = CreateHex("E03C3C");

    // Rich-text colours of the currencies and of plain text.
    public static readonly Color TEXT_DEFAULT = CreateHex("F2E6D0");
    public static readonly Color TEXT_COINS = CreateHex("FFD34D");
    public static readonly Color TEXT_CRYSTAL = CreateHex("7FE8FF");
    public static readonly Color TEXT_BEAST_BLOOD = CreateHex("D9403A");
    public static readonly Color TEXT_INSIGHT = CreateHex("B58CFF");

    public static Color Create(float r, float g, float b, float a = 1f) => new Color(r, g, b, a);

    public static Color CreateByte(byte r, byte g, byte b, byte a = 255) => new Color(r / 255f, g / 255f, b / 255f, a / 255f);

    /// <summary>From "RRGGBB" or "RRGGBBAA", with or without a leading '#'.</summary>
    public static Color CreateHex(string hex)
    {
        hex = hex.TrimStart('#');
        uint v = Convert.ToUInt32(hex, 16);
        if (hex.Length == 6) v = (v << 8) | 0xFF;
        return CreateByte((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>"RRGGBB" of the colour, for rich text such as &lt;color=#RRGGBB&gt;.</summary>
    public static string ToHex(Color color) =>
        $"{ToByte(color.r):X2}{ToByte(color.g):X2}{ToByte(color.b):X2}";

    private static int ToByte(float channel) => Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f);
}
