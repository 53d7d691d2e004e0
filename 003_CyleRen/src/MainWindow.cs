/*
 * Hosts a web application in a WebView2 control and confines it to one origin, turning a few
 * special links into native actions: opening a card check in the browser, saving a catalogue
 * template, opening update settings and saving downloads. Start builds the browser environment on
 * the profile folder. Configure wires handlers that cancel or redirect navigations, new windows,
 * permission requests and downloads, and Navigate then loads the app. Backup downloads record a
 * path, size and digest that ChooseOrigin re-checks before it leaves the legacy origin. Update
 * checks share checkingUpdate, availableUpdate and a replaceable cancellation source. Closing runs
 * as two passes: the first is cancelled while the page is asked about unsaved changes, and the
 * second goes through with verifiedClosing set.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CyleRen
{
    internal sealed class MainWindow : Form
    {
        private readonly WebView2 view = new WebView2();
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
        /// <summary>
        /// Base origin for the start URL and for every navigation, frame and download check; fixed
        /// for the window's lifetime.
        /// </summary>
        private readonly string origin;
        /// <summary>
        /// Origin chosen in ChooseOrigin, written to preferences only when a close attempt passes
        /// the page check; the finally block of every close attempt clears it, so a refused close
        /// drops the choice.
        /// </summary>
        private string pendingOrigin;
        /// <summary>
        /// Path of the last backup download that completed and passed OriginBackup.CheckFile; set
        /// to null when a new backup download starts.
        /// </summary>
        private string verifiedBackup;
        /// <summary>
        /// Byte count and digest taken at download time; ChooseOrigin re-runs CheckFile with this
        /// count and compares digests to detect a changed or replaced file.
        /// </summary>
        private long verifiedBackupBytes;
        private string verifiedBackupDigest;
        /// <summary>
        /// Both settings controls are non-null only while the settings dialog is open.
        /// </summary>
        private Button settingsUpdateButton;
        private Label settingsUpdateStatus;
        /// <summary>
        /// Last update status text, kept while the dialog is closed so it can be shown when the
        /// dialog opens again.
        /// </summary>
        private string updateText = "Проверить обновление";
        /// <summary>
        /// 6 × 60 × 60 × 1000 = 21,600,000 ms, so a background check every six hours.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
        /// <summary>
        /// Cancelled on window close or when automatic checks are switched off; a cancelled source
        /// cannot be reset, so callers replace it before the next check.
        /// </summary>
        private CancellationTokenSource updateCancellation = new CancellationTokenSource();
        /// <summary>
        /// Set together with downloadedUpdate only after a successful download; while set,
        /// CheckUpdates returns at once and the settings button offers installation.
        /// </summary>
        private VerifiedUpdate availableUpdate;
        private string downloadedUpdate;
        /// <summary>
        /// Prevents overlapping checks and disables the settings button while a check runs.
        /// </summary>
        private bool checkingUpdate;
        /// <summary>
        /// True while the asynchronous close check is running; further close requests are cancelled
        /// and dropped.
        /// </summary>
        private bool closingCheck;
        /// <summary>
        /// Set after the page agrees to close, so the re-issued Close passes straight through the
        /// FormClosing handler.
        /// </summary>
        private bool verifiedClosing;
        /// <summary>
        /// Reflects the last navigation that was not cancelled; gates the beforeunload check on
        /// close and the opening of card checks.
        /// </summary>
        private bool documentReady;
        /// <summary>
        /// Set when a template save is queued and cleared when the save finishes, so repeated
        /// requests do not stack dialogs.
        /// </summary>
        private bool templatePickerOpen;
        private readonly Panel errorPanel = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.FromArgb(231, 245, 237) };
        private readonly Label error = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(27, 75, 58), Font = new Font("Segoe UI", 12), Padding = new Padding(30) };

        private string StartUrl { get { return origin + "/app"; } }

        internal MainWindow(string origin)
        {
            this.origin = origin;
            // The Uri constructor throws on a malformed origin, so the window cannot be built from
            // one.
            status.Text = "Подключение к " + new Uri(origin).Host + "…";
            Text = "Финансовый компас · Windows 1.1.1";
            MinimumSize = new Size(840, 650);
            Size = new Size(1280, 860);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(231, 245, 237);

            var retry = new Button { Text = "Повторить подключение", Dock = DockStyle.Bottom, Height = 38, BackColor = Color.FromArgb(212, 236, 223), FlatStyle = FlatStyle.Flat };
            // When the browser core already exists, only the start page is reloaded; otherwise
            // Start repeats the whole initialisation.
            retry.Click += async delegate { if (view.CoreWebView2 != null) Navigate(StartUrl); else await Start(); };
            errorPanel.Controls.Add(error); errorPanel.Controls.Add(retry);

            var strip = new StatusStrip { BackColor = Color.FromArgb(227, 241, 232), ForeColor = Color.FromArgb(43, 83, 64), SizingGrip = false };
            var originLink = new ToolStripStatusLabel("Адрес приложения") { IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline };
            originLink.Click += delegate { ChooseOrigin(); };
            strip.Items.Add(originLink); strip.Items.Add(status);
            view.Dock = DockStyle.Fill;
            // Docking runs from the last added control backwards, so the strip claims the bottom
            // edge first and the two fill controls share the space above it.
            Controls.Add(view); Controls.Add(errorPanel); Controls.Add(strip);
            Shown += async delegate { await Start(); };
            updateTimer.Tick += delegate { CheckUpdates(); };
            // The handler is async, but WinForms reads e.Cancel when the handler first returns at
            // its first await; the close is therefore cancelled synchronously and completed later
            // by a second Close call.
            FormClosing += async delegate(object sender, FormClosingEventArgs e)
            {
                // Lets the close through when it has already been verified, or when the browser
                // never started and no origin change is waiting to be saved.
                if (verifiedClosing || view.CoreWebView2 == null && pendingOrigin == null) return;
                e.Cancel = true;
                if (closingCheck) return;
                closingCheck = true;
                try
                {
                    // The page is asked only when a document loaded successfully from an allowed
                    // address; otherwise the close goes straight to the save step.
                    bool needsCheck = documentReady && view.Source != null && Product.NavigationAllowed(view.Source.AbsoluteUri, origin);
                    if (needsCheck)
                    {
                        // Dispatches a cancelable beforeunload event and returns whether any
                        // listener called preventDefault. The result arrives as JSON text, so only
                        // the exact string "false" lets the close continue; "true", "null" or
                        // anything else keeps the window open.
                        string result = await view.CoreWebView2.ExecuteScriptAsync("(()=>{const e=new Event('beforeunload',{cancelable:true});window.dispatchEvent(e);return e.defaultPrevented;})()");
                        if (result != "false")
                        {
                            MessageBox.Show("Есть несохранённые изменения или проверка сохранения не завершилась. Дождитесь сохранения; при ошибке скачайте зашифрованную копию. Окно пока не закрыто.", "Финансовый компас");
                            return;
                        }
                    }
                    // The new origin is stored only after the page has accepted the close; a
                    // failed save lands in the catch block and keeps the window open.
                    if (pendingOrigin != null) OriginPreference.Save(pendingOrigin);
                    verifiedClosing = true;
                    // Close is queued instead of called directly, so it runs after this handler
                    // has finished and clears its flags; verifiedClosing then makes the handler
                    // return immediately.
                    BeginInvoke((Action)Close);
                }
                catch (Exception)
                {
                    MessageBox.Show("Не удалось сохранить настройки или проверить записи. Текущее окно осталось открытым.", "Финансовый компас");
                }
                finally
                {
                    // Runs on every path, so a refused close also forgets pendingOrigin and the
                    // user has to choose the address again.
                    closingCheck = false;
                    pendingOrigin = null;
                }
            };
            // Stops any in-flight update check and the periodic timer once the window has actually
            // closed.
            FormClosed += delegate { updateCancellation.Cancel(); updateTimer.Stop(); updateTimer.Dispose(); };
        }

        /// <summary>
        /// Toggles between the legacy and the canonical origin; the change only takes effect on the
        /// next launch, through the close sequence.
        /// </summary>
        private void ChooseOrigin()
        {
            // Ignored while a close check is in progress, so pendingOrigin is not replaced under
            // it.
            if (closingCheck) return;
            bool toNew = origin == Product.LegacyOrigin;
            // Leaving the legacy origin requires a recorded backup that still exists, still
            // matches the recorded byte count and still produces the same digest.
            if (toNew && (verifiedBackup == null || !OriginBackup.CheckFile(verifiedBackup, verifiedBackupBytes, out string backupDigest) || !string.Equals(verifiedBackupDigest, backupDigest, StringComparison.Ordinal)))
            {
                MessageBox.Show("Откройте данные на прежнем адресе, затем в настройках личного хранилища скачайте зашифрованную копию. После её сохранения снова нажмите «Адрес приложения».", "Финансовый компас", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string target = toNew ? Product.CanonicalOrigin : Product.LegacyOrigin;
            string consequence = toNew
                ? "Убедитесь, что зашифрованная копия актуальна и пароль к ней известен. После перезапуска войдите в тот же аккаунт и загрузите копию, если тариф разрешает восстановление на новом адресе. Если восстановить её не удастся, вернитесь на прежний адрес через эту же кнопку."
                : "Откроется прежнее локальное хранилище. Изменения, сохранённые только на новом адресе, останутся в его профиле. Для переноса этих изменений сначала скачайте зашифрованную копию.";
            if (MessageBox.Show("При следующем запуске откроется " + new Uri(target).Host + ".\n\n" + consequence + "\n\nЗакрыть приложение и применить выбор?", "Финансовый компас", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Close goes through FormClosing, which saves pendingOrigin only if the page allows
            // the close.
            pendingOrigin = target; Close();
        }

        /// <summary>
        /// Silently ignores the call before the browser is ready or for URLs outside the allowed
        /// origin; otherwise it hides the error panel before navigating.
        /// </summary>
        private void Navigate(string url)
        {
            if (view.CoreWebView2 == null || !Product.NavigationAllowed(url, origin)) return;
            errorPanel.Visible = false; view.Visible = true;
            view.CoreWebView2.Navigate(url);
        }

        /// <summary>
        /// Requires a loaded document and Product's approval of the URL, the user-initiated flag
        /// and the source page; the URL opens in the default browser through the shell, not in the
        /// WebView.
        /// </summary>
        private void OpenReserveCard(string url, bool userInitiated, string source)
        {
            if (!documentReady || !Product.ReserveCardRequestAllowed(url, userInitiated, source, origin)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); status.Text = "Проверка карты открыта в браузере"; }
            catch (Exception) { status.Text = "Не удалось открыть браузер для проверки карты"; }
        }

        /// <summary>
        /// Brings the error panel to the front over the hidden WebView; the retry button on the
        /// panel calls Navigate or Start.
        /// </summary>
        private void ShowError(string text)
        {
            view.Visible = false; error.Text = text; errorPanel.Visible = true; errorPanel.BringToFront();
            status.Text = "Соединение не установлено · данные сохранены";
        }

        /// <summary>
        /// Stores the text even when no dialog is open. The button label follows availableUpdate,
        /// and the button is disabled while a check runs; the IsDisposed checks cover controls of a
        /// dialog that has just closed.
        /// </summary>
        private void UpdateSettingsText(string text)
        {
            updateText = text;
            if (settingsUpdateStatus != null && !settingsUpdateStatus.IsDisposed) settingsUpdateStatus.Text = text;
            if (settingsUpdateButton != null && !settingsUpdateButton.IsDisposed)
            {
                settingsUpdateButton.Text = availableUpdate == null ? "Проверить сейчас" : "Установить обновление";
                settingsUpdateButton.Enabled = !checkingUpdate;
            }
        }

        /// <summary>
        /// async void so it can be called from timer and click handlers; every exception is caught
        /// inside. Returns immediately when a check is running, when automatic updates are off and
        /// the call is not manual, or when an update is already downloaded.
        /// </summary>
        private async void CheckUpdates(bool manual = false)
        {
            if (checkingUpdate || !Updater.Enabled && !manual || availableUpdate != null) return;
            if (updateCancellation.IsCancellationRequested) updateCancellation = new CancellationTokenSource();
            checkingUpdate = true;
            UpdateSettingsText("Проверка обновления…");
            // The token is captured so this run keeps observing its own source, even if a later
            // call replaces updateCancellation.
            var cancellation = updateCancellation.Token;
            try
            {
                var update = await Updater.Check(cancellation, manual);
                // After each await the run stops when cancelled or when the window has been
                // disposed, before it touches the form.
                if (cancellation.IsCancellationRequested || IsDisposed) return;
                if (update == null) { UpdateSettingsText("Версия 1.1.1 актуальна"); return; }
                UpdateSettingsText("Скачивание " + update.Version + "…");
                var path = await Updater.Download(update, cancellation, manual);
                if (cancellation.IsCancellationRequested || IsDisposed) return;
                // The download path is kept only after Updater.Download returns; InstallUpdate
                // verifies that file again before running it.
                availableUpdate = update; downloadedUpdate = path;
                UpdateSettingsText("Версия " + update.Version + " готова · подпись проверена");
            }
            catch (OperationCanceledException) { if (!IsDisposed) UpdateSettingsText("Автопроверка выключена"); }
            catch (Exception) { if (!IsDisposed) UpdateSettingsText("Проверка недоступна. Повторите позже."); }
            finally { checkingUpdate = false; if (!IsDisposed) UpdateSettingsText(updateText); }
        }

        /// <summary>
        /// The modal dialog publishes its status label and button through fields, so CheckUpdates
        /// can update them while it is open.
        /// </summary>
        private void ShowSettings()
        {
            using (var dialog = new Form { Text = "Обновления · Финансовый компас", Size = new Size(440, 285), MinimumSize = new Size(440, 285), MaximumSize = new Size(440, 285), StartPosition = FormStartPosition.CenterParent, BackColor = Color.FromArgb(231, 245, 237), Font = new Font("Segoe UI", 10), MaximizeBox = false, MinimizeBox = false })
            {
                var automatic = new CheckBox { Text = "Автоматически проверять и скачивать обновления", Checked = Updater.Enabled, Dock = DockStyle.Top, Height = 38, Padding = new Padding(16, 0, 0, 0) };
                var note = new Label { Text = "Только файлы программы, не ваши финансы.\nУстановка — после подтверждения, без закрытия текущего окна.", Dock = DockStyle.Top, Height = 55, Padding = new Padding(16, 6, 16, 0), ForeColor = Color.FromArgb(52, 96, 75) };
                settingsUpdateStatus = new Label { Text = updateText, Dock = DockStyle.Top, Height = 46, Padding = new Padding(16, 10, 16, 0) };
                // Right-to-left flow places the first added button, Close, at the far right.
                var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(14), FlowDirection = FlowDirection.RightToLeft };
                var close = new Button { Text = "Закрыть", AutoSize = true }; var about = new Button { Text = "О программе", AutoSize = true };
                settingsUpdateButton = new Button { Text = availableUpdate == null ? "Проверить сейчас" : "Установить обновление", AutoSize = true, Enabled = !checkingUpdate };
                // The same button installs a ready update or otherwise starts a manual check,
                // which runs even when automatic checks are off.
                settingsUpdateButton.Click += delegate { if (availableUpdate != null && downloadedUpdate != null) InstallUpdate(); else CheckUpdates(true); };
                automatic.CheckedChanged += delegate
                {
                    Updater.Enabled = automatic.Checked;
                    // Switching automatic checks off cancels a running check; switching them on
                    // replaces a cancelled source and starts a check immediately.
                    if (!automatic.Checked) { updateCancellation.Cancel(); UpdateSettingsText("Автопроверка выключена. Ручная проверка доступна."); }
                    else { if (updateCancellation.IsCancellationRequested) updateCancellation = new CancellationTokenSource(); CheckUpdates(); }
                };
                close.Click += delegate { dialog.Close(); };
                about.Click += delegate { ShowAbout(); };
                actions.Controls.Add(close); actions.Controls.Add(about); actions.Controls.Add(settingsUpdateButton);
                dialog.Controls.Add(settingsUpdateStatus); dialog.Controls.Add(note); dialog.Controls.Add(automatic); dialog.Controls.Add(actions);
                dialog.ShowDialog(this);
                // Cleared after the modal dialog returns, so later status updates only change
                // updateText.
                settingsUpdateButton = null; settingsUpdateStatus = null;
            }
        }

        private void ShowAbout()
        {
            // The message ends with the profile folder path, the folder that holds the local
            // browser data.
            MessageBox.Show("Финансовый компас для Windows 1.1.1 (без цифровой подписи издателя).\n\nПервый вход и регистрация требуют сеть и Microsoft Edge WebView2. После подготовки офлайн-оболочки сохранённые локальные данные доступны без сети. Финансы шифруются на устройстве; подключение личного хранилища и автоматическая синхронизация включаются пользователем в настройках.\n\nОбновления программы проверяются закреплённым публичным ключом. Установка — после подтверждения. Настройки: «Меню → Настройки → Обновления приложения».\n\nНе очищайте профиль без резервной копии:\n" + Product.Profile, "Финансовый компас", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Reads the template bytes before showing the dialog, so a read failure is reported
        /// without asking for a file name.
        /// </summary>
        private void SaveCatalogTemplate()
        {
            try
            {
                byte[] bytes = CatalogTemplate.Read();
                using (var dialog = new SaveFileDialog { Title = "Сохранить шаблон статей", Filter = "Шаблон статей (*.json)|*.json", DefaultExt = "json", AddExtension = true, OverwritePrompt = true, FileName = CatalogTemplate.FileName })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // A file name whose extension is not .json is dropped without writing or
                    // reporting anything.
                    if (!string.Equals(Path.GetExtension(dialog.FileName), ".json", StringComparison.OrdinalIgnoreCase)) return;
                    File.WriteAllBytes(dialog.FileName, bytes);
                    status.Text = "Шаблон статей сохранён: только вымышленные примеры, не ваши финансы";
                }
            }
            catch (Exception) { status.Text = "Не удалось сохранить шаблон. Финансовые данные не изменены"; }
            finally { templatePickerOpen = false; }
        }

        /// <summary>
        /// The flag is set before the save is queued, so further requests arriving from navigation
        /// handlers in the meantime are ignored.
        /// </summary>
        private void RequestCatalogTemplate()
        {
            if (templatePickerOpen) return;
            templatePickerOpen = true;
            BeginInvoke((Action)SaveCatalogTemplate);
        }

        /// <summary>
        /// Does nothing unless a downloaded update is recorded, and asks for confirmation first;
        /// the current window stays open whatever the outcome.
        /// </summary>
        private void InstallUpdate()
        {
            if (availableUpdate == null || downloadedUpdate == null) return;
            if (MessageBox.Show("Установить версию " + availableUpdate.Version + "?\n\nПодпись манифеста и SHA-256 установщика проверены. Сам EXE пока не имеет цифровой подписи издателя; защита Windows не отключается.\n\nТекущее окно не закроется и финансовая сессия не перезагрузится. Новая версия откроется при следующем обычном запуске. Профиль и ваши финансы сохраняются.", "Финансовый компас", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            try
            {
                Updater.VerifyFile(downloadedUpdate, availableUpdate);
                // FileShare.Read stops other writers while the file is open. The length and
                // SHA-256 are checked and the installer is started inside the same using block, so
                // a mismatch throws before anything runs.
                using (var stream = new FileStream(downloadedUpdate, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length != availableUpdate.Size || Product.Hash(stream) != availableUpdate.Sha256) throw new IOException("Changed installer.");
                    Process.Start(new ProcessStartInfo(downloadedUpdate) { UseShellExecute = true });
                }
            }
            catch (Exception) { MessageBox.Show("Не удалось безопасно запустить обновление. Текущее приложение продолжает работу, финансовые данные не изменены.", "Финансовый компас"); }
        }

        private async System.Threading.Tasks.Task Start()
        {
            try
            {
                // Throws WebView2RuntimeNotFoundException when no runtime is installed, which
                // sends control to the first catch.
                CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                // Uses the profile folder as the user data folder; the last options argument turns
                // off single sign-on with the operating system's primary account.
                var environment = await CoreWebView2Environment.CreateAsync(null, Product.Profile, new CoreWebView2EnvironmentOptions(null, null, null, false));
                await view.EnsureCoreWebView2Async(environment);
                // Handlers are attached before the first navigation, so the start page already
                // goes through the navigation and download rules.
                Configure();
                Navigate(StartUrl);
                CheckUpdates();
                // The timer starts only after a successful start; a failed Start leaves it stopped
                // until a retry succeeds.
                updateTimer.Start();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                ShowError("Не найдена среда Microsoft Edge WebView2. Установите её с официального сайта Microsoft, затем снова откройте программу.\n\nhttps://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section");
                // The runtime page opens in the default browser only if the user answers Yes.
                if (MessageBox.Show("Открыть официальную страницу Microsoft WebView2 в обычном браузере? Установка не запускается автоматически.", "Финансовый компас", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) Process.Start(new ProcessStartInfo(Product.RuntimeUrl) { UseShellExecute = true });
            }
            catch (Exception)
            {
                ShowError("Не удалось открыть приложение. Проверьте наличие WebView2 и доступ к серверу. Финансовые данные не удалены.");
            }
        }

        /// <summary>
        /// Turns off host objects, web messages, developer tools, default context menus, browser
        /// shortcuts, autofill and the built-in script dialogs, then attaches all navigation and
        /// download handlers.
        /// </summary>
        private void Configure()
        {
            var core = view.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false; core.Settings.IsWebMessageEnabled = false; core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false; core.Settings.IsGeneralAutofillEnabled = false; core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.UserAgent += " FinKompasWindows/1.1.1";
            core.ScriptDialogOpening += delegate(object sender, CoreWebView2ScriptDialogOpeningEventArgs e)
            { if (e.Kind == CoreWebView2ScriptDialogKind.Beforeunload) MessageBox.Show("Есть несохранённые изменения. Дождитесь сохранения или скачайте зашифрованную копию; переход отменён.", "Финансовый компас"); };
            // Checks run in a fixed order: card check, catalogue template, settings, then the
            // general origin rule. Each special URI is always cancelled, and its native action
            // runs only when Product approves it for the current page, with an empty string when
            // there is no source.
            core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                if (Product.ReserveCardUri(e.Uri))
                {
                    e.Cancel = true;
                    OpenReserveCard(e.Uri, e.IsUserInitiated, view.Source == null ? "" : view.Source.AbsoluteUri);
                    return;
                }
                if (Product.CatalogTemplateUri(e.Uri, origin))
                {
                    e.Cancel = true;
                    if (Product.CatalogTemplateRequestAllowed(e.Uri, e.IsUserInitiated, view.Source == null ? "" : view.Source.AbsoluteUri, origin)) RequestCatalogTemplate();
                    return;
                }
                if (Product.SettingsUri(e.Uri, origin))
                {
                    e.Cancel = true;
                    if (Product.SettingsRequestAllowed(e.Uri, e.IsUserInitiated, view.Source == null ? "" : view.Source.AbsoluteUri, origin)) BeginInvoke((Action)ShowSettings);
                    return;
                }
                // Any other address outside the allowed origin is cancelled; an allowed one hides
                // the error panel before it loads.
                if (!Product.NavigationAllowed(e.Uri, origin)) { e.Cancel = true; status.Text = "Переход за пределы приложения заблокирован"; }
                else { errorPanel.Visible = false; view.Visible = true; status.Text = "Защищённое подключение · " + new Uri(origin).Host; }
            };
            // In frames the template URI is always blocked and any frame outside the trusted
            // origin is cancelled; frames never trigger native actions.
            core.FrameNavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                if (Product.CatalogTemplateUri(e.Uri, origin)) { e.Cancel = true; return; }
                if (!Product.TrustedOrigin(e.Uri, origin)) e.Cancel = true;
            };
            core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // Marking the request handled without supplying a window means no popup ever
                // opens; allowed URLs load in the main view instead.
                e.Handled = true;
                if (Product.ReserveCardUri(e.Uri))
                {
                    string openerForCard = "";
                    // Older runtimes can throw NotImplementedException here; the opener then stays
                    // empty and the card request is ignored.
                    try { if (e.OriginalSourceFrameInfo != null) openerForCard = e.OriginalSourceFrameInfo.Source; }
                    catch (NotImplementedException) {}
                    // The card opens only when the popup came from the document currently shown in
                    // the main view.
                    if (view.Source != null && openerForCard == view.Source.AbsoluteUri) OpenReserveCard(e.Uri, e.IsUserInitiated, openerForCard);
                    return;
                }
                if (Product.CatalogTemplateUri(e.Uri, origin)) { if (Product.CatalogTemplateRequestAllowed(e.Uri, e.IsUserInitiated, view.Source == null ? "" : view.Source.AbsoluteUri, origin)) RequestCatalogTemplate(); return; }
                if (Product.SettingsUri(e.Uri, origin)) { if (Product.SettingsRequestAllowed(e.Uri, e.IsUserInitiated, view.Source == null ? "" : view.Source.AbsoluteUri, origin)) BeginInvoke((Action)ShowSettings); return; }
                if (Product.NavigationAllowed(e.Uri, origin)) Navigate(e.Uri); else { status.Text = "Внешнее окно заблокировано"; }
            };
            // Every permission request, such as camera or location, is denied without a prompt.
            core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e)
            { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };
            // Certificate errors always stop the connection and show the error panel; there is no
            // path that continues past them.
            core.ServerCertificateErrorDetected += delegate(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
            { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; ShowError("Сертификат сервера не прошёл проверку. Соединение остановлено; обход проверки сертификата не допускается."); };
            core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                // Cancelled navigations, such as those stopped by the handlers above, leave
                // documentReady and the current view unchanged.
                if (!e.IsSuccess && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                documentReady = e.IsSuccess;
                if (!e.IsSuccess) ShowError("Сервер недоступен, а офлайн-оболочка ещё не готова. Для первого входа подключитесь к интернету и повторите подключение. Данные профиля не удалены.");
                else status.Text = "Защищённое подключение · " + new Uri(origin).Host + " · Windows 1.1.1";
            };
            core.DownloadStarting += BackupDownload;
        }

        /// <summary>
        /// Cancels and handles the download first, so every early return drops it without the
        /// default download UI; only the accepted paths set Cancel back to false.
        /// </summary>
        private void BackupDownload(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            e.Cancel = true; e.Handled = true;
            CoreWebView2DownloadOperation operation = e.DownloadOperation;
            // Achievement images are checked first and take their own path; anything else must
            // pass the backup rule and the size cap.
            if (Product.AchievementDownloadAllowed(view.Source == null ? "" : view.Source.AbsoluteUri, operation.Uri, e.ResultFilePath, operation.MimeType, operation.TotalBytesToReceive, origin)) { AchievementDownload(e); return; }
            if (!Product.BackupDownloadAllowed(view.Source == null ? "" : view.Source.AbsoluteUri, operation.Uri, e.ResultFilePath, origin) || operation.TotalBytesToReceive > Product.MaxDownloadBytes)
            { status.Text = "Скачивание заблокировано: разрешены только зашифрованные JSON-копии до 16 МБ"; return; }
            using (var dialog = new SaveFileDialog { Title = "Сохранить зашифрованную копию", Filter = "Зашифрованная копия (*.json)|*.json", DefaultExt = "json", AddExtension = true, OverwritePrompt = true, FileName = "financial-compass-encrypted-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (!string.Equals(Path.GetExtension(dialog.FileName), ".json", StringComparison.OrdinalIgnoreCase)) return;
                // The previous verified backup is forgotten as soon as a new one starts, so
                // ChooseOrigin needs this download to complete and verify.
                string path = dialog.FileName; verifiedBackup = null; verifiedBackupDigest = null; e.ResultFilePath = path; e.Cancel = false;
                // The size cap is enforced again during transfer, because the announced total may
                // not match what actually arrives.
                operation.BytesReceivedChanged += delegate(object sender2, object e2)
                { if (operation.BytesReceived > Product.MaxDownloadBytes) { operation.Cancel(); status.Text = "Копия превышает 16 МБ. Скачивание остановлено; возможный неполный файл не импортируйте."; } };
                operation.StateChanged += delegate(object sender2, object e2)
                {
                    if (operation.State == CoreWebView2DownloadState.Completed)
                    {
                        string digest;
                        // The received byte count and the digest from CheckFile are stored with
                        // the path; ChooseOrigin later repeats the check and compares them.
                        if (OriginBackup.CheckFile(path, operation.BytesReceived, out digest)) { verifiedBackup = path; verifiedBackupBytes = operation.BytesReceived; verifiedBackupDigest = digest; status.Text = "Зашифрованная копия сохранена"; }
                        else status.Text = "Не удалось проверить сохранённую копию";
                    }
                    else if (operation.State == CoreWebView2DownloadState.Interrupted) status.Text = "Скачивание прервано. Неполный файл не импортируйте.";
                };
            }
        }

        /// <summary>
        /// The image is downloaded into a private cache folder, checked there, then copied to the
        /// chosen file and compared again.
        /// </summary>
        private void AchievementDownload(CoreWebView2DownloadStartingEventArgs e)
        {
            CoreWebView2DownloadOperation operation = e.DownloadOperation;
            using (var dialog = new SaveFileDialog { Title = "Сохранить картинку достижения", Filter = "Картинка достижения (*.png)|*.png", DefaultExt = "png", AddExtension = true, OverwritePrompt = true, FileName = Path.GetFileName(e.ResultFilePath) })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || !string.Equals(Path.GetExtension(dialog.FileName), ".png", StringComparison.OrdinalIgnoreCase)) return;
                string destination = Path.GetFullPath(dialog.FileName);
                // An existing destination that is a reparse point, such as a symbolic link, is
                // refused before any download starts.
                if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) { status.Text = "Выберите обычный PNG-файл для сохранения."; return; }
                string cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleRen", "AchievementCache");
                Directory.CreateDirectory(cacheDirectory);
                // The cache folder is created when missing and rejected if it is a reparse point.
                if ((File.GetAttributes(cacheDirectory) & FileAttributes.ReparsePoint) != 0) { status.Text = "Каталог временной картинки недоступен."; return; }
                // The GUID in "N" format gives 32 hex digits without hyphens, so each staged file
                // name is unique.
                string stage = Path.Combine(cacheDirectory, "finkompas-reserve-" + Guid.NewGuid().ToString("N") + ".png");
                e.ResultFilePath = stage; e.Cancel = false;
                operation.BytesReceivedChanged += delegate(object sender2, object e2)
                { if (operation.BytesReceived > Product.MaxAchievementBytes) { operation.Cancel(); status.Text = "Картинка больше 5 МБ. Скачивание остановлено."; } };
                operation.StateChanged += delegate(object sender2, object e2)
                {
                    if (operation.State == CoreWebView2DownloadState.Completed)
                    {
                        try
                        {
                            // The staged file must exist, must not be a reparse point and must be
                            // within the size cap; any failure from here on lands in the catch
                            // block.
                            if (!File.Exists(stage) || (File.GetAttributes(stage) & FileAttributes.ReparsePoint) != 0 || new FileInfo(stage).Length > Product.MaxAchievementBytes) throw new InvalidDataException();
                            byte[] staged = Product.ReadAchievementPngFile(stage);
                            // The destination is checked again, because it could have changed
                            // while the download was running.
                            if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException();
                            File.Copy(stage, destination, true);
                            byte[] saved = Product.ReadAchievementPngFile(destination);
                            // The copy counts only if the saved file reads back byte for byte
                            // identical to the staged file.
                            if (!staged.SequenceEqual(saved)) throw new InvalidDataException();
                            status.Text = "PNG-картинка сохранена. Выберите её в приложении для публикации.";
                        }
                        catch (Exception) { status.Text = "Картинка не сохранена: нужна корректная PNG до 5 МБ."; }
                        finally { try { if (File.Exists(stage)) File.Delete(stage); } catch (IOException) {} }
                    }
                    else if (operation.State == CoreWebView2DownloadState.Interrupted)
                    {
                        status.Text = "Скачивание картинки прервано.";
                        // An interrupted download also removes its partial staged file.
                        try { if (File.Exists(stage)) File.Delete(stage); } catch (IOException) {}
                    }
                };
            }
        }
    }
}
