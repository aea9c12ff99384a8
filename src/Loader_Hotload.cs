/*
 * Watches one art file on disk and reloads it into a material texture or a mesh filter when it
 * changes. The coroutine stops at once for paths containing "http:" or "https:" or when hotloading is off.
 * Otherwise it checks the file's last write time at most once per interval, and only while the
 * code editor is open. When the time changes it hands the file to the shared loader, which chooses
 * texture or mesh by extension.
 */
using System;
using System.IO;
using UnityEngine;
using System.Collections;
using Sun;
using SBPScripts;

public class Loader_Hotload : MonoBehaviour
{
	public void WatchFileChanges(string path, string textureName, GameObject destGo, Material destMat, string completionMessage)
	{
	}
	private IEnumerator WatchForFileChanges(string filePath, string textureName, float interval, GameObject destGo, Material destMat, string completionMessage)
	{
		// don't run for URLs. Wasteful and they aren't changing on disk.
		if (filePath.Contains("http:") || filePath.Contains("https:") || !Game.Instance.HotloadAssets())
		{
			yield break;
		}

		float lastRunTime = Time.realtimeSinceStartup;
		System.DateTime lastLoadedFileTime = File.GetLastWriteTime(filePath);

		while (true)
		{
			// Wakes every frame but only does work once the interval has passed; realtime is used,
			// so a zero timeScale does not stall the watch.
			yield return new WaitForEndOfFrame();

			if (Time.realtimeSinceStartup - lastRunTime > interval)
			{
				lastRunTime = Time.realtimeSinceStartup;
				
				if (CodeEditor.editorOpen)
				{
					System.DateTime fileWriteTime = File.GetLastWriteTime(filePath);
					
					if (fileWriteTime != lastLoadedFileTime)
					{
						// The new time is stored before loading, so a file that fails to load is
						// not retried until it is written again.
						lastLoadedFileTime = fileWriteTime;
						
						yield return new WaitForEndOfFrame();

						// The extension is the last three characters lowercased, so "Wall.PNG"
						// gives "png"; "Wall.jpeg" gives "peg", which falls to default.
						string ext = filePath.Substring(filePath.Length - 3, 3).ToLower();
						switch (ext)
						{
						case "jpg":
						case "png":
							Loader.instance.AsyncLoadTextureInto(filePath, null, destMat, textureName);
							break;

						case "obj":
							Debug.Log("Hotloading Mesh: " + filePath);
							Loader.instance.AsyncLoadMeshInto(filePath, destGo.GetComponent<MeshFilter>(), null, completionMessage);
							break;

						default:
							// Goes back to the top of the polling loop without loading anything.
							continue;
						}


					}
				}
			}
		}
	}
}
