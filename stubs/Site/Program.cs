// Stand-in for the product's site, which can't be had here: a small loopback web app. Its licence API
// always refuses, as the real one does for a key it doesn't know. It serves the update feed and the
// installers from the folder given as --releases, the newest being the highest version among the
// names "Torvorix-<version>.exe" in it.
//   dotnet Site.dll --urls http://127.0.0.1:PORT --releases FOLDER
using System.Security.Cryptography;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var releases = app.Configuration["releases"] ?? Directory.GetCurrentDirectory();

app.MapPost("/api/v1/{call:regex(^(activate|deactivate|refresh)$)}", () => Results.Json(
    new { error = "invalid_key", message = "This licence key isn't valid." }, statusCode: 403));

app.MapGet("/updates/windows.json", (HttpRequest request) =>
{
    var newest = Directory.GetFiles(releases, "Torvorix-*.exe")
        .Select(file => (File: file, Match: Regex.Match(Path.GetFileName(file), @"^Torvorix-(\d+(?:\.\d+){1,3})\.exe$")))
        .Where(r => r.Match.Success)
        .MaxBy(r => Version.Parse(r.Match.Groups[1].Value));
    if (newest.File is null) return Results.NotFound();
    using var installer = File.OpenRead(newest.File);
    return Results.Json(new
    {
        version = newest.Match.Groups[1].Value,
        url = $"{request.Scheme}://{request.Host}/downloads/{Path.GetFileName(newest.File)}",
        sha256 = Convert.ToHexStringLower(SHA256.HashData(installer)),
    });
});

app.MapGet("/downloads/{name}", (string name) =>
{
    var file = Path.Combine(releases, Path.GetFileName(name));
    return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
});

app.Run();
