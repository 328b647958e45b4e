using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Torvorix;

/// <summary>Makes an S3 drive quieter in AWS, by setting bucket events up instead of polling
/// every bucket. AWS sends each change as one small message, so a bucket that only announces
/// changes right here is refreshed by listening to them rather than asking about every prefix
/// all the time.</summary>
internal static class S3Events
{
    /// <summary>Each drive's listening: started (or stopped) as the drives and the setting
    /// change, and taken away when a drive is forgotten.</summary>
    private static readonly Dictionary<string, CancellationTokenSource> watchers = [];

    /// <summary>Drives whose buckets are being taken out of AWS, so taking them out isn't
    /// started again while it is on its way.</summary>
    private static readonly Dictionary<string, DateTime> clearingUp = [];

    /// <summary>When each drive's listening last heard from AWS. AWS answers with no
    /// messages when there is nothing, so whoever is listening keeps asking even then,
    /// and this says they are still there.</summary>
    private static readonly ConcurrentDictionary<string, DateTime> alive = new();

    /// <summary>Whether this drive's listening is still there.</summary>
    public static bool Alive(string connectionId) =>
        alive.TryGetValue(connectionId, out var t) && DateTime.UtcNow - t < TimeSpan.FromMinutes(2);

    public static void Update(IReadOnlyList<Drive> drives)
    {
        lock (watchers)
        {
            var wanted = Settings.Shared.InstantS3Changes
                ? drives.Where(d => d.Connection.Mounted && d.Connection.Backend == "s3")
                    .ToDictionary(d => d.Connection.Id)
                : new Dictionary<string, Drive>();
            foreach (var id in watchers.Keys.Where(id => !wanted.ContainsKey(id)).ToList())
            {
                // The listener is cancelled before its entry is removed, and its heartbeat is
                // dropped with it.
                watchers[id].Cancel();
                watchers.Remove(id);
                alive.TryRemove(id, out _);
            }
            // Drives not wanted but still recorded with regions are torn down. This includes every
            // S3 drive when the setting is off.
            foreach (var d in drives.Where(d => !wanted.ContainsKey(d.Connection.Id) && Regions(d.Connection).Length > 0))
            {
                // This drive is not wanted any more, but it may still have AWS things made for it.
                if (clearingUp.TryGetValue(d.Connection.Id, out var since) && DateTime.UtcNow - since < TimeSpan.FromMinutes(10))
                    continue;  // taking them out is already on its way
                clearingUp[d.Connection.Id] = DateTime.UtcNow;
                Task.Run(() => TearDown(d.Connection));
            }
            foreach (var (id, drive) in wanted)
            {
                // An existing listener is left running, so repeated calls don't start duplicates.
                if (watchers.ContainsKey(id)) continue;
                var stop = new CancellationTokenSource();
                watchers[id] = stop;
                Task.Run(() => Watch(drive, stop.Token));
            }
        }
    }

    /// <summary>A drive is being forgotten, so its bucket events have to be taken out of AWS.</summary>
    public static async Task Remove(Connection connection)
    {
        // The listener is stopped first, so its loop ends rather than setting the events up again
        // while they are being removed.
        lock (watchers) if (watchers.Remove(connection.Id, out var stop)) stop.Cancel();
        await TearDown(connection);
    }

    /// <summary>Sets this drive's bucket events up — only in the regions its buckets are in,
    /// since a bucket has one region and an event rule has to be in the bucket's own region —
    /// and then listens to their queues. Buckets that can't have events stay out.</summary>
    private static async Task Watch(Drive drive, CancellationToken stop)
    {
        var wait = TimeSpan.FromSeconds(30);
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var aws = await AwsClient.For(drive.Connection);
                if (aws == null) return;
                var queues = await SetUp(drive.Connection, aws);
                // The wait goes back to 30 seconds once setup succeeds, so a later failure starts
                // the backoff from the beginning.
                wait = TimeSpan.FromSeconds(30);
                // The first region to fail stops the others, so the drive goes into the backoff and
                // every region is set up again.
                using var polling = CancellationTokenSource.CreateLinkedTokenSource(stop);
                try { await await Task.WhenAny(queues.Select(q => Poll(q.region, q.url, drive, aws, polling.Token))); }
                finally { polling.Cancel(); }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // Dropping the heartbeat makes Alive report false while this drive is waiting to
                // retry.
                alive.TryRemove(drive.Connection.Id, out _);
                AppPaths.Write($"no changes from AWS for {drive.Connection.Id} ({ex.Message}); trying again later");
                // Cancelling during the wait ends the loop instead of throwing out of the task.
                try { await Task.Delay(wait, stop); } catch (OperationCanceledException) { return; }
                // Doubles the wait after each failure, up to 30 minutes: 30 s, 60 s, 2 min, 4 min,
                // 8 min, 16 min, then 32 min is capped to 30 min.
                wait = TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, TimeSpan.FromMinutes(30).Ticks));
            }
        }
    }

    /// <summary>The parts of the drive's root path: its bucket first, then the folders
    /// inside it.</summary>
    private static string[] RootParts(Connection connection)
        => connection.RootPath.Split('/', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Sets the bucket events up for every bucket of the drive — a queue and a rule
    /// per region — and says which queue is in which region.</summary>
    private static async Task<List<(string region, string url)>> SetUp(Connection connection, AwsClient aws)
    {
        var root = RootParts(connection);
        // An empty root path means the drive covers every bucket the account lists, and the prefix
        // is then "".
        List<string> buckets = root.Length > 0 ? [root[0]] : await aws.ListBuckets();
        var prefix = string.Join('/', root.Skip(1));
        // Grouped by region: a queue and its rules have to be in the same region, and a rule
        // has to be in its buckets' — so each region gets its own queue and rule.
        var byRegion = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var bucket in buckets)
        {
            try
            {
                var region = await aws.BucketRegion(bucket);
                await aws.TurnOnEventBridge(bucket, region);
                // A bucket joins its region's group only after EventBridge is turned on for it, so
                // a failed bucket never appears in a rule.
                if (!byRegion.TryGetValue(region, out var names)) byRegion[region] = names = [];
                names.Add(bucket);
            }
            catch (Exception e) { AppPaths.Write($"changes from AWS: a bucket of {connection.Id} left out: {e.Message}"); }
        }
        // Throwing here sends Watch into its backoff rather than listening to nothing.
        if (byRegion.Count == 0) throw new AwsException("NoBuckets", "No bucket could send changes");

        // This name must match the one built in TearDown, or teardown can't find the rule and
        // queue.
        var name = $"torvorix-{DeviceId}-{connection.Id}";
        List<(string region, string url)> queues = [];
        foreach (var (region, names) in byRegion)
        {
            // The queue's ARN has its own region and account in it, so it is looked up
            // once the queue for the region is there.
            var url = await aws.SqsQueue(name, region);
            var queueArn = await aws.SqsQueueArn(url, region);
            var selection = new JsonObject { ["bucket"] = new JsonObject { ["name"] = new JsonArray(names.Select(n => (JsonNode)n).ToArray()) } };
            // The trailing slash keeps a prefix "docs" from also matching keys under "docsx".
            if (prefix != "") selection["object"] = new JsonObject { ["key"] = new JsonArray(new JsonObject { ["prefix"] = $"{prefix}/" }) };
            var pattern = new JsonObject
            {
                ["source"] = new JsonArray("aws.s3"),
                ["detail-type"] = new JsonArray("Object Created", "Object Deleted"),
                ["detail"] = selection
            }.ToJsonString();
            // A rule has to be in its buckets' own region, and its target is the region's queue.
            var ruleArn = await aws.PutRule(name, pattern, region);
            await aws.AllowRule(ruleArn, url, queueArn, region);
            await aws.PutTarget(name, queueArn, region);
            queues.Add((region, url));
        }
        // The regions are recorded only after every region's queue and rule exist, so TearDown
        // knows where to look.
        SetRegions(connection, [.. byRegion.Keys]);
        AppPaths.Write($"changes from AWS on for {connection.Id}: {byRegion.Values.Sum(v => v.Count)} buckets");
        return queues;
    }

    /// <summary>Listens to one region's queue and tells the drive which of its folders
    /// have changed.</summary>
    private static async Task Poll(string region, string url, Drive drive, AwsClient aws, CancellationToken stop)
    {
        var root = RootParts(drive.Connection);
        while (!stop.IsCancellationRequested)
        {
            var messages = await aws.Receive(url, region, stop);
            // Even when nothing has come, AWS has answered: the drive is still being
            // watched and there is just nothing to do.
            alive[drive.Connection.Id] = DateTime.UtcNow;
            if (messages.Count > 0)
            {
                HashSet<string> changed = new(StringComparer.Ordinal);
                foreach (var (body, _) in messages)
                {
                    // A deletion's parent changes, and the parent of a directory that may
                    // have just been deleted too, in case only the directory's own deletion
                    // was sent and not the files'.
                    var isDeletion = body.Contains("\"Object Deleted\"");
                    foreach (var path in DrivePaths(body, root))
                    {
                        var parent = Parent(path);
                        changed.Add(parent);
                        // For a deletion, the grandparent is marked too. Deleting "a/b/c.txt"
                        // marks "a/b" and "a".
                        if (isDeletion && parent != "") changed.Add(Parent(parent));
                    }
                }
                if (changed.Count > 0) drive.MarkChanged(changed);
                // Messages are deleted only after MarkChanged returns. If anything throws first,
                // they stay in the queue and are received again.
                await aws.Delete([.. messages.Select(m => m.Receipt)], url, region);
            }
        }
    }

    private static string Parent(string path)
    {
        var slash = path.LastIndexOf('/');
        // A path with no slash has the drive root "" as its parent.
        return slash < 0 ? "" : path[..slash];
    }

    /// <summary>The paths inside the drive's own folder an event names, from wherever the
    /// things it described are: only what is in that folder matters.</summary>
    private static IEnumerable<string> DrivePaths(string body, string[] root)
    {
        string bucket, key;
        try
        {
            var detail = JsonNode.Parse(body)!["detail"]!;
            bucket = detail["bucket"]!["name"]!.GetValue<string>();
            key = detail["object"]!["key"]!.GetValue<string>();
        }
        catch (Exception) { yield break; }
        // The key can come plain, or with the spaces and the percent-escaped characters
        // kept as they are — so both forms are looked at, not one of them.
        List<string> keys = [key];
        // The '+' signs are turned into spaces before unescaping, so "my+file%21" also yields "my
        // file!".
        var unquoted = Uri.UnescapeDataString(key.Replace('+', ' '));
        // When the key has no escapes, only one form is checked, so a path is not produced twice.
        if (unquoted != key) keys.Add(unquoted);
        foreach (var k in keys)
        {
            var parts = $"{bucket}/{k}".Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Only keys strictly inside the root are kept. With root ["bkt","docs"], the key
            // "docs/a.txt" gives "a.txt". The key "docs" alone, or any key in another bucket,
            // gives nothing.
            if (parts.Length <= root.Length || !parts.Take(root.Length).SequenceEqual(root)) continue;
            yield return string.Join('/', parts.Skip(root.Length));
        }
    }

    /// <summary>Goes round the regions there are drive bucket events in and takes down
    /// what is still there; a region that can't be dealt with now is left for next time.</summary>
    private static async Task TearDown(Connection connection)
    {
        var regions = Regions(connection);
        if (regions.Length == 0) return;
        AwsClient aws;
        try { aws = await AwsClient.For(connection); }
        catch (Exception) { return; }
        if (aws == null) return;

        var name = $"torvorix-{DeviceId}-{connection.Id}";
        List<string> left = [];
        foreach (var region in regions)
        {
            try
            {
                // The rule is removed before the queue, so nothing keeps targeting a queue that is
                // gone.
                await aws.DeleteRule(name, region);
                string? url = null;
                try { url = await aws.SqsQueueUrl(name, region); }
                // A region can have been left with rules but no queue; any other failure leaves the
                // region for next time.
                catch (AwsException e) when (e.Code == "QueueDoesNotExist") { }
                if (url != null) await aws.DeleteQueue(url, region);
            }
            catch (Exception e) { left.Add(region); AppPaths.Write($"couldn't remove the AWS rule for {connection.Id} in {region}: {e.Message}"); }
        }
        // Only the regions that failed stay recorded. An empty list removes the drive's entry
        // altogether.
        SetRegions(connection, [.. left]);
    }

    /// <summary>The regions this drive has AWS things made in.</summary>
    private static string[] Regions(Connection connection)
    {
        // Every read and write of the settings takes this lock, because Watch, TearDown and Update
        // run on different threads.
        lock (Settings.Shared)
            return Settings.Shared.S3EventsRegions.TryGetValue(connection.Id, out var r) ? r : [];
    }

    private static void SetRegions(Connection connection, string[] regions)
    {
        lock (Settings.Shared)
        {
            // An empty list removes the entry, so Regions returns an empty array and no teardown
            // is started for this drive.
            if (regions.Length == 0) Settings.Shared.S3EventsRegions.Remove(connection.Id);
            else Settings.Shared.S3EventsRegions[connection.Id] = regions;
            Settings.Shared.Save();
        }
    }

    /// <summary>The part of the name this app's things in AWS have, made once and kept in the settings.</summary>
    private static string DeviceId
    {
        get
        {
            lock (Settings.Shared)
            {
                if (Settings.Shared.S3EventsDevice == "")
                {
                    // The first 8 hex characters of a new GUID are made once under the lock and
                    // saved, so every later name uses the same id.
                    Settings.Shared.S3EventsDevice = Guid.NewGuid().ToString("N")[..8];
                    Settings.Shared.Save();
                }
                return Settings.Shared.S3EventsDevice;
            }
        }
    }
}

internal sealed class AwsException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
