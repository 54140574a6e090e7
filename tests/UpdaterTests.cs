/*
 * Update writes an update folder with a manifest, a signature file of fixed bytes and a new
 * lorvaRenTracker.exe. The tests run TrackerUpdate.exe under mono with --verify or --install. They
 * expect exit code 1, the app's exe still holding "old", no new folders under root, and the update
 * files kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// No update here is signed with the maker's key, so each one must be refused before anything moves.
public class UpdaterTests
{
	static readonly string Updater = Mono.Exe("TrackerUpdate", "TrackerUpdate.exe");
	/// <summary>
	/// Empty, so the updater only inherits the test process's environment.
	/// </summary>
	static readonly Dictionary<string, string> None = new Dictionary<string, string>();

	static string Update(string folder)
	{
		Directory.CreateDirectory(folder);
		File.WriteAllText(Path.Combine(folder, "update-manifest.json"), "{\"files\":{\"lorvaRenTracker.exe\":\"00\"}}");
		// 384 bytes all set to 7, which the tests expect to fail the signature check.
		File.WriteAllBytes(Path.Combine(folder, "update-manifest.sig"), Enumerable.Repeat((byte)7, 384).ToArray());
		File.WriteAllText(Path.Combine(folder, "lorvaRenTracker.exe"), "new");
		return folder;
	}

	[Fact]
	public void VerifyRefusesAnUnsignedOrMissingManifest()
	{
		string root = Directory.CreateTempSubdirectory().FullName;
		var unsigned = Mono.Start(Updater, root, None, "--verify", Update(Path.Combine(root, "update")));
		// Read to the end before Exit, so the message is captured once the updater closes stderr.
		string error = unsigned.StandardError.ReadToEnd();
		Assert.Equal(1, Mono.Exit(unsigned));
		Assert.Contains("Invalid update signature", error);

		// A folder with no manifest at all must be refused too.
		Assert.Equal(1, Mono.Exit(Mono.Start(Updater, root, None, "--verify", Directory.CreateDirectory(Path.Combine(root, "empty")).FullName)));
	}

	/// <summary>
	/// Runs with the updates under a dot-prefixed folder and under a plain one.
	/// </summary>
	[Theory]
	[InlineData(".lorvaRenTracker-updates")]
	[InlineData("downloads")]
	public void InstallRefusesAndKeepsTheAppInPlace(string downloads)
	{
		string root = Directory.CreateTempSubdirectory().FullName, app = Path.Combine(root, "app");
		Directory.CreateDirectory(app);
		File.WriteAllText(Path.Combine(app, "update-manifest.json"), "{}");
		File.WriteAllText(Path.Combine(app, "lorvaRenTracker.exe"), "old");
		string update = Update(Path.Combine(root, downloads, "1"));

		// No process has this pid: the app has already closed.
		var install = Mono.Start(Updater, root, None, "--install", app, update, int.MaxValue.ToString());
		// The refusal shows a dialog titled lorvaRenTracker, and the updater exits 1 once Return
		// is pressed.
		Assert.Equal(1, Mono.CloseDialog(install, "lorvaRenTracker"));
		Assert.Equal("old", File.ReadAllText(Path.Combine(app, "lorvaRenTracker.exe")));
		// Both sides are sorted because the order of directory entries is not fixed; only the
		// downloads folder and app may remain, so nothing else was created beside them.
		Assert.Equal(new[] { downloads, "app" }.OrderBy(name => name), Directory.GetFileSystemEntries(root).Select(Path.GetFileName).OrderBy(name => name));
		// The three files Update wrote are still there, so nothing was moved out of the update.
		Assert.Equal(3, Directory.GetFiles(update).Length);
	}
}
