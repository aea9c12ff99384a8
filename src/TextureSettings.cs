/*
 * Holds texture settings in which each nullable field means "unknown" when null. An instance can
 * be read from a texture, copied, or taken from the fully populated Default. It can be merged in
 * two ways: GetDefaults fills only the gaps, while GetAllKnown overwrites with whatever the other
 * instance sets. Apply writes just the sampler properties back to a texture. Static helpers read
 * formats from the concrete texture types and map formats between compressed and uncompressed
 * forms, picking the first format the platform supports. Equality and hashing compare all ten
 * fields by value.
 */
using UnityEngine;
using System;

public sealed class TextureSettings : IEquatable<TextureSettings> {

	/// <summary>
	/// Leaving a field null lets the merge methods and Apply skip it.
	/// </summary>
	public TextureFormat? textureFormat;
	public RenderTextureFormat? renderTextureFormat;
	public TextureWrapMode? wrapModeU;
	public TextureWrapMode? wrapModeV;
	public TextureWrapMode? wrapModeW;
	public FilterMode? filterMode;
	public bool? useMipmaps;
	public bool? unreadable;
	public int? anisoLevel;
	public float? mipMapBias;

	/// <summary>
	/// Caches the platform probe in DefaultFormatCompressedTransparent, so SystemInfo is queried
	/// once per process.
	/// </summary>
	private static TextureFormat? _DefaultFormatCompressedTransparent;

	/// <summary>
	/// The common wrap mode of all axes, or null when the axes differ.
	/// Unset V and W axes inherit the previous axis.
	/// </summary>
	public TextureWrapMode? wrapMode {
		get {
			TextureWrapMode? u = wrapModeU;
			TextureWrapMode? v = wrapModeV ?? u;
			TextureWrapMode? w = wrapModeW ?? v;
			// Nullable comparison treats null as equal to null. So with U=Clamp and V, W unset,
			// all three resolve to Clamp and Clamp is returned. With U=Repeat, V=Clamp and W
			// unset, W becomes Clamp, U differs and the result is null.
			if (u == v && u == w)
				return u;
			return null;
		}
		set {
			// Assigning null clears all three axes.
			wrapModeU = wrapModeV = wrapModeW = value;
		}
	}

	public static TextureSettings Default {
		get {
			// A new instance is built on every read, so callers may change it freely. Every field
			// is set, so using it as the source for GetDefaults leaves nothing null.
			return new TextureSettings() {
				textureFormat = DefaultFormatLosslessTransparent,
				renderTextureFormat = RenderTextureFormat.Default,
				wrapModeU = TextureWrapMode.Repeat,
				wrapModeV = TextureWrapMode.Repeat,
				wrapModeW = TextureWrapMode.Repeat,
				filterMode = FilterMode.Bilinear,
				useMipmaps = true,
				unreadable = true,
				anisoLevel = 1,
				mipMapBias = 0f
			};
		}
	}

	public static TextureFormat DefaultFormatLosslessTransparent {
		get { return TextureFormat.RGBA32; }
	}

	public static TextureFormat DefaultFormatLossless {
		get { return TextureFormat.RGB24; }
	}

	public static TextureFormat DefaultFormatCompressed {
		get { return TextureFormat.DXT1; }
	}

	public static TextureFormat DefaultFormatCompressedTransparent {
		get {
			if (_DefaultFormatCompressedTransparent.HasValue)
				return _DefaultFormatCompressedTransparent.Value;

			// BC7 is preferred when supported, otherwise DXT5. The choice is cached for later
			// reads.
			TextureFormat format = SystemInfo.SupportsTextureFormat(TextureFormat.BC7) ? TextureFormat.BC7 : TextureFormat.DXT5;
			_DefaultFormatCompressedTransparent = format;
			return format;
		}
	}

	public TextureSettings() {
	}

	/// <summary>
	/// A null texture leaves every field unset.
	/// </summary>
	public TextureSettings(Texture texture, bool efficient_only = false) {
		if (texture != null) {
			textureFormat = GetTextureFormat(texture);
			// The render texture format is read only when the texture is none of the five types
			// GetTextureFormat recognizes.
			if (!textureFormat.HasValue)
				renderTextureFormat = GetRenderTextureFormat(texture);
			wrapModeU = texture.wrapModeU;
			wrapModeV = texture.wrapModeV;
			wrapModeW = texture.wrapModeW;
			filterMode = texture.filterMode;
			// This stays null for texture types GetTextureMipmaps does not handle.
			useMipmaps = GetTextureMipmaps(texture);
			// efficient_only skips the readability probe, which reads pixel data; unreadable then
			// stays null.
			if (!efficient_only)
				unreadable = !GetTextureReadable(texture);
			anisoLevel = texture.anisoLevel;
			mipMapBias = texture.mipMapBias;
		}
	}

	/// <summary>
	/// A null source yields an instance with every field unset.
	/// </summary>
	public TextureSettings(TextureSettings other) {
		if (other != null) {
			textureFormat = other.textureFormat;
			renderTextureFormat = other.renderTextureFormat;
			wrapModeU = other.wrapModeU;
			wrapModeV = other.wrapModeV;
			wrapModeW = other.wrapModeW;
			filterMode = other.filterMode;
			useMipmaps = other.useMipmaps;
			unreadable = other.unreadable;
			anisoLevel = other.anisoLevel;
			mipMapBias = other.mipMapBias;
		}
	}

	/// <summary>
	/// Fills every unset value from the other settings.
	/// </summary>
	public void GetDefaults(TextureSettings other) {
		// other must not be null, because it is dereferenced for every field. A field set on this
		// instance always wins over the one from other.
		if (!textureFormat.HasValue) textureFormat = other.textureFormat;
		if (!renderTextureFormat.HasValue) renderTextureFormat = other.renderTextureFormat;
		if (!wrapModeU.HasValue) wrapModeU = other.wrapModeU;
		if (!wrapModeV.HasValue) wrapModeV = other.wrapModeV;
		if (!wrapModeW.HasValue) wrapModeW = other.wrapModeW;
		if (!filterMode.HasValue) filterMode = other.filterMode;
		if (!useMipmaps.HasValue) useMipmaps = other.useMipmaps;
		if (!unreadable.HasValue) unreadable = other.unreadable;
		if (!anisoLevel.HasValue) anisoLevel = other.anisoLevel;
		if (!mipMapBias.HasValue) mipMapBias = other.mipMapBias;
	}

	/// <summary>
	/// Overwrites values with every value that is set in the other settings.
	/// </summary>
	public void GetAllKnown(TextureSettings other) {
		// Only fields set on other are copied, so a null there never erases a known value here.
		if (other.textureFormat.HasValue) textureFormat = other.textureFormat;
		if (other.renderTextureFormat.HasValue) renderTextureFormat = other.renderTextureFormat;
		if (other.wrapModeU.HasValue) wrapModeU = other.wrapModeU;
		if (other.wrapModeV.HasValue) wrapModeV = other.wrapModeV;
		if (other.wrapModeW.HasValue) wrapModeW = other.wrapModeW;
		if (other.filterMode.HasValue) filterMode = other.filterMode;
		if (other.useMipmaps.HasValue) useMipmaps = other.useMipmaps;
		if (other.unreadable.HasValue) unreadable = other.unreadable;
		if (other.anisoLevel.HasValue) anisoLevel = other.anisoLevel;
		if (other.mipMapBias.HasValue) mipMapBias = other.mipMapBias;
	}

	/// <summary>
	/// Only wrap modes, filter mode, aniso level and mip bias are written. Format, mipmap and
	/// readability fields are not applied here.
	/// </summary>
	public void Apply(Texture texture) {
		if (texture == null)
			throw new ArgumentNullException("texture");

		if (wrapModeU.HasValue) texture.wrapModeU = wrapModeU.Value;
		if (wrapModeV.HasValue) texture.wrapModeV = wrapModeV.Value;
		if (wrapModeW.HasValue) texture.wrapModeW = wrapModeW.Value;
		if (filterMode.HasValue) texture.filterMode = filterMode.Value;
		if (anisoLevel.HasValue) texture.anisoLevel = anisoLevel.Value;
		if (mipMapBias.HasValue) texture.mipMapBias = mipMapBias.Value;
	}

	/// <summary>
	/// Each concrete type is tested in turn. Render textures and unrecognized types give null.
	/// </summary>
	public static TextureFormat? GetTextureFormat(Texture tex) {
		Texture2D texture2D = tex as Texture2D;
		if (texture2D != null)
			return texture2D.format;

		Cubemap cubemap = tex as Cubemap;
		if (cubemap != null)
			return cubemap.format;

		CubemapArray cubemapArray = tex as CubemapArray;
		if (cubemapArray != null)
			return cubemapArray.format;

		Texture2DArray texture2DArray = tex as Texture2DArray;
		if (texture2DArray != null)
			return texture2DArray.format;

		Texture3D texture3D = tex as Texture3D;
		if (texture3D != null)
			return texture3D.format;

		return null;
	}

	public static RenderTextureFormat? GetRenderTextureFormat(Texture tex) {
		RenderTexture renderTexture = tex as RenderTexture;
		if (renderTexture != null)
			return renderTexture.format;

		CustomRenderTexture customRenderTexture = tex as CustomRenderTexture;
		if (customRenderTexture != null)
			return customRenderTexture.format;

		return null;
	}

	public static bool? GetTextureMipmaps(Texture tex) {
		Texture2D texture2D = tex as Texture2D;
		// A mipmap count of 1 means only the base level exists, so it gives false; a count of 2 or
		// more gives true.
		if (texture2D != null)
			return texture2D.mipmapCount > 1;

		Cubemap cubemap = tex as Cubemap;
		if (cubemap != null)
			return cubemap.mipmapCount > 1;

		RenderTexture renderTexture = tex as RenderTexture;
		if (renderTexture != null)
			return renderTexture.useMipMap;

		CustomRenderTexture customRenderTexture = tex as CustomRenderTexture;
		if (customRenderTexture != null)
			return customRenderTexture.useMipMap;

		return null;
	}

	/// <summary>
	/// Probes the texture by reading its pixels: true when readable, false when reading fails,
	/// null when the texture type cannot be probed.
	/// </summary>
	public static bool? GetTextureReadable(Texture tex) {
		// probed separates "no probe ran" (null) from a successful read (true).
		bool probed = false;
		try {
			Texture2D texture2D = tex as Texture2D;
			if (texture2D != null) {
				probed = true;
				texture2D.GetRawTextureData();
			}

			Cubemap cubemap = tex as Cubemap;
			if (cubemap != null) {
				probed = true;
				cubemap.GetPixel(CubemapFace.NegativeX, 0, 0);
			}

			CubemapArray cubemapArray = tex as CubemapArray;
			if (cubemapArray != null) {
				probed = true;
				cubemapArray.GetPixels32(CubemapFace.NegativeX, 0);
			}

			Texture2DArray texture2DArray = tex as Texture2DArray;
			if (texture2DArray != null) {
				probed = true;
				texture2DArray.GetPixels32(0);
			}

			Texture3D texture3D = tex as Texture3D;
			if (texture3D != null) {
				probed = true;
				texture3D.GetPixels32();
			}
		} catch {
			// Any exception from a read marks the texture as unreadable.
			return false;
		}

		if (probed)
			return true;
		return null;
	}

	/// <summary>
	/// The caller's argument order is the preference order, and the first supported format wins. An
	/// empty list skips the loop and throws ArgumentException. If none of the formats is supported,
	/// NotSupportedException names every candidate.
	/// </summary>
	private static TextureFormat FirstSupportedFormat(params TextureFormat[] formats) {
		if (formats == null)
			throw new ArgumentNullException("formats");

		foreach (TextureFormat format in formats) {
			if (SystemInfo.SupportsTextureFormat(format))
				return format;
		}

		if (formats.Length == 0)
			throw new ArgumentException("The list of desired texture formats is empty.", "formats");

		throw new NotSupportedException("None of the desired texture formats are supported.\nformats=["
			+ string.Join(", ", Array.ConvertAll<TextureFormat, string>(formats, f => f.ToString())) + "]");
	}

	/// <summary>
	/// Only the listed formats count as uncompressed. Any other value, including one not named
	/// here, is reported as compressed.
	/// </summary>
	public static bool FormatIsCompressed(TextureFormat format) {
		switch (format) {
			case TextureFormat.Alpha8:
			case TextureFormat.ARGB4444:
			case TextureFormat.RGB24:
			case TextureFormat.RGBA32:
			case TextureFormat.ARGB32:
			case TextureFormat.RGB565:
			case TextureFormat.R16:
			case TextureFormat.RGBA4444:
			case TextureFormat.BGRA32:
			case TextureFormat.RHalf:
			case TextureFormat.RGHalf:
			case TextureFormat.RGBAHalf:
			case TextureFormat.RFloat:
			case TextureFormat.RGFloat:
			case TextureFormat.RGBAFloat:
			case TextureFormat.YUY2:
			case TextureFormat.RGB9e5Float:
			case TextureFormat.RG16:
			case TextureFormat.R8:
				return false;
			default:
				return true;
		}
	}

	/// <summary>
	/// True for the half and float formats, RGB9e5Float and BC6H.
	/// </summary>
	public static bool FormatIsDecimal(TextureFormat format) {
		switch (format) {
			case TextureFormat.RHalf:
			case TextureFormat.RGHalf:
			case TextureFormat.RGBAHalf:
			case TextureFormat.RFloat:
			case TextureFormat.RGFloat:
			case TextureFormat.RGBAFloat:
			case TextureFormat.RGB9e5Float:
			case TextureFormat.BC6H:
				return true;
			default:
				return false;
		}
	}

	public static TextureFormat UncompressFormat(TextureFormat? format) {
		if (format.HasValue)
			return UncompressFormat(format.Value);
		// An unknown format falls back to RGBA32.
		return DefaultFormatLosslessTransparent;
	}

	/// <summary>
	/// Opaque block formats map to RGB24 and formats with alpha map to RGBA32; for example, DXT5
	/// gives RGBA32. Uncompressed formats are returned unchanged.
	/// </summary>
	public static TextureFormat UncompressFormat(TextureFormat format) {
		switch (format) {
			case TextureFormat.DXT1:
			case TextureFormat.DXT1Crunched:
				return DefaultFormatLossless;
			case TextureFormat.DXT5:
			case TextureFormat.DXT5Crunched:
				return DefaultFormatLosslessTransparent;
			case TextureFormat.BC4:
			case TextureFormat.EAC_R:
			case TextureFormat.EAC_R_SIGNED:
				// One- and two-channel formats prefer RG16 and fall back to RGB24 when it is
				// unsupported.
				return FirstSupportedFormat(TextureFormat.RG16, DefaultFormatLossless);
			case TextureFormat.BC5:
			case TextureFormat.EAC_RG:
			case TextureFormat.EAC_RG_SIGNED:
				return FirstSupportedFormat(TextureFormat.RG16, DefaultFormatLossless);
			case TextureFormat.BC6H:
				// BC6H needs a float target. This throws NotSupportedException if neither
				// RGBAFloat nor RGBAHalf is supported.
				return FirstSupportedFormat(TextureFormat.RGBAFloat, TextureFormat.RGBAHalf);
			case TextureFormat.BC7:
				return DefaultFormatLosslessTransparent;
			case TextureFormat.PVRTC_RGB2:
				return DefaultFormatLossless;
			case TextureFormat.PVRTC_RGBA2:
				return DefaultFormatLosslessTransparent;
			case TextureFormat.PVRTC_RGB4:
				return DefaultFormatLossless;
			case TextureFormat.PVRTC_RGBA4:
				return DefaultFormatLosslessTransparent;
			case TextureFormat.ETC_RGB4:
			case TextureFormat.ETC_RGB4Crunched:
				return DefaultFormatLossless;
			case TextureFormat.ATC_RGB4:
				return DefaultFormatLossless;
			case TextureFormat.ATC_RGBA8:
				return DefaultFormatLosslessTransparent;
			case TextureFormat.ETC2_RGB:
				return DefaultFormatLossless;
			case TextureFormat.ETC2_RGBA1:
				return DefaultFormatLosslessTransparent;
			case TextureFormat.ETC2_RGBA8:
			case TextureFormat.ETC2_RGBA8Crunched:
				return DefaultFormatLosslessTransparent;
			case TextureFormat.ASTC_RGB_4x4:
			case TextureFormat.ASTC_RGB_5x5:
			case TextureFormat.ASTC_RGB_6x6:
			case TextureFormat.ASTC_RGB_8x8:
			case TextureFormat.ASTC_RGB_10x10:
			case TextureFormat.ASTC_RGB_12x12:
				return DefaultFormatLossless;
			case TextureFormat.ASTC_RGBA_4x4:
			case TextureFormat.ASTC_RGBA_5x5:
			case TextureFormat.ASTC_RGBA_6x6:
			case TextureFormat.ASTC_RGBA_8x8:
			case TextureFormat.ASTC_RGBA_10x10:
			case TextureFormat.ASTC_RGBA_12x12:
				return DefaultFormatLosslessTransparent;
			case TextureFormat.ETC_RGB4_3DS:
				return DefaultFormatLossless;
			case TextureFormat.ETC_RGBA8_3DS:
				return DefaultFormatLosslessTransparent;
			default:
				return format;
		}
	}

	public static TextureFormat CompressFormat(TextureFormat? format) {
		if (format.HasValue)
			return CompressFormat(format.Value);
		// An unknown format gets the cached transparent compressed default, BC7 or DXT5.
		return DefaultFormatCompressedTransparent;
	}

	/// <summary>
	/// Formats that are already compressed pass through unchanged. Several fallback lists end with
	/// the source format itself. For example, RGBAFloat on a platform without BC6H but with
	/// RGBAHalf gives RGBAHalf.
	/// </summary>
	public static TextureFormat CompressFormat(TextureFormat format) {
		switch (format) {
			case TextureFormat.Alpha8:
				return DefaultFormatCompressedTransparent;
			case TextureFormat.ARGB4444:
				return DefaultFormatCompressedTransparent;
			case TextureFormat.RGB24:
				return DefaultFormatCompressed;
			case TextureFormat.RGBA32:
				return DefaultFormatCompressedTransparent;
			case TextureFormat.ARGB32:
				return DefaultFormatCompressedTransparent;
			case TextureFormat.RGB565:
				return DefaultFormatCompressed;
			case TextureFormat.R16:
				// R16 tries the single-channel block formats first, then BC5, then the opaque DXT1
				// default.
				return FirstSupportedFormat(TextureFormat.BC4, TextureFormat.BC5, TextureFormat.EAC_R, DefaultFormatCompressed);
			case TextureFormat.RGBA4444:
				return DefaultFormatCompressedTransparent;
			case TextureFormat.BGRA32:
				return DefaultFormatCompressedTransparent;
			case TextureFormat.RHalf:
				// For RHalf and RFloat, R8 comes first, which trades precision for size before any
				// float block format is tried.
				return FirstSupportedFormat(TextureFormat.R8, TextureFormat.BC6H, TextureFormat.RGB9e5Float, TextureFormat.RHalf);
			case TextureFormat.RGHalf:
				return FirstSupportedFormat(TextureFormat.BC6H, TextureFormat.RGB9e5Float, TextureFormat.RGHalf);
			case TextureFormat.RGBAHalf:
				return FirstSupportedFormat(TextureFormat.BC6H, TextureFormat.RGBAHalf);
			case TextureFormat.RFloat:
				return FirstSupportedFormat(TextureFormat.R8, TextureFormat.BC6H, TextureFormat.RGB9e5Float, TextureFormat.RHalf, TextureFormat.RFloat);
			case TextureFormat.RGFloat:
				return FirstSupportedFormat(TextureFormat.BC6H, TextureFormat.RGB9e5Float, TextureFormat.RGHalf, TextureFormat.RGFloat);
			case TextureFormat.RGBAFloat:
				return FirstSupportedFormat(TextureFormat.BC6H, TextureFormat.RGBAHalf, TextureFormat.RGBAFloat);
			case TextureFormat.YUY2:
				return DefaultFormatCompressed;
			case TextureFormat.RGB9e5Float:
				return FirstSupportedFormat(TextureFormat.BC6H, TextureFormat.RGB9e5Float);
			case TextureFormat.RG16:
				return FirstSupportedFormat(TextureFormat.BC5, DefaultFormatCompressed);
			default:
				return format;
		}
	}

	/// <summary>
	/// The derived wrapMode is appended, so mixed axes show up as an empty value.
	/// </summary>
	public override string ToString() {
		return string.Format("TextureFormat: {0}, RenderTextureFormat: {1}, WrapModeU: {2}, WrapModeV: {3}, WrapModeW: {4}, FilterMode: {5}, UseMipmaps: {6}, Unreadable: {7}, AnisoLevel: {8}, MipMapBias: {9}, wrapMode: {10}",
			textureFormat, renderTextureFormat, wrapModeU, wrapModeV, wrapModeW, filterMode, useMipmaps, unreadable, anisoLevel, mipMapBias, wrapMode);
	}

	/// <summary>
	/// Field-by-field value equality, in which an unset field equals only another unset field.
	/// mipMapBias is compared exactly as a float, so 0.1 and 0.1000001 differ.
	/// </summary>
	public bool Equals(TextureSettings other) {
		if (ReferenceEquals(other, null))
			return false;
		if (ReferenceEquals(this, other))
			return true;

		return textureFormat == other.textureFormat
			&& renderTextureFormat == other.renderTextureFormat
			&& wrapModeU == other.wrapModeU
			&& wrapModeV == other.wrapModeV
			&& wrapModeW == other.wrapModeW
			&& filterMode == other.filterMode
			&& useMipmaps == other.useMipmaps
			&& unreadable == other.unreadable
			&& anisoLevel == other.anisoLevel
			&& mipMapBias == other.mipMapBias;
	}

	public override bool Equals(object obj) {
		return Equals(obj as TextureSettings);
	}

	/// <summary>
	/// Hashes the same ten fields Equals compares, so equal settings hash alike. Unset fields
	/// contribute 0. unchecked lets the multiply by 397 wrap on overflow instead of throwing.
	/// </summary>
	public override int GetHashCode() {
		unchecked {
			int hash = textureFormat.GetHashCode();
			hash = hash * 397 ^ renderTextureFormat.GetHashCode();
			hash = hash * 397 ^ wrapModeU.GetHashCode();
			hash = hash * 397 ^ wrapModeV.GetHashCode();
			hash = hash * 397 ^ wrapModeW.GetHashCode();
			hash = hash * 397 ^ filterMode.GetHashCode();
			hash = hash * 397 ^ useMipmaps.GetHashCode();
			hash = hash * 397 ^ unreadable.GetHashCode();
			hash = hash * 397 ^ anisoLevel.GetHashCode();
			hash = hash * 397 ^ mipMapBias.GetHashCode();
			return hash;
		}
	}

	public static bool operator ==(TextureSettings left, TextureSettings right) {
		// object.Equals returns true when both sides are null, false when only one is, and
		// otherwise calls the overridden Equals.
		return object.Equals(left, right);
	}

	public static bool operator !=(TextureSettings left, TextureSettings right) {
		return !object.Equals(left, right);
	}
}
