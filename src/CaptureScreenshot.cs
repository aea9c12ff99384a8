/*
 * When grab is set, the next post-render starts a coroutine. It waits for the frame to end, reads
 * the full screen into an RGB texture, encodes it as PNG and writes a numbered file one folder
 * above the data path.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;

public class CaptureScreenshot : MonoBehaviour {
	private bool grab;
	private int count = 0;
	private void OnPostRender() {
		if ( grab ) {
			StartCoroutine (ScreenshotEncode() );
			grab = false;
		}
	}

	IEnumerator ScreenshotEncode() {
		yield return new WaitForEndOfFrame();
		Texture2D texture = new Texture2D( Screen.width, Screen.height, TextureFormat.RGB24, false);
		texture.ReadPixels( new Rect(0, 0, Screen.width, Screen.height), 0, 0);
		texture.Apply();

		yield return 0;
		byte[] bytes = texture.EncodeToPNG();

		File.WriteAllBytes(Application.dataPath+"/../" + "testscreen" + "-" + count.ToString() + ".png", bytes);
		count += 1;

		DestroyObject(texture);
	}
}
