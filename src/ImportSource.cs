using System.IO;
using System.Xml.Linq;

namespace Torvorix;

/// <summary>Another app on this computer whose saved connections can be imported.</summary>
public sealed class ImportSource(string name, string location, bool isDuck, Func<string, List<ImportCandidate>> load)
{
    public string Name { get; } = name;
    /// <summary>Where the app keeps its connections on this computer.</summary>
    public string Location { get; } = location;
    /// <summary>Cyberduck or Mountain Duck, whose passwords stay in the Windows Credential Manager.</summary>
    public bool IsDuck { get; } = isDuck;

    public List<ImportCandidate> Load(string location) => load(location);
}

public static class ImportSources
{
    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>The sources found on this computer.</summary>
    public static List<ImportSource> Available =>
    [
        .. new[]
        {
            new ImportSource("Cyberduck", Path.Combine(AppData, "Cyberduck", "Bookmarks"), true, Bookmarks),
            new ImportSource("Mountain Duck", Path.Combine(AppData, "Mountain Duck", "Bookmarks"), true, Bookmarks),
            new ImportSource("rclone", Path.Combine(AppData, "rclone", "rclone.conf"), false, Remotes),
        }.Where(s => Directory.Exists(s.Location) || File.Exists(s.Location)),
    ];

    /// <summary>The catalog's preset for a backend whose pinned options these parameters share.</summary>
    private static Preset? Fitting(string backend, Dictionary<string, string> parameters) =>
        Catalog.Shared.Presets.OrderByDescending(p => p.Fixed.Count)
            .FirstOrDefault(p => p.Backend == backend && p.Fixed.All(f => parameters.GetValueOrDefault(f.Key) == f.Value));

    private static string Summary(Preset? preset, string kind, string user, string host) =>
        (preset?.Title ?? kind) + " · " + (user != "" && host != "" ? user + "@" + host : host != "" ? host : user);

    /// <summary>The .duck bookmarks in a folder; one that can't be read is left out.</summary>
    private static List<ImportCandidate> Bookmarks(string folder)
    {
        var found = new List<ImportCandidate>();
        foreach (var file in Directory.GetFiles(folder, "*.duck").Order())
        {
            try { found.Add(Bookmark(file)); }
            catch (Exception e) when (e is System.Xml.XmlException or IOException or InvalidOperationException)
            {
                AppPaths.Write($"import: {Path.GetFileName(file)} left out: {e.Message}");
            }
        }
        return found;
    }

    private static ImportCandidate Bookmark(string file)
    {
        // A property list: each <key> is followed by its value.
        var dict = XDocument.Load(file).Root?.Element("dict") ?? throw new InvalidOperationException("not a bookmark");
        var values = new Dictionary<string, string>();
        foreach (var key in dict.Elements("key"))
            if (key.ElementsAfterSelf().FirstOrDefault() is { } value) values[key.Value] = value.Value;

        string Value(string key) => values.GetValueOrDefault(key, "").Trim();
        var protocol = Value("Protocol");
        var host = Value("Hostname");
        var port = Value("Port");
        var user = Value("Username");
        var parameters = new Dictionary<string, string>();
        string backend = "", secret = "pass", label = "Password";
        switch (protocol)
        {
            case "sftp" or "ftp" or "ftps":
                backend = protocol == "sftp" ? "sftp" : "ftp";
                parameters["host"] = host;
                if (port != "") parameters["port"] = port;
                if (user != "") parameters["user"] = user;
                if (protocol == "ftps") parameters["explicit_tls"] = "true";
                break;
            case "dav" or "davs":
                backend = "webdav";
                parameters["url"] = (protocol == "davs" ? "https://" : "http://") + host + (port != "" ? ":" + port : "");
                if (user != "") parameters["user"] = user;
                break;
            case "s3":
                backend = "s3";
                parameters["provider"] = host == "" || host.EndsWith("amazonaws.com") ? "AWS"
                    : host.Contains("r2.cloudflarestorage.com") ? "Cloudflare"
                    : host.Contains("wasabisys.com") ? "Wasabi" : "Other";
                if (parameters["provider"] != "AWS") parameters["endpoint"] = host;
                parameters["access_key_id"] = user;
                (secret, label) = ("secret_access_key", "Secret access key");
                break;
            case "b2":
                backend = "b2";
                parameters["account"] = user;
                (secret, label) = ("key", "Application key");
                break;
            case "azure":
                backend = "azureblob";
                parameters["account"] = user;
                (secret, label) = ("key", "Account key");
                break;
        }
        var preset = backend == "" ? null : Fitting(backend, parameters);
        return new ImportCandidate
        {
            Name = Value("Nickname") != "" ? Value("Nickname") : host,
            Summary = Summary(preset, protocol.ToUpperInvariant(), backend == "s3" ? "" : user, host),
            PresetId = preset?.Id,
            Backend = backend,
            Parameters = parameters,
            RootPath = Value("Path").Trim('/'),
            SecretName = preset == null ? null : secret,
            SecretLabel = label,
        };
    }

    /// <summary>The remotes in the engine's own config file, secrets already obscured.</summary>
    private static List<ImportCandidate> Remotes(string file)
    {
        var sections = new List<(string Name, Dictionary<string, string> Values)>();
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) sections.Add((line[1..^1], new()));
            else if (sections.Count > 0 && line.IndexOf('=') is > 0 and var at && !line.StartsWith('#') && !line.StartsWith(';'))
                sections[^1].Values[line[..at].Trim()] = line[(at + 1)..].Trim();
        }
        return sections.Where(s => s.Values.ContainsKey("type")).Select(s =>
        {
            var backend = s.Values["type"];
            var parameters = s.Values.Where(v => v.Key != "type").ToDictionary();
            var preset = Fitting(backend, parameters);
            var host = parameters.GetValueOrDefault("host") ?? parameters.GetValueOrDefault("url") ?? parameters.GetValueOrDefault("endpoint") ?? "";
            return new ImportCandidate
            {
                Name = s.Name, Summary = Summary(preset, backend, parameters.GetValueOrDefault("user", ""), host),
                PresetId = preset?.Id, Backend = backend, Parameters = parameters, AlreadyObscured = true,
            };
        }).ToList();
    }
}
