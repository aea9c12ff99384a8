/*
 * Writes the game's save files (settings.bin, ...) under the persistent data folder: user content
 * in user/, and hands a saved settings.bin back to the game when it starts. One instance lives
 * through scene changes, made by UIGamepadManager.
 */
using System.IO;
using UnityEngine;

public class StorageManager : MonoBehaviour
{
	public enum Content
	{
		User
	}

	public static StorageManager instance;

	void Awake()
	{
		DontDestroyOnLoad(gameObject);
		string saved = Path.Combine(Application.persistentDataPath, Content.User.ToString().ToLower(), "settings.bin");
		if (File.Exists(saved))
			Game.Instance.settings.unserialize(File.ReadAllBytes(saved));
	}

	public void save(Content content, string fileName, byte[] data)
	{
		string folder = Path.Combine(Application.persistentDataPath, content.ToString().ToLower());
		Directory.CreateDirectory(folder);
		File.WriteAllBytes(Path.Combine(folder, fileName), data);
	}
}
