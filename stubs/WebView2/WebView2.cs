// Stand-in for the Edge WebView2 runtime, which exists only on Windows. It renders nothing here:
// the control paints its DefaultBackgroundColor, Navigate only requests the URL over HTTP and
// reports the outcome, and no script runs. PlayerApp references the real package on Windows.
using System;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>Fails, as the runtime does, when the user-data folder can't be created.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (environment?.UserDataFolder != null) System.IO.Directory.CreateDirectory(environment.UserDataFolder);
            CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    public class CoreWebView2
    {
        private string _lastUrl;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        // There is no browser process, so this is never raised.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Requests the URL and raises NavigationCompleted where Navigate was called (the UI
        /// thread): success for a 2xx answer, else the error status.
        /// </summary>
        public async void Navigate(string uri)
        {
            _lastUrl = uri;
            var status = CoreWebView2WebErrorStatus.Unknown;
            bool success = false;
            try
            {
                using (var response = await WebRequest.Create(uri).GetResponseAsync())
                    success = true;
            }
            catch (WebException ex) when (ex.Response == null)
            {
                status = CoreWebView2WebErrorStatus.CannotConnect;
            }
            catch (WebException ex)
            {
                ex.Response.Dispose();
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success, status));
        }

        public void Reload() => Navigate(_lastUrl);

        /// <summary>No script runs: answers "null", as WebView2 does for a script without a value.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        CannotConnect
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedReason Reason { get; }
    }

    public enum CoreWebView2ProcessFailedReason
    {
        Unexpected,
        Unresponsive,
        Crashed
    }
}
