/*
 * Renders the attached camera's view into the cm cubemap at start. After a few frames it writes
 * each of the cubemap's six faces once as a PNG file into a fixed folder.
 */
using System.IO;
using UnityEngine;

public class SkyboxCapture : MonoBehaviour
{
	private void Start()
	{
		base.GetComponent<Camera>().RenderToCubemap(this.cm);
	}

	private void Update()
	{
		this.fc++;
		// Export waits until the ninth frame and then runs only once, guarded by hasExported.
		bool flag = this.fc > 8 && !this.hasExported;
		if (flag)
		{
			this.hasExported = true;
			// The cubemap faces must be 1024 by 1024, since SetPixels needs the pixel count to
			// match the texture.
			int num = 1024;
			Cubemap cubemap = this.cm;
			// The folder must already exist, because File.WriteAllBytes does not create
			// directories.
			string path = "c:\\crap\\skyboxvr\\";
			// One texture is reused for every face, and each face overwrites its pixels before
			// encoding.
			Texture2D texture2D = new Texture2D(num, num, TextureFormat.RGB24, false);
			Color[] pixels = cubemap.GetPixels(CubemapFace.NegativeY);
			texture2D.SetPixels(pixels, 0);
			texture2D.Apply();
			byte[] bytes = texture2D.EncodeToPNG();
			File.WriteAllBytes(path + "Bottom.png", bytes);
			pixels = cubemap.GetPixels(CubemapFace.PositiveY);
			texture2D.SetPixels(pixels, 0);
			texture2D.Apply();
			bytes = texture2D.EncodeToPNG();
			File.WriteAllBytes(path + "Top.png", bytes);
			pixels = cubemap.GetPixels(CubemapFace.PositiveX);
			texture2D.SetPixels(pixels, 0);
			texture2D.Apply();
			bytes = texture2D.EncodeToPNG();
			File.WriteAllBytes(path + "Right.png", bytes);
			pixels = cubemap.GetPixels(CubemapFace.NegativeX);
			texture2D.SetPixels(pixels, 0);
			texture2D.Apply();
			bytes = texture2D.EncodeToPNG();
			File.WriteAllBytes(path + "Left.png", bytes);
			pixels = cubemap.GetPixels(CubemapFace.PositiveZ);
			texture2D.SetPixels(pixels, 0);
			texture2D.Apply();
			bytes = texture2D.EncodeToPNG();
			File.WriteAllBytes(path + "Front.png", bytes);
			pixels = cubemap.GetPixels(CubemapFace.NegativeZ);
			texture2D.SetPixels(pixels, 0);
			texture2D.Apply();
			bytes = texture2D.EncodeToPNG();
			File.WriteAllBytes(path + "Back.png", bytes);
		}
	}

	public RenderTexture rt;
	public Cubemap cm;

	private bool hasExported = false;

	private int fc = 0;
}
