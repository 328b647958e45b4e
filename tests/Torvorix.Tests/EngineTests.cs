using System.Diagnostics;
using System.Net.Http;
using Xunit;

namespace Torvorix.Tests;

public class EngineTests
{
    [Fact]
    public async Task StartsListsFailsTidilyAndStops()
    {
        // The process is gone once nothing answers on its address any more.
        static async Task Gone() => Assert.True(await Setup.Eventually(async () =>
        {
            try { await Engine.Call("rc/noop", new { }, 2); return false; }
            catch (HttpRequestException) { return true; }
        }, 5), "the engine still answers after Stop");
        // One left by another test is stopped first, so this start is the test's own.
        Engine.Stop();
        await Gone();
        await Engine.Start();
        var folder = Setup.Folder("listed");
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        File.WriteAllText(Path.Combine(folder, "b.txt"), "bb");

        await Engine.Call("config/create", new { name = "files", type = "local", parameters = new { }, opt = new { nonInteractive = true } });
        var listed = Setup.List(await Engine.Call("operations/list", new { fs = "files:" + folder, remote = "" }));
        Assert.Equal(["a.txt", "b.txt"], listed.Select(e => e.GetProperty("Name").GetString()).Order());

        // What comes before the engine's "NewFs: " is taken off what the user is shown.
        var failure = await Assert.ThrowsAsync<EngineException>(() => Engine.Call("operations/list", new { fs = "nowhere:", remote = "" }));
        Assert.Equal("didn't find section in config file", failure.Message);

        // Stop returns once the process has ended, so a Restart can take its port at once.
        var pid = (await Engine.Call("core/pid", new { })).GetProperty("pid").GetInt32();
        Engine.Stop();
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        await Gone();
    }

    [Fact]
    public async Task AFreeLicenceClearsALimitLeftInTheEngine()
    {
        await Setup.Engine();
        await Engine.Call("core/bwlimit", new { rate = "1M" });
        Settings.Shared.UploadLimitKiB = 512;

        Engine.ApplyLimits();

        Assert.True(await Setup.Eventually(async () =>
            (await Engine.Call("core/bwlimit", new { })).GetProperty("rate").GetString() == "off", 10));
    }
}
