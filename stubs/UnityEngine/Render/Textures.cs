// Stand-in for the Unity engine's textures: Texture, Texture2D (real pixels, PNG/JPG via Stb), Cubemap, RenderTexture, ImageConversion.
using System;
using System.IO;

namespace UnityEngine
{
	public partial class Texture : Object
	{
		public int width { get; set; }
		public int height { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public TextureWrapMode wrapModeU { get; set; }
		public TextureWrapMode wrapModeV { get; set; }
		public TextureWrapMode wrapModeW { get; set; }
		public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = wrapModeV = wrapModeW = value; } }
		public int anisoLevel { get; set; } = 1;
		public float mipMapBias { get; set; }

		internal static int MipCount(int w, int h)
		{
			int n = 1;
			for (int s = Math.Max(w, h); s > 1; s >>= 1) n++;
			return n;
		}
		internal static int Wrap(int i, int n, TextureWrapMode m)
		{
			if (n <= 0) return 0;
			if (m == TextureWrapMode.Repeat) return ((i % n) + n) % n;
			return i < 0 ? 0 : i >= n ? n - 1 : i;
		}
	}

	public sealed partial class Texture2D : Texture
	{
		Color[] pixels;
		public TextureFormat format { get; private set; }
		public int mipmapCount { get; private set; }
		public bool isReadable { get; private set; } = true;

		internal Texture2D() : this(2, 2, TextureFormat.RGBA32, false) { }
		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Init(width, height, textureFormat, mipChain); }

		void Init(int w, int h, TextureFormat f, bool mipChain)
		{
			width = Math.Max(w, 0);
			height = Math.Max(h, 0);
			format = f;
			mipmapCount = mipChain ? MipCount(width, height) : 1;
			pixels = new Color[width * height];
		}

		public static Texture2D blackTexture
		{
			get
			{
				var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
				for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = new Color(0f, 0f, 0f, 0f);
				return t;
			}
		}

		void CheckReadable()
		{
			if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
		}

		public Color GetPixel(int x, int y)
		{
			CheckReadable();
			if (pixels.Length == 0) return new Color(0f, 0f, 0f, 0f);
			return pixels[Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU)];
		}
		public Color GetPixelBilinear(float u, float v)
		{
			float fx = u * width - 0.5f, fy = v * height - 0.5f;
			int x = (int)Math.Floor(fx), y = (int)Math.Floor(fy);
			float tx = fx - x, ty = fy - y;
			Color bottom = Color.Lerp(GetPixel(x, y), GetPixel(x + 1, y), tx);
			Color top = Color.Lerp(GetPixel(x, y + 1), GetPixel(x + 1, y + 1), tx);
			return Color.Lerp(bottom, top, ty);
		}
		public Color[] GetPixels()
		{
			CheckReadable();
			return (Color[])pixels.Clone();
		}
		public Color32[] GetPixels32() { return Array.ConvertAll(GetPixels(), c => (Color32)c); }

		public void SetPixel(int x, int y, Color color)
		{
			CheckReadable();
			if (pixels.Length > 0) pixels[Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU)] = Quantize(color);
		}
		public void SetPixels(Color[] colors, int miplevel = 0)
		{
			CheckReadable();
			if (miplevel != 0) return;
			int n = Math.Min(colors.Length, pixels.Length);
			for (int i = 0; i < n; i++) pixels[i] = Quantize(colors[i]);
		}
		public void SetPixels32(Color32[] colors) { SetPixels(Array.ConvertAll(colors, c => (Color)c)); }

		public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
		{
			if (makeNoLongerReadable) isReadable = false;
		}
		public bool Resize(int width, int height)
		{
			CheckReadable();
			Init(width, height, format, mipmapCount > 1);
			return true;
		}
		public void Compress(bool highQuality)
		{
			format = HasAlpha(format) ? TextureFormat.DXT5 : TextureFormat.DXT1;
			for (int i = 0; i < pixels.Length; i++) pixels[i] = Quantize(pixels[i]);
		}
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
		{
			for (int j = 0; j < (int)source.height; j++)
				for (int i = 0; i < (int)source.width; i++)
					if (destX + i < width && destY + j < height) pixels[(destY + j) * width + destX + i] = Quantize(Color.black);
		}

		public bool LoadImage(byte[] data, bool markNonReadable = false)
		{
			StbImageSharp.ImageResult img;
			try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
			catch (Exception) { return false; }
			if (img == null || img.Data == null) return false;
			bool alpha = img.SourceComp == StbImageSharp.ColorComponents.GreyAlpha || img.SourceComp == StbImageSharp.ColorComponents.RedGreenBlueAlpha;
			TextureFormat f = format == TextureFormat.DXT1 || format == TextureFormat.DXT5 ? format : alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
			Init(img.Width, img.Height, f, mipmapCount > 1);
			for (int y = 0; y < img.Height; y++)
			{
				int src = (img.Height - 1 - y) * img.Width * 4;
				for (int x = 0; x < img.Width; x++, src += 4)
					pixels[y * img.Width + x] = Quantize(new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]));
			}
			isReadable = !markNonReadable;
			return true;
		}
		public byte[] EncodeToPNG() { return Encode(false, 0); }
		public byte[] EncodeToJPG(int quality = 75) { return Encode(true, quality); }
		byte[] Encode(bool jpg, int quality)
		{
			CheckReadable();
			int comp = HasAlpha(format) && !jpg ? 4 : 3, w = width, h = height;
			var data = new byte[w * h * comp];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					Color32 c = pixels[(h - 1 - y) * w + x];
					int d = (y * w + x) * comp;
					data[d] = c.r; data[d + 1] = c.g; data[d + 2] = c.b;
					if (comp == 4) data[d + 3] = c.a;
				}
			var cc = comp == 4 ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
			using (var ms = new MemoryStream())
			{
				var writer = new StbImageWriteSharp.ImageWriter();
				if (jpg) writer.WriteJpg(data, w, h, cc, ms, quality);
				else writer.WritePng(data, w, h, cc, ms);
				return ms.ToArray();
			}
		}

		public byte[] GetRawTextureData()
		{
			CheckReadable();
			string order = Layout(format, out int kind);
			int size = kind == 0 ? 1 : kind == 3 ? 4 : 2, bpp = order.Length * size;
			var data = new byte[pixels.Length * bpp];
			for (int p = 0; p < pixels.Length; p++)
				for (int c = 0; c < order.Length; c++)
					WriteChannel(data, p * bpp + c * size, kind, Channel(pixels[p], order[c]));
			return data;
		}
		public void LoadRawTextureData(byte[] data)
		{
			string order = Layout(format, out int kind);
			int size = kind == 0 ? 1 : kind == 3 ? 4 : 2, bpp = order.Length * size;
			int n = Math.Min(pixels.Length, data.Length / bpp);
			for (int p = 0; p < n; p++)
			{
				var c = new Color(0f, 0f, 0f, 1f);
				for (int ch = 0; ch < order.Length; ch++) SetChannel(ref c, order[ch], ReadChannel(data, p * bpp + ch * size, kind));
				pixels[p] = c;
			}
		}

		internal override Object CloneAsset()
		{
			var t = (Texture2D)base.CloneAsset();
			t.pixels = (Color[])pixels.Clone();
			return t;
		}

		static bool HasAlpha(TextureFormat f) { return Layout(f, out int kind).IndexOf('a') >= 0; }
		// Channel order as stored in raw data; kind 0 = byte, 1 = ushort, 2 = half, 3 = float.
		static string Layout(TextureFormat f, out int kind)
		{
			kind = 0;
			switch (f)
			{
				case TextureFormat.Alpha8: return "a";
				case TextureFormat.R8: case TextureFormat.BC4: case TextureFormat.EAC_R: case TextureFormat.EAC_R_SIGNED: return "r";
				case TextureFormat.R16: kind = 1; return "r";
				case TextureFormat.RG16: case TextureFormat.BC5: case TextureFormat.EAC_RG: case TextureFormat.EAC_RG_SIGNED: return "rg";
				case TextureFormat.ARGB32: case TextureFormat.ARGB4444: return "argb";
				case TextureFormat.BGRA32: return "bgra";
				case TextureFormat.RHalf: kind = 2; return "r";
				case TextureFormat.RGHalf: kind = 2; return "rg";
				case TextureFormat.RGBAHalf: kind = 2; return "rgba";
				case TextureFormat.RFloat: kind = 3; return "r";
				case TextureFormat.RGFloat: kind = 3; return "rg";
				case TextureFormat.RGBAFloat: kind = 3; return "rgba";
				case TextureFormat.RGB9e5Float: case TextureFormat.BC6H: kind = 3; return "rgb";
				case TextureFormat.RGB24: case TextureFormat.RGB565: case TextureFormat.DXT1: case TextureFormat.DXT1Crunched: case TextureFormat.YUY2:
				case TextureFormat.PVRTC_RGB2: case TextureFormat.PVRTC_RGB4: case TextureFormat.ETC_RGB4: case TextureFormat.ETC_RGB4Crunched:
				case TextureFormat.ATC_RGB4: case TextureFormat.ETC2_RGB: case TextureFormat.ETC_RGB4_3DS:
				case TextureFormat.ASTC_RGB_4x4: case TextureFormat.ASTC_RGB_5x5: case TextureFormat.ASTC_RGB_6x6:
				case TextureFormat.ASTC_RGB_8x8: case TextureFormat.ASTC_RGB_10x10: case TextureFormat.ASTC_RGB_12x12:
					return "rgb";
				default: return "rgba";
			}
		}
		Color Quantize(Color c)
		{
			string order = Layout(format, out int kind);
			var q = new Color(0f, 0f, 0f, 1f);
			foreach (char ch in order)
			{
				float v = Channel(c, ch);
				SetChannel(ref q, ch, kind == 0 ? (float)Math.Round(Mathf.Clamp01(v) * 255f) / 255f : kind == 1 ? (float)Math.Round(Mathf.Clamp01(v) * 65535f) / 65535f : kind == 2 ? (float)(Half)v : v);
			}
			return q;
		}
		static float Channel(Color c, char ch) { return ch == 'r' ? c.r : ch == 'g' ? c.g : ch == 'b' ? c.b : c.a; }
		static void SetChannel(ref Color c, char ch, float v)
		{
			if (ch == 'r') c.r = v; else if (ch == 'g') c.g = v; else if (ch == 'b') c.b = v; else c.a = v;
		}
		static void WriteChannel(byte[] d, int o, int kind, float v)
		{
			switch (kind)
			{
				case 0: d[o] = (byte)Math.Round(Mathf.Clamp01(v) * 255f); break;
				case 1: BitConverter.TryWriteBytes(new Span<byte>(d, o, 2), (ushort)Math.Round(Mathf.Clamp01(v) * 65535f)); break;
				case 2: BitConverter.TryWriteBytes(new Span<byte>(d, o, 2), (Half)v); break;
				default: BitConverter.TryWriteBytes(new Span<byte>(d, o, 4), v); break;
			}
		}
		static float ReadChannel(byte[] d, int o, int kind)
		{
			switch (kind)
			{
				case 0: return d[o] / 255f;
				case 1: return BitConverter.ToUInt16(d, o) / 65535f;
				case 2: return (float)BitConverter.ToHalf(d, o);
				default: return BitConverter.ToSingle(d, o);
			}
		}
	}

	public sealed partial class Cubemap : Texture
	{
		readonly Color[][] faces = new Color[6][];
		public TextureFormat format { get; private set; }
		public int mipmapCount { get; private set; }

		internal Cubemap() : this(1, TextureFormat.RGBA32, false) { }
		public Cubemap(int width, TextureFormat format, bool mipChain)
		{
			this.width = this.height = width;
			this.format = format;
			mipmapCount = mipChain ? MipCount(width, width) : 1;
			for (int i = 0; i < 6; i++) faces[i] = new Color[width * width];
		}
		public bool isReadable { get; private set; } = true;
		Color[] Face(CubemapFace face)
		{
			if (!isReadable) throw new InvalidOperationException("Cubemap '" + name + "' is not readable.");
			return faces[Math.Clamp((int)face, 0, 5)];
		}
		public Color GetPixel(CubemapFace face, int x, int y) { return Face(face)[Wrap(y, height, TextureWrapMode.Clamp) * width + Wrap(x, width, TextureWrapMode.Clamp)]; }
		public Color[] GetPixels(CubemapFace face) { return (Color[])Face(face).Clone(); }
		public void SetPixels(Color[] colors, CubemapFace face) { Array.Copy(colors, Face(face), Math.Min(colors.Length, width * width)); }
		public void SmoothEdges(int smoothRegionWidthInPixels) { }
		public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
		{
			if (makeNoLongerReadable) isReadable = false;
		}

		internal override Object CloneAsset()
		{
			var t = (Cubemap)base.CloneAsset();
			for (int i = 0; i < 6; i++) t.faces[i] = (Color[])faces[i].Clone();
			return t;
		}
	}

	public sealed partial class CubemapArray : Texture
	{
		public TextureFormat format { get; set; }
		public Color32[] GetPixels32(CubemapFace face, int arrayElement) { return new Color32[width * height]; }
	}

	public sealed partial class Texture2DArray : Texture
	{
		public TextureFormat format { get; set; }
		public Color32[] GetPixels32(int arrayElement) { return new Color32[width * height]; }
	}

	public sealed partial class Texture3D : Texture
	{
		public TextureFormat format { get; set; }
		public Color32[] GetPixels32() { return new Color32[width * height]; }
	}

	public partial class RenderTexture : Texture
	{
		public RenderTextureFormat format { get; set; }
		public bool useMipMap { get; set; }
		public bool isCubemap { get; set; }
		public static RenderTexture active { get; set; }

		internal RenderTexture() : this(256, 256, 0) { }
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
		{
			this.width = width;
			this.height = height;
			this.format = format;
		}
		public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
		{
			return new RenderTexture(width, height, depthBuffer, format);
		}
		public static void ReleaseTemporary(RenderTexture temp) { }
	}

	public partial class CustomRenderTexture : RenderTexture
	{
		internal CustomRenderTexture() { }
	}

	public sealed partial class MovieTexture : Texture
	{
		public float duration { get; set; }
		public bool isReadyToPlay { get { return true; } }
		public bool loop { get; set; }
		public AudioClip audioClip { get; set; }
		public void Play() { }
		public void Stop() { }
	}

	public static partial class ImageConversion
	{
		public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false) { return tex.LoadImage(data, markNonReadable); }
		public static byte[] EncodeToPNG(Texture2D tex) { return tex.EncodeToPNG(); }
		public static byte[] EncodeToJPG(Texture2D tex, int quality = 75) { return tex.EncodeToJPG(quality); }
	}
}

namespace UnityEngine
{
	public sealed partial class Sprite : Object { }
}
