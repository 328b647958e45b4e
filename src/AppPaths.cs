using System.IO;
using System.Text.Json;

namespace Torvorix;

/// <summary>Where the app keeps its things: one set of folders per profile.</summary>
public static class AppPaths
{
    private static readonly object Log = new();

    /// <summary>The name after --profile on the command line, or "" for the default profile.</summary>
    public static string Profile { get; } = ReadProfile();

    private static string ReadProfile()
    {
        var args = Environment.GetCommandLineArgs();
        var at = Array.IndexOf(args, "--profile");
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : "";
    }

    private static string Name => Profile == "" ? "Torvorix" : "Torvorix-" + Profile;

    private static readonly Lazy<string> DataFolder = new(() => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Name)).FullName);

    /// <summary>The per-user data folder, made when first asked for.</summary>
    public static string Data => DataFolder.Value;

    /// <summary>The folder the drive folders are made in.</summary>
    public static string Drives => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Name);

    /// <summary>The engine's config file.</summary>
    public static string Config => Path.Combine(Data, "engine.conf");

    private static string Connections => Path.Combine(Data, "connections.json");

    /// <summary>The saved connections; none when the file is missing or can't be read.</summary>
    public static List<Connection> Load()
    {
        try { return JsonSerializer.Deserialize<List<Connection>>(File.ReadAllText(Connections)) ?? []; }
        catch (Exception e) when (e is IOException or JsonException) { return []; }
    }

    public static void Save(IEnumerable<Connection> connections) =>
        File.WriteAllText(Connections, JsonSerializer.Serialize(connections, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>A line in the log, with the time it was written.</summary>
    public static void Write(string line)
    {
        lock (Log) File.AppendAllText(Path.Combine(Data, "torvorix.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
    }

    /// <summary>A line in the log only while detailed logging is on.</summary>
    public static void Debug(string line)
    {
        if (Settings.Shared.DetailedLogging) Write(line);
    }
}
