// Stand-in for the Unity engine's Graphics (draw calls draw nothing) and ParticleSystem (settings and particles kept, nothing simulated).
using System;

namespace UnityEngine
{
	public static partial class Graphics
	{
		public static void Blit(Texture source, RenderTexture dest) { }
		public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
		public static bool ConvertTexture(Texture src, Texture dst)
		{
			if (src is Texture2D s && dst is Texture2D d) d.ResampleFrom(s);
			return true;
		}
		public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true) { }
	}

	public sealed partial class Texture2D
	{
		internal void ResampleFrom(Texture2D src)
		{
			bool readable = src.isReadable;
			src.isReadable = true;
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					pixels[y * width + x] = Quantize(src.GetPixelBilinear((x + 0.5f) / width, (y + 0.5f) / height));
			src.isReadable = readable;
		}
	}

	public sealed partial class ParticleSystem : Component
	{
		Particle[] live = new Particle[0];
		int maxParticles = 1000;
		public bool isPlaying { get; private set; }
		public MainModule main { get { return new MainModule(this); } }

		public void Play() { isPlaying = true; }
		public void Stop() { isPlaying = false; }
		public void Emit(int count) { }
		public void Clear() { live = new Particle[0]; }
		public void SetParticles(Particle[] particles, int size)
		{
			live = new Particle[Math.Max(0, Math.Min(size, Math.Min(particles.Length, maxParticles)))];
			Array.Copy(particles, live, live.Length);
		}

		public struct MainModule
		{
			readonly ParticleSystem system;
			internal MainModule(ParticleSystem system) { this.system = system; }
			public int maxParticles { get { return system.maxParticles; } set { system.maxParticles = value; } }
		}

		public struct Particle
		{
			public Vector3 position { get; set; }
			public float startSize { get; set; }
			public Color32 startColor { get; set; }
		}
	}
}
