using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

// The tests share the user's registry, LocalApplicationData and the update server's folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyleRen.Tests
{
    static class Support
    {
        internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        internal static string Repo
        {
            get
            {
                string directory = Bin;
                while (!File.Exists(Path.Combine(directory, "installer-payload.targets"))) directory = Path.GetDirectoryName(directory);
                return directory;
            }
        }

        /// <summary>Runs a program to its end (at most 3 minutes) and returns its exit code and what it printed.</summary>
        internal static int Run(string file, string arguments, out string output)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // Both streams are read at the same time before waiting, so a child that fills one
                // pipe cannot stall while the other pipe is drained.
                Task<string> printed = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(180000)) { process.Kill(); throw new TimeoutException(file + " " + arguments + " did not end in 3 minutes."); }
                output = printed.Result + error.Result;
                return process.ExitCode;
            }
        }

        /// <summary>Publishes a release with the update-server stand-in's own script.</summary>
        internal static void Publish(string version, string installer, string site = null)
        {
            // A null site removes the variable from this process's environment, and python3
            // inherits that environment.
            Environment.SetEnvironmentVariable("CYLEREN_UPDATE_SITE", site);
            string output;
            Assert.True(Run("python3", "\"" + Path.Combine(Repo, "stubs", "update-server", "publish.py") + "\" " + version + " \"" + installer + "\"", out output) == 0, output);
        }

        internal static void Until(Func<bool> condition, string what, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The time limit is checked only after the condition fails. A condition that turns
                // true in time therefore always wins, and one wait can overrun the limit by up to
                // 100 ms plus the time the check takes.
                if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Waited in vain for " + what + ".");
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// A fresh user profile: LocalApplicationData (Mono reads XDG_DATA_HOME) in a new folder and
    /// no CyleRen keys in the current user's registry.
    /// </summary>
    sealed class Profile : IDisposable
    {
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "cyleren-test-" + Guid.NewGuid().ToString("N"));
        internal string Data { get { return Path.Combine(Root, "share"); } }

        internal Profile()
        {
            Directory.CreateDirectory(Data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            ClearRegistry();
        }

        static void ClearRegistry()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CyleRen", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\CyleRen", false);
        }

        public void Dispose()
        {
            ClearRegistry();
            // Deletion errors are swallowed, so a file still held open leaves the temporary folder
            // behind without failing the test.
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
