/*
 * Builds the real host through Program.CreateHostBuilder on an in-memory test server and points
 * its worker at a local ContentSite through StreamingOptions. Each test then checks the HTTP
 * surface: the playlist API and the static files.
 */
using System.Net;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using StreamingServer.Model;
using Xunit;

namespace StreamingServer.Tests;

/// <summary>The host as Program builds it, on a test server, its worker polling a local site.</summary>
public class HostTests : IDisposable
{
    private readonly ContentSite _site = new();
    private readonly IHost _host;

    public HostTests()
    {
        // Player.Current is static and shared, so it is reset here to keep a player from an
        // earlier test from leaking in.
        Player.ChangeCurrent(null);
        // These options are registered after Program's own services, so resolving a single
        // StreamingOptions returns this one.
        _host = Program.CreateHostBuilder([])
            .ConfigureWebHost(web => web.UseTestServer())
            .ConfigureServices(services => services.AddSingleton(new StreamingOptions { Endpoint = _site.Url + "playlist", Sucursal = 1 }))
            .Build();
    }

    [Fact]
    public async Task PlaylistApiAnswers204BeforeTheFirstCycleThenTheCurrentPlayer()
    {
        await _host.StartAsync();
        var client = _host.GetTestClient();
        // Serve is never called in this test, so the site answers the worker's POST with 404,
        // Player.Current stays null and the API gives 204.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/playlist")).StatusCode);

        var player = new Player(10, 20);
        player.Add("http://server/media/a.png");
        player.Add("http://server/page.html");
        Player.ChangeCurrent(player);
        // The image becomes the relative wwwstreaming path, while the web page keeps its absolute
        // URL.
        Assert.Equal("""{"tiempoReproduccion":10,"tiempoReproduccionIframe":20,"playlist":[{"source":"wwwstreaming/media/a.png","type":"image"},{"source":"http://server/page.html","type":"web"}]}""",
            await client.GetStringAsync("/api/playlist"));
    }

    [Fact]
    public async Task ServesWwwrootTheDownloadedMediaUnderBothPathsAndTheListing()
    {
        _site.Serve(("media/s.png", "1", "1"));
        await _host.StartAsync();
        await ContentSite.Until(() => Player.Current != null);
        var client = _host.GetTestClient();

        // The site answers each GET with its own path, so this body shows that the file was
        // downloaded from the site.
        Assert.Equal("/media/s.png", await client.GetStringAsync("/wwwstreaming/media/s.png"));
        Assert.Equal("/media/s.png", await client.GetStringAsync("/streaming/media/s.png"));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/playlist.html")).StatusCode);
        Assert.Contains("href=\"./wwwstreaming/\"", await client.GetStringAsync("/"));
    }

    public void Dispose()
    {
        // The host is stopped and disposed before the site closes.
        _host.StopAsync().Wait();
        _host.Dispose();
        _site.Dispose();
    }
}
