// Stand-in for the Unity engine's Camera (real perspective/orthographic projection math), Light, Skybox and scene render settings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed partial class Camera : Behaviour
	{
		float aspectValue = -1f;
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float depth { get; set; }
		public int cullingMask { get; set; } = -1;
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public Color backgroundColor { get; set; } = Color.black;
		public RenderTexture targetTexture { get; set; }
		public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
		public DepthTextureMode depthTextureMode { get; set; }

		static readonly List<Camera> registry = new List<Camera>();
		Camera() { registry.Add(this); }
		internal override Component CloneComponent()
		{
			var c = (Camera)base.CloneComponent();
			registry.Add(c);
			return c;
		}
		public static Camera[] allCameras
		{
			get
			{
				registry.RemoveAll(c => !c);
				return registry.Where(c => c.isActiveAndEnabled).ToArray();
			}
		}
		public static int allCamerasCount { get { return allCameras.Length; } }
		public static Camera main
		{
			get
			{
				foreach (Camera c in allCameras) if (c.CompareTag("MainCamera")) return c;
				return null;
			}
		}

		float TargetWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
		float TargetHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
		float PixelWidth { get { return Math.Max(1f, TargetWidth * rect.width); } }
		float PixelHeight { get { return Math.Max(1f, TargetHeight * rect.height); } }
		public float aspect { get { return aspectValue > 0f ? aspectValue : PixelWidth / PixelHeight; } set { aspectValue = value; } }

		// Camera space looks down -z (as the engine's view matrix does).
		public Matrix4x4 worldToCameraMatrix
		{
			get
			{
				Matrix4x4 m = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
				m.m20 = -m.m20; m.m21 = -m.m21; m.m22 = -m.m22; m.m23 = -m.m23;
				return m;
			}
		}
		public Matrix4x4 cameraToWorldMatrix { get { return worldToCameraMatrix.inverse; } }
		public Matrix4x4 projectionMatrix
		{
			get
			{
				var p = new Matrix4x4();
				float n = nearClipPlane, f = farClipPlane;
				if (orthographic)
				{
					p.m00 = 1f / (orthographicSize * aspect);
					p.m11 = 1f / orthographicSize;
					p.m22 = -2f / (f - n);
					p.m23 = -(f + n) / (f - n);
					p.m33 = 1f;
				}
				else
				{
					float t = 1f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
					p.m00 = t / aspect;
					p.m11 = t;
					p.m22 = -(f + n) / (f - n);
					p.m23 = -2f * f * n / (f - n);
					p.m32 = -1f;
				}
				return p;
			}
		}

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 c = worldToCameraMatrix.MultiplyPoint3x4(position);
			Matrix4x4 p = projectionMatrix;
			float x = p.m00 * c.x + p.m01 * c.y + p.m02 * c.z + p.m03;
			float y = p.m10 * c.x + p.m11 * c.y + p.m12 * c.z + p.m13;
			float w = p.m30 * c.x + p.m31 * c.y + p.m32 * c.z + p.m33;
			if (Math.Abs(w) < 1e-20f) w = 1e-20f;
			return new Vector3(x / w * 0.5f + 0.5f, y / w * 0.5f + 0.5f, -c.z);
		}
		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 v = WorldToViewportPoint(position);
			return new Vector3(rect.x * TargetWidth + v.x * PixelWidth, rect.y * TargetHeight + v.y * PixelHeight, v.z);
		}
		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			Matrix4x4 p = projectionMatrix;
			float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f, z = position.z;
			var c = orthographic ? new Vector3(nx / p.m00, ny / p.m11, -z) : new Vector3(nx * z / p.m00, ny * z / p.m11, -z);
			return cameraToWorldMatrix.MultiplyPoint3x4(c);
		}
		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			return ViewportToWorldPoint(new Vector3((position.x - rect.x * TargetWidth) / PixelWidth, (position.y - rect.y * TargetHeight) / PixelHeight, position.z));
		}
		public Ray ViewportPointToRay(Vector3 position)
		{
			Vector3 a = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			Vector3 b = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
			return new Ray(a, b - a);
		}
		public Ray ScreenPointToRay(Vector3 position)
		{
			return ViewportPointToRay(new Vector3((position.x - rect.x * TargetWidth) / PixelWidth, (position.y - rect.y * TargetHeight) / PixelHeight, 0f));
		}

		public bool RenderToCubemap(Cubemap cubemap, int faceMask = 63) { return true; }
		public bool RenderToCubemap(RenderTexture cubemap, int faceMask = 63) { return true; }
	}

	public sealed partial class Skybox : Behaviour
	{
		public Material material { get; set; }
	}

	public sealed partial class FlareLayer : Behaviour { }

	public sealed partial class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public float range { get; set; } = 10f;
		public LightShadows shadows { get; set; }
		public float shadowStrength { get; set; } = 1f;
		public float shadowBias { get; set; } = 0.05f;
		public float shadowSoftness { get; set; } = 4f;
		public float shadowSoftnessFade { get; set; } = 1f;
		public LightRenderMode renderMode { get; set; }
		public int cullingMask { get; set; } = -1;
	}

	public static partial class RenderSettings
	{
		public static bool fog { get; set; }
		public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
		public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
		public static float fogDensity { get; set; } = 0.01f;
		public static float fogStartDistance { get; set; }
		public static float fogEndDistance { get; set; } = 300f;
		public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
	}

	public static partial class QualitySettings
	{
		// The level starts from the one saved under "UnityGraphicsQuality", as the engine's start reads it back.
		static int? level;
		public static string[] names { get { return new[] { "Fastest", "Fast", "Good", "Fantastic" }; } }
		public static int antiAliasing { get; set; }
		public static int vSyncCount { get; set; } = 1;
		public static int GetQualityLevel() { return level ??= Math.Clamp(PlayerPrefs.GetInt("UnityGraphicsQuality", 3), 0, names.Length - 1); }
		public static void SetQualityLevel(int index) { SetQualityLevel(index, true); }
		public static void SetQualityLevel(int index, bool applyExpensiveChanges) { level = Math.Clamp(index, 0, names.Length - 1); }
	}

	public sealed partial class WindZone : Component
	{
		public float windMain { get; set; } = 1f;
	}

	public sealed partial class Terrain : Behaviour
	{
		public static Terrain activeTerrain { get { return FindObjectOfType<Terrain>(); } }
		public float SampleHeight(Vector3 worldPosition) { return 0f; }
	}

	public sealed partial class ReflectionProbe : Behaviour
	{
		public int RenderProbe(RenderTexture targetTexture = null) { return 1; }
	}
}
