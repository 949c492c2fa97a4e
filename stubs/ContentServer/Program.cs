// Stand-in for the Zalnomex content server, which can't be had here. It answers the streaming
// worker's POST of {"sucursalId": N} with the playlist stored in content/N.json (404 when there is
// none), and serves the files of content/ at the addresses that the playlists name. The files are
// read from this folder on every request, so editing content/1.json changes the next cycle.
using Microsoft.Extensions.FileProviders;

var app = WebApplication.Create(args);
var content = Path.Combine(app.Environment.ContentRootPath, "content");
app.Urls.Add("http://localhost:11190");
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(content) });
app.MapPost("/playlist", (Branch branch) =>
{
    var file = Path.Combine(content, $"{branch.SucursalId}.json");
    return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Results.NotFound();
});
app.Run();

record Branch(int SucursalId);
