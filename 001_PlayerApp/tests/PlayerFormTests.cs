using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PlayerApp.Tests;

public class PlayerFormTests
{
    /// <summary>A local site that answers every request with one status and records when each came.</summary>
    private sealed class Site : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        public readonly BlockingCollection<(string Path, TimeSpan At)> Requests = new();
        public readonly string Url;

        public Site(int status)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/playlist.html";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = _listener.GetContext();
                        Requests.Add((context.Request.Url.AbsolutePath, _clock.Elapsed));
                        context.Response.StatusCode = status;
                        context.Response.Close();
                    }
                }
                catch (Exception) { } // the listener was stopped
            }) { IsBackground = true }.Start();
        }

        public (string Path, TimeSpan At) Next(int seconds)
        {
            Assert.True(Requests.TryTake(out var request, TimeSpan.FromSeconds(seconds)), "no request came");
            return request;
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// One UI thread for every test: Mono's WinForms posts async continuations to the first UI
    /// thread only, so a form on a later thread would never see its navigation complete.
    /// </summary>
    private static readonly Control Ui = StartUiThread();

    private static Control StartUiThread()
    {
        Control control = null!;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            control = new Control();
            control.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control;
    }

    /// <summary>Shows a PlayerForm on the UI thread, as Program.Main does.</summary>
    private static PlayerForm Show(string url, ManualResetEventSlim closed)
    {
        return (PlayerForm)Ui.Invoke(new Func<PlayerForm>(() =>
        {
            var form = new PlayerForm(url);
            form.FormClosed += (s, e) => closed.Set();
            form.Show();
            return form;
        }));
    }

    private static void Close(PlayerForm form) => form.Invoke(new Action(form.Close));

    [Fact]
    public void NavigatesToTheGivenUrl()
    {
        using var site = new Site(200);
        var form = Show(site.Url, new ManualResetEventSlim());
        Assert.Equal("/playlist.html", site.Next(10).Path);
        Close(form);
    }

    [Fact]
    public void FailedStartIsTriedAgainWithOneBrowserControl()
    {
        // Mono's LocalApplicationData; the browser can't create its data folder under a file.
        string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.GetTempFileName());
        using var site = new Site(200);
        var form = Show(site.Url, new ManualResetEventSlim());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        Assert.Equal("/playlist.html", site.Next(10).Path);
        Assert.Equal(1, (int)form.Invoke(new Func<int>(() => form.Controls.Count)));
        Close(form);
    }

    [Fact]
    public void FailedNavigationIsTriedAgainAfterFiveSeconds()
    {
        using var site = new Site(500);
        var form = Show(site.Url, new ManualResetEventSlim());
        var first = site.Next(10);
        var second = site.Next(10);
        Assert.InRange((second.At - first.At).TotalSeconds, 4.5, 8);
        Close(form);
    }

    [Fact]
    public void ThreeFailedHealthChecksReloadThePage()
    {
        // The stand-in answers "null" to every health check, so three 15 s ticks reload the page.
        using var site = new Site(200);
        var form = Show(site.Url, new ManualResetEventSlim());
        var first = site.Next(10);
        var reload = site.Next(60);
        Assert.InRange((reload.At - first.At).TotalSeconds, 43, 50);
        Close(form);
    }

    [Fact]
    public void EscapeClosesTheForm()
    {
        using var site = new Site(200);
        var closed = new ManualResetEventSlim();
        var form = Show(site.Url, closed);
        // The key goes to the WebView2 control, as it would with the focus on the page.
        form.Invoke(new Action(() =>
        {
            var key = Message.Create(form.Controls[0].Handle, 0x0100 /* WM_KEYDOWN */, (IntPtr)Keys.Escape, IntPtr.Zero);
            form.Controls[0].WindowTarget.OnMessage(ref key);
        }));
        Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));
    }
}
