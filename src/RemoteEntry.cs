/*
 * One remote listing entry, with display text for its icon, size and modified time.
 */
namespace Torvorix;

public sealed class RemoteEntry
{
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public bool IsDir { get; init; }
    public long Size { get; init; }
    public DateTimeOffset? Modified { get; set; }
    public string Glyph => IsDir ? "\uE8B7" : "\uE8A5";
    public string SizeText => IsDir ? "–" : UiHelpers.Bytes(Size);
    /// <summary>
    /// Converted to local time; a null time shows a dash.
    /// </summary>
    public string ModifiedText => Modified?.ToLocalTime().ToString("d MMM yyyy, HH:mm") ?? "–";
}
