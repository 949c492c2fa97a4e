/*
 * Runs StreamingWorker directly against a local ContentSite for branch 7. The tests cover
 * downloads, ordering, cleanup, a stop in the middle of a download, and retry after errors. The
 * media folder is deleted before each test, so Stored sees only the current test's files. Because
 * the site answers each GET with its own path, a stored file's text is its URL path.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using StreamingServer.Model;
using Xunit;

namespace StreamingServer.Tests;

public class StreamingWorkerTests : IDisposable
{
    /// <summary>
    /// The folder where the worker stores media, under wwwroot next to the test binaries.
    /// </summary>
    private static readonly string Media = Path.Combine(AppContext.BaseDirectory, "wwwroot", Player.ContentFolder, "media");
    private readonly ContentSite _site = new();
    private readonly FakeLogger<StreamingWorker> _logger = new();
    private readonly StreamingWorker _worker;

    public StreamingWorkerTests()
    {
        Player.ChangeCurrent(null);
        if (Directory.Exists(Media)) Directory.Delete(Media, true);
        _worker = new StreamingWorker(_logger, new StreamingOptions { Endpoint = _site.Url + "playlist", Sucursal = 7 });
    }

    private static bool Stored(string name) => File.Exists(Path.Combine(Media, name));

    [Fact]
    public async Task SyncDownloadsVisibleMediaAndPublishesThemSortedByOrdenAsText()
    {
        // Sorted as text, "10" < "2" < "3", so the expected order is b.jpeg, a.png, page.html.
        // c.png has visible "0", so it is neither listed nor downloaded.
        _site.Serve(("media/a.png", "2", "1"), ("media/b.jpeg", "10", "1"), ("page.html", "3", "1"), ("media/c.png", "1", "0"));
        await _worker.StartAsync(default);
        await ContentSite.Until(() => Player.Current != null);

        // The first recorded request is the worker's POST body, which carries the configured
        // Sucursal.
        Assert.Equal("{\"sucursalId\":7}", _site.Requests.First());
        Assert.Equal(["wwwstreaming/media/b.jpeg", "wwwstreaming/media/a.png", _site.Url + "page.html"], Player.Current.Playlist.Select(s => s.Source));
        Assert.Equal("/media/a.png", File.ReadAllText(Path.Combine(Media, "a.png")));
        Assert.True(Stored("b.jpeg"));
        Assert.False(Stored("c.png"));
    }

    [Fact]
    public async Task CleanUpKeepsTrackedMediaAndDeletesHiddenAndUntrackedMedia()
    {
        _site.Serve(("media/a.png", "1", "1"), ("media/b.png", "2", "1"), ("media/c.jpeg", "3", "1"));
        await _worker.StartAsync(default);
        await ContentSite.Until(() => Player.Current != null);

        // The second playlist hides b.png and drops c.jpeg. The wait gives a later cycle up to 15
        // s to delete both files.
        _site.Serve(("media/a.png", "1", "1"), ("media/b.png", "2", "0"));
        await ContentSite.Until(() => !Stored("b.png") && !Stored("c.jpeg"), 15);
        Assert.True(Stored("a.png"));
        // a.png was requested only once across all cycles, so a file already stored is not fetched
        // again.
        Assert.Single(_site.Requests, "/media/a.png");
    }

    [Fact]
    public async Task ServiceStoppedDuringADownloadLeavesNoPartialFile()
    {
        _site.Serve(("media/a.png", "1", "1"));
        StreamingWorker worker = null;
        // The sink stops the worker as soon as "downloading file" is logged, which is in the
        // middle of the download. The closure reads worker, which is assigned afterwards.
        var logger = new FakeLogger<StreamingWorker>(FakeLogCollector.Create(new FakeLogCollectorOptions
        {
            OutputSink = line => { if (line.Contains("downloading file")) worker.StopAsync(default); }
        }));
        worker = new StreamingWorker(logger, new StreamingOptions { Endpoint = _site.Url + "playlist", Sucursal = 7 });
        await worker.StartAsync(default);
        // Waits for the "saving file" log, then checks that the stopped download left no a.png.
        await ContentSite.Until(() => logger.Collector.GetSnapshot().Any(r => r.Message.StartsWith("saving file")));
        Assert.False(Stored("a.png"));
    }

    [Fact]
    public async Task ErrorsAreLoggedAndTheNextCycleTriesAgain()
    {
        // The first cycle gets a 500 and the second a dropped connection (0). Only the third gets
        // the playlist, so the wait is raised to 25 s.
        _site.Failures.Enqueue(500);
        _site.Failures.Enqueue(0);
        _site.Serve(("media/a.png", "1", "1"));
        await _worker.StartAsync(default);
        await ContentSite.Until(() => Player.Current != null, 25);

        var errors = _logger.Collector.GetSnapshot().Where(r => r.Level == LogLevel.Error).Select(r => r.Message).ToList();
        // Exactly one error is logged per failed cycle: the first includes the status name in
        // brackets, and the second starts with "error:".
        Assert.Equal(2, errors.Count);
        Assert.Contains("[InternalServerError]", errors[0]);
        Assert.StartsWith("error:", errors[1]);
    }

    public void Dispose()
    {
        // Stops the worker whether or not the test started it, then closes the site.
        _worker.StopAsync(default).Wait();
        _site.Dispose();
    }
}
