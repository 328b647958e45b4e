using System.Collections.Concurrent;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Torvorix.Tests;

/// <summary>Amazon's services as stubs/aws serves them on this machine.</summary>
public class S3Tests
{
    public const string Bucket = "torvorix-events", Region = "eu-west-1";
    private static readonly HttpClient Http = new();

    /// <summary>An Amazon S3 remote in the engine with made-up keys; its name.</summary>
    public static async Task<string> AmazonRemote(string region, Dictionary<string, string>? extra = null)
    {
        await Setup.Engine();
        var id = Connection.NewIdentifier();
        var parameters = new Dictionary<string, string> { ["provider"] = "AWS", ["access_key_id"] = "AKIDEXAMPLE", ["secret_access_key"] = "secret", ["region"] = region };
        foreach (var (key, value) in extra ?? []) parameters[key] = value;
        await Engine.Call("config/create", new { name = id, type = "s3", parameters, opt = new { nonInteractive = true } });
        return id;
    }

    /// <summary>An Amazon S3 remote in the engine with its bucket made, and a connection rooted at the bucket.</summary>
    public static async Task<Connection> AmazonConnection()
    {
        var id = await AmazonRemote(Region);
        await Engine.SetAmazonBucketRegions();
        await Engine.Call("operations/mkdir", new { fs = id + ":" + Bucket, remote = "" });
        return new Connection { Id = id, DisplayName = "Events", PresetId = "s3", Backend = "s3", RootPath = Bucket };
    }

    /// <summary>A request the way the tests arrange things; the server routes it by its credential scope.</summary>
    private static async Task<HttpResponseMessage> Aws(HttpMethod method, string url, string service, string body, string? target = null, string region = Region)
    {
        var request = new HttpRequestMessage(method, url) { Content = new StringContent(body, Encoding.UTF8, "application/xml") };
        request.Headers.TryAddWithoutValidation("Authorization",
            $"AWS4-HMAC-SHA256 Credential=AKIDEXAMPLE/20260101/{region}/{service}/aws4_request, SignedHeaders=host, Signature=0");
        if (target != null)
        {
            request.Headers.Add("X-Amz-Target", target);
            request.Content.Headers.ContentType = new("application/x-amz-json-1." + (service == "sqs" ? "0" : "1"));
        }
        return await Http.SendAsync(request);
    }

    private static async Task<int> Waiting(string queue)
    {
        var response = await Aws(HttpMethod.Post, $"https://sqs.{Region}.amazonaws.com/", "sqs",
            JsonSerializer.Serialize(new { QueueUrl = queue, AttributeNames = new[] { "All" } }), "AmazonSQS.GetQueueAttributes");
        var attributes = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("Attributes");
        return int.Parse(attributes.GetProperty("ApproximateNumberOfMessages").GetString()!)
            + int.Parse(attributes.GetProperty("ApproximateNumberOfMessagesNotVisible").GetString()!);
    }

    /// <summary>AWS answers for a bucket without notifications with an empty NotificationConfiguration;
    /// moto does so only once the bucket has a configuration, and it keeps an EventBridge one
    /// without listing it.</summary>
    private static async Task Notifications(string host, string bucket, string region = Region) =>
        (await Aws(HttpMethod.Put, $"https://{host}/{bucket}?notification", "s3",
            "<NotificationConfiguration><EventBridgeConfiguration/></NotificationConfiguration>", region: region)).EnsureSuccessStatusCode();

    [Fact]
    public async Task ChangesInTheBucketReachTheDriveAndTheSetupIsTakenAwayAgain()
    {
        var connection = await AmazonConnection();
        await Notifications($"s3.{Region}.amazonaws.com", Bucket);
        var drive = new Drive(connection);
        Settings.Shared.InstantS3Changes = true;
        try
        {
            S3Events.Update([drive]);
            Assert.True(await Setup.Eventually(() => Task.FromResult(
                Settings.Shared.S3EventsRegions.TryGetValue(connection.Id, out var regions) && regions.SequenceEqual([Region]))));
            var name = $"torvorix-{Settings.Shared.S3EventsDevice}-{connection.Id}";
            var aws = new AwsClient("AKIDEXAMPLE", "secret", null);
            var queue = await aws.SqsQueueUrl(name, Region);

            var local = Setup.Folder("upload");
            File.WriteAllText(Path.Combine(local, "note.txt"), "hello");
            await Engine.Call("operations/copyfile", new { srcFs = local, srcRemote = "note.txt", dstFs = connection.Fs, dstRemote = "inbox/note.txt" });

            // The listener hands the note's folder to the drive, then takes the message off the queue.
            var changed = (ConcurrentDictionary<string, byte>)typeof(Drive).GetField("changed", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(drive)!;
            Assert.True(await Setup.Eventually(() => Task.FromResult(changed.ContainsKey("inbox"))));
            Assert.True(S3Events.Alive(connection.Id));
            Assert.True(await Setup.Eventually(async () => await Waiting(queue) == 0));

            await S3Events.Remove(connection);
            await Assert.ThrowsAsync<AwsException>(() => aws.SqsQueueUrl(name, Region));
            var rule = await Aws(HttpMethod.Post, $"https://events.{Region}.amazonaws.com/", "events",
                JsonSerializer.Serialize(new { Name = name }), "AWSEvents.DescribeRule");
            Assert.Contains("ResourceNotFoundException", await rule.Content.ReadAsStringAsync());
            Assert.False(Settings.Shared.S3EventsRegions.ContainsKey(connection.Id));
        }
        finally
        {
            Settings.Shared.InstantS3Changes = false;
            S3Events.Update([]);
        }
    }

    [Fact]
    public async Task OneRegionFailingSendsTheWholeDriveBackToSetUp()
    {
        // Every bucket of the account, one here and one in us-east-1.
        var connection = await AmazonConnection();
        connection.RootPath = "";
        await Notifications($"s3.{Region}.amazonaws.com", Bucket);
        (await Aws(HttpMethod.Put, "https://s3.amazonaws.com/torvorix-east", "s3", "", region: "us-east-1")).EnsureSuccessStatusCode();
        await Notifications("s3.amazonaws.com", "torvorix-east", "us-east-1");
        Settings.Shared.InstantS3Changes = true;
        try
        {
            S3Events.Update([new Drive(connection)]);
            Assert.True(await Setup.Eventually(() => Task.FromResult(S3Events.Alive(connection.Id)
                && Settings.Shared.S3EventsRegions.GetValueOrDefault(connection.Id)?.Length == 2), 60));

            // The queue in one region goes away while the other still answers.
            var aws = new AwsClient("AKIDEXAMPLE", "secret", null);
            var east = await aws.SqsQueueUrl($"torvorix-{Settings.Shared.S3EventsDevice}-{connection.Id}", "us-east-1");
            await aws.DeleteQueue(east, "us-east-1");

            Assert.True(await Setup.Eventually(() => Task.FromResult(!S3Events.Alive(connection.Id)), 60),
                "the drive still counts as listened to");
        }
        finally
        {
            Settings.Shared.InstantS3Changes = false;
            S3Events.Update([]);
            await S3Events.Remove(connection);
        }
    }

    [Fact]
    public async Task BucketRegionsAreWrittenOnlyWhereTheUserChoseNoEndpoint()
    {
        var plain = await AmazonRemote("eu-west-3");
        var own = await AmazonRemote("eu-west-3", new() { ["endpoint"] = "https://storage.example.com" });

        await Engine.SetAmazonBucketRegions();

        string? Constraint(JsonElement config) => config.TryGetProperty("location_constraint", out var v) ? v.GetString() : null;
        Assert.Equal("eu-west-3", Constraint(await Engine.Call("config/get", new { name = plain })));
        Assert.Null(Constraint(await Engine.Call("config/get", new { name = own })));
    }
}
