/*
 * Checks a signed release manifest and downloads the Windows installer it names. Check fetches the
 * manifest without following redirects, reads it under a 32 KiB cap, and passes it to Verify with
 * the RSA key embedded in the assembly. Verify checks the envelope, the signature and the payload
 * fields, and it yields a VerifiedUpdate only for a newer version. Download takes that
 * VerifiedUpdate, fetches to a partial file, checks the exact size and hash through VerifyFile,
 * and only then moves the file into place. Enabled reads the registry preference again at each
 * step, so switching it off stops a non-manual check or download.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CyleRen {
    /// <summary>
    /// Holds installer details only after Verify has checked their signature and format; Download
    /// and VerifyFile use its Size and Sha256 as the expected values.
    /// </summary>
    internal sealed class VerifiedUpdate {
        internal string Version, FileName, Url, Sha256;
        internal long Size;
    }

    internal static class Updater {
        /// <summary>
        /// Caps in bytes: 32 KiB for any manifest or key file, and 32 MiB for an installer.
        /// </summary>
        const int MaxManifestBytes = 32 * 1024, MaxInstallerBytes = 32 * 1024 * 1024;
        const string PreferenceKey = @"Software\CyleRen";
        /// <summary>
        /// Three dot-separated numbers of one to three digits each, with no leading zero: 1.0.1 and
        /// 999.0.0 match, but 01.0.1 and 1000.0.0 do not.
        /// </summary>
        static readonly Regex VersionPattern = new Regex(@"^(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Requires exactly 64 lowercase hex digits, so an uppercase digest fails.
        /// </summary>
        static readonly Regex HashPattern = new Regex(@"^[a-f0-9]{64}$", RegexOptions.CultureInvariant);

        internal static bool Enabled {
            get {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PreferenceKey)) {
                    // A missing key or value counts as enabled; only a stored integer 0 disables
                    // updates, so a string "0" leaves them on.
                    return key == null || !Equals(key.GetValue("AutoProgramUpdates", 1), 0);
                }
            }
            set {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PreferenceKey)) {
                    key.SetValue("AutoProgramUpdates", value ? 1 : 0, RegistryValueKind.DWord);
                }
            }
        }

        static Dictionary<string, object> ObjectOf(object value) {
            Dictionary<string, object> result = value as Dictionary<string, object>;
            if (result == null) throw new InvalidDataException("Invalid release object.");
            return result;
        }

        static string StringOf(Dictionary<string, object> value, string key) {
            object item;
            string result;
            // A missing key and a value of another JSON type both throw, so callers never receive
            // null.
            if (!value.TryGetValue(key, out item) || (result = item as string) == null) throw new InvalidDataException("Invalid release field.");
            return result;
        }

        static Dictionary<string, object> Parse(byte[] bytes) {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxManifestBytes) throw new InvalidDataException("Release manifest is too large.");
            // Limits text length and nesting depth, and the strict UTF-8 decoder throws on invalid
            // bytes; ObjectOf rejects a top-level array or scalar.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxManifestBytes, RecursionLimit = 12 };
            return ObjectOf(serializer.DeserializeObject(new UTF8Encoding(false, true).GetString(bytes)));
        }

        /// <summary>
        /// Reads the pinned public key resource through the same size cap and parser as a manifest.
        /// </summary>
        static Dictionary<string, object> EmbeddedKey() {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public-key.json")) {
                if (stream == null) throw new InvalidDataException("Update public key is missing.");
                return Parse(ReadBounded(stream, MaxManifestBytes));
            }
        }

        internal static VerifiedUpdate Verify(byte[] manifest, Dictionary<string, object> pinnedKey, string currentVersion) {
            Dictionary<string, object> envelope = Parse(manifest);
            string[] envelopeKeys = { "format", "algorithm", "keyId", "payload", "signature" };
            // The envelope must have exactly these five keys, and its keyId must match the pinned
            // key's, so a manifest under another key id fails before any cryptography runs.
            if (envelope.Count != envelopeKeys.Length || envelopeKeys.Any(name => !envelope.ContainsKey(name))
                || StringOf(envelope, "format") != "financial-compass-release" || StringOf(envelope, "algorithm") != "RSA-SHA256"
                || StringOf(pinnedKey, "algorithm") != "RSA-SHA256" || StringOf(envelope, "keyId") != StringOf(pinnedKey, "keyId")) {
                throw new InvalidDataException("Release signing identity mismatch.");
            }
            // Base64 decoding throws FormatException, not InvalidDataException, on malformed text.
            byte[] payload = Convert.FromBase64String(StringOf(envelope, "payload"));
            byte[] signature = Convert.FromBase64String(StringOf(envelope, "signature"));
            byte[] modulus = Convert.FromBase64String(StringOf(pinnedKey, "modulusBase64"));
            byte[] exponent = Convert.FromBase64String(StringOf(pinnedKey, "exponentBase64"));
            // A modulus of 256 to 512 bytes corresponds to a 2048- to 4096-bit key, and an RSA
            // signature is always as long as its modulus.
            if (payload.Length == 0 || payload.Length > MaxManifestBytes || modulus.Length < 256 || modulus.Length > 512
                || exponent.Length == 0 || exponent.Length > 4 || signature.Length != modulus.Length) {
                throw new InvalidDataException("Invalid signature parameters.");
            }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                // Keeps the imported public key out of the Windows key container store.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
                // Checks a PKCS#1 v1.5 signature over the raw payload bytes; the payload is parsed
                // only after this check passes.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) {
                    throw new InvalidDataException("Release signature is not valid.");
                }
            }

            Dictionary<string, object> release = Parse(payload);
            if (StringOf(release, "channel") != "stable" || !VersionPattern.IsMatch(StringOf(release, "version"))) {
                throw new InvalidDataException("Release channel is not supported.");
            }
            DateTimeOffset published;
            if (!DateTimeOffset.TryParse(StringOf(release, "publishedAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out published)) {
                throw new InvalidDataException("Invalid release timestamp.");
            }
            // The indexers throw KeyNotFoundException when platforms or windows is absent.
            Dictionary<string, object> platforms = ObjectOf(release["platforms"]);
            Dictionary<string, object> platform = ObjectOf(platforms["windows"]);
            string releaseVersion = StringOf(platform, "version"), fileName = StringOf(platform, "fileName");
            string url = StringOf(platform, "url"), hash = StringOf(platform, "sha256");
            object sizeValue;
            long size;
            // JavaScriptSerializer yields int or long for whole numbers, so fractional or string
            // sizes fail; for example, 1024 arrives as an int and parses to 1024.
            if (!platform.TryGetValue("size", out sizeValue) || (!(sizeValue is int) && !(sizeValue is long))
                || !long.TryParse(Convert.ToString(sizeValue, CultureInfo.InvariantCulture), out size)
                || size <= 0 || size > MaxInstallerBytes) {
                throw new InvalidDataException("Invalid installer size.");
            }
            // The file name and URL are rebuilt from the version and must match exactly: for 1.0.1
            // the URL must be UpdateOrigin plus
            // /downloads/financial-compass-windows-1.0.1-setup.exe, and Product.TrustedOrigin must
            // also accept it.
            if (!VersionPattern.IsMatch(releaseVersion) || !VersionPattern.IsMatch(currentVersion) || !HashPattern.IsMatch(hash)
                || fileName != "financial-compass-windows-" + releaseVersion + "-setup.exe"
                || url != Product.UpdateOrigin + "/downloads/" + fileName || !Product.TrustedOrigin(url, Product.UpdateOrigin)) {
                throw new InvalidDataException("Unsafe installer metadata.");
            }
            // A release of 1.0.1 against a current 1.0.0 yields an update; against 1.0.1 or 2.0.0
            // it yields null, meaning nothing to install.
            return new Version(releaseVersion) > new Version(currentVersion)
                ? new VerifiedUpdate { Version = releaseVersion, FileName = fileName, Url = url, Sha256 = hash, Size = size }
                : null;
        }

        static byte[] ReadBounded(Stream stream, int maximum) {
            using (MemoryStream buffer = new MemoryStream()) {
                byte[] chunk = new byte[8192];
                int count;
                while ((count = stream.Read(chunk, 0, chunk.Length)) > 0) {
                    // Throws before writing past the limit; exactly maximum bytes is still
                    // allowed.
                    if (buffer.Length + count > maximum) throw new InvalidDataException("Response exceeded its limit.");
                    buffer.Write(chunk, 0, count);
                }
                return buffer.ToArray();
            }
        }

        static HttpWebResponse Get(string url) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // With redirects off, a 3xx answer comes back as a response, and the status check
            // below then rejects it.
            request.AllowAutoRedirect = false;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "CyleRen-Windows/1.1.1";
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            // Only a 200 from exactly the requested URL passes; the response is disposed before
            // throwing so its connection is released.
            if (response.StatusCode != HttpStatusCode.OK || !string.Equals(response.ResponseUri.AbsoluteUri, url, StringComparison.Ordinal)) {
                response.Dispose();
                throw new InvalidDataException("Update redirects are not allowed.");
            }
            return response;
        }

        internal static Task<VerifiedUpdate> Check(CancellationToken cancellation, bool manual = false) {
            return Task.Run(() => {
                cancellation.ThrowIfCancellationRequested();
                // Returns null without any network access when automatic updates are off and the
                // check is not manual.
                if (!Enabled && !manual) return null;
                using (HttpWebResponse response = Get(Product.UpdateOrigin + "/releases/stable.json")) {
                    // ContentLength is -1 when the server omits it; ReadBounded still enforces the
                    // cap on the bytes actually read.
                    if (response.ContentLength > MaxManifestBytes) throw new InvalidDataException("Release manifest is too large.");
                    using (Stream stream = response.GetResponseStream()) {
                        byte[] bytes = ReadBounded(stream, MaxManifestBytes);
                        cancellation.ThrowIfCancellationRequested();
                        // Only a release newer than this program's own version is offered.
                        return Verify(bytes, EmbeddedKey(), Product.Version);
                    }
                }
            }, cancellation);
        }

        internal static Task<string> Download(VerifiedUpdate update, CancellationToken cancellation, bool manual = false) {
            return Task.Run(() => {
                cancellation.ThrowIfCancellationRequested();
                // Unlike Check, a disabled non-manual download throws OperationCanceledException
                // rather than returning.
                if (!Enabled && !manual) throw new OperationCanceledException();
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleRen", "Updates");
                Directory.CreateDirectory(directory);
                // Refuses a directory that is a reparse point, such as a junction or symbolic
                // link.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Update folder must not be a link.");
                string destination = Path.Combine(directory, update.FileName);
                // A previously downloaded installer is reused only after its size and hash match
                // again; otherwise it is deleted and downloaded anew.
                if (File.Exists(destination)) {
                    try {
                        VerifyFile(destination, update);
                        return destination;
                    }
                    catch (InvalidDataException) { File.Delete(destination); }
                }
                // A random name per attempt lets FileMode.CreateNew succeed without clashing with
                // another attempt's partial file.
                string temporary = Path.Combine(directory, update.FileName + "." + Guid.NewGuid().ToString("N") + ".partial");
                // A failed or cancelled download deletes its partial file.
                try {
                    using (HttpWebResponse response = Get(update.Url)) {
                        // A missing length header (-1) also fails here, because Verify only
                        // accepts a positive size.
                        if (response.ContentLength != update.Size) throw new InvalidDataException("Installer length mismatch.");
                        long copied = 0;
                        using (Stream source = response.GetResponseStream())
                        using (FileStream target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            byte[] chunk = new byte[65536];
                            int count;
                            while ((count = source.Read(chunk, 0, chunk.Length)) > 0) {
                                cancellation.ThrowIfCancellationRequested();
                                // Enabled reads the registry on every chunk, so turning automatic
                                // updates off mid-download aborts a non-manual download.
                                if (!Enabled && !manual) throw new OperationCanceledException();
                                copied += count;
                                // Checked before writing, so the file never grows past the signed
                                // size.
                                if (copied > update.Size) throw new InvalidDataException("Installer exceeded its signed size.");
                                target.Write(chunk, 0, count);
                            }
                            if (copied != update.Size) throw new InvalidDataException("Incomplete installer.");
                        }
                    }
                    // The hash is checked on the complete partial file before it takes the final
                    // name that the reuse path above looks for.
                    VerifyFile(temporary, update);
                    cancellation.ThrowIfCancellationRequested();
                    if (!Enabled && !manual) throw new OperationCanceledException();
                    // Throws if a file appeared at destination after the earlier check.
                    File.Move(temporary, destination);
                }
                catch (Exception) {
                    // File.Delete does nothing when the temporary file was never created, and the
                    // bare throw keeps the original exception and stack.
                    File.Delete(temporary);
                    throw;
                }
                return destination;
            }, cancellation);
        }

        internal static void VerifyFile(string path, VerifiedUpdate update) {
            // The length test runs before hashing, so a wrong-sized file is rejected without being
            // read in full.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length != update.Size || Product.HashFile(path) != update.Sha256) {
                throw new InvalidDataException("Installer checksum mismatch.");
            }
        }

        internal static void VerifyManifestFile(string path) {
            if (new FileInfo(path).Length > MaxManifestBytes) throw new InvalidDataException("Manifest is too large.");
            // With 0.0.0 as the current version, any valid release counts as newer except 0.0.0
            // itself, which returns null and fails here.
            VerifiedUpdate verified = Verify(File.ReadAllBytes(path), EmbeddedKey(), "0.0.0");
            if (verified == null) throw new InvalidDataException("Manifest has no supported Windows version.");
        }

        internal static int Tests() {
            // Uses a fresh 2048-bit key and a test key id instead of the embedded key, so signed
            // manifests can be built on the fly.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048)) {
                rsa.PersistKeyInCsp = false;
                RSAParameters parameters = rsa.ExportParameters(false);
                Dictionary<string, object> key = new Dictionary<string, object>{{ "algorithm", "RSA-SHA256"}, {"keyId", "test-key"}, {"modulusBase64", Convert.ToBase64String(parameters.Modulus)}, {"exponentBase64", Convert.ToBase64String(parameters.Exponent)}};
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // make signs a payload with the given version, URL, hash and size, then wraps it
                // in an envelope that matches the test key.
                Func<string, string, string, long, byte[]> make = (version, url, hash, size) => {
                    byte[] payload = Encoding.UTF8.GetBytes(serializer.Serialize(new {
                        channel = "stable", version, publishedAt = "2026-10-02T15:00:00Z",
                        platforms = new { windows = new { version, fileName = "financial-compass-windows-" + version + "-setup.exe", url, sha256 = hash, size } }
                    }));
                    return Encoding.UTF8.GetBytes(serializer.Serialize(new {
                        format = "financial-compass-release", algorithm = "RSA-SHA256", keyId = "test-key",
                        payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")))
                    }));
                };
                const string downloadUrl = Product.UpdateOrigin + "/downloads/financial-compass-windows-1.0.1-setup.exe";
                string validHash = new string('a', 64);
                byte[] valid = make("1.0.1", downloadUrl, validHash, 1024);
                if (Verify(valid, key, "1.0.0").Version != "1.0.1" || Verify(valid, key, "1.0.1") != null || Verify(valid, key, "2.0.0") != null) {
                    throw new Exception("Update version checks failed.");
                }
                // Replaces the signature with 256 zero bytes; that length still fits a 2048-bit
                // modulus, so rejection must come from the signature check itself.
                byte[] tampered = (byte[])valid.Clone();
                Dictionary<string, object> envelope = Parse(tampered);
                envelope["signature"] = Convert.ToBase64String(new byte[256]);
                MustReject(Encoding.UTF8.GetBytes(serializer.Serialize(envelope)), key);
                // Each of these cases changes one field of an otherwise valid, properly signed
                // manifest: scheme, host, hash, size, or a leading-zero version.
                MustReject(make("1.0.1", downloadUrl.Replace("https:", "http:"), validHash, 1024), key);
                MustReject(make("1.0.1", "https://evil.example/x.exe", validHash, 1024), key);
                MustReject(make("1.0.1", downloadUrl.Replace(Product.UpdateOrigin, "https://lookalike.example"), validHash, 1024), key);
                MustReject(make("1.0.1", downloadUrl, "bad", 1024), key);
                MustReject(make("1.0.1", downloadUrl, validHash, MaxInstallerBytes + 1), key);
                MustReject(make("01.0.1", downloadUrl, validHash, 1024), key);
                // An oversized all-zero manifest must be stopped by Parse's size check.
                MustReject(new byte[MaxManifestBytes + 1], key);
                // Also confirms that the shipped key resource parses and names RSA-SHA256.
                Dictionary<string, object> pinned = EmbeddedKey();
                if (StringOf(pinned, "algorithm") != "RSA-SHA256") throw new Exception("Pinned release key is missing.");
            }
            return 12;
        }

        static void MustReject(byte[] manifest, Dictionary<string, object> pinned) {
            bool rejected = false;
            // Any exception counts as rejection, including parse and format errors.
            try { Verify(manifest, pinned, "1.0.0"); } catch (Exception) { rejected = true; }
            if (!rejected) throw new Exception("Unsafe update was accepted.");
        }
    }
}
