extern alias app;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Product = app::CyleRen.Product;

namespace CyleRen.Tests
{
    /// <summary>The window's jobs, through MainWindow as Program creates it, on the WebView2 stand-in.</summary>
    public class WindowTests
    {
        const string Legacy = Product.LegacyOrigin, Canonical = Product.CanonicalOrigin;

        static object Preference(string key, string name)
        {
            // Gives null when the key is missing, as it is on a fresh Profile before the app
            // stores anything.
            using (RegistryKey opened = Registry.CurrentUser.OpenSubKey(key)) return opened == null ? null : opened.GetValue(name);
        }

        static string SavedOrigin { get { return (string)Preference(@"Software\CyleRen\Preferences", "ApplicationOrigin"); } }

        static string Envelope()
        {
            // Builds JSON in the encrypted-backup shape, with a new vaultId and with salt, iv and
            // ciphertext given as base64 of 16, 12 and 48 bytes.
            // AnEncryptedBackupIsSavedAndChecked expects the app's check to accept it.
            return new JavaScriptSerializer().Serialize(new
            {
                format = "financial-compass-encrypted", version = 1, vaultId = Guid.NewGuid().ToString("D"), cipher = "AES-256-GCM", kdf = "PBKDF2-SHA256", iterations = 600000,
                salt = Convert.ToBase64String(new byte[16]), iv = Convert.ToBase64String(new byte[12]), ciphertext = Convert.ToBase64String(new byte[48])
            });
        }

        /// <summary>The page hands over a backup named as the app names it; the person saves it at this path.</summary>
        static void SaveBackup(AppWindow window, Profile profile, string origin, string content, string saved)
        {
            // The name follows the app's backup naming. The same content under the name
            // finance.json is refused in AnEncryptedBackupIsSavedAndChecked.
            string file = Path.Combine(profile.Root, "financial-compass-encrypted-2026-12-14.json");
            File.WriteAllText(file, content);
            // The blob URL carries the origin of the page said to hand the file over, and a new
            // Guid keeps every URL distinct.
            window.Download("blob:" + origin + "/" + Guid.NewGuid(), file);
            window.SaveAs(saved);
        }

        [Fact]
        public void StartOpensTheOriginThatOriginPreferenceChooses()
        {
            using (new Profile())
            {
                // On an empty profile, the first window shows the canonical origin and saves
                // nothing. The second window, in the same profile, shows the legacy origin and
                // saves it. So the result depends on what the first run left behind.
                using (var window = new AppWindow())
                {
                    Assert.Equal(Canonical + "/app", window.Source);
                    Assert.Contains("money-planner.example", window.Status);
                }
                Assert.Null(SavedOrigin);
                using (var window = new AppWindow())
                {
                    Assert.Equal(Legacy + "/app", window.Source);
                    Assert.Contains("planner.old-host.example", window.Status);
                }
                Assert.Equal(Legacy, SavedOrigin);
                // An explicit Save overrides what the second start stored.
                app::CyleRen.OriginPreference.Save(Canonical);
                using (var window = new AppWindow()) Assert.Equal(Canonical + "/app", window.Source);
            }
        }

        [Fact]
        public void ThePageStaysContained()
        {
            using (new Profile())
            using (var window = new AppWindow())
            {
                // Follow without byScript is the person's own navigation. An allowed path loads,
                // an outside host is blocked, and Source keeps the last allowed address.
                window.Follow(Canonical + "/login");
                Support.Until(() => window.Source == Canonical + "/login", "an allowed path to load");
                window.Follow("https://evil.example/app");
                Support.Until(() => window.Status == "Переход за пределы приложения заблокирован", "the navigation to be blocked");
                Assert.Equal(Canonical + "/login", window.Source);

                // The new-window button raises NewWindowRequested: an in-app address loads in this
                // same window, while an outside one is refused.
                window.Type(Canonical + "/app");
                window.Press("Открыть в новом окне");
                Support.Until(() => window.Source == Canonical + "/app", "the new window's address to load in place");
                window.Type("https://evil.example/app");
                window.Press("Открыть в новом окне");
                Support.Until(() => window.Status == "Внешнее окно заблокировано", "the new window to be blocked");

                // The frame button goes through FrameNavigationStarting and the permission button
                // through PermissionRequested, and the page panel reports each outcome in its
                // result field.
                window.Type("https://evil.example/frame");
                window.Press("Загрузить во фрейме");
                Support.Until(() => window.Page("result") == "Фрейм отменён", "the frame to be cancelled");
                window.Press("Запросить разрешение");
                Support.Until(() => window.Page("result") == "Разрешение: Deny", "the permission to be denied");

                // A failed load shows the error panel, and the retry button brings the app back; a
                // status ending in the version 1.1.1 shows that it is back.
                window.Press("Сервер недоступен");
                Support.Until(() => window.ErrorShown, "the error panel after a failed load");
                window.Press("Повторить подключение");
                Support.Until(() => !window.ErrorShown && window.Status.EndsWith("Windows 1.1.1"), "the app to load again");
                window.Press("Ошибка сертификата");
                Support.Until(() => window.ErrorShown, "the error panel");
                Assert.Equal("Соединение не установлено · данные сохранены", window.Status);
                window.Press("Повторить подключение");
                Support.Until(() => !window.ErrorShown && window.Status.EndsWith("Windows 1.1.1"), "the app to load again");
                // Both retries return to /app, the address that was loaded before the failures.
                Assert.Equal(Canonical + "/app", window.Source);
            }
        }

        [Fact]
        public void ClosingWaitsForThePagesUnsavedChanges()
        {
            using (new Profile())
            using (var window = new AppWindow())
            {
                window.On(() => window.Control<CheckBox>("Несохранённые изменения").Checked = true);
                window.Close();
                Assert.Equal("Финансовый компас", window.Answer("OK"));
                // A close that must not happen cannot be waited for, so it is given half a second.
                System.Threading.Thread.Sleep(500);
                Assert.False(window.Closed);
                window.On(() => window.Control<CheckBox>("Несохранённые изменения").Checked = false);
                window.Close();
                Support.Until(() => window.Closed, "the window to close");
            }
        }

        [Fact]
        public void TheSettingsDialogOpensOnlyOnTheUsersRequest()
        {
            using (new Profile())
            using (var window = new AppWindow())
            {
                // A navigation by script to native=updates leaves Source on /app and opens no
                // dialog. Only the person's own navigation opens the settings dialog, and Source
                // stays on /app in both cases.
                window.Follow(Canonical + "/app?native=updates", byScript: true);
                Assert.Equal(Canonical + "/app", window.Source);
                Assert.Empty(window.Dialogs);
                window.Follow(Canonical + "/app?native=updates");
                Support.Until(() => window.Dialogs.Contains("Обновления · Финансовый компас"), "the settings dialog");
                Assert.Equal(Canonical + "/app", window.Source);

                window.On(() => window.Control<CheckBox>("Автоматически проверять и скачивать обновления").Checked = false);
                // Mono's registry can answer null while another thread of the process (the app's
                // update check) has the same key open, so the stored value is waited for.
                Support.Until(() => Equals(Preference(@"Software\CyleRen", "AutoProgramUpdates"), 0), "automatic updates to be stored as off");
                window.On(() => window.Control<CheckBox>("Автоматически проверять и скачивать обновления").Checked = true);
                Support.Until(() => Equals(Preference(@"Software\CyleRen", "AutoProgramUpdates"), 1), "automatic updates to be stored as on");
                // The about button shows a message box titled with the app's name, which must be
                // answered OK before the dialog can be closed.
                window.Press("О программе");
                Assert.Equal("Финансовый компас", window.Answer("OK"));
                window.Press("Закрыть");
                Support.Until(() => window.Dialogs.Length == 0, "the settings dialog to close");
            }
        }

        [Fact]
        public void TheBundledTemplateIsSavedWhereThePersonChooses()
        {
            using (var profile = new Profile())
            using (var window = new AppWindow())
            {
                string saved = Path.Combine(profile.Root, "шаблон.json");
                // The person's navigation to native=catalog-template leads to a save, and the
                // saved file must equal 003_CyleRen/catalog-template.json byte for byte.
                window.Follow(Canonical + "/app?native=catalog-template");
                window.SaveAs(saved);
                Support.Until(() => window.Status.StartsWith("Шаблон статей сохранён"), "the template to be saved");
                Assert.Equal(File.ReadAllBytes(Path.Combine(Support.Repo, "003_CyleRen", "catalog-template.json")), File.ReadAllBytes(saved));
            }
        }

        [Fact]
        public void AReserveCardLinkGoesToTheSystemBrowserOnlyFromTheUser()
        {
            using (new Profile())
            using (var window = new AppWindow())
            {
                // A card link uses the canonical host's /card/ path with a 32-hex-digit id. A
                // script-initiated one leaves the status unchanged, while the person's own one
                // makes the app try the system browser, which gives this failure status here.
                string card = "https://money-planner.example/card/0123456789abcdef0123456789abcdef?v=1", status = window.Status;
                window.Follow(card, byScript: true);
                Assert.Equal(status, window.Status);
                window.Follow(card);
                Support.Until(() => window.Status == "Не удалось открыть браузер для проверки карты", "the browser to be asked");
                Assert.Equal(Canonical + "/app", window.Source);
            }
        }

        [Fact]
        public void AnEncryptedBackupIsSavedAndChecked()
        {
            using (var profile = new Profile())
            using (var window = new AppWindow())
            {
                string saved = Path.Combine(profile.Root, "копия.json"), content = Envelope();
                SaveBackup(window, profile, Canonical, content, saved);
                Support.Until(() => window.Status == "Зашифрованная копия сохранена", "the backup to be checked");
                Assert.Equal(content, File.ReadAllText(saved));
                // With content that lacks the envelope's fields, the app's check of the saved copy
                // fails.
                SaveBackup(window, profile, Canonical, "{\"plain\":[]}", Path.Combine(profile.Root, "другая.json"));
                Support.Until(() => window.Status == "Не удалось проверить сохранённую копию", "the plain file to fail its check");

                string other = Path.Combine(profile.Root, "finance.json");
                File.WriteAllText(other, content);
                window.Download("blob:" + Canonical + "/" + Guid.NewGuid(), other);
                Support.Until(() => window.Status.StartsWith("Скачивание заблокировано"), "the download to be refused");
                Assert.Empty(window.Dialogs);
                Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "finance.json")));
            }
        }

        [Fact]
        public void AnAchievementPictureIsSavedOnlyAsAValidPng()
        {
            // PngFixture is a private static method of Product, invoked by reflection with 1u to
            // get picture bytes the app accepts.
            byte[] png = (byte[])typeof(Product).GetMethod("PngFixture", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { 1u });
            using (var profile = new Profile())
            using (var window = new AppWindow())
            {
                string picture = Path.Combine(profile.Root, "finkompas-reserve-20261214.png"), saved = Path.Combine(profile.Root, "картинка.png"), refused = Path.Combine(profile.Root, "битая.png");
                File.WriteAllBytes(picture, png);
                window.Download("blob:" + Canonical + "/" + Guid.NewGuid(), picture);
                window.SaveAs(saved);
                Support.Until(() => window.Status.StartsWith("PNG-картинка сохранена"), "the picture to be saved");
                Assert.Equal(png, File.ReadAllBytes(saved));

                // Flipping one bit at byte 45 must make the app's PNG check fail, so nothing is
                // written at the chosen path.
                png[45] ^= 1;
                File.WriteAllBytes(picture, png);
                window.Download("blob:" + Canonical + "/" + Guid.NewGuid(), picture);
                window.SaveAs(refused);
                Support.Until(() => window.Status.StartsWith("Картинка не сохранена"), "the broken picture to be refused");
                Assert.False(File.Exists(refused));
            }
        }

        [Fact]
        public void TheAppAddressSwitchesAtTheNextStartAfterACheckedBackup()
        {
            using (var profile = new Profile())
            {
                // With Product.Profile already present, the first window opens the legacy origin,
                // unlike the first window on an empty profile in
                // StartOpensTheOriginThatOriginPreferenceChooses.
                Directory.CreateDirectory(Product.Profile);
                using (var window = new AppWindow())
                {
                    Assert.Equal(Legacy + "/app", window.Source);
                    // Before a checked backup, choosing the origin only shows a message answered
                    // with OK. After the backup is checked, the same choice asks a question, and
                    // the answer Yes closes the window.
                    window.ChooseOrigin();
                    window.Answer("OK");
                    SaveBackup(window, profile, Legacy, Envelope(), Path.Combine(profile.Root, "копия.json"));
                    Support.Until(() => window.Status == "Зашифрованная копия сохранена", "the backup to be checked");
                    window.ChooseOrigin();
                    window.Answer("Yes");
                    Support.Until(() => window.Closed, "the window to close");
                }
                // The next start opens the saved origin, and choosing again from there saves the
                // legacy origin back.
                Assert.Equal(Canonical, SavedOrigin);
                using (var window = new AppWindow())
                {
                    Assert.Equal(Canonical + "/app", window.Source);
                    window.ChooseOrigin();
                    window.Answer("Yes");
                    Support.Until(() => window.Closed, "the window to close");
                }
                Assert.Equal(Legacy, SavedOrigin);
            }
        }

        /// <summary>Needs the update-server stand-in serving, as the README's test command starts it.</summary>
        [Fact]
        public void ANewerSignedReleaseIsFoundDownloadedVerifiedAndStarted()
        {
            // The 1.1.1 installer from the build output is published twice: first as 1.1.2, so the
            // app finds a newer release, and later as 1.1.1, so it finds none.
            string installer = Path.Combine(Support.Bin, "financial-compass-windows-1.1.1-setup.exe");
            // This file is deleted in finally, so the served site holds no release after the test.
            string manifest = Path.Combine(Support.Repo, "stubs", "update-server", "site", "releases", "stable.json");
            try
            {
                using (new Profile())
                {
                    Support.Publish("1.1.2", installer);
                    using (var window = new AppWindow())
                    {
                        window.Follow(Canonical + "/app?native=updates");
                        // The limit of 90 s covers the check, the download and the signature
                        // verification.
                        Support.Until(() => window.Shows("Версия 1.1.2 готова · подпись проверена"), "the update to be ready", 90);
                        window.Press("Установить обновление");
                        window.Answer("Yes");
                        int started = 0;
                        // The started installer is found by its name in the /proc command lines
                        // and killed so it does not keep running.
                        Support.Until(() => (started = Started("financial-compass-windows-1.1.2-setup.exe")) != 0, "the installer to start");
                        Process.GetProcessById(started).Kill();
                        window.Press("Закрыть");
                    }
                }
                using (new Profile())
                {
                    // With Updater.Enabled off before the window starts, the dialog opens without
                    // a check, and only the check button starts one.
                    app::CyleRen.Updater.Enabled = false;
                    // With the manifest gone, the first check fails. Publishing 1.1.1, the running
                    // version, then makes the next check report the app current.
                    File.Delete(manifest);
                    using (var window = new AppWindow())
                    {
                        window.Follow(Canonical + "/app?native=updates");
                        Support.Until(() => window.Shows("Проверить обновление"), "the settings dialog, with no check at start");
                        window.Press("Проверить сейчас");
                        Support.Until(() => window.Shows("Проверка недоступна. Повторите позже."), "the failed check");
                        Support.Publish("1.1.1", installer);
                        window.Press("Проверить сейчас");
                        Support.Until(() => window.Shows("Версия 1.1.1 актуальна"), "the check to find nothing newer");
                        window.Press("Закрыть");
                    }
                }
            }
            finally { File.Delete(manifest); }
        }

        static int Started(string program)
        {
            // Walks the all-digit /proc entries, which are process ids, and returns the first one
            // whose command line contains the name, or 0 if none does. An IOException from a
            // process that ends during the scan is skipped.
            foreach (string process in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                try { if (File.ReadAllText(Path.Combine(process, "cmdline")).Contains(program)) return int.Parse(Path.GetFileName(process)); }
                catch (IOException) { }
            }
            return 0;
        }
    }
}
