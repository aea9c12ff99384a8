/*
 * The build index of every scene by name, read from the build's scene list the first time it is
 * asked for (and again if that list has grown).
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine.SceneManagement;

public static class ReadSceneNames
{
	static Dictionary<string, int> indices;

	public static Dictionary<string, int> sceneIndicesByName
	{
		get
		{
			int count = UnityEngine.SceneManagement.SceneManager.sceneCountInBuildSettings;
			if (indices == null || indices.Count != count)
			{
				indices = new Dictionary<string, int>();
				for (int i = 0; i < count; i++)
					indices[Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i))] = i;
			}
			return indices;
		}
	}
}
