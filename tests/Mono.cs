/*
 * Finds the built exes from the test output folder and starts them through mono with a working
 * folder, extra environment and arguments. Exit bounds each wait at a minute. CloseDialog finds
 * windows with xdotool and presses keys, so it needs an X display and xdotool on the path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built exes under mono as a user or the app would, and closes their dialogs.
static class Mono
{
	// tests/bin/<Configuration>/<framework>/
	static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
	/// <summary>
	/// Four parents up from the framework folder: Configuration, bin, tests, then the repository
	/// root.
	/// </summary>
	public static readonly string Root = Output.Parent.Parent.Parent.Parent.FullName;

	public static string Exe(string part, string name)
	{
		// Uses the test's own Configuration name, so a Debug test run starts Debug builds, always
		// from the net48 folder.
		return Path.Combine(Root, part, "bin", Output.Parent.Name, "net48", name);
	}

	public static Process Start(string exe, string workingDirectory, IDictionary<string, string> environment, params string[] args)
	{
		// Only stderr is redirected; callers that need it read it themselves before Exit.
		ProcessStartInfo info = new ProcessStartInfo("mono") { WorkingDirectory = workingDirectory, RedirectStandardError = true };
		info.ArgumentList.Add(exe);
		foreach (string arg in args) info.ArgumentList.Add(arg);
		foreach (KeyValuePair<string, string> variable in environment) info.Environment[variable.Key] = variable.Value;
		return Process.Start(info);
	}

	public static int Exit(Process process)
	{
		Assert.True(process.WaitForExit(60000), "the program did not exit");
		return process.ExitCode;
	}

	// Presses Return on the dialog titled title until the program exits; fails when no dialog opened.
	public static int CloseDialog(Process process, string title)
	{
		bool seen = false;
		// Each pass waits up to 300 ms for the exit; the loop stops on exit or after 60 s.
		for (DateTime end = DateTime.Now.AddSeconds(60); !process.WaitForExit(300) && DateTime.Now < end;)
		{
			// The anchors demand the exact title, and dropping empty entries turns no match into
			// no ids.
			foreach (string window in Xdotool("search", "--onlyvisible", "--name", "^" + title + "$").Split('\n', StringSplitOptions.RemoveEmptyEntries))
			{
				seen = true;
				Xdotool("key", "--window", window, "Return");
			}
		}
		Assert.True(seen, "no dialog titled " + title + " opened");
		return Exit(process);
	}

	static string Xdotool(params string[] args)
	{
		ProcessStartInfo info = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true };
		using (Process process = Process.Start(info))
		{
			// Stdout is read to its end before waiting; stderr is redirected but not read.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}
	}
}
