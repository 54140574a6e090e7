/*
 * Each test builds its own temporary package folder holding lorvaRenTracker.exe plus the runtime
 * and app files copied from the repository's stubs folder. It runs the launcher there under mono
 * through Mono, then checks what the launcher left behind: the app's log line, the
 * verification.txt report, or the error dialog. xUnit makes a new instance per test, so no folder
 * or environment is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

// The launcher in a folder laid out like the README's start: lorvaRenTracker.exe beside the stand-ins.
public class LauncherTests
{
	readonly string package = Directory.CreateTempSubdirectory().FullName;
	/// <summary>
	/// Extra variables laid over the inherited environment of the child; tests must add to it
	/// before calling Start or Launch.
	/// </summary>
	readonly Dictionary<string, string> environment = new Dictionary<string, string>();

	public LauncherTests()
	{
		File.Copy(Mono.Exe("Launcher", "lorvaRenTracker.exe"), Path.Combine(package, "lorvaRenTracker.exe"));
		foreach (string folder in new[] { "runtime", "app" })
		{
			Directory.CreateDirectory(Path.Combine(package, folder));
			foreach (string file in Directory.GetFiles(Path.Combine(Mono.Root, "stubs", folder)))
				File.Copy(file, Path.Combine(package, folder, Path.GetFileName(file)));
		}
		// Points the launcher's data folder into the package, so the iTGTracker folder it creates
		// can be read from package/data.
		environment["XDG_DATA_HOME"] = Path.Combine(package, "data");
	}

	System.Diagnostics.Process Start(params string[] args)
	{
		// Returns the running process so a test can drive its dialog before waiting for the exit.
		return Mono.Start(Path.Combine(package, "lorvaRenTracker.exe"), package, environment, args);
	}

	int Launch(params string[] args)
	{
		return Mono.Exit(Start(args));
	}

	[Fact]
	public void StartsTheAppWithItsSettings()
	{
		// Set only in the launcher's environment, so finding it in the log would mean the launcher
		// passed it on to the app.
		environment["PYTHONHOME"] = "/opt/other-python";
		Assert.Equal(0, Launch());
		string data = Path.Combine(package, "data", "iTGTracker"), log = Path.Combine(data, "tgtrack.log");
		string line = "";
		// The app can still be writing after the launcher exits, so this polls up to 100 times at
		// 200 ms, about 20 s, until the log ends with a newline.
		for (int i = 0; i < 100 && !line.EndsWith("\n"); i++, Thread.Sleep(200)) if (File.Exists(log)) line = File.ReadAllText(log);
		Assert.Contains("TGTRACK_BACKEND_URL=https://api.backend-service.example", line);
		Assert.Contains("TGTRACK_BACKEND_ONLY=1", line);
		// The trailing space makes the value end exactly at data, not at a longer path.
		Assert.Contains("TGTRACK_DATA_DIR=" + data + " ", line);
		Assert.DoesNotContain("PYTHONHOME", line);
		Assert.True(Directory.Exists(data));
	}

	[Fact]
	public void VerifyPackageWritesTheCheckAndMirrorsItsExitCode()
	{
		string verification = Path.Combine(package, "verification.txt");
		Assert.Equal(0, Launch("--verify-package"));
		Assert.Equal("present: runtime/python.exe\npresent: runtime/pythonw.exe\npresent: app/main.py\n", File.ReadAllText(verification));

		File.Delete(Path.Combine(package, "runtime", "pythonw.exe"));
		Assert.Equal(1, Launch("--verify-package"));
		// Missing entries are listed after present ones, so pythonw.exe moves to the end.
		Assert.Equal("present: runtime/python.exe\npresent: app/main.py\nmissing: runtime/pythonw.exe\n", File.ReadAllText(verification));

		// More on stderr than a pipe holds, before stdout closes.
		File.WriteAllText(Path.Combine(package, "app", "verify_package.py"), "import sys\nsys.stderr.write('w' * 100000)\nprint('done')\n");
		Assert.Equal(0, Launch("--verify-package"));
		// Stdout comes first, then all of stderr, both in the one file.
		Assert.Equal("done\n" + new string('w', 100000), File.ReadAllText(verification));
	}

	[Fact]
	public void PartialExtractionEndsInTheDialog()
	{
		File.Delete(Path.Combine(package, "app", "main.py"));
		// Without main.py the launcher should show a dialog titled iTGTracker and exit 1 once
		// Return is pressed.
		Assert.Equal(1, Mono.CloseDialog(Start(), "iTGTracker"));
	}
}
