using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PlayerApp;

/// <summary>
/// Ultra-light Windows player for Zalnomex.
/// Fullscreen WebView2 window pointing to playlist.html.
/// </summary>
public class PlayerForm : Form
{
    private WebView2 _webView = null!;
    private System.Windows.Forms.Timer _healthCheckTimer = null!;
    private readonly string _url;
    private int _consecutiveFailures = 0;
    private const int MaxFailuresBeforeReload = 3;
    private const int HealthCheckIntervalMs = 15000;

    public PlayerForm(string url)
    {
        _url = url;
        Text = "Zalnomex Player";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.Black;
        TopMost = true;
        Cursor.Hide();
        // KeyPreview lets the form see Escape before the focused WebView2 consumes it. Browser
        // accelerator keys are also turned off below.
        KeyPreview = true;
        KeyDown += OnKeyDown;

        InitializeWebView();
    }

    private async void InitializeWebView()
    {
        try
        {
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.Black
            };
            Controls.Add(_webView);

            // A fixed user-data folder under LocalAppData keeps browser state across runs and
            // rebuilds.
            var env = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZalnomexPlayer",
                    "WebView2Data"));

            await _webView.EnsureCoreWebView2Async(env);

            var settings = _webView.CoreWebView2.Settings;
            settings.IsStatusBarEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsGeneralAutofillEnabled = false;

            // Handle process failures (crash recovery)
            _webView.CoreWebView2.ProcessFailed += OnProcessFailed;

            // Handle navigation events
            _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

            _webView.CoreWebView2.Navigate(_url);

            StartHealthCheck();

            Log($"WebView2 initialized, navigating to: {_url}");
        }
        catch (Exception ex)
        {
            LogError($"Failed to initialize WebView2: {ex.Message}");
            // The control added above goes before the retry adds a new one.
            Controls.Remove(_webView);
            _webView?.Dispose();
            // Retry after delay
            await System.Threading.Tasks.Task.Delay(5000);
            // The retry has no limit. It repeats every 5 s for as long as creation keeps failing.
            InitializeWebView();
        }
    }

    private void StartHealthCheck()
    {
        _healthCheckTimer = new System.Windows.Forms.Timer
        {
            Interval = HealthCheckIntervalMs
        };
        // The handler is async void. An exception that escapes CheckHealth would surface on the UI
        // thread, so CheckHealth catches everything itself.
        _healthCheckTimer.Tick += async (s, e) => await CheckHealth();
        _healthCheckTimer.Start();
    }

    private async System.Threading.Tasks.Task CheckHealth()
    {
        if (_webView?.CoreWebView2 == null) return;

        try
        {
            // Simple health check: verify the page's health function exists and reports an initialized player
            var result = await _webView.CoreWebView2.ExecuteScriptAsync(
                "JSON.stringify(window.playerHealthCheck ? window.playerHealthCheck() : {status:'no_function'})");

            // Because the script is wrapped in JSON.stringify, a readable page returns a JSON
            // string. A null or empty result therefore means the script could not produce a value,
            // and it counts as a failure.
            if (string.IsNullOrEmpty(result) || result == "null")
            {
                _consecutiveFailures++;
                LogError($"Health check returned null (failure {_consecutiveFailures}/{MaxFailuresBeforeReload})");
            }
            else if (result.Contains("not_initialized") || result.Contains("no_function"))
            {
                _consecutiveFailures++;
                LogError($"Player not initialized (failure {_consecutiveFailures}/{MaxFailuresBeforeReload})");
            }
            else
            {
                // One healthy tick clears the streak. Failures are counted only when they come in
                // a row; ticks are 15 s apart, so three bad ticks mean about 45 s.
                _consecutiveFailures = 0;
            }

            // The counter is reset before navigating, so the reloaded page gets a fresh three-tick
            // window before the next reload.
            if (_consecutiveFailures >= MaxFailuresBeforeReload)
            {
                LogError("Too many health check failures, reloading page");
                _consecutiveFailures = 0;
                _webView.CoreWebView2.Navigate(_url);
            }
        }
        catch (Exception ex)
        {
            LogError($"Health check error: {ex.Message}");
            _consecutiveFailures++;
            if (_consecutiveFailures >= MaxFailuresBeforeReload)
            {
                _consecutiveFailures = 0;
                LogError("Reinitializing WebView2 after repeated failures");
                ReinitializeWebView();
            }
        }
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        LogError($"WebView2 process failed: {e.Reason}");
        // Try to reload the page
        if (e.Reason == CoreWebView2ProcessFailedReason.Unexpected ||
            e.Reason == CoreWebView2ProcessFailedReason.Unresponsive ||
            e.Reason == CoreWebView2ProcessFailedReason.Crashed)
        {
            try
            {
                _webView.CoreWebView2.Reload();
                Log("Reloaded after render process failure");
            }
            catch
            {
                LogError("Reload failed, reinitializing WebView2");
                ReinitializeWebView();
            }
        }
        else
        {
            ReinitializeWebView();
        }
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            LogError($"Navigation failed: {e.WebErrorStatus}");
            // Retry navigation after delay
            System.Threading.Tasks.Task.Delay(5000).ContinueWith(_ =>
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => _webView?.CoreWebView2?.Navigate(_url)));
                }
                else
                {
                    _webView?.CoreWebView2?.Navigate(_url);
                }
            });
        }
        else
        {
            Log("Navigation completed successfully");
        }
    }

    /// <summary>
    /// The timer and control are torn down first, so that no health tick can touch a control that
    /// has been disposed. InitializeWebView starts a new timer after the rebuild.
    /// </summary>
    private void ReinitializeWebView()
    {
        try
        {
            _healthCheckTimer?.Stop();
            _healthCheckTimer?.Dispose();
            _healthCheckTimer = null;

            if (_webView != null)
            {
                Controls.Remove(_webView);
                _webView.Dispose();
                _webView = null;
            }
        }
        catch (Exception ex)
        {
            LogError($"Error during cleanup: {ex.Message}");
        }

        // Delay before reinitializing
        System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ =>
        {
            if (InvokeRequired)
            {
                Invoke(new Action(InitializeWebView));
            }
            else
            {
                InitializeWebView();
            }
        });
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Emergency exit: Escape key
        if (e.KeyCode == Keys.Escape)
        {
            Log("Escape pressed, closing");
            Close();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The cursor was hidden in the constructor, so it is shown again here on the way out.
        _healthCheckTimer?.Stop();
        _healthCheckTimer?.Dispose();
        Cursor.Show();
        base.OnFormClosing(e);
    }

    private static void Log(string msg) => Console.WriteLine($"[PlayerApp] {DateTime.Now:HH:mm:ss} {msg}");
    private static void LogError(string msg) => Console.Error.WriteLine($"[PlayerApp] {DateTime.Now:HH:mm:ss} ERROR: {msg}");
}

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
#if NETCOREAPP
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        string url = "http://localhost:11180/playlist.html";
        // An optional first argument replaces the default local playlist URL.
        if (args.Length > 0) url = args[0];

        Application.Run(new PlayerForm(url));
    }
}
