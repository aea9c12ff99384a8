// Runs the console player in a working folder of its own, and resets the engine for in-process tests.
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class PlayerRun
{
	public static string NewFolder()
	{
		string dir = Path.Combine(Path.GetTempPath(), "gametest_" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	// A folder whose player has done the training (settings.bin says so), so no training hides the traffic of a ride.
	public static string TrainedFolder()
	{
		string dir = NewFolder(), user = Path.Combine(dir, "persistent", "user");
		var settings = new Game.Settings();
		settings.reset();
		settings.basicTrainingDone = true;
		Directory.CreateDirectory(user);
		File.WriteAllBytes(Path.Combine(user, "settings.bin"), settings.serialize());
		return dir;
	}

	// Starts player.dll with the given arguments in the folder and returns what it printed.
	public static string Run(string folder, params string[] args)
	{
		var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
		psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "player.dll"));
		psi.ArgumentList.Add("--folder");
		psi.ArgumentList.Add(folder);
		foreach (string a in args) psi.ArgumentList.Add(a);
		using (Process p = Process.Start(psi))
		{
			var err = p.StandardError.ReadToEndAsync();
			string output = p.StandardOutput.ReadToEnd();
			Assert.True(p.WaitForExit(240000), "player did not stop");
			return output + err.Result;
		}
	}
}
