using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

public class BootTests
{
	[Fact]
	public void BootMigratesOldFolderListAndLoadsTitle()
	{
		string dir = PlayerRun.NewFolder();
		File.WriteAllLines(Path.Combine(dir, "moreFolders.txt"), new[] { "name=Music", "path=/music", "name=Other", "path=/other" });
		string output = PlayerRun.Run(dir, "+noperformancetest", "--frames", "5");
		Assert.Contains("Loading scene PreTitleScreen", output);
		Assert.False(File.Exists(Path.Combine(dir, "moreFolders.txt")));
		JArray folders = JArray.Parse(File.ReadAllText(Path.Combine(dir, "MoreFolders.json")));
		Assert.Equal(2, folders.Count);
		Assert.Equal("name=Other", (string)folders[1]["Name"]);
		Assert.Equal("path=/other", (string)folders[1]["Path"]);
		Assert.Contains("Player stopped", output);
	}

	[Fact]
	public void LocalScorePriorityGoesToNameEntryAndQualityTestRunsFirst()
	{
		string dir = PlayerRun.NewFolder();
		Assert.Contains("Loading scene LocalnameEntry", PlayerRun.Run(dir, "+noperformancetest", "+localscorepriority", "--frames", "3"));
		Assert.Contains("Loading scene FramerateQualityChecker", PlayerRun.Run(PlayerRun.NewFolder(), "--frames", "3"));
	}
}
