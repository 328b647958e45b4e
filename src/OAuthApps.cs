namespace Torvorix;

/// <summary>
/// Stand-in: the product's own OAuth app settings for each service can't be had here, so it gives
/// none and the engine signs in with its own apps.
/// </summary>
public static class OAuthApps
{
    public static Dictionary<string, string> For(string presetId) => new();
}
