using System.Globalization;
using System.Text.Json;

namespace Torvorix;

public static class Localizer
{
    /// <summary>
    /// Loaded once per process; a language change takes effect on next start.
    /// </summary>
    private static readonly Dictionary<string, string> Words = Load();

    private static Dictionary<string, string> Load()
    {
        // Override first so a translation can be tried before it's finished. Like the other
        // TORVORIX_ variables, it is read only in a developer profile.
        var tag = AppPaths.Profile != ""
            ? Environment.GetEnvironmentVariable("TORVORIX_LANGUAGE")
            : null;
        // The choice in Settings wins over the language Windows uses; an
        // override above still wins over both.
        var setting = Settings.Shared.Language;
        // Tags are two-letter names such as "de", matching resources named Strings.de.json.
        tag ??= setting != "" ? setting : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream($"Strings.{tag}.json");
        // No resource for the tag means an empty table, so every string falls back to English.
        return stream == null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }

    /// <summary>English falls back to itself, so a missing translation degrades gracefully.</summary>
    public static string Translate(string english) => Words.GetValueOrDefault(english, english);

    /// <summary>
    /// Format runs on the translated text, so translations must keep the same {0}, {1}
    /// placeholders.
    /// </summary>
    public static string Translate(string english, params object[] values)
        => string.Format(CultureInfo.CurrentCulture, Translate(english), values);
}
