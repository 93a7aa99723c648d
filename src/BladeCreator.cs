/*
 * Turns a sprite region into a point-filtered texture by recolouring its pixels, then rebuilds the
 * item mesh. Each pixel exactly matching one of the seven key colors in baseOverrideColors is
 * replaced by the same-indexed color of the chosen palette; others are copied. UpdateWeaponColors
 * repaints one key-color region and records the call in colorHistory. ReapplyColorHistory replays
 * those calls without recording them again.
 */
using System.Collections.Generic;
using UnityEngine;

public class BladeCreator : ItemCreator {
	public Sprite shape;
	public OVERRIDE_COLORS overrideColorsType;
	[System.NonSerialized]
	public Color[] overrideColors;

	public override void Start() {
		if (generateOnStart) {
			CreateItemMesh();
		}
	}

	public override void CreateItemMesh() {
		_texture = new Texture2D(Mathf.RoundToInt(shape.rect.width), Mathf.RoundToInt(shape.rect.height)) {
			filterMode = FilterMode.Point
		};

		// The default branch keeps any palette assigned at runtime.
		overrideColors = overrideColorsType switch {
			OVERRIDE_COLORS.METAL => METAL_OVERRIDE_COLORS,
			OVERRIDE_COLORS.MAGIC_BOOK => MAGIC_BOOK_OVERRIDE_COLORS,
			OVERRIDE_COLORS.CROSSBOW => CROSSBOW_OVERRIDE_COLORS,
			_ => overrideColors
		};

		// Offsets by the sprite rect so sprites packed into a larger atlas texture read the right
		// pixels.
		for (int x = 0; x < Mathf.RoundToInt(shape.rect.width); x++)
		for (int y = 0; y < Mathf.RoundToInt(shape.rect.height); y++) {
			Color pixelColor = shape.texture.GetPixel(Mathf.RoundToInt(shape.rect.x + x), Mathf.RoundToInt(shape.rect.y + y));
			// Exact color equality; an unmatched pixel keeps its own color, a match at index i
			// takes palette entry i.
			int indexInOriginalColors = System.Array.FindIndex(baseOverrideColors, color => pixelColor == color);
			Color newColor = indexInOriginalColors == -1 ? pixelColor : overrideColors[indexInOriginalColors];
			_texture.SetPixel(x, y, newColor);
		}

		sprite = shape;

		UpdateItemMesh();
	}

	public void ReapplyColorHistory() {
		foreach ((int region, float fillRatePerc, Color color, bool randomizeColor, _) in colorHistory) {
			UpdateWeaponColors(region, fillRatePerc, color, randomizeColor, true, false);
		}
	}

	public void UpdateWeaponColors(int region, float fillRatePerc, Color color, bool randomizeColor, bool update = true, bool putInHistory = true) {
		// Color.clear repaints nothing and only rebuilds the mesh.
		if (color == Color.clear) {
			if (update) UpdateItemMesh();
			return;
		}

		// Region is an index into baseOverrideColors, so 0 repaints pure blue pixels and 6 pure
		// white ones.
		Color colorToBeReplaced = baseOverrideColors[region];

		if (putInHistory) {
			colorHistory.Add((region, fillRatePerc, color, randomizeColor, update));
		}

		for (int x = 0; x < Mathf.RoundToInt(shape.rect.width); x++) {
			for (int y = 0; y < Mathf.RoundToInt(shape.rect.height); y++) {
				if (shape.texture.GetPixel(Mathf.RoundToInt(shape.rect.x + x), Mathf.RoundToInt(shape.rect.y + y)) == colorToBeReplaced) {
					if (Util.IsValid(fillRatePerc)) {
						if (randomizeColor) {
							// The factor multiplies the already-adjusted color at each pixel, so
							// the shift builds up: red 0.5 becomes 0.55 after one 1.1 step and
							// 0.605 after two, clamped to 1. Alpha is never changed.
							float randomnessFactor = UnityEngine.Random.Range(0.9f, 1.1f);
							color.r = Mathf.Clamp01(color.r * randomnessFactor);
							color.g = Mathf.Clamp01(color.g * randomnessFactor);
							color.b = Mathf.Clamp01(color.b * randomnessFactor);
						}

						_texture.SetPixel(x, y, color);
					}
				}
			}
		}

		if (update) UpdateItemMesh();
	}

	/// <summary>
	/// Entries are region, fill rate, color, randomize flag and update flag; replay ignores the
	/// stored update flag.
	/// </summary>
	public List<(int, float, Color, bool, bool)> colorHistory = new();

	/// <summary>
	/// Key colors painted into source sprites; a pixel's index here names its region.
	/// </summary>
	public Color[] baseOverrideColors = {
		Color.blue,
		Color.red,
		Color.green,
		new Color(1f, 1f, 0f),
		Color.magenta,
		Color.cyan,
		Color.white
	};

	/// <summary>
	/// Each palette is aligned by index with baseOverrideColors and has the same seven entries.
	/// </summary>
	public static Color[] METAL_OVERRIDE_COLORS = {
		new(0.129f, 0.129f, 0.129f),
		new(0.129f, 0.129f, 0.129f),
		new(0.129f, 0.129f, 0.129f),
		new(0.129f, 0.129f, 0.129f),

		new(0.337f, 0.337f, 0.337f),
		new(0.451f, 0.451f, 0.451f),
		new(0.553f, 0.553f, 0.553f)
	};

	public static Color[] MAGIC_BOOK_OVERRIDE_COLORS = {
		// Blue
		Colors.CreateByte(16, 16, 100, 255),
		Colors.CreateByte(7, 7, 73, 255),
		Colors.CreateByte(182, 202, 255, 255),

		// Yellow
		Colors.CreateByte(213, 213, 37, 255),
		Colors.CreateByte(57, 76, 125, 255),
		Colors.CreateByte(79, 108, 186, 255),
		Colors.CreateByte(251, 251, 87, 255)
	};

	public static Color[] CROSSBOW_OVERRIDE_COLORS = {
		new(0.251f, 0f, 0f),
		new(0.361f, 0.086f, 0.086f),
		new(0.451f, 0.451f, 0.451f),

		new(0.651f, 0.651f, 0.651f),
		new(0.337f, 0.337f, 0.337f),
		new(0.267f, 0.267f, 0.267f),
		new(0.353f, 0.341f, 0.298f)
	};

	public enum OVERRIDE_COLORS {
		METAL,
		MAGIC_BOOK,
		CROSSBOW,
	}
}
