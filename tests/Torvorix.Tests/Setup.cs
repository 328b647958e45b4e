using System.Runtime.CompilerServices;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvorix.Tests;

/// <summary>Points the per-user folders at a temporary home before anything reads them, and starts the engine when a test needs it.</summary>
internal static class Setup
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "torvorix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        // Debian's rclone refuses every S3 call while this is set.
        Environment.SetEnvironmentVariable("AWS_CA_BUNDLE", null);
        // The engine the tests started ends with them.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Torvorix.Engine.Stop();
    }

    /// <summary>The engine, started through the program's own code unless it already answers.</summary>
    public static async Task Engine()
    {
        try { await Torvorix.Engine.Call("rc/noop", new { }, 2); }
        catch (Exception) { await Torvorix.Engine.Start(); }
    }

    /// <summary>A folder of its own under the temporary home.</summary>
    public static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>A local-backend remote in the engine and a connection to it, rooted at a new folder.</summary>
    public static async Task<(Connection Connection, string Root)> LocalConnection(string name = "Docs")
    {
        await Engine();
        var root = Folder("remote");
        var connection = new Connection { Id = Connection.NewIdentifier(), DisplayName = name, Backend = "local", RootPath = root };
        await Torvorix.Engine.Call("config/create", new { name = connection.Id, type = "local", parameters = new { }, opt = new { nonInteractive = true } });
        return (connection, root);
    }

    /// <summary>Waits up to the given time for something to come true.</summary>
    public static async Task<bool> Eventually(Func<Task<bool>> check, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
            if (await check()) return true;
        return await check();
    }

    public static JsonElement[] List(JsonElement result) => result.GetProperty("list").EnumerateArray().ToArray();
}
