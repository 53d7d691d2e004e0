/*
 * Installs and uninstalls a per-user desktop app from a ZIP and a SHA-256 manifest embedded in
 * this executable. Main routes the command line: --self-test only checks the payload, --uninstall
 * removes files after confirmation, and no argument opens SetupWindow, whose button calls
 * Setup.Install. Install and Uninstall both call AssertInstallRoot first and then LoadPayload,
 * which hashes every ZIP entry against the manifest before anything is written or deleted. Install
 * stages files and moves them into versions\<Version>, then writes Uninstall.exe, the shortcuts
 * and an HKCU uninstall key, which Uninstall checks again before deleting anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyleRen
{
    internal static class Setup
    {
        /// <summary>
        /// Opened under Registry.CurrentUser, so no administrator rights are needed. Uninstall
        /// deletes this key only when its InstallLocation equals InstallRoot.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CyleRen";
        /// <summary>
        /// Start-menu shortcut. RemoveShortcut deletes it only when it still points at CyleRen.exe
        /// under the versions folder, which is also the rule for the desktop shortcut below.
        /// </summary>
        static string Shortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Финансовый компас.lnk"); } }
        static string DesktopShortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Финансовый компас.lnk"); } }
        [STAThread]
        static int Main(string[] args)
        {
            // Runs before the administrator check and before any UI setup, so it works from a
            // console. It returns 0 only when PolicyTests and LoadPayload throw nothing and the
            // payload count matches BundleFiles. Any exception ends the process without that 0.
            if (args.Length == 1 && args[0] == "--self-test")
            {
                Product.PolicyTests();
                if (LoadPayload().Count != Product.BundleFiles.Length) throw new Exception("Missing payload files.");
                Console.WriteLine("WINDOWS_SETUP_OK: embedded file hashes, exact allowlist and path checks passed; no installation performed.");
                return 0;
            }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // Install and uninstall target the current user's folders and HKCU, so an elevated run
            // is refused with exit code 1 and a request to start the file normally.
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) { MessageBox.Show("Установка и удаление выполняются для текущего пользователя без прав администратора. Запустите файл обычным способом.", "Финансовый компас"); return 1; }
            // Answering No still returns 0. A failure inside Uninstall returns 1 and tells the
            // user that financial data was not removed.
            if (args.Length == 1 && args[0] == "--uninstall") { if (MessageBox.Show("Удалить программу? Зашифрованное хранилище, профиль и ваши копии останутся на устройстве.\n\nСначала закройте приложение и сохраните резервную копию. Профиль автоматически не удаляется.", "Финансовый компас", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { try { Uninstall(); } catch (Exception ex) { MessageBox.Show("Не удалось завершить удаление: " + ex.Message + "\nФинансовые данные не удалены.", "Финансовый компас"); return 1; } } return 0; }
            // Any other argument combination exits with 2 without showing a window.
            if (args.Length != 0) return 2;
            Application.Run(new SetupWindow());
            return 0;
        }
        /// <summary>
        /// Returns a map from file name to bytes. It succeeds only when every manifest line and
        /// every ZIP entry has a known, unique name and the declared hash, and both sides hold
        /// exactly BundleFiles.Length files. Any violation throws before the caller touches the
        /// disk.
        /// </summary>
        static Dictionary<string, byte[]> LoadPayload()
        {
            var a = Assembly.GetExecutingAssembly();
            var expected = new Dictionary<string, string>(StringComparer.Ordinal);
            using (Stream s = a.GetManifestResourceStream("payload.sha256"))
            {
                if (s == null) throw new Exception("Checksum manifest missing.");
                // Each line must be a 64-character hex digest, two spaces, then the file name. For
                // example, a digest followed by "  CyleRen.exe" gives h = the digest and n =
                // "CyleRen.exe". Lines shorter than 67 characters cannot hold a name. The digest
                // is stored lowercased for the later ordinal comparison.
                using (var r = new StreamReader(s, System.Text.Encoding.UTF8)) { string line; while ((line = r.ReadLine()) != null) { if (line.Length < 67 || line.Substring(64, 2) != "  ") throw new Exception("Malformed checksum manifest."); string h = line.Substring(0, 64); string n = line.Substring(66); if (!Product.KnownBundleName(n) || h.Any(c => !Uri.IsHexDigit(c)) || expected.ContainsKey(n)) throw new Exception("Unexpected checksum entry."); expected.Add(n, h.ToLowerInvariant()); } }
            }
            // Duplicates were rejected above, so a manifest that omits any bundle file fails here.
            if (expected.Count != Product.BundleFiles.Length) throw new Exception("Incomplete checksum manifest.");
            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal); long total = 0;
            using (Stream raw = a.GetManifestResourceStream("payload.zip"))
            {
                if (raw == null) throw new Exception("Installation payload missing.");
                using (var zip = new ZipArchive(raw, ZipArchiveMode.Read))
                    foreach (var e in zip.Entries)
                    {
                        // The running total is only increased when the earlier checks pass,
                        // because || short-circuits. 8388608 is 8 × 1024 × 1024, so each entry is
                        // capped at 8 MiB and the sum at MaxDownloadBytes.
                        if (!Product.KnownBundleName(e.FullName) || files.ContainsKey(e.FullName) || e.Length < 0 || e.Length > 8388608L || (total += e.Length) > Product.MaxDownloadBytes) throw new Exception("Unsafe installation payload.");
                        // The 8 MiB cap above keeps this int cast lossless.
                        byte[] bytes = new byte[(int)e.Length];
                        using (var input = e.Open())
                        {
                            int read = 0, n;
                            while (read < bytes.Length && (n = input.Read(bytes, read, bytes.Length - read)) > 0) read += n;
                            // Rejects an entry that decompresses to fewer bytes than its declared
                            // Length, or that still has bytes after it.
                            if (read != bytes.Length || input.ReadByte() != -1) throw new Exception("Payload length mismatch.");
                        }
                        // The hash is taken over the in-memory copy, so the verified bytes are
                        // exactly the ones Install later writes.
                        using (var ms = new MemoryStream(bytes)) if (Product.Hash(ms) != expected[e.FullName]) throw new Exception("Payload checksum mismatch.");
                        files.Add(e.FullName, bytes);
                    }
            }
            // Catches a ZIP that lacks one of the listed files, even though every entry it did
            // contain was valid.
            if (files.Count != Product.BundleFiles.Length) throw new Exception("Incomplete payload.");
            return files;
        }
        /// <summary>
        /// Throws unless InstallRoot resolves to the per-user Programs\CyleRen folder and no
        /// existing directory on that path is a reparse point (junction or symbolic link). This
        /// keeps later writes and deletes from being redirected elsewhere.
        /// </summary>
        static void AssertInstallRoot()
        {
            var local = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            var expected = Path.GetFullPath(Path.Combine(local, "Programs", "CyleRen"));
            // The root must resolve to LocalApplicationData\Programs\CyleRen, must not be the base
            // folder itself, and must be at least ten characters deeper than it.
            if (!string.Equals(expected, Path.GetFullPath(Product.InstallRoot), StringComparison.OrdinalIgnoreCase) || expected == local || expected.Length < local.Length + 10) throw new Exception("Invalid installation path.");
            // Only directories that already exist are checked. Missing ones are created later by
            // Install, so they cannot be links yet.
            foreach (var d in new[] { Path.Combine(local, "Programs"), expected, Path.Combine(expected, "versions") })
                if (Directory.Exists(d) && (File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) throw new Exception("Installation directory must not be a link.");
        }
        /// <summary>
        /// desktop comes from the window's checkbox and controls only the second shortcut. The
        /// version folder, Uninstall.exe, the Start-menu shortcut and the registry key are always
        /// written.
        /// </summary>
        internal static void Install(bool desktop)
        {
            AssertInstallRoot();
            var payload = LoadPayload();
            string versions = Path.Combine(Product.InstallRoot, "versions"), target = Path.Combine(versions, Product.Version);
            Directory.CreateDirectory(versions);
            // An existing version folder is never overwritten. Reinstalling the same version
            // succeeds only when every payload file there already matches by hash, and then only
            // the uninstaller, shortcuts and registry are refreshed.
            if (Directory.Exists(target))
            {
                if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new Exception("Version directory is a link.");
                foreach (var item in payload)
                {
                    string p = Path.Combine(target, item.Key);
                    using (var ms = new MemoryStream(item.Value)) if (!File.Exists(p) || Product.HashFile(p) != Product.Hash(ms)) throw new Exception("Эта версия уже установлена, но её файлы отличаются. Автоматическая перезапись запрещена.");
                }
            }
            else
            {
                // Files go into a uniquely named staging folder first, and a single Directory.Move
                // renames it, so target appears with its complete contents. CreateNew throws
                // instead of overwriting a file.
                string stage = Path.Combine(versions, ".staging-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
                foreach (var item in payload) using (var fs = new FileStream(Path.Combine(stage, item.Key), FileMode.CreateNew, FileAccess.Write, FileShare.None)) fs.Write(item.Value, 0, item.Value.Length);
                Directory.Move(stage, target);
            }
            string uninstall = Path.Combine(Product.InstallRoot, "Uninstall.exe");
            string current = Assembly.GetExecutingAssembly().Location;
            // Copies the running setup as Uninstall.exe, unless it is already running from that
            // path, where copying onto itself would fail.
            if (!string.Equals(Path.GetFullPath(current), Path.GetFullPath(uninstall), StringComparison.OrdinalIgnoreCase)) File.Copy(current, uninstall, true);
            string exe = Path.Combine(target, "CyleRen.exe");
            CreateShortcut(Shortcut, exe); if (desktop) CreateShortcut(DesktopShortcut, exe);
            // UninstallString passes --uninstall, which Main routes to Uninstall. NoModify and
            // NoRepair are DWORD 1.
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) { key.SetValue("DisplayName", "Финансовый компас"); key.SetValue("DisplayVersion", Product.Version); key.SetValue("Publisher", "Example Publisher"); key.SetValue("InstallLocation", Product.InstallRoot); key.SetValue("DisplayIcon", exe); key.SetValue("UninstallString", "\"" + uninstall + "\" --uninstall"); key.SetValue("URLInfoAbout", "https://publisher.example"); key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord); }
        }
        /// <summary>
        /// Only works when started as InstallRoot\Uninstall.exe. It deletes just those files of the
        /// current version whose hash still matches the payload, so changed files, links, other
        /// versions and the user profile stay.
        /// </summary>
        static void Uninstall()
        {
            AssertInstallRoot();
            var current = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            if (!string.Equals(current, Path.Combine(Product.InstallRoot, "Uninstall.exe"), StringComparison.OrdinalIgnoreCase)) throw new Exception("Запустите удаление из списка установленных приложений.");
            var payload = LoadPayload(); string target = Path.Combine(Product.InstallRoot, "versions", Product.Version);
            if (Directory.Exists(target))
            {
                if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new Exception("Version directory is a link.");
                foreach (var item in payload)
                {
                    // Missing files and links are skipped rather than treated as errors, so a
                    // partly removed install can still be cleaned up.
                    string p = Path.Combine(target, item.Key); if (!File.Exists(p) || (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) continue;
                    using (var ms = new MemoryStream(item.Value)) if (Product.HashFile(p) == Product.Hash(ms)) File.Delete(p);
                }
                // The folder is removed only when empty, so any kept or extra file leaves it in
                // place.
                if (!Directory.EnumerateFileSystemEntries(target).Any()) Directory.Delete(target);
            }
            RemoveShortcut(Shortcut); RemoveShortcut(DesktopShortcut);
            // A key written by an install at a different location is left untouched.
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) { if (key != null && string.Equals(key.GetValue("InstallLocation") as string, Product.InstallRoot, StringComparison.OrdinalIgnoreCase)) Registry.CurrentUser.DeleteSubKey(UninstallKey); }
            MessageBox.Show("Программа удалена. Профиль и финансовые данные сохранены:\n" + Product.Profile + "\n\nИзменённые файлы, старые версии и Uninstall.exe могут остаться в каталоге установки; они не удаляются автоматически.", "Финансовый компас");
        }
        static void CreateShortcut(string path, string exe)
        {
            // Creates the .lnk through the WScript.Shell COM object by late binding. It sets the
            // target, a working directory equal to the exe's folder and a description, then calls
            // Save. The finally block releases both COM objects even if any step throws.
            Type t = Type.GetTypeFromProgID("WScript.Shell"); object shell = Activator.CreateInstance(t); object link = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path }); Type lt = link.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe }); lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(exe) }); lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Финансовый компас" }); lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally { if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }
        /// <summary>
        /// CreateShortcut on an existing path loads that shortcut, which lets the code read its
        /// TargetPath before deciding whether to delete the file.
        /// </summary>
        static void RemoveShortcut(string path)
        {
            // Returns before starting COM when there is no shortcut to inspect.
            if (!File.Exists(path)) return;
            Type t = Type.GetTypeFromProgID("WScript.Shell"); object shell = Activator.CreateInstance(t); object link = null;
            try
            {
                link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                string target = (string)link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null);
                // The trailing separator stops a sibling such as "versions2" from passing the
                // prefix test. Only shortcuts whose target is CyleRen.exe under versions are
                // deleted.
                string root = Path.GetFullPath(Path.Combine(Product.InstallRoot, "versions")) + Path.DirectorySeparatorChar;
                if (Path.GetFullPath(target).StartsWith(root, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(target) == "CyleRen.exe") File.Delete(path);
            }
            finally { if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }
    }
    /// <summary>
    /// Fixed-size setup dialog. Its install button passes the desktop checkbox to Setup.Install and
    /// reports success or the exception message.
    /// </summary>
    internal sealed class SetupWindow : Form
    {
        internal SetupWindow()
        {
            // MinimumSize and MaximumSize equal Size, so the window cannot be resized.
            Text = "Установка · Финансовый компас"; Size = new Size(640, 490); MinimumSize = Size; MaximumSize = Size; StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10F); BackColor = Color.FromArgb(231, 245, 237);
            var text = new Label { Dock = DockStyle.Top, Height = 285, Padding = new Padding(24), Text = "Финансовый компас для Windows 1.1.1 (x64)\n\nТолько для текущего пользователя; права администратора не нужны. Требуется Windows 10/11, .NET Framework 4.6.2+ и Microsoft Edge WebView2.\n\nУстановщик без цифровой подписи издателя. Не отключайте защиту Windows. Финансовый профиль сохраняется при обновлении и удалении.\n\nКаталог установки:\n" + Product.InstallRoot };
            var desktop = new CheckBox { Text = "Создать ярлык на рабочем столе", Dock = DockStyle.Top, Height = 35, Checked = true, Padding = new Padding(24, 0, 0, 0) };
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(20), FlowDirection = FlowDirection.RightToLeft };
            var install = new Button { Text = "Установить", AutoSize = true }; var close = new Button { Text = "Закрыть", AutoSize = true }; var edge = new Button { Text = "WebView2 Microsoft", AutoSize = true };
            close.Click += delegate { Close(); };
            // UseShellExecute hands the runtime URL to the shell, which opens it with the default
            // handler.
            edge.Click += delegate { Process.Start(new ProcessStartInfo(Product.RuntimeUrl) { UseShellExecute = true }); };
            // The button is disabled during Install so a second click cannot start a parallel run.
            // It is re-enabled on failure so the user can retry.
            install.Click += delegate { install.Enabled = false; try { Setup.Install(desktop.Checked); MessageBox.Show("Установка завершена. Запустите программу через ярлык. Она не запускается автоматически. При обновлении открытое окно остаётся без изменений; новая версия откроется после обычного перезапуска.", "Финансовый компас"); Close(); } catch (Exception ex) { install.Enabled = true; MessageBox.Show("Установка остановлена: " + ex.Message + "\nФинансовые данные не изменены.", "Финансовый компас", MessageBoxButtons.OK, MessageBoxIcon.Error); } };
            // Docked controls are laid out starting from the last one added, so text ends up above
            // the desktop checkbox even though it is added after it.
            bottom.Controls.Add(install); bottom.Controls.Add(close); bottom.Controls.Add(edge); Controls.Add(desktop); Controls.Add(text); Controls.Add(bottom);
        }
    }
}
