/*
 * Starts a bundled Python runtime found next to the executable. It runs the app's main script, or
 * a verification script when the only argument is "--verify-package". Before starting it, it
 * builds the child's environment: module search paths, a DLL search path with the bundled native
 * folders first, Qt plugin folders, and per-user data and log locations. In verify mode it waits,
 * writes the captured output to verification.txt and exits with the script's exit code; otherwise
 * it starts the app and returns without waiting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal class Launcher
{
    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string runtime = Path.Combine(root, "runtime");
            string sitePackages = Path.Combine(runtime, "Lib", "site-packages");
            string localData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "iTGTracker"
            );
            Directory.CreateDirectory(localData);

            // Verify mode needs exactly one argument with this exact value; any other arguments
            // start the app normally.
            bool verify = args.Length == 1 && args[0] == "--verify-package";
            // The console interpreter is used for verification so its output can be redirected,
            // and the windowless one for normal runs.
            string pythonExecutable = Path.Combine(runtime, verify ? "python.exe" : "pythonw.exe");
            // main.py is required in both modes, even though verify mode runs a different script.
            bool runtimeReady = File.Exists(pythonExecutable)
                && File.Exists(Path.Combine(root, "app", "main.py"));
            if (!runtimeReady)
            {
                throw new Exception(
                    "Please extract the entire ZIP before opening iTGTracker."
                );
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(pythonExecutable);
            // Must be false for the custom environment variables and the output redirection to
            // apply.
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = root;
            startInfo.CreateNoWindow = true;
            startInfo.EnvironmentVariables["PYTHONPATH"] =
                Path.Combine(root, "app") + ";" +
                sitePackages + ";" +
                Path.Combine(sitePackages, "win32") + ";" +
                Path.Combine(sitePackages, "win32", "lib") + ";" +
                Path.Combine(sitePackages, "pythonwin");
            // Bundled folders come before the inherited PATH so their DLLs are found first.
            startInfo.EnvironmentVariables["PATH"] =
                runtime + ";" +
                Path.Combine(sitePackages, "PySide6") + ";" +
                Path.Combine(sitePackages, "shiboken6") + ";" +
                Path.Combine(sitePackages, "pywin32_system32") + ";" +
                Environment.GetEnvironmentVariable("PATH");
            startInfo.EnvironmentVariables["QT_PLUGIN_PATH"] =
                Path.Combine(sitePackages, "PySide6", "plugins");
            startInfo.EnvironmentVariables["QT_QPA_PLATFORM_PLUGIN_PATH"] =
                Path.Combine(sitePackages, "PySide6", "plugins", "platforms");
            startInfo.EnvironmentVariables["TGTRACK_DATA_DIR"] = localData;
            startInfo.EnvironmentVariables["TGTRACK_LOG_PATH"] =
                Path.Combine(localData, "tgtrack.log");
            startInfo.EnvironmentVariables["TGTRACK_BACKEND_URL"] = "https://api.backend-service.example";
            startInfo.EnvironmentVariables["TGTRACK_BACKEND_ONLY"] = "1";
            // Removing an inherited PYTHONHOME keeps the interpreter from using another
            // installation's standard library.
            startInfo.EnvironmentVariables.Remove("PYTHONHOME");
            // The script path is quoted so a root containing spaces stays one argument.
            startInfo.Arguments = "\"" + Path.Combine(
                root,
                "app",
                verify ? "verify_package.py" : "main.py"
            ) + "\"";

            if (verify)
            {
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                Process verification = Process.Start(startInfo);
                // Stderr is drained asynchronously while stdout is read, so neither full pipe can
                // block the child. The saved text is all of stdout followed by all of stderr, not
                // interleaved.
                System.Threading.Tasks.Task<string> errors = verification.StandardError.ReadToEndAsync();
                string output = verification.StandardOutput.ReadToEnd()
                    + errors.Result;
                verification.WaitForExit();
                File.WriteAllText(Path.Combine(root, "verification.txt"), output);
                // Exiting here keeps the app itself from being started afterwards.
                Environment.Exit(verification.ExitCode);
            }

            Process.Start(startInfo);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.Message,
                "iTGTracker",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            // Any failure, including the missing-files check, ends the launcher with code 1 after
            // the message is dismissed.
            Environment.Exit(1);
        }
    }
}
