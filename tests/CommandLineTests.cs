/*
 * Runs the built CyleRen.exe and the setup programs as separate Mono processes, checking each exit
 * code and the status word the program prints first. The manifest test publishes a 1.1.2 release
 * into a temporary site folder and expects --verify-manifest to pass. It then changes one byte
 * inside the base64 payload without signing it again and expects verification to fail. The
 * temporary folder is deleted in finally, whether the asserts pass or not.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Xunit;

namespace CyleRen.Tests
{
    public class CommandLineTests
    {
        static readonly string App = Path.Combine(Support.Bin, "CyleRen.exe");

        [Fact]
        public void AppSelfTestPasses()
        {
            string output;
            Assert.Equal(0, Support.Run("mono", "\"" + App + "\" --self-test", out output));
            Assert.StartsWith("WINDOWS_POLICY_OK", output);
        }

        [Fact]
        public void VerifyManifestAcceptsAReleaseSignedWithTheReleaseKeyAndRefusesAChangedPayload()
        {
            string site = Path.Combine(Path.GetTempPath(), "cyleren-site-" + Guid.NewGuid().ToString("N")), output;
            try
            {
                Support.Publish("1.1.2", App, site);
                string manifest = Path.Combine(site, "releases", "stable.json");
                Assert.Equal(0, Support.Run("mono", "\"" + App + "\" --verify-manifest \"" + manifest + "\"", out output));
                Assert.StartsWith("WINDOWS_MANIFEST_OK", output);

                var serializer = new JavaScriptSerializer();
                var envelope = (Dictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(manifest));
                byte[] payload = Convert.FromBase64String((string)envelope["payload"]);
                // IndexOf finds the first "1.1.2" in the decoded payload, and +4 is its last
                // digit, so the payload then reads 1.1.3 while the signature still covers the
                // bytes of 1.1.2.
                payload[Encoding.ASCII.GetString(payload).IndexOf("1.1.2", StringComparison.Ordinal) + 4] = (byte)'3';
                envelope["payload"] = Convert.ToBase64String(payload);
                File.WriteAllText(manifest, serializer.Serialize(envelope));
                Assert.NotEqual(0, Support.Run("mono", "\"" + App + "\" --verify-manifest \"" + manifest + "\"", out output));
                Assert.DoesNotContain("WINDOWS_MANIFEST_OK", output);
            }
            finally { Directory.Delete(site, true); }
        }

        /// <summary>The README's test command runs as root, which Mono counts as an administrator.</summary>
        [Fact]
        public void AppRefusesAnAdministratorWithAMessage()
        {
            string output;
            // DialogHost gets the answer OK and the app path. Exit code 1 together with "answered
            // OK" in the output is what marks a refused start that showed its message box.
            Assert.Equal(1, Support.Run("mono", "\"" + Path.Combine(Support.Bin, "DialogHost.exe") + "\" OK \"" + App + "\"", out output));
            Assert.Contains("answered OK", output);
        }

        [Theory]
        [InlineData("financial-compass-windows-1.1.1-setup.exe")]
        [InlineData("financial-compass-windows-1.0.7-setup.exe")]
        public void InstallerSelfTestPasses(string installer)
        {
            string output;
            Assert.Equal(0, Support.Run("mono", "\"" + Path.Combine(Support.Bin, installer) + "\" --self-test", out output));
            Assert.StartsWith("WINDOWS_SETUP_OK", output);
        }
    }
}
