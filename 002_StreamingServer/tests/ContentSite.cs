using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // Player.Current and wwwroot are shared

namespace StreamingServer.Tests;

/// <summary>
/// A content server on 127.0.0.1. It answers the worker's POST with each status queued in
/// Failures first (0 drops the connection), then with the playlist given to Serve (404 before),
/// and answers any other request with its own path.
/// </summary>
public sealed class ContentSite : IDisposable
{
    private readonly HttpListener _listener = new();
    private volatile string _playlist;
    public readonly string Url;
    public readonly ConcurrentQueue<int> Failures = new();
    /// <summary>The body of each POST and the path of each other request, in order.</summary>
    public readonly ConcurrentQueue<string> Requests = new();

    public ContentSite()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true) Answer(await _listener.GetContextAsync());
        });
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        string answer = context.Request.Url.AbsolutePath;
        if (context.Request.HttpMethod == "POST")
        {
            Requests.Enqueue(new StreamReader(context.Request.InputStream).ReadToEnd());
            if (Failures.TryDequeue(out int status))
            {
                if (status == 0)
                {
                    response.Abort();
                    return;
                }
                response.StatusCode = status;
            }
            else if (_playlist == null) response.StatusCode = 404;
            answer = _playlist ?? "";
        }
        else Requests.Enqueue(answer);
        if (response.StatusCode == 200) response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
        response.Close();
    }

    /// <summary>From now on answers with these entries, their paths made absolute on this site.</summary>
    public void Serve(params (string Path, string Orden, string Visible)[] ficheros) => _playlist = JsonSerializer.Serialize(new
    {
        result = 1,
        tiempoReproduccion = 10,
        tiempoReproduccionIframe = 20,
        ficheros = ficheros.Select((f, i) => new { contenido_id = $"{i}", url_contenido = Url + f.Path, orden = f.Orden, visible = f.Visible })
    });

    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition() && DateTime.UtcNow < end;) await Task.Delay(100);
        Assert.True(condition(), "timed out");
    }

    public void Dispose() => _listener.Close();
}
