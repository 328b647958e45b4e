/*
 * Tests how transfers are tracked against the engine. SlowCopy throttles the engine's bandwidth so
 * that a 4 MiB local copy runs long enough to watch, and the two copy tests check that progress
 * and then completion or cancellation show up in the Transfer's state. The limit is set through
 * the engine, not per copy, so both tests turn it off in finally. A third test checks that
 * Transfers keeps only the newest 200 entries.
 */
using Xunit;

namespace Torvorix.Tests;

public class TransferTests
{
    /// <summary>A copy of a file large enough that, held to 1 MiB/s, the job is seen running.</summary>
    private static async Task<(Transfer Transfer, Task Job, string To)> SlowCopy()
    {
        await Setup.Engine();
        var from = Setup.Folder("from");
        var to = Setup.Folder("to");
        // 4 << 20 is 4,194,304 bytes, so at 1M the copy needs about four seconds.
        File.WriteAllBytes(Path.Combine(from, "big.bin"), new byte[4 << 20]);
        await Engine.Call("core/bwlimit", new { rate = "1M" });
        var transfer = Transfers.Begin("big.bin", "Local", upload: true, 4 << 20);
        var job = Engine.RunJob("operations/copyfile", new Dictionary<string, object?>
        {
            ["srcFs"] = from, ["srcRemote"] = "big.bin", ["dstFs"] = to, ["dstRemote"] = "big.bin",
        }, transfer);
        return (transfer, job, to);
    }

    [Fact]
    public async Task ACopyReportsProgressAndFinishes()
    {
        var (transfer, job, to) = await SlowCopy();
        try
        {
            Assert.True(await Setup.Eventually(() => Task.FromResult(transfer.Bytes > 0 || job.IsCompleted)));
            // Fails the test if the throttle did not slow the copy enough for progress to be seen
            // first.
            Assert.False(job.IsCompleted, "the job ended before any progress was seen");
            await job;
            transfer.Finish();
        }
        finally { await Engine.Call("core/bwlimit", new { rate = "off" }); }
        Assert.Equal((TransferState.Finished, 4L << 20), (transfer.State, transfer.Bytes));
        Assert.Equal(4 << 20, new FileInfo(Path.Combine(to, "big.bin")).Length);
    }

    [Fact]
    public async Task ACancelledCopyEndsCancelled()
    {
        var (transfer, job, _) = await SlowCopy();
        try
        {
            Assert.True(await Setup.Eventually(() => Task.FromResult(transfer.Bytes > 0)));
            transfer.Cancel();
            // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException; the caught
            // exception is passed to Finish so the state becomes Cancelled.
            var stopped = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => job);
            transfer.Finish(stopped);
        }
        finally { await Engine.Call("core/bwlimit", new { rate = "off" }); }
        Assert.Equal(TransferState.Cancelled, transfer.State);
    }

    [Fact]
    public void OnlyTheNewest200AreKept()
    {
        var first = Transfers.Begin("first", "Local", upload: false, 1);
        // Adds 201 entries in all, so the first is evicted and the newest, "later 199", comes
        // first.
        for (var i = 0; i < 200; i++) Transfers.Begin("later " + i, "Local", upload: false, 1);

        var all = Transfers.All();
        Assert.Equal(200, all.Count);
        Assert.Equal("later 199", all[0].Name);
        Assert.DoesNotContain(first, all);
    }
}
