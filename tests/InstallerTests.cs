/*
 * Drives the 1.1.1 and 1.0.7 installers in this process through their Setup classes, reached
 * through the extern aliases setup111 and setup107, each inside a fresh Profile. Install is
 * expected to throw NotImplementedException. The tests rely on it having already copied the
 * payload.zip entries to versions/<version> and its own file to Uninstall.exe, with no Uninstall
 * registry key written yet. The uninstall test then runs the copied Uninstall.exe twice: once with
 * README.md edited, which must survive alone, and once with its bytes restored, which must remove
 * the folder.
 */
extern alias setup111;
extern alias setup107;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace CyleRen.Tests
{
    public class InstallerTests
    {
        public static readonly object[][] Versions = { new object[] { "1.1.1" }, new object[] { "1.0.7" } };

        static Assembly Installer(string version)
        {
            // Any version other than "1.1.1" maps to the 1.0.7 assembly, so a new row in Versions
            // needs its own branch both here and in Install.
            return version == "1.1.1" ? typeof(setup111::CyleRen.Setup).Assembly : typeof(setup107::CyleRen.Setup).Assembly;
        }

        /// <summary>What the window's Install button runs, with the desktop-shortcut box checked as it starts.</summary>
        static void Install(string version)
        {
            if (version == "1.1.1") setup111::CyleRen.Setup.Install(true); else setup107::CyleRen.Setup.Install(true);
        }

        static string InstallRoot(Profile profile) { return Path.Combine(profile.Data, "Programs", "CyleRen"); }
        static string Target(Profile profile, string version) { return Path.Combine(InstallRoot(profile), "versions", version); }

        [Theory, MemberData(nameof(Versions))]
        public void InstallWritesTheVersionAndUninstallerThenStopsAtTheStartMenuShortcut(string version)
        {
            using (var profile = new Profile())
            {
                Assert.Throws<NotImplementedException>(() => Install(version));
                var payload = new Dictionary<string, byte[]>();
                using (var zip = new ZipArchive(Installer(version).GetManifestResourceStream("payload.zip")))
                    foreach (var entry in zip.Entries)
                        using (var input = entry.Open()) using (var bytes = new MemoryStream()) { input.CopyTo(bytes); payload.Add(entry.FullName, bytes.ToArray()); }
                Assert.Equal(7, payload.Count);
                // Compares sorted name lists, so the folder must hold exactly the payload's entry
                // names and no extras. GetFiles does not recurse, so an entry under a subfolder
                // would not match.
                Assert.Equal(payload.Keys.OrderBy(n => n), Directory.GetFiles(Target(profile, version)).Select(Path.GetFileName).OrderBy(n => n));
                foreach (var file in payload) Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(Target(profile, version), file.Key)));
                // Uninstall.exe must be a byte-for-byte copy of the installer assembly's own file.
                Assert.Equal(File.ReadAllBytes(Installer(version).Location), File.ReadAllBytes(Path.Combine(InstallRoot(profile), "Uninstall.exe")));
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\CyleRen")) Assert.Null(key);
            }
        }

        [Theory, MemberData(nameof(Versions))]
        public void InstalledUninstallerRemovesTheUnchangedFilesAndKeepsAnEditedOne(string version)
        {
            using (var profile = new Profile())
            {
                Assert.Throws<NotImplementedException>(() => Install(version));
                string edited = Path.Combine(Target(profile, version), "README.md");
                byte[] original = File.ReadAllBytes(edited);
                File.AppendAllText(edited, "\nМои заметки\n");
                // Uninstall runs DialogHost from the profile root, whose whole tree it hands to
                // the test user first.
                File.Copy(Path.Combine(Support.Bin, "DialogHost.exe"), Path.Combine(profile.Root, "DialogHost.exe"));

                Uninstall(profile);
                Assert.Equal(new[] { "README.md" }, Directory.GetFileSystemEntries(Target(profile, version)).Select(Path.GetFileName));
                File.WriteAllBytes(edited, original);
                Uninstall(profile);
                Assert.False(Directory.Exists(Target(profile, version)));
            }
        }

        /// <summary>
        /// Runs the installed Uninstall.exe --uninstall as the regular user that the test command
        /// names (an administrator is refused), confirming its question and its final message.
        /// </summary>
        static void Uninstall(Profile profile)
        {
            string user = Environment.GetEnvironmentVariable("CYLEREN_TEST_USER"), output;
            Assert.False(string.IsNullOrEmpty(user), "CYLEREN_TEST_USER must name a regular user, as the README's test command sets it.");
            Support.Run("chown", "-R " + user + " \"" + profile.Root + "\"", out output);
            // HOME and XDG_DATA_HOME point the child at this profile. timeout limits it to 120 s,
            // under Support.Run's three minutes, and DialogHost answers the uninstaller's question
            // with Yes and its final message with OK.
            int code = Support.Run("runuser", "-u " + user + " -- timeout 120 env HOME=\"" + profile.Root + "\" XDG_DATA_HOME=\"" + profile.Data + "\" DISPLAY=" + Environment.GetEnvironmentVariable("DISPLAY")
                + " mono \"" + Path.Combine(profile.Root, "DialogHost.exe") + "\" Yes,OK \"" + Path.Combine(InstallRoot(profile), "Uninstall.exe") + "\" --uninstall", out output);
            Assert.True(code == 0 && output.Contains("answered Yes") && output.Contains("answered OK"), output);
        }
    }
}
