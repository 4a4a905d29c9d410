/*
 * Stand-in for Microsoft.Web.WebView2.Core, which needs the Edge WebView2 runtime on Windows. It
 * holds only what Panel Firmowy calls. Pages are fetched with HttpWebRequest, cookies last in the
 * user-data folder, an attachment becomes a download, and events come in WebView2's order. No
 * JavaScript runs: registered scripts are kept, ExecuteScriptAsync answers "null" as WebView2 does
 * for a script with no value, and WebMessageReceived is never raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, Timeout, ConnectionAborted, CannotConnect, HostNameNotResolved, OperationCanceled }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public enum CoreWebView2DownloadInterruptReason { None, FileFailed, FileAccessDenied }

    public class CoreWebView2Environment
    {
        internal string UserDataFolder;

        /// <summary>
        /// The browserExecutableFolder argument is ignored and this stub never throws
        /// WebView2RuntimeNotFoundException; WebView2's CreateAsync throws that exception when no
        /// runtime can be found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Nothing in this stub reads these settings, so setting them changes nothing. WebView2
        /// applies them, and it starts IsPasswordAutosaveEnabled as false rather than true.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
    }

    /// <summary>
    /// Cookies with an expiry date are kept in the file, one line a cookie: the origin it came
    /// from, name, value, path and expiry; cookies without one last until the program ends.
    /// </summary>
    public class CoreWebView2CookieManager
    {
        internal CookieContainer Jar = new CookieContainer();
        private readonly HashSet<Uri> origins = new HashSet<Uri>();
        private readonly string file;

        internal CoreWebView2CookieManager(string file)
        {
            this.file = file;
            if (!File.Exists(file)) return;
            foreach (var line in File.ReadAllLines(file))
            {
                var f = line.Split('\t');
                var cookie = new Cookie(f[1], f[2], f[3]) { Expires = new DateTime(long.Parse(f[4]), DateTimeKind.Utc) };
                if (!cookie.Expired) { Jar.Add(new Uri(f[0]), cookie); origins.Add(new Uri(f[0])); }
            }
        }

        public void DeleteAllCookies() { Jar = new CookieContainer(); Save(null); }

        internal void Save(Uri visited)
        {
            if (visited != null) origins.Add(new Uri(visited.GetLeftPart(UriPartial.Authority)));
            var lines = new List<string>();
            foreach (var origin in origins)
                foreach (Cookie c in Jar.GetCookies(origin))
                    if (c.Expires != DateTime.MinValue) lines.Add(string.Join("\t", origin, c.Name, c.Value, c.Path, c.Expires.ToUniversalTime().Ticks));
            File.WriteAllLines(file, lines);
        }
    }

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
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string Source { get; internal set; }
        /// <summary>
        /// Returns Message whatever it holds, or null when it was never set. WebView2 throws
        /// ArgumentException when the message was not posted as a string.
        /// </summary>
        public string TryGetWebMessageAsString() => Message;
    }

    public class CoreWebView2DownloadOperation
    {
        public CoreWebView2DownloadState State { get; internal set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; internal set; }
        public event EventHandler<object> StateChanged;
        internal void Change(CoreWebView2DownloadState state) { State = state; StateChanged?.Invoke(this, null); }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; } = new CoreWebView2DownloadOperation();
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        /// <summary>
        /// Handled changes nothing in this stub, which has no download UI to hide.
        /// </summary>
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        internal readonly List<string> Scripts = new List<string>();
        /// <summary>
        /// Raised with the address and the HTML of each page that loads, for the view to show.
        /// </summary>
        internal event Action<Uri, string> DocumentLoaded;
        internal Uri Source;

        internal CoreWebView2(CoreWebView2Environment environment) { CookieManager = new CoreWebView2CookieManager(Path.Combine(environment.UserDataFolder, "Cookies.txt")); }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { Scripts.Add(javaScript); return Task.FromResult(Scripts.Count.ToString()); }

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        /// <summary>
        /// An address that does not parse throws UriFormatException here, where WebView2's Navigate
        /// throws ArgumentException.
        /// </summary>
        public void Navigate(string uri) => Go(new Uri(uri), false);

        /// <summary>
        /// A link that asks for a new window. WebView2 opens a popup when no handler takes it; the
        /// stand-in opens none.
        /// </summary>
        internal void OpenWindow(Uri uri) => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri.AbsoluteUri, IsUserInitiated = true });

        internal async void Go(Uri uri, bool user)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri.AbsoluteUri, IsUserInitiated = user };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Complete(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
            HttpWebResponse response;
            byte[] body;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.CookieContainer = CookieManager.Jar;
                request.AllowAutoRedirect = false;
                request.Timeout = 30000;
                response = (HttpWebResponse)await Task.Run(() => request.GetResponse());
                using (var buffer = new MemoryStream()) { await response.GetResponseStream().CopyToAsync(buffer); body = buffer.ToArray(); }
                response.Close();
            }
            catch (WebException ex) { Complete(false, StatusOf(ex.Status)); return; }
            catch (Exception) { Complete(false, CoreWebView2WebErrorStatus.Unknown); return; }
            CookieManager.Save(uri);
            string location = response.Headers["Location"], disposition = response.Headers["Content-Disposition"];
            if ((int)response.StatusCode / 100 == 3 && location != null) { Go(new Uri(uri, location), false); return; }
            if (disposition != null && new ContentDisposition(disposition).DispositionType == "attachment") { Download(body, new ContentDisposition(disposition).FileName); return; }
            Source = uri;
            DocumentLoaded?.Invoke(uri, Encoding.UTF8.GetString(body));
            Complete(true, CoreWebView2WebErrorStatus.Unknown);
        }

        /// <summary>
        /// As in WebView2, the navigation that turned into a download ends as aborted.
        /// </summary>
        private void Download(byte[] body, string name)
        {
            var starting = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name) };
            DownloadStarting?.Invoke(this, starting);
            Complete(false, CoreWebView2WebErrorStatus.ConnectionAborted);
            if (starting.Cancel) return;
            var operation = starting.DownloadOperation;
            try { File.WriteAllBytes(starting.ResultFilePath, body); }
            catch (UnauthorizedAccessException) { operation.InterruptReason = CoreWebView2DownloadInterruptReason.FileAccessDenied; }
            catch (IOException) { operation.InterruptReason = CoreWebView2DownloadInterruptReason.FileFailed; }
            operation.Change(operation.InterruptReason == CoreWebView2DownloadInterruptReason.None ? CoreWebView2DownloadState.Completed : CoreWebView2DownloadState.Interrupted);
        }

        private void Complete(bool success, CoreWebView2WebErrorStatus status) => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status });

        /// <summary>
        /// An HTTP error page, like any other failure without its own code, reports Unknown.
        /// </summary>
        private static CoreWebView2WebErrorStatus StatusOf(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }
    }
}
