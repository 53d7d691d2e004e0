// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core), which cannot run under Mono.
// It holds only what CyleRen's MainWindow uses. It renders and fetches nothing: the page is a
// model whose actions come from the page panel of the WinForms stand-in, each raising the event
// that the real runtime raises for it.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language, string targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Ignores both arguments and always returns a fixed-prefix string, so it never throws
        /// WebView2RuntimeNotFoundException. The real call throws that exception when no runtime is
        /// installed.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            return "stand-in " + typeof(CoreWebView2Environment).Assembly.GetName().Version;
        }

        /// <summary>
        /// Ignores the executable folder and the options and starts no browser process. A null
        /// userDataFolder makes Directory.CreateDirectory throw here, whereas the real call then
        /// uses a default folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        /// <summary>
        /// A fixed string, whereas the real default is the browser's own user-agent string.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
    }

    public enum CoreWebView2ScriptDialogKind { Beforeunload }
    public enum CoreWebView2PermissionState { Default, Deny }
    public enum CoreWebView2ServerCertificateErrorAction { Default, Cancel }
    public enum CoreWebView2WebErrorStatus { Unknown, ServerUnreachable, OperationCanceled }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public class CoreWebView2FrameInfo { public string Source { get; internal set; } }

    public class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs { public CoreWebView2ScriptDialogKind Kind { get; internal set; } }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public CoreWebView2FrameInfo OriginalSourceFrameInfo { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        private bool cancelled;
        public string Uri { get; internal set; }
        public string MimeType { get; internal set; }
        public ulong? TotalBytesToReceive { get; internal set; }
        public long BytesReceived { get; private set; }
        public CoreWebView2DownloadState State { get; private set; }
        public event EventHandler<object> BytesReceivedChanged;
        public event EventHandler<object> StateChanged;
        public void Cancel() { cancelled = true; }

        /// <summary>
        /// Writes the bytes to the path in chunks, reporting each one; the host's Cancel() stops
        /// the transfer before the next chunk.
        /// </summary>
        internal void Transfer(byte[] bytes, string path)
        {
            using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                while (BytesReceived < bytes.Length && !cancelled)
                {
                    int count = (int)Math.Min(64 * 1024, bytes.Length - BytesReceived);
                    target.Write(bytes, (int)BytesReceived, count);
                    BytesReceived += count;
                    BytesReceivedChanged?.Invoke(this, null);
                }
            }
            State = cancelled ? CoreWebView2DownloadState.Interrupted : CoreWebView2DownloadState.Completed;
            StateChanged?.Invoke(this, null);
        }
    }

    public class CoreWebView2
    {
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        /// <summary>The top page's address, null before the first navigation.</summary>
        internal Uri Source { get; private set; }
        /// <summary>The page's beforeunload listener calls preventDefault while this is set.</summary>
        internal bool UnsavedChanges { get; set; }
        /// <summary>Raised when a navigation ends, so that the address box shows Source again.</summary>
        internal event Action SourceChanged;

        internal CoreWebView2() { }

        /// <summary>Navigates later, as the runtime does, with IsUserInitiated false.</summary>
        public void Navigate(string uri) { context.Post(delegate { Follow(uri, false); }, null); }

        /// <summary>
        /// Runs no script: it answers the host's beforeunload probe with the JSON result of the
        /// page's listener, "true" when it called preventDefault.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult(UnsavedChanges ? "true" : "false"); }

        internal void Follow(string uri, bool userInitiated)
        {
            if (Source != null && UnsavedChanges)
            {
                ScriptDialogOpening?.Invoke(this, new CoreWebView2ScriptDialogOpeningEventArgs { Kind = CoreWebView2ScriptDialogKind.Beforeunload });
                return;
            }
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = userInitiated };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Complete(CoreWebView2WebErrorStatus.OperationCanceled); return; }
            Source = new Uri(uri);
            Complete(CoreWebView2WebErrorStatus.Unknown);
        }

        /// <summary>Ends a navigation: Unknown is success, any other status a failure.</summary>
        private void Complete(CoreWebView2WebErrorStatus status)
        {
            if (Source != null) SourceChanged?.Invoke();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = status == CoreWebView2WebErrorStatus.Unknown, WebErrorStatus = status });
        }

        /// <summary>Reloading the current address fails: its server cannot be reached.</summary>
        internal void ServerUnreachable() { Complete(CoreWebView2WebErrorStatus.ServerUnreachable); }

        internal void OpenWindow(string uri, bool userInitiated)
        {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = userInitiated, OriginalSourceFrameInfo = new CoreWebView2FrameInfo { Source = Source == null ? "" : Source.AbsoluteUri } });
        }

        /// <summary>Returns whether the frame loaded.</summary>
        internal bool LoadFrame(string uri, bool userInitiated)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = userInitiated };
            FrameNavigationStarting?.Invoke(this, starting);
            return !starting.Cancel;
        }

        internal CoreWebView2PermissionState RequestPermission()
        {
            var request = new CoreWebView2PermissionRequestedEventArgs();
            PermissionRequested?.Invoke(this, request);
            return request.State;
        }

        /// <summary>The server of the current address presents an invalid certificate.</summary>
        internal void CertificateError()
        {
            var error = new CoreWebView2ServerCertificateErrorDetectedEventArgs();
            ServerCertificateErrorDetected?.Invoke(this, error);
            if (error.Action == CoreWebView2ServerCertificateErrorAction.Cancel) Complete(CoreWebView2WebErrorStatus.OperationCanceled);
        }

        /// <summary>The page hands over a blob whose bytes are those of a local file.</summary>
        internal void Download(string uri, string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            string extension = Path.GetExtension(file).ToLowerInvariant();
            var operation = new CoreWebView2DownloadOperation
            {
                Uri = uri,
                MimeType = extension == ".json" ? "application/json" : extension == ".png" ? "image/png" : "application/octet-stream",
                TotalBytesToReceive = (ulong)bytes.Length
            };
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var starting = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation, ResultFilePath = Path.Combine(downloads, Path.GetFileName(file)) };
            DownloadStarting?.Invoke(this, starting);
            // The transfer runs synchronously inside this call, so every progress and state event
            // is raised before Download returns. The runtime instead downloads after the
            // DownloadStarting handler returns and reports progress later.
            if (!starting.Cancel) operation.Transfer(bytes, starting.ResultFilePath);
        }
    }
}
