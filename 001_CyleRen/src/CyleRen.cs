/*
 * Installs and uninstalls a WebView2 desktop app for the current user from a payload embedded in
 * its own executable. Product holds URL and file-name policy predicates, which its self-test
 * exercises, plus SHA-256 helpers. Setup.Main picks a self-test, an uninstall run or the setup
 * window by command-line argument. Install and Uninstall both validate the install root first, and
 * LoadPayload checks the embedded zip against an embedded checksum manifest before any file is
 * written or deleted. Install writes a per-version folder, copies the running executable as
 * Uninstall.exe and records an HKCU uninstall entry; Uninstall removes only what still matches the
 * payload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyleRen {
  /// <summary>
  /// Policy constants and predicates used by the installer and its self-test; everything is static
  /// and stateless, so results depend only on the arguments.
  /// </summary>
  internal static class Product {
    internal const string Version = "1.0.7";
    internal const string Name = "Финансовый компас";
    internal const string Origin = "https://money-app.example";
    internal const string StartUrl = "https://money-app.example/app";
    internal const string RuntimeUrl = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section";
    /// <summary>
    /// Cap on the summed uncompressed size of payload entries that LoadPayload accepts: 16 MiB, or
    /// 16,777,216 bytes.
    /// </summary>
    internal const long MaxDownloadBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Exact allowlist of bare file names; LoadPayload requires the manifest and the zip to hold
    /// each of these once, so its length of seven is the expected entry count.
    /// </summary>
    internal static readonly string[] BundleFiles = new string[] {
      "CyleRen.exe", "CyleRen.exe.config", "Microsoft.Web.WebView2.Core.dll",
      "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "WebView2-LICENSE.txt",
      "README.md"
    };
    /// <summary>
    /// Install root under the user's local application data, so no administrator rights are needed;
    /// AssertInstallRoot recomputes it independently and compares.
    /// </summary>
    internal static string InstallRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CyleRen"); } }
    /// <summary>
    /// Browser profile folder kept outside InstallRoot; PolicyTests asserts it doesn't start with
    /// InstallRoot, and Uninstall never touches it.
    /// </summary>
    internal static string Profile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleRen", "WebView2"); } }
    internal static bool TrustedOrigin(string value) {
      Uri uri;
      return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps &&
        uri.Host == "money-app.example" && uri.Port == 443 && String.IsNullOrEmpty(uri.UserInfo);
    }
    internal static bool NavigationAllowed(string value) {
      if (!TrustedOrigin(value)) return false;
      // Reparsing can't throw here because TrustedOrigin already proved the string parses as an
      // absolute URI.
      string path = new Uri(value).AbsolutePath;
      // Query strings are allowed but the path must equal one entry exactly, so /login?next=%2Fapp
      // passes while /api/vault or /app/ fail.
      return new string[] { "/", "/app", "/login", "/register", "/legacy-login" }.Contains(path);
    }
    internal static bool SettingsUri(string value) {
      if (!TrustedOrigin(value)) return false;
      Uri uri = new Uri(value);
      // Requires exactly the query ?native=updates with nothing appended and no fragment; adding
      // &other=value or #fragment fails.
      return uri.AbsolutePath == "/app" && uri.Query == "?native=updates" && String.IsNullOrEmpty(uri.Fragment);
    }
    /// <summary>
    /// Needs all four: a user gesture, a settings target, a navigable source, and a source whose
    /// path is /app, so a request from /login is refused even though /login is navigable.
    /// </summary>
    internal static bool SettingsRequestAllowed(string target, bool userInitiated, string source) {
      return userInitiated && SettingsUri(target) && NavigationAllowed(source) && new Uri(source).AbsolutePath == "/app";
    }
    internal static bool CatalogTemplateUri(string value) {
      // Plain ordinal string equality rather than URL parsing: only these two spellings, with
      // implicit and explicit port 443, match; any extra query, fragment, path variant or encoding
      // differs textually and fails.
      return String.Equals(value, StartUrl + "?native=catalog-template", StringComparison.Ordinal) ||
             String.Equals(value, "https://money-app.example:443/app?native=catalog-template", StringComparison.Ordinal);
    }
    internal static bool CatalogTemplateRequestAllowed(string target, bool userInitiated, string source) {
      // TrustedOrigin on the source also rejects an empty string before the prefix loop runs.
      if (!userInitiated || !CatalogTemplateUri(target) || !TrustedOrigin(source)) return false;
      // The source is compared as raw text, not as a parsed path, so it must be one of these two
      // prefixes followed by nothing, ? or #; spellings such as /app/, /a/../app and /%61pp match
      // no prefix.
      foreach (string prefix in new string[]{ StartUrl, "https://money-app.example:443/app" }) {
        if (source == prefix || source.StartsWith(prefix + "?", StringComparison.Ordinal) ||
            source.StartsWith(prefix + "#", StringComparison.Ordinal)) return true;
      }
      return false;
    }
    internal static bool BackupDownloadAllowed(string source, string download, string suggestedPath) {
      // The download must be a blob URL created by the trusted origin; a blob from another origin
      // fails this prefix test.
      if (!NavigationAllowed(source) || !download.StartsWith("blob:https://money-app.example/", StringComparison.Ordinal)) return false;
      Guid id;
      // Everything after the origin prefix must parse as a GUID, so a short id such as "a" is
      // refused.
      if (!Guid.TryParse(download.Substring("blob:https://money-app.example/".Length), out id)) return false;
      // Only the final file-name segment of the suggested path is checked; a null path becomes
      // empty and then fails the prefix test.
      string name = Path.GetFileName(suggestedPath ?? "");
      // The prefix is case-sensitive but the .json extension is not, so a .JSON name passes while
      // .exe or .html names fail.
      return name.StartsWith("financial-compass-encrypted-", StringComparison.Ordinal) && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Lowercase hex SHA-256 with no separators, 64 characters, the same form LoadPayload stores
    /// from the manifest, so the two compare with plain string equality.
    /// </summary>
    internal static string Hash(Stream stream) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    internal static string HashFile(string path) { using (var stream = File.OpenRead(path)) return Hash(stream); }
    /// <summary>
    /// A name passes only if it is non-empty, has no directory part (it equals its own GetFileName)
    /// and appears in BundleFiles with exact case; ../x, C:\x, sub/x and unknown names fail.
    /// </summary>
    internal static bool KnownBundleName(string path) { return !String.IsNullOrEmpty(path) && path == Path.GetFileName(path) && BundleFiles.Contains(path); }
    /// <summary>
    /// Runs fixed accept/reject cases against each policy predicate above and throws a plain
    /// Exception at the first mismatch, its message naming the category; the return value is a
    /// constant, not a count computed here.
    /// </summary>
    internal static int PolicyTests() {
      string[] trusted = new string[]{ Origin, StartUrl, "https://money-app.example/login?next=%2Fapp", "https://money-app.example/register", "https://money-app.example/legacy-login", "https://money-app.example:443/app" };
      foreach (string url in trusted) if (!NavigationAllowed(url)) throw new Exception("Rejected trusted URL.");
      string[] forbidden = new string[]{ "http://money-app.example/app", "https://money-app.example:8443/app", "https://money-app.example.evil.example/app", "https://evil.example/app", "file:///C:/test.html", "javascript:alert(1)", "https://user@money-app.example/app", "https://money-app.example/api/vault", "https://money-app.example/downloads/app.exe", "blob:https://money-app.example/a" };
      foreach (string url in forbidden) if (NavigationAllowed(url)) throw new Exception("Accepted forbidden URL.");
      string blob = "blob:https://money-app.example/" + Guid.NewGuid().ToString();
      if (!BackupDownloadAllowed(StartUrl, blob, "financial-compass-encrypted-2026-10-02.json")) throw new Exception("Backup rejected.");
      if (BackupDownloadAllowed("https://evil.example/app", blob, "financial-compass-encrypted-x.json") ||
          BackupDownloadAllowed(StartUrl, "blob:https://evil.example/" + Guid.NewGuid(), "financial-compass-encrypted-x.json") ||
          BackupDownloadAllowed(StartUrl, blob, "test.html") || BackupDownloadAllowed(StartUrl, blob, "financial-compass-encrypted-x.exe")) throw new Exception("Unsafe download accepted.");
      foreach (string unsafePath in new string[] { "../CyleRen.exe", "C:\\CyleRen.exe", "sub/CyleRen.exe", "unknown.dll" }) if (KnownBundleName(unsafePath)) throw new Exception("Unsafe bundle path accepted.");
      // Fails if the profile path begins with the install root, keeping user data out of the tree
      // the installer writes and cleans.
      if (Profile.StartsWith(InstallRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("Profile must be outside installation.");
      string settings = StartUrl + "?native=updates";
      if (!SettingsRequestAllowed(settings, true, StartUrl)) throw new Exception("Trusted settings gesture rejected.");
      if (SettingsRequestAllowed(settings, false, StartUrl) ||
          SettingsRequestAllowed(settings, true, "https://evil.example/app") ||
          SettingsRequestAllowed("http://money-app.example/app?native=updates", true, StartUrl) ||
          SettingsRequestAllowed(settings + "&other=value", true, StartUrl) ||
          SettingsRequestAllowed(settings + "#fragment", true, StartUrl) ||
          SettingsRequestAllowed(settings, true, "https://money-app.example/login")) throw new Exception("Unsafe settings request accepted.");
      string catalog = StartUrl + "?native=catalog-template";
      if (!CatalogTemplateRequestAllowed(catalog, true, StartUrl) ||
          !CatalogTemplateRequestAllowed("https://money-app.example:443/app?native=catalog-template", true, "https://money-app.example:443/app")) throw new Exception("Trusted template gesture rejected.");
      if (CatalogTemplateRequestAllowed(catalog, false, StartUrl)) throw new Exception("Scripted template request accepted.");
      // Each target differs from the two accepted literal strings by an extra query, fragment,
      // path variation, encoding, scheme, host, user-info, port or blob wrapper.
      string[] unsafeTemplateTargets = new string[] { catalog + "&x=1", catalog + "#", catalog + "#fragment", catalog + "&native=catalog-template", StartUrl + "/?native=catalog-template", "https://money-app.example/a/../app?native=catalog-template", "https://money-app.example/%61pp?native=catalog-template", "https://money-app.example/app?native=catalog%2Dtemplate", catalog + "&filename=finance.json", "http://money-app.example/app?native=catalog-template", "https://evil.example/app?native=catalog-template", "https://user@money-app.example/app?native=catalog-template", "https://money-app.example:8443/app?native=catalog-template", "blob:" + catalog };
      foreach (string target in unsafeTemplateTargets) if (CatalogTemplateRequestAllowed(target, true, StartUrl)) throw new Exception("Unsafe template target accepted.");
      string[] unsafeSources = new string[] { "", "https://evil.example/app", "https://money-app.example/login", "https://money-app.example/", "https://money-app.example/app/", "https://money-app.example/a/../app", "https://money-app.example/%61pp", "https://money-app.example/api/vault", "http://money-app.example/app", "https://money-app.example:8443/app" };
      foreach (string source in unsafeSources) if (CatalogTemplateRequestAllowed(catalog, true, source)) throw new Exception("Unsafe template source accepted.");
      // Checks that the template file name isn't accepted by the backup download rule, whose
      // file-name prefix it lacks.
      if (BackupDownloadAllowed(StartUrl, blob, "finkompas-categories-template.json")) throw new Exception("Plaintext template export must not broaden blob downloads.");
      return 58;
    }
  }

  /// <summary>
  /// Entry point and file-system work of the installer; Install and Uninstall each validate the
  /// root and reload the verified payload before touching files.
  /// </summary>
  static class Setup {
    /// <summary>
    /// Per-user uninstall entry under HKCU, written by Install and removed by Uninstall only when
    /// its InstallLocation still matches.
    /// </summary>
    private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\CyleRen";
    private static string Shortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Финансовый компас.lnk"); } }
    private static string DesktopShortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Финансовый компас.lnk"); } }

    /// <summary>
    /// WinForms and the late-bound WScript.Shell COM calls run on this single-threaded apartment
    /// thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
      // The self-test runs before the administrator check and UI setup and writes nothing; any
      // failure surfaces as an unhandled exception rather than a return code.
      if (args.Length == 1 && args[0] == "--self-test") {
        Product.PolicyTests();
        // LoadPayload already throws on an incomplete set, so this count check repeats that
        // guarantee.
        Dictionary<string, byte[]> payload = LoadPayload();
        if (payload.Count != Product.BundleFiles.Length) throw new Exception("Missing payload files.");
        Console.WriteLine("WINDOWS_SETUP_OK: embedded file hashes, exact allowlist and path checks passed; no installation performed.");
        return 0;
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Install and uninstall both refuse an elevated process, since paths and registry keys are
      // resolved for the current user; exit code 1 follows the message.
      if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
        MessageBox.Show("Установка и удаление выполняются для текущего пользователя без прав администратора. Запустите файл обычным способом.", Product.Name);
        return 1;
      }
      // Only a Yes answer runs Uninstall; No returns 0 with nothing changed, and an exception
      // returns 1 after its message is shown.
      if (args.Length == 1 && args[0] == "--uninstall") {
        if (MessageBox.Show("Удалить программу? Зашифрованное хранилище, профиль и ваши копии останутся на устройстве.\n\nСначала закройте приложение и сохраните резервную копию. Профиль автоматически не удаляется.", Product.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
          try { Uninstall(); }
          catch (Exception error) { MessageBox.Show("Не удалось завершить удаление: " + error.Message + "\nФинансовые данные не удалены.", Product.Name); return 1; }
        }
        return 0;
      }
      // Any other argument list is rejected with code 2 without showing a window.
      if (args.Length != 0) return 2;
      Application.Run(new SetupWindow());
      return 0;
    }

    /// <summary>
    /// Builds the name-to-bytes map that Install and Uninstall use: first the checksum manifest,
    /// then zip entries each verified against it. Any deviation throws, so callers receive either
    /// every BundleFiles entry with a matching hash or nothing.
    /// </summary>
    private static Dictionary<string, byte[]> LoadPayload() {
      Assembly assembly = Assembly.GetExecutingAssembly();
      Dictionary<string, string> expected = new Dictionary<string, string>(StringComparer.Ordinal);
      using (Stream manifestStream = assembly.GetManifestResourceStream("payload.sha256")) {
        if (manifestStream == null) throw new Exception("Checksum manifest missing.");
        using (StreamReader reader = new StreamReader(manifestStream, Encoding.UTF8)) {
          string line;
          while ((line = reader.ReadLine()) != null) {
            // Lines follow the sha256sum layout of 64 hex digits, two spaces, then a name, so at
            // least 67 characters are needed for a one-character name.
            if (line.Length < 67 || line.Substring(64, 2) != "  ") throw new Exception("Malformed checksum manifest.");
            string digest = line.Substring(0, 64), name = line.Substring(66);
            // Rejects unknown or path-bearing names, non-hex digests and duplicates; digests are
            // lowercased so they match Hash output.
            if (!Product.KnownBundleName(name) || digest.Any(c => !Uri.IsHexDigit(c)) || expected.ContainsKey(name)) throw new Exception("Unexpected checksum entry.");
            expected.Add(name, digest.ToLowerInvariant());
          }
        }
      }
      // Together with the duplicate check, equal counts mean every allowlisted name has exactly
      // one digest.
      if (expected.Count != Product.BundleFiles.Length) throw new Exception("Incomplete checksum manifest.");
      Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
      long total = 0;
      using (Stream stream = assembly.GetManifestResourceStream("payload.zip")) {
        if (stream == null) throw new Exception("Installation payload missing.");
        using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
          foreach (ZipArchiveEntry entry in archive.Entries) {
            // Each entry must be a known, unduplicated bare name of at most 8 MiB, and the running
            // total must stay within MaxDownloadBytes; the total grows inside the condition before
            // the limit is tested. Because the manifest holds every allowlisted name,
            // expected[...] below always finds a digest for an entry that passes.
            if (!Product.KnownBundleName(entry.FullName) || files.ContainsKey(entry.FullName) || entry.Length < 0 || entry.Length > 8L * 1024 * 1024 || (total += entry.Length) > Product.MaxDownloadBytes) throw new Exception("Unsafe installation payload.");
            // The 8 MiB per-entry cap keeps this cast to int within range.
            byte[] data = new byte[(int)entry.Length];
            using (Stream input = entry.Open()) {
              int read, offset = 0;
              while (offset < data.Length && (read = input.Read(data, offset, data.Length - offset)) > 0) offset += read;
              // Rejects a stream shorter than its declared length or one with bytes beyond it.
              if (offset != data.Length || input.ReadByte() != -1) throw new Exception("Payload length mismatch.");
            }
            using (MemoryStream check = new MemoryStream(data)) if (Product.Hash(check) != expected[entry.FullName]) throw new Exception("Payload checksum mismatch.");
            files.Add(entry.FullName, data);
          }
        }
      }
      // Equal to BundleFiles.Length only when every allowlisted file appeared once.
      if (files.Count != Product.BundleFiles.Length) throw new Exception("Incomplete payload.");
      return files;
    }

    /// <summary>
    /// Recomputes the expected root from local application data and requires InstallRoot to resolve
    /// to the same folder, ignoring case; the length check needs at least ten more characters than
    /// the base, and the appended Programs\CyleRen part adds 17. Then it refuses Programs, the root
    /// or versions if any exists as a reparse point.
    /// </summary>
    private static void AssertInstallRoot() {
      string expectedBase = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
      string root = Path.GetFullPath(Path.Combine(expectedBase, "Programs", "CyleRen"));
      if (!String.Equals(root, Path.GetFullPath(Product.InstallRoot), StringComparison.OrdinalIgnoreCase) || root == expectedBase || root.Length < expectedBase.Length + 10) throw new Exception("Invalid installation path.");
      foreach (string directory in new string[] { Path.Combine(expectedBase, "Programs"), root, Path.Combine(root, "versions") }) {
        if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new Exception("Installation directory must not be a link.");
      }
    }

    /// <summary>
    /// Writes the verified payload to versions\&lt;Version&gt;; an existing folder for the same
    /// version is only verified, never overwritten, and a missing or differing file throws.
    /// Uninstall.exe, shortcuts and the registry entry are placed afterwards, so a payload failure
    /// leaves them untouched.
    /// </summary>
    internal static void Install(bool desktop) {
      AssertInstallRoot();
      Dictionary<string, byte[]> payload = LoadPayload();
      string versions = Path.Combine(Product.InstallRoot, "versions"), target = Path.Combine(versions, Product.Version);
      Directory.CreateDirectory(versions);
      if (Directory.Exists(target)) {
        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new Exception("Version directory is a link.");
        foreach (KeyValuePair<string, byte[]> item in payload) {
          string path = Path.Combine(target, item.Key);
          using (MemoryStream embedded = new MemoryStream(item.Value)) {
            if (!File.Exists(path) || Product.HashFile(path) != Product.Hash(embedded)) throw new Exception("Эта версия уже установлена, но её файлы отличаются. Автоматическая перезапись запрещена.");
          }
        }
      } else {
        // Files go into a uniquely named staging folder that one Directory.Move then renames, so
        // the version folder appears only once every file has been written.
        string staging = Path.Combine(versions, ".staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // CreateNew makes the write throw instead of overwriting if a name already exists in the
        // staging folder.
        foreach (KeyValuePair<string, byte[]> item in payload) using (var file = new FileStream(Path.Combine(staging, item.Key), FileMode.CreateNew, FileAccess.Write, FileShare.None)) file.Write(item.Value, 0, item.Value.Length);
        Directory.Move(staging, target);
      }
      string uninstall = Path.Combine(Product.InstallRoot, "Uninstall.exe");
      string current = Assembly.GetExecutingAssembly().Location;
      // Copies the running executable unless it already is Uninstall.exe, since copying a file
      // onto itself would fail; overwrite lets a newer setup replace an older uninstaller.
      if (!String.Equals(Path.GetFullPath(current), Path.GetFullPath(uninstall), StringComparison.OrdinalIgnoreCase)) File.Copy(current, uninstall, true);
      string exe = Path.Combine(target, "CyleRen.exe");
      CreateShortcut(Shortcut, exe);
      if (desktop) CreateShortcut(DesktopShortcut, exe);
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
        key.SetValue("DisplayName", Product.Name);
        key.SetValue("DisplayVersion", Product.Version);
        key.SetValue("Publisher", "Finans_Kompas (неподписанная beta)");
        key.SetValue("InstallLocation", Product.InstallRoot);
        key.SetValue("DisplayIcon", exe);
        // The registered command launches the copied setup with --uninstall, which Main routes to
        // Uninstall.
        key.SetValue("UninstallString", "\"" + uninstall + "\" --uninstall");
        key.SetValue("URLInfoAbout", Product.Origin);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
      }
    }

    /// <summary>
    /// Runs only from InstallRoot\Uninstall.exe, then deletes each version file that is a plain
    /// file with the same hash as the embedded payload; changed files, links, other versions and
    /// the profile stay.
    /// </summary>
    private static void Uninstall() {
      AssertInstallRoot();
      string current = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
      if (!String.Equals(current, Path.Combine(Product.InstallRoot, "Uninstall.exe"), StringComparison.OrdinalIgnoreCase)) throw new Exception("Запустите удаление из списка установленных приложений.");
      Dictionary<string, byte[]> payload = LoadPayload();
      string target = Path.Combine(Product.InstallRoot, "versions", Product.Version);
      if (Directory.Exists(target)) {
        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new Exception("Version directory is a link.");
        foreach (KeyValuePair<string, byte[]> item in payload) {
          string path = Path.Combine(target, item.Key);
          if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) {
            using (MemoryStream embedded = new MemoryStream(item.Value)) if (Product.HashFile(path) == Product.Hash(embedded)) File.Delete(path);
          }
        }
        // Removed only when empty, so any user-changed or extra file keeps the folder.
        if (!Directory.EnumerateFileSystemEntries(target).Any()) Directory.Delete(target);
      }
      RemoveShortcut(Shortcut); RemoveShortcut(DesktopShortcut);
      // The registry key is deleted only if its InstallLocation points at this install root.
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
        if (key != null && String.Equals(key.GetValue("InstallLocation") as string, Product.InstallRoot, StringComparison.OrdinalIgnoreCase)) Registry.CurrentUser.DeleteSubKey(UninstallKey);
      MessageBox.Show("Программа удалена. Профиль и финансовые данные сохранены:\n" + Product.Profile + "\n\nИзменённые файлы, старые версии и Uninstall.exe могут остаться в каталоге установки; они не удаляются автоматически.", Product.Name);
    }

    /// <summary>
    /// Creates or overwrites a .lnk through the WScript.Shell COM object by late binding; the
    /// working directory is the version folder holding exe.
    /// </summary>
    private static void CreateShortcut(string path, string exe) {
      Type t = Type.GetTypeFromProgID("WScript.Shell"); object shell = Activator.CreateInstance(t);
      object link = null;
      try {
        // Ensures the Start menu or desktop folder exists before Save writes the link.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
        link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(exe) });
        link.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { Product.Name });
        link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
      } finally {
        if (link != null) Marshal.FinalReleaseComObject(link);
        Marshal.FinalReleaseComObject(shell);
      }
    }

    /// <summary>
    /// Deletes a shortcut only if its target lies inside InstallRoot\versions and is named
    /// CyleRen.exe, so links pointing elsewhere stay.
    /// </summary>
    private static void RemoveShortcut(string path) {
      if (!File.Exists(path)) return;
      Type t = Type.GetTypeFromProgID("WScript.Shell"); object shell = Activator.CreateInstance(t);
      object link = null;
      try {
        link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        string target = (string)link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null);
        // The trailing separator makes the prefix match a folder boundary, so a sibling such as
        // versions-old doesn't count as inside.
        string versions = Path.GetFullPath(Path.Combine(Product.InstallRoot, "versions")) + Path.DirectorySeparatorChar;
        // Do not remove shortcuts to independent copies of the executable.
        if (Path.GetFullPath(target).StartsWith(versions, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(target) == "CyleRen.exe") File.Delete(path);
      } finally {
        if (link != null) Marshal.FinalReleaseComObject(link);
        Marshal.FinalReleaseComObject(shell);
      }
    }
  }

  /// <summary>
  /// Fixed-size setup dialog: a text block, a desktop-shortcut checkbox and three buttons that call
  /// Setup.Install, close, or open the WebView2 runtime download page.
  /// </summary>
  sealed class SetupWindow : Form {
    internal SetupWindow() {
      Text = "Установка · Финансовый компас"; Size = new Size(640, 490); MinimumSize = Size; MaximumSize = Size;
      StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10F);
      BackColor = Color.FromArgb(231, 245, 237);
      Label intro = new Label{Dock=DockStyle.Top,Height=285,Padding=new Padding(24),Text="Финансовый компас для Windows " + Product.Version + " beta (x64)\n\nТолько для текущего пользователя; права администратора не нужны. Требуется Windows 10/11, .NET Framework 4.6.2+ и Microsoft Edge WebView2.\n\nУстановщик без цифровой подписи издателя. Не отключайте защиту Windows. Финансовый профиль сохраняется при обновлении и удалении.\n\nКаталог установки:\n" + Product.InstallRoot};
      CheckBox desktop = new CheckBox{Text="Создать ярлык на рабочем столе",Dock=DockStyle.Top,Height=35,Checked=true,Padding=new Padding(24,0,0,0)};
      FlowLayoutPanel bottom = new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=70,Padding=new Padding(20),FlowDirection=FlowDirection.RightToLeft};
      Button install = new Button{Text="Установить",AutoSize=true}, close=new Button{Text="Закрыть",AutoSize=true}, runtime=new Button{Text="WebView2 Microsoft",AutoSize=true};
      close.Click += delegate { Close(); };
      // Opens the runtime page through the shell's default handler for the URL.
      runtime.Click += delegate { Process.Start(new ProcessStartInfo(Product.RuntimeUrl) { UseShellExecute = true }); };
      install.Click += delegate {
        // Disabled while Install runs and re-enabled only on failure, since success closes the
        // window.
        install.Enabled = false;
        try {
          Setup.Install(desktop.Checked);
          MessageBox.Show("Установка завершена. Запустите программу через ярлык. Она не запускается автоматически. При обновлении открытое окно остаётся без изменений; новая версия откроется после обычного перезапуска.", Product.Name);
          Close();
        }
        catch (Exception error) { install.Enabled = true; MessageBox.Show("Установка остановлена: " + error.Message + "\nФинансовые данные не изменены.", Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Error); }
      };
      // RightToLeft flow puts the first added button, Install, at the far right.
      bottom.Controls.Add(install); bottom.Controls.Add(close); bottom.Controls.Add(runtime);
      // Docked controls are laid out in reverse add order, so intro is docked to the top first and
      // the checkbox sits below it.
      Controls.Add(desktop); Controls.Add(intro); Controls.Add(bottom);
    }
  }
}
