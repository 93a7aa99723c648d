using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// PSD file texture loader with automatic format detection.
/// Supports uncompressed and RLE compressed PSD files.
/// Outputs RGBA32 format with sRGB color space.
/// </summary>
public static class PsdTextureLoader
{
	/// <summary>
	/// Automatically detects file format and loads appropriate format-based texture.
	/// Supports PSD and other common image formats (PNG, JPEG, etc.) automatically.
	/// </summary>
	/// <param name="data">File data as byte array</param>
	/// <param name="texture">Target texture (will be reinitialized)</param>
	/// <returns>True if loading succeeded</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static bool LoadImageAutoDetect(byte[] data, ref Texture2D texture)
	{
		// At least 8 bytes are required before any header bytes are inspected. Shorter or null
		// input returns false and leaves texture unchanged.
		if (data == null || data.Length < 8)
		{
			return false;
		}

		// Check for 8BPS signature (PSD)
		if (data[0] == 0x38 && data[1] == 0x42 && data[2] == 0x50 && data[3] == 0x53)
		{
			// The first four bytes match the ASCII "8BPS" signature.
			return LoadPsdImage(data, ref texture);
		}
		else
		{
			// Fallback to Unity's built-in image loading for PNG, JPEG, etc.
			// This allows the system to work with any supported image format
			if (texture == null)
			{
				// LoadImage resizes the texture to the decoded image, so 2x2 is only a placeholder
				// size.
				texture = new Texture2D(2, 2);
			}
			return texture.LoadImage(data);
		}
	}

	/// <summary>
	/// Loads an 8-bit RGB PSD file into the given texture.
	/// </summary>
	public static bool LoadPsdImage(byte[] data, ref Texture2D texture)
	{
		// Truncated reads surface as exceptions, e.g. an index past a short ReadBytes result. The
		// catch below turns them into false.
		try
		{
			using (var stream = new MemoryStream(data))
			using (var reader = new BinaryReader(stream))
			{
				// Parse PSD header
				uint signature = (uint)ReadBigEndianInt32(reader);
				if (signature != 0x38425053) // "8BPS"
				{
					ADVRLogger.LogError("[PsdTextureLoader] Invalid PSD signature", null);
					return false;
				}

				short version = ReadBigEndianInt16(reader);
				if (version != 1)
				{
					ADVRLogger.LogError("[PsdTextureLoader] Unsupported PSD version: " + version, null);
					return false;
				}

				// Skip reserved bytes
				reader.ReadBytes(6);

				// Read image properties
				short channels = ReadBigEndianInt16(reader);
				int height = ReadBigEndianInt32(reader);
				int width = ReadBigEndianInt32(reader);
				short depth = ReadBigEndianInt16(reader);
				short colorMode = ReadBigEndianInt16(reader);

				// PSD (version 1) limits both dimensions to 1..30000 pixels
				if (width < 1 || height < 1 || width > 30000 || height > 30000)
				{
					ADVRLogger.LogError("[PsdTextureLoader] Invalid PSD dimensions: " + width + "x" + height, null);
					return false;
				}

				if (depth != 8)
				{
					ADVRLogger.LogError("[PsdTextureLoader] Only 8-bit depth supported, got: " + depth, null);
					return false;
				}

				if (colorMode != 3) // RGB
				{
					ADVRLogger.LogError("[PsdTextureLoader] Only RGB color mode supported, got: " + colorMode, null);
					return false;
				}

				// Skip color mode data
				int colorModeDataLength = ReadBigEndianInt32(reader);
				// ReadBytes throws on a negative length, which the catch below turns into false.
				reader.ReadBytes(colorModeDataLength);

				// Skip image resources
				int imageResourcesLength = ReadBigEndianInt32(reader);
				reader.ReadBytes(imageResourcesLength);

				// Skip layer and mask info
				int layerMaskLength = ReadBigEndianInt32(reader);
				reader.ReadBytes(layerMaskLength);

				// Read compression
				short compression = ReadBigEndianInt16(reader);
				// With four or more channels, the fourth is alpha. Any channels beyond four are
				// never read.
				bool hasAlpha = channels >= 4;

				// Make sure the remaining data can hold the decoded image
				int channelCount = hasAlpha ? 4 : 3;
				long remaining = stream.Length - stream.Position;
				long minimumData = 0;
				if (compression == 0)
				{
					// One byte per pixel per channel, e.g. 256x256 RGB needs 196608 bytes.
					minimumData = (long)width * height * channelCount;
				}
				else if (compression == 1)
				{
					// This covers the 2-byte row-length table plus at least one 2-byte packet per
					// 128 pixels of each row. For 256x256 RGB that is 3*256*(2+2*2) = 4608 bytes.
					minimumData = (long)channelCount * height * (2 + 2 * ((width + 127) / 128));
				}
				if (remaining < minimumData)
				{
					ADVRLogger.LogError("[PsdTextureLoader] PSD image data is truncated", null);
					return false;
				}

				// Create RGBA pixel buffer
				var pixels = new Color32[width * height];

				if (compression == 0) // Uncompressed
				{
					ReadRawImageData(reader, pixels, width, height, channels, hasAlpha);
				}
				else if (compression == 1) // RLE compressed
				{
					ReadRleImageData(reader, pixels, width, height, channels, hasAlpha);
				}
				else
				{
					ADVRLogger.LogError("[PsdTextureLoader] Unsupported compression: " + compression, null);
					return false;
				}

				// The texture is only created or reinitialized after decoding succeeds, so an
				// earlier failure leaves the caller's texture untouched.
				if (texture == null)
				{
					texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
				}
				else
				{
					texture.Reinitialize(width, height, TextureFormat.RGBA32, false);
				}

				// Flip vertically (PSD has origin at top-left, Unity at bottom-left)
				FlipVertical(pixels, width, height);
				texture.SetPixels32(pixels);
				// Apply uploads the pixels to the GPU; without it the texture shows stale content.
				texture.Apply();
				return true;
			}
		}
		catch (Exception e)
		{
			ADVRLogger.LogError("[PsdTextureLoader] Failed to load PSD: " + e.Message, null);
			return false;
		}
	}

	/// <summary>
	/// Reads a big-endian 16-bit integer.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static short ReadBigEndianInt16(BinaryReader reader)
	{
		// Bytes are most significant first. A short read at the end of the stream makes the
		// indexing throw.
		byte[] bytes = reader.ReadBytes(2);
		return (short)((bytes[0] << 8) | bytes[1]);
	}

	/// <summary>
	/// Reads a big-endian 32-bit integer.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static int ReadBigEndianInt32(BinaryReader reader)
	{
		byte[] bytes = reader.ReadBytes(4);
		// The result is signed, so lengths with the top bit set come out negative.
		return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
	}

	/// <summary>
	/// Reads raw (uncompressed) PSD image data.
	/// </summary>
	private static void ReadRawImageData(BinaryReader reader, Color32[] pixels, int width, int height, int channels, bool hasAlpha)
	{
		// The planes follow each other in the file: all R, then all G, then all B, then A.
		int pixelCount = width * height;

		// PSD stores data as channels (R), (G), (B), (A)
		byte[] rChannel = reader.ReadBytes(pixelCount);
		byte[] gChannel = reader.ReadBytes(pixelCount);
		byte[] bChannel = reader.ReadBytes(pixelCount);
		byte[] aChannel = null;

		if (hasAlpha)
		{
			aChannel = reader.ReadBytes(pixelCount);
		}

		// Combine channels into RGBA
		for (int i = 0; i < pixelCount; i++)
		{
			pixels[i] = new Color32(
				rChannel[i],
				gChannel[i],
				bChannel[i],
				hasAlpha ? aChannel[i] : (byte)255
			);
		}
	}

	/// <summary>
	/// Reads RLE compressed PSD image data.
	/// </summary>
	private static void ReadRleImageData(BinaryReader reader, Color32[] pixels, int width, int height, int channels, bool hasAlpha)
	{
		int channelCount = hasAlpha ? 4 : 3;
		int pixelCount = width * height;
		// The row-length table holds one 16-bit entry per row of each channel, ordered channel by
		// channel.
		int[] rowLengths = new int[Math.Max(channels, channelCount) * height];

		// Read row lengths
		for (int i = 0; i < rowLengths.Length; i++)
		{
			rowLengths[i] = ReadBigEndianInt16(reader);
		}

		// Decompress each channel
		byte[][] channels_data = new byte[channelCount][];
		for (int ch = 0; ch < channelCount; ch++)
		{
			channels_data[ch] = new byte[pixelCount];
			int pixelIndex = 0;

			for (int row = 0; row < height; row++)
			{
				int rowIndex = ch * height + row;
				int rowLength = rowLengths[rowIndex];
				// A row's output is capped at width bytes even if its packets would decode more.
				int rowEnd = pixelIndex + width;

				// Decoding also stops at the row's declared byte length. Bytes a row leaves
				// undecoded stay 0.
				long streamEnd = reader.BaseStream.Position + rowLength;

				while (reader.BaseStream.Position < streamEnd && pixelIndex < rowEnd)
				{
					// PackBits header: 0..127 means copy header+1 literal bytes, -1..-127 means
					// repeat the next byte -header+1 times, and -128 is a no-op.
					sbyte header = (sbyte)reader.ReadByte();

					if (header >= 0)
					{
						// Literal run
						int count = header + 1;
						for (int i = 0; i < count && pixelIndex < rowEnd; i++)
						{
							channels_data[ch][pixelIndex++] = reader.ReadByte();
						}
					}
					else if (header > -128)
					{
						// Repeat run
						int repeatCount = -header + 1;
						byte value = reader.ReadByte();
						for (int i = 0; i < repeatCount && pixelIndex < rowEnd; i++)
						{
							channels_data[ch][pixelIndex++] = value;
						}
					}
				}
			}
		}

		// Combine channels into RGBA
		for (int i = 0; i < pixelCount; i++)
		{
			pixels[i] = new Color32(
				channels_data[0][i],
				channels_data[1][i],
				channels_data[2][i],
				hasAlpha ? channels_data[3][i] : (byte)255
			);
		}
	}

	/// <summary>
	/// Flips the pixel rows vertically in place.
	/// </summary>
	private static void FlipVertical(Color32[] pixels, int width, int height)
	{
		// For odd heights, the middle row stays in place.
		for (int y = 0; y < height / 2; y++)
		{
			int topRow = y * width;
			int bottomRow = (height - 1 - y) * width;

			for (int x = 0; x < width; x++)
			{
				Color32 temp = pixels[topRow + x];
				pixels[topRow + x] = pixels[bottomRow + x];
				pixels[bottomRow + x] = temp;
			}
		}
	}
}
