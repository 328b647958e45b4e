using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Torvorix;

/// <summary>New versions, from the update feed on the product's site.</summary>
public static class Updates
{
    /// <summary>A published build: its version, where the installer is, and the installer's SHA-256.</summary>
    public sealed record Release(string Version, string Url, string Sha256);

    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>What the last check found newer than this build, or null.</summary>
    public static Release? Available { get; private set; }

    /// <summary>The newest Windows release when it is newer than this build, else null.</summary>
    public static async Task<Release?> Check()
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var feed = JsonDocument.Parse(await Client.GetStringAsync(Licence.Site + "/updates/windows.json", cancel.Token)).RootElement;
        var newest = new Release(feed.GetProperty("version").GetString()!, feed.GetProperty("url").GetString()!,
            feed.GetProperty("sha256").GetString()!);
        Available = Newer(newest.Version) ? newest : null;
        return Available;
    }

    private static bool Newer(string version) => System.Version.Parse(version) > System.Version.Parse(App.Version);

    /// <summary>Checks, and only logs a check that fails.</summary>
    public static async Task CheckQuietly()
    {
        try { await Check(); }
        catch (Exception e) { AppPaths.Write("update check: " + e.Message); }
    }

    /// <summary>Downloads the installer to a folder of its own and checks it is the one the feed published.</summary>
    public static async Task<string> Download(Release release, Action<string?> progress)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Torvorix", "update-" + release.Version)).FullName;
        var installer = Path.Combine(folder, Path.GetFileName(new Uri(release.Url).LocalPath));
        using (var response = await Client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(installer);
            var buffer = new byte[81920];
            long done = 0;
            for (int read; (read = await source.ReadAsync(buffer)) > 0;)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                progress(total > 0
                    ? Localizer.Translate("Downloading Torvorix {0}… {1}%", release.Version, done * 100 / total)
                    : Localizer.Translate("Downloading Torvorix {0}…", release.Version));
            }
        }
        await using (var written = File.OpenRead(installer))
        {
            if (Convert.ToHexStringLower(await SHA256.HashDataAsync(written)) == release.Sha256.ToLowerInvariant())
                return installer;
        }
        File.Delete(installer);
        throw new InvalidDataException(Localizer.Translate("The download didn't match the published update, so it wasn't installed. Try again later."));
    }
}
