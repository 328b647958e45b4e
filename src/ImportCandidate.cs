namespace Torvorix;

/// <summary>
/// A saved connection found on this computer rather than typed in, ready to
/// be imported.
/// </summary>
public sealed class ImportCandidate
{
    /// <summary>
    /// A new Guid per candidate, so two imports with the same Name still stay distinct.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Name { get; init; } = "";
    public string Summary { get; init; } = "";
    public string? PresetId { get; init; }
    public string Backend { get; init; } = "";
    public Dictionary<string, string> Parameters { get; init; } = new();
    /// <summary>Where in that remote the connection starts, rather than everything it can see.</summary>
    public string RootPath { get; init; } = "";

    /// <summary>
    /// A parameter the user still has to supply before this can connect.
    /// </summary>
    public string? SecretName { get; init; }
    /// <summary>
    /// Only meaningful when SecretName is set; the label defaults to "Password".
    /// </summary>
    public string SecretLabel { get; init; } = "Password";
    /// <summary>
    /// Empty until the user supplies it; whether it's plain or obscured is given by
    /// AlreadyObscured.
    /// </summary>
    public string Secret { get; init; } = "";

    /// <summary>Already obscured the way rclone itself stores secrets, rather than plain text.</summary>
    public bool AlreadyObscured { get; init; }
}
