/*
 * Polls a setup endpoint and mirrors its media list onto disk under wwwroot. Each cycle posts the
 * sucursal id, downloads visible media not yet on disk, builds a Player from the visible entries
 * and passes it to Player.ChangeCurrent. It then deletes the files of hidden entries and any media
 * file under wwwroot that no Video or Image track names. One HttpClient, created in StartAsync and
 * disposed in StopAsync, serves both the poll and every download. A failed cycle is logged and the
 * next one retries.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using StreamingServer.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace StreamingServer
{
    public class StreamingWorker : BackgroundService
    {
        private readonly ILogger<StreamingWorker> _logger;
        private HttpClient _client;
        private StreamingOptions _options;

        public StreamingWorker(ILogger<StreamingWorker> logger, StreamingOptions options)
        {
            _logger = logger;
            _options = options;
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            // The client is created before base.StartAsync launches ExecuteAsync, so the loop
            // never sees it null. With an infinite timeout, a request ends only on a response or
            // on cancellation.
            _client = new HttpClient() { Timeout = Timeout.InfiniteTimeSpan };
            return base.StartAsync(cancellationToken);
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            if (_client != null)
            {
                _client.Dispose();
            }
            return base.StopAsync(cancellationToken);
        }

        /// <summary>
        /// The loop ends when stoppingToken fires, because Task.Delay then throws outside the try.
        /// Any exception inside the try is only logged. A failure before ChangeCurrent leaves the
        /// previous player in place until the next cycle.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // For Sucursal 7 the body is {"sucursalId":7}.
                    StringContent content = new StringContent(JsonSerializer.Serialize(new { sucursalId = _options.Sucursal }), Encoding.UTF8, "application/json");
                    using HttpResponseMessage response = await _client.PostAsync(_options.Endpoint, content, stoppingToken);
                    if (response.IsSuccessStatusCode)
                    {
                        string result = await response.Content.ReadAsStringAsync(stoppingToken);
                        _logger.LogInformation($"setup streaming: {result}");
                        // Case-insensitive matching binds Result and the Tiempo fields without
                        // attributes. A null Ficheros makes the Where in CreateVideos throw, and
                        // the catch below logs it, so this cycle skips the update.
                        SetupStreaming playlist = JsonSerializer.Deserialize<SetupStreaming>(result, new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
                        // Downloads run before the player is built, so visible entries already
                        // have their files when it is published. An exception from GetAsync aborts
                        // the rest of the cycle here.
                        await CreateVideos(playlist.Ficheros, stoppingToken);
                        // Only entries with Visible "1" are played. Entries with "0" are deleted
                        // below, and any other value is neither played, downloaded nor removed by
                        // DeleteVideos.
                        var videos = playlist.Ficheros.Where((f) => f.Visible == "1").OrderBy(f => f.Orden);
                        Model.Player player = new Model.Player(playlist.TiempoReproduccion, playlist.TiempoReproduccionIframe);
                        foreach (var video in videos)
                        {
                            player.Add(video.UrlContenido);
                        }
                        // Deletions run after the swap, so untracked files are judged against the
                        // playlist now being served.
                        if (Model.Player.Current != player) Model.Player.ChangeCurrent(player);
                        DeleteVideos(playlist.Ficheros);
                        DeleteUntrackedVideos(Model.Player.Current.Playlist);
                    }
                    else
                    {
                        _logger.LogError($"gateway non succesfully: [{response.StatusCode}] {response.ReasonPhrase}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"error: {ex.Message}");
                }

                // The ten-second pause counts from the end of the previous cycle, so long
                // downloads stretch the period.
                await Task.Delay(10000, stoppingToken);
            }
        }

        /// <summary>
        /// Deletes every .mp4, .jpeg, .jpg, .gif and .png anywhere under wwwroot, not only in the
        /// content folder, unless some Video or Image track's Source equals its relative path
        /// exactly. With no such tracks, All is true for every file and all of them are deleted.
        /// Delete failures are printed and skipped.
        /// </summary>
        private static void DeleteUntrackedVideos(IEnumerable<Model.Player.SourceMultimedia> playlist)
        {
            DirectoryInfo webRoot = new DirectoryInfo(Path.Combine(AppContext.BaseDirectory, "wwwroot"));
            List<string> localVideos = new List<string>();
            localVideos.AddRange(WalkDirectoryTree(webRoot, "*.mp4"));
            localVideos.AddRange(WalkDirectoryTree(webRoot, "*.jpeg"));
            localVideos.AddRange(WalkDirectoryTree(webRoot, "*.jpg"));
            localVideos.AddRange(WalkDirectoryTree(webRoot, "*.gif"));
            localVideos.AddRange(WalkDirectoryTree(webRoot, "*.png"));
            IEnumerable<string> downloadedVideos =
                localVideos.Select(path =>
                {
                    // This produces the form compared with Source. For example,
                    // C:\app\wwwroot\sub\a.mp4 becomes \sub\a.mp4, then /sub/a.mp4, and Substring
                    // drops the leading slash to leave sub/a.mp4.
                    string relativePath = path.Replace(webRoot.FullName, "").Replace(@"\", @"/");
                    return relativePath.Substring(1, relativePath.Length - 1);
                });
            IEnumerable<Model.Player.SourceMultimedia> streamingPlaylist = playlist.Where((track) => track.Type == Model.Player.MediaType.Video || track.Type == Model.Player.MediaType.Image );
            foreach (var url in downloadedVideos)
            {
                bool notPresent = streamingPlaylist.All(video => video.Source != url);
                if (notPresent)
                {
                    string filePath = Path.Combine(webRoot.FullName, url);
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the local file of each media entry marked Visible "0" and skips files already
        /// gone. A File.Delete exception is not caught here, so it ends the cycle before
        /// DeleteUntrackedVideos runs.
        /// </summary>
        private void DeleteVideos(IEnumerable<Fichero> ficheros)
        {
            var forDelete = ficheros.Where((f) => (f.UrlContenido.EndsWith(".mp4") || f.UrlContenido.EndsWith(".jpeg") || f.UrlContenido.EndsWith(".jpg") || f.UrlContenido.EndsWith(".png") || f.UrlContenido.EndsWith(".gif"))).Where(f => f.Visible == "0");
            foreach (var video in forDelete)
            {
                Uri myUri = new Uri(video.UrlContenido);
                string videoPath = GetContentPath(myUri);
                if (videoPath == null)
                {
                    _logger.LogError("content path outside content folder: " + video.UrlContenido);
                    continue;
                }
                if (File.Exists(videoPath)) File.Delete(videoPath);
            }
        }

        private static string GetContentPath(Uri uri)
        {
            string path = uri.LocalPath.Substring(1, uri.LocalPath.Length - 1);
            string baseFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "wwwroot", Player.ContentFolder));
            string fullPath = Path.GetFullPath(Path.Combine(baseFolder, path));
            // The added separator means only true children pass, so a sibling folder whose name
            // merely starts with the content folder's name fails. The comparison ignores case.
            string basePrefix = baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase)) return null;
            return fullPath;
        }

        /// <summary>
        /// Downloads each visible media entry whose file is not on disk yet. An existing file is
        /// never fetched again, even if the content behind its URL changed. A failed download
        /// leaves no file behind, so the next cycle retries it.
        /// </summary>
        private async Task CreateVideos(IEnumerable<Fichero> ficheros, CancellationToken cancellationToken)
        {
            // The extension test is case-sensitive, so a URL ending in .MP4 is neither downloaded
            // here nor deleted by DeleteVideos.
            var forDownload = ficheros.Where((f) => (f.UrlContenido.EndsWith(".mp4") || f.UrlContenido.EndsWith(".jpeg") || f.UrlContenido.EndsWith(".jpg") || f.UrlContenido.EndsWith(".png") || f.UrlContenido.EndsWith(".gif"))).Where(f => f.Visible == "1");
            foreach (var video in forDownload)
            {
                Uri myUri = new Uri(video.UrlContenido);
                string videoPath = GetContentPath(myUri);
                if (videoPath == null)
                {
                    _logger.LogError("content path outside content folder: " + video.UrlContenido);
                    continue;
                }
                if (File.Exists(videoPath)) continue;
                // Folders named in the URL path are created first, so nested paths can be saved.
                var directory = Directory.GetParent(videoPath);
                Directory.CreateDirectory(directory.ToString());

                using HttpResponseMessage response = await _client.GetAsync(video.UrlContenido, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        _logger.LogInformation("downloading file: " + videoPath);
                        // CreateNew fails if the file already exists; a copy that fails partway
                        // is deleted below, so the next cycle downloads it again.
                        using var fs = new FileStream(videoPath, FileMode.CreateNew);
                        // GetAsync returns only after buffering the whole body, so this copy reads
                        // from memory.
                        await response.Content.CopyToAsync(fs, cancellationToken);
                        _logger.LogInformation("file saved: " + videoPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("saving file: " + ex.Message);
                        File.Delete(videoPath);
                    }
                }
                else
                {
                    _logger.LogError($"gateway non succesfully: [{response.StatusCode}] {response.ReasonPhrase}");
                }
            }
        }

        /// <summary>
        /// Recursively collects the full paths of files matching the pattern under root. If listing
        /// a directory's files throws UnauthorizedAccessException or DirectoryNotFoundException,
        /// the message is printed and that directory and everything below it are left out.
        /// Exceptions from GetDirectories are not caught.
        /// </summary>
        private static IEnumerable<string> WalkDirectoryTree(System.IO.DirectoryInfo root, string extension)
        {
            System.IO.FileInfo[] files = null;
            List<string> filesOut = new List<string>();
            try
            {
                files = root.GetFiles(extension);
            }
            catch (UnauthorizedAccessException unex)
            {
                Console.WriteLine(unex.Message);
            }
            catch (System.IO.DirectoryNotFoundException dirnfex)
            {
                Console.WriteLine(dirnfex.Message);
            }
            if (files != null)
            {
                foreach (var fi in files)
                {
                    filesOut.Add(fi.FullName);
                }
                // Now find all the subdirectories under this directory.
                var subDirs = root.GetDirectories();

                foreach (var dirInfo in subDirs)
                {
                    // Resursive call for each subdirectory.
                    filesOut.AddRange(WalkDirectoryTree(dirInfo, extension));
                }
            }

            return filesOut;

        }
    }
}
