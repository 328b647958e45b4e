using System.Text.Json.Serialization;

namespace Torvorix;

/// <summary>A saved connection: one engine remote, shown as one folder in File Explorer.</summary>
public sealed class Connection
{
    /// <summary>The engine's name for the remote, which is also what the connection is known by.</summary>
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? PresetId { get; set; }
    public string Backend { get; set; } = "";
    /// <summary>The folder or bucket the connection starts at; "" is everything.</summary>
    public string RootPath { get; set; } = "";
    /// <summary>The drive folder's name under AppPaths.Drives; "" until the drive picks one.</summary>
    public string Folder { get; set; } = "";
    public bool Mounted { get; set; } = true;
    /// <summary>"" for no drive letter.</summary>
    public string DriveLetter { get; set; } = "";
    /// <summary>Bucket → the public address typed for it.</summary>
    public Dictionary<string, string> PublicUrls { get; set; } = new();
    public DateTime CreatedAt { get; set; }

    [JsonIgnore]
    public bool IsR2 => PresetId == "s3-Cloudflare";

    /// <summary>The engine's file system string for the connection's root.</summary>
    [JsonIgnore]
    public string Fs => FsAt("");

    /// <summary>The engine's file system string for a path under the root.</summary>
    public string FsAt(string path) => Id + ":" + string.Join('/', new[] { RootPath, path }.Where(p => p != ""));

    /// <summary>A new id, made only of letters and digits so it is a valid remote name.</summary>
    public static string NewIdentifier() => Guid.NewGuid().ToString("N");
}
