/*
 * Resizes pixel arrays (row by row, bottom row first, as Texture2D.GetPixels gives them) with
 * bilinear filtering, splitting the rows over up to the given number of threads.
 */
using System.Threading.Tasks;
using UnityEngine;

public static class TextureScale
{
	public static void Bilinear(Color[] src, ref Color[] dst, int width, int height, int newWidth, int newHeight, int threads)
	{
		if (dst == null || dst.Length != newWidth * newHeight)
			dst = new Color[newWidth * newHeight];
		Color[] result = dst;
		float xRatio = (float)width / newWidth;
		float yRatio = (float)height / newHeight;
		var options = new ParallelOptions { MaxDegreeOfParallelism = Mathf.Max(1, threads) };
		Parallel.For(0, newHeight, options, y =>
		{
			float sy = Mathf.Clamp((y + 0.5f) * yRatio - 0.5f, 0f, height - 1);
			int y0 = (int)sy;
			int y1 = Mathf.Min(y0 + 1, height - 1);
			float ty = sy - y0;
			for (int x = 0; x < newWidth; x++)
			{
				float sx = Mathf.Clamp((x + 0.5f) * xRatio - 0.5f, 0f, width - 1);
				int x0 = (int)sx;
				int x1 = Mathf.Min(x0 + 1, width - 1);
				float tx = sx - x0;
				Color bottom = Color.Lerp(src[y0 * width + x0], src[y0 * width + x1], tx);
				Color top = Color.Lerp(src[y1 * width + x0], src[y1 * width + x1], tx);
				result[y * newWidth + x] = Color.Lerp(bottom, top, ty);
			}
		});
	}
}
