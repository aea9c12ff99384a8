using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

public class BootTests
{
	// The migrated folder is a song folder: Autofind Music, switched on in the options, adds its song.
	[Fact]
	public void BootMigratesOldFolderListAndAutofindScansIt()
	{
		string dir = PlayerRun.NewFolder(), music = Path.Combine(dir, "music");
		Directory.CreateDirectory(music);
		Net.Wav(Path.Combine(music, "Old Tune.wav"), 3f);
		File.WriteAllLines(Path.Combine(dir, "moreFolders.txt"), new[] { "name=Other", "path=/other", "name=Music", "path=" + music });
		string output = PlayerRun.Run(dir, "+noperformancetest", "--seconds", "9", "--click", "7", "5.Options", "--click", "8", "Autofind Music");
		Assert.False(File.Exists(Path.Combine(dir, "moreFolders.txt")));
		JArray folders = JArray.Parse(File.ReadAllText(Path.Combine(dir, "MoreFolders.json")));
		Assert.Equal("Music", (string)folders[1]["Name"]);
		Assert.Equal(music, (string)folders[1]["Path"]);
		Assert.Contains("song scan done, 1 songs added", output);
	}

	[Fact]
	public void LocalScorePriorityGoesToNameEntryAndQualityTestRunsFirst()
	{
		string dir = PlayerRun.NewFolder();
		Assert.Contains("Loading scene LocalnameEntry", PlayerRun.Run(dir, "+noperformancetest", "+localscorepriority", "--frames", "3"));
		Assert.Contains("Loading scene FramerateQualityChecker", PlayerRun.Run(PlayerRun.NewFolder(), "--frames", "3"));
	}
}
