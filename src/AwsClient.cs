/*
 * Talks to three AWS services without the SDK: S3 through signed REST calls that return XML, and
 * SQS and EventBridge through their JSON protocol, where each action is a POST to "/" with an
 * X-Amz-Target header. For builds a client from the keys in an rclone S3 remote's config. The
 * public methods turn their arguments into a path and query or a JSON body, pass them to S3 or to
 * Json (by way of Sqs and Events), and both of those hand the request to Send, which signs it with
 * SigV4 and sends it on one shared HttpClient. Failed calls become an AwsException carrying the
 * service's error code. AllowRule needs the ARN that PutRule returns and the ARN from SqsQueueArn,
 * and PutTarget uses the same target id that DeleteRule later removes.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Torvorix;

/// <summary>
/// The handful of AWS calls Torvorix needs to turn on bucket events and listen for them - S3 to say where the bucket
/// lives and switch its events on, SQS for the queue those events land in, EventBridge for the rule that sends them
/// there. Signed with SigV4 here rather than through the AWS SDK.
/// </summary>
internal sealed class AwsClient
{
    /// <summary>
    /// One client serves every call. Its 60-second timeout leaves room for Receive's 20-second long
    /// poll.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Send is the only reader of these three. The access key goes into the Credential field, the
    /// secret seeds the signing key, and a non-null session token is sent and signed as
    /// X-Amz-Security-Token.
    /// </summary>
    private readonly string accessKey;
    private readonly string secretKey;
    private readonly string? sessionToken;

    public AwsClient(string accessKey, string secretKey, string? sessionToken)
    {
        this.accessKey = accessKey;
        this.secretKey = secretKey;
        this.sessionToken = sessionToken;
    }

    /// <summary>Logs in with whatever keys rclone used for this AWS connection, or null if that isn't what this is.</summary>
    public static async Task<AwsClient?> For(Connection connection)
    {
        // Asks rclone for the stored settings of the remote named by connection.Id.
        var config = await Engine.Call("config/get", new { name = connection.Id });

        // A missing setting and a non-string setting both read as "", so every check below
        // compares against "".
        static string Option(string key, JsonElement config) =>
            config.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

        // Only AWS's own S3 at its usual endpoint - other S3-compatible providers don't have these services
        if (Option("type", config) != "s3") { return null; }
        var provider = Option("provider", config);
        var endpoint = Option("endpoint", config);

        // The or-pattern binds to provider before && applies, so both an empty provider and "AWS"
        // are accepted, but only when no custom endpoint is set.
        if (provider is "" or "AWS" && endpoint == "")
        {
            var keyId = Option("access_key_id", config);
            var secret = Option("secret_access_key", config);
            if (keyId == "" || secret == "") { return null; } // signed in another way (a role, a profile) - not ours

            // An empty token is stored as null, so Send adds no security-token header.
            var token = Option("session_token", config);

            return new AwsClient(keyId, secret, token != "" ? token : null);
        }

        return null;
    }

    public async Task<List<string>> ListBuckets()
    {
        // Listing buckets is a global call, signed for us-east-1 against the global host. The
        // lazy, Singleline pattern takes the first Name inside each Bucket element, even across
        // line breaks.
        var (xml, _) = await S3("GET", "us-east-1", "/");

        return Regex.Matches(xml, @"<Bucket>.*?<Name>(.*?)</Name>", RegexOptions.Singleline)
            .Select(m => m.Groups[1].Value).ToList();
    }

    /// <summary>Where a bucket lives. S3 names the bucket's region in its answer, whatever the status of that answer.</summary>
    public async Task<string> BucketRegion(string bucket)
    {
        // anyStatus keeps S3 from throwing on a redirect or a refusal, because those answers still
        // carry the region header.
        var (_, response) = await S3("HEAD", "us-east-1", "/" + bucket, anyStatus: true);

        if (response.Headers.TryGetValues("x-amz-bucket-region", out var values) &&
            values.FirstOrDefault() is { Length: > 0 } region)
        {
            return region;
        }

        throw new AwsException("NoRegion", $"S3 didn't say where the bucket is ({(int)response.StatusCode})");
    }

    /// <summary>Switches the bucket's events on. Its other notifications survive the change, since the settings are read back and put again whole.</summary>
    public async Task TurnOnEventBridge(string bucket, string region)
    {
        // The query pair ("notification", "") is both signed and sent as "notification=", which
        // selects the bucket's notification settings.
        var (xml, _) = await S3("GET", region, "/" + bucket, [("notification", "")]);

        // If EventBridge is already on, no PUT is made, so calling this again changes nothing.
        if (xml.Contains("<EventBridgeConfiguration"))
        {
            return;
        }

        if (xml.IndexOf("</NotificationConfiguration>", StringComparison.Ordinal) >= 0)
        {
            // The new element goes just before the closing tag, so any queue, topic or function
            // settings already present stay in the body that is put back.
            xml = xml.Insert(xml.IndexOf("</NotificationConfiguration>", StringComparison.Ordinal), "<EventBridgeConfiguration></EventBridgeConfiguration>");
        }
        else
        {
            // Nothing configured at all, so the wrapper comes back as a single self-closing tag - open it up and put
            // the setting inside.
            var empty = Regex.Match(xml, @"<NotificationConfiguration[^>]*/>");
            if (empty is not { Success: true })
            {
                throw new AwsException("UnexpectedNotifications", "Couldn't read the bucket's notifications");
            }

            // Value[..^2] drops the trailing "/>". That leaves the opening tag with its
            // attributes, which is then closed with ">" and followed by the setting and an
            // explicit closing tag.
            xml = xml.Remove(empty.Index, empty.Length)
                .Insert(empty.Index, empty.Value[..^2] + "><EventBridgeConfiguration></EventBridgeConfiguration></NotificationConfiguration>");
        }

        var body = Encoding.UTF8.GetBytes(xml);

        // Content-MD5 is the base64 MD5 of the exact bytes sent, so body must not change after
        // this hash is taken.
        await S3("PUT", region, "/" + bucket, [("notification", "")],
            new Dictionary<string, string> { ["Content-MD5"] = Convert.ToBase64String(MD5.HashData(body)) }, body);
    }

    public async Task<string> SqsQueueUrl(string name, string region)
    {
        // A missing queue arrives here as an AwsException thrown by Json, not as a null URL.
        var response = await Sqs("GetQueueUrl", new JsonObject { ["QueueName"] = name }, region);

        return response["QueueUrl"]?.GetValue<string>() ?? throw new AwsException("NoQueue", "SQS returned no queue");
    }

    /// <summary>The queue's URL, making the queue first if there isn't one yet.</summary>
    public async Task<string> SqsQueue(string name, string region)
    {
        string? url;

        try
        {
            // Any AwsException from the lookup leads to a create attempt, not only a missing
            // queue. If the create fails, its error propagates.
            url = await SqsQueueUrl(name, region);
        }
        catch (AwsException)
        {
            // SQS attribute values are strings. 86400 seconds is 24 hours of retention.
            var created = await Sqs("CreateQueue", new JsonObject
            {
                ["QueueName"] = name,
                ["Attributes"] = new JsonObject { ["MessageRetentionPeriod"] = "86400" }, // a day is plenty - it's polled a few times a minute
            }, region);

            url = created["QueueUrl"]?.GetValue<string>();

            if (url is null)
            {
                throw new AwsException("NoQueue", "SQS returned no queue");
            }
        }

        return url;
    }

    public async Task<string> SqsQueueArn(string url, string region)
    {
        var response = await Sqs("GetQueueAttributes", new JsonObject
        {
            ["QueueUrl"] = url,
            ["AttributeNames"] = new JsonArray("QueueArn"),
        }, region);

        // The ARN sits under the Attributes object, keyed by the name requested in AttributeNames.
        return response["Attributes"]?["QueueArn"]?.GetValue<string>() ?? throw new AwsException("NoQueueArn", "SQS returned no queue ARN");
    }

    /// <summary>Lets nothing but this one rule send to the queue.</summary>
    public async Task AllowRule(string ruleArn, string url, string queueArn, string region)
    {
        // Setting Policy replaces whatever policy the queue had. The ArnEquals condition on
        // aws:SourceArn limits the EventBridge service principal to messages from ruleArn.
        var policy = new JsonObject
        {
            ["Version"] = "2012-10-17",
            ["Statement"] = new JsonArray(new JsonObject
            {
                ["Effect"] = "Allow",
                ["Principal"] = new JsonObject { ["Service"] = "events.amazonaws.com" },
                ["Action"] = "sqs:SendMessage",
                ["Resource"] = queueArn,
                ["Condition"] = new JsonObject { ["ArnEquals"] = new JsonObject { ["aws:SourceArn"] = ruleArn } },
            }),
        };

        await Sqs("SetQueueAttributes", new JsonObject
        {
            ["QueueUrl"] = url,
            ["Attributes"] = new JsonObject { ["Policy"] = policy.ToJsonString() },
        }, region);
    }

    /// <summary>
    /// Waits up to twenty seconds for what S3 sent, taking ten messages at most, and hands back each one's body with
    /// the receipt that deletes it.
    /// </summary>
    public async Task<List<(string Body, string Receipt)>> Receive(string url, string region, CancellationToken stop)
    {
        // The stop token reaches both the HTTP send and the body read in Json, so a poll can be
        // cut short during its 20-second wait.
        var response = await Sqs("ReceiveMessage", new JsonObject
        {
            ["QueueUrl"] = url,
            ["MaxNumberOfMessages"] = 10,
            ["WaitTimeSeconds"] = 20,
        }, region, stop);

        // An empty queue answers without a Messages array, which gives an empty list.
        var messages = response["Messages"]?.AsArray() ?? new JsonArray();

        // Entries that lack a body or a receipt handle are dropped rather than returned with
        // nulls.
        return messages.Select(m => (Body: m?["Body"]?.GetValue<string>(), Receipt: m?["ReceiptHandle"]?.GetValue<string>()))
            .Where(m => m.Body is not null && m.Receipt is not null)
            .Select(m => (Body: m.Body!, Receipt: m.Receipt!))
            .ToList();
    }

    public async Task Delete(string[] receipts, string url, string region)
    {
        // With nothing to delete, no request is made at all.
        if (receipts.Length == 0) { return; }

        var entries = new JsonArray(receipts.Select((r, i) => (JsonNode)new JsonObject
        {
            // Batch entry ids only need to be unique within the request, so indices "0", "1", and
            // so on are enough. One Receive yields at most ten receipts, which fits a single SQS
            // batch.
            ["Id"] = i.ToString(CultureInfo.InvariantCulture),
            ["ReceiptHandle"] = r,
        }).ToArray());

        await Sqs("DeleteMessageBatch", new JsonObject { ["QueueUrl"] = url, ["Entries"] = entries }, region);
    }

    public Task DeleteQueue(string url, string region) =>
        Sqs("DeleteQueue", new JsonObject { ["QueueUrl"] = url }, region);

    public async Task<string> PutRule(string name, string pattern, string region)
    {
        // The rule is created, or updated if one with this name exists. The pattern string is
        // passed through as given, and the returned RuleArn is what AllowRule's condition matches.
        var response = await Events("PutRule", new JsonObject
        {
            ["Name"] = name,
            ["EventPattern"] = pattern,
            ["State"] = "ENABLED",
            ["Description"] = "Torvorix: tells this computer about changes so its drive updates straight away",
        }, region);

        return response["RuleArn"]?.GetValue<string>() ?? throw new AwsException("NoRuleArn", "EventBridge returned no rule");
    }

    public async Task PutTarget(string rule, string queueArn, string region)
    {
        var response = await Events("PutTargets", new JsonObject
        {
            ["Rule"] = rule,
            ["Targets"] = new JsonArray(new JsonObject { ["Id"] = "torvorix", ["Arn"] = queueArn }),
        }, region);

        // PutTargets can succeed overall while reporting failed entries, so the count is checked.
        // When the count is absent, the null comparison is false and nothing is thrown.
        if (response["FailedEntryCount"]?.GetValue<int>() > 0)
        {
            throw new AwsException("TargetFailed", response["FailedEntries"]?.ToJsonString() ?? "");
        }
    }

    public async Task DeleteRule(string name, string region)
    {
        try
        {
            // The target has to be removed before the rule can be deleted. The id "torvorix"
            // matches the one PutTarget sets.
            await Events("RemoveTargets", new JsonObject { ["Rule"] = name, ["Ids"] = new JsonArray("torvorix") }, region);
            await Events("DeleteRule", new JsonObject { ["Name"] = name }, region);
        }
        catch (AwsException ex) when (ex.Code.EndsWith("ResourceNotFoundException"))
        {
            // already gone
        }
    }

    // --- the services themselves

    private async Task<(string Xml, HttpResponseMessage Response)> S3(string method, string region, string path, (string K, string V)[]? query = null,
        Dictionary<string, string>? headers = null, byte[]? body = null, bool anyStatus = false)
    {
        // us-east-1 is served by the global host, and every other region by its regional host.
        var host = region == "us-east-1" ? "s3.amazonaws.com" : $"s3.{region}.amazonaws.com";

        // S3 calls pass the default token, so they cannot be cancelled.
        var response = await Send("s3", region, method, host, path, query ?? [], headers ?? [], body ?? [], default);
        var xml = await response.Content.ReadAsStringAsync();

        if (!anyStatus && !response.IsSuccessStatusCode)
        {
            // The error code and message come from the XML error body. If there is no Code
            // element, for example with an empty body, the code becomes something like "HTTP 403".
            var code = Regex.Match(xml, @"<Code>(.*?)</Code>").Groups[1].Value;
            var message = Regex.Match(xml, @"<Message>(.*?)</Message>").Groups[1].Value;

            throw new AwsException(code is not "" ? code : $"HTTP {(int)response.StatusCode}", message);
        }

        return (xml, response);
    }

    private Task<JsonNode> Sqs(string action, JsonObject parameters, string region, CancellationToken stop = default)
        => Json("sqs", "AmazonSQS." + action, "application/x-amz-json-1.0", parameters, region, stop);

    private Task<JsonNode> Events(string action, JsonObject parameters, string region)
        => Json("events", "AWSEvents." + action, "application/x-amz-json-1.1", parameters, region, default);

    private async Task<JsonNode> Json(string service, string target, string contentType, JsonObject parameters, string region, CancellationToken stop)
    {
        var body = Encoding.UTF8.GetBytes(parameters.ToJsonString());
        var response = await Send(service, region, "POST", $"{service}.{region}.amazonaws.com", "/", [], new()
        {
            ["Content-Type"] = contentType,
            ["X-Amz-Target"] = target,
        }, body, stop);

        var text = await response.Content.ReadAsStringAsync(stop);
        JsonNode reply;

        try
        {
            // A body that is empty, null or not JSON becomes an empty object. A success then
            // returns {}, and a failure falls back to the HTTP status as its code.
            reply = JsonNode.Parse(text) ?? new JsonObject();
        }
        catch (JsonException)
        {
            reply = new JsonObject();
        }

        if (!response.IsSuccessStatusCode)
        {
            var type = reply["__type"]?.GetValue<string>() ?? $"HTTP {(int)response.StatusCode}";

            // Only the part after the last '#' is kept as the code. The message is read under
            // either casing of its key.
            throw new AwsException(type.Split('#').Last(), reply["message"]?.GetValue<string>() ?? reply["Message"]?.GetValue<string>() ?? "");
        }

        return reply;
    }

    private async Task<HttpResponseMessage> Send(string service, string region, string method, string host, string path,
        (string K, string V)[] query, Dictionary<string, string> headers, byte[] body, CancellationToken stop)
    {
        var now = DateTime.UtcNow;
        var stamp = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        // The date scope is the first eight characters of the stamp, for example "20240102" from
        // "20240102T030405Z".
        var day = stamp[..8];

        // Each path segment is encoded on its own, so slashes survive: "/my bucket" becomes
        // "/my%20bucket".
        var encodedPath = string.Join('/', path.Split('/').Select(Encode));
        // Query pairs are encoded first and then sorted ordinally by key, then by value, as the
        // canonical request requires.
        var queryString = string.Join('&', query.Select(q => (K: Encode(q.K), V: Encode(q.V))).OrderBy(q => q.K, StringComparer.Ordinal).ThenBy(q => q.V, StringComparer.Ordinal)
            .Select(q => $"{q.K}={q.V}"));

        // This is the payload hash, including for an empty body. The same value is the last line
        // of the canonical request and is sent as X-Amz-Content-Sha256.
        var hash = Hex(SHA256.HashData(body));

        // The caller's headers are copied into a new dictionary. Host, date and payload hash are
        // added, so they are always signed.
        var all = new Dictionary<string, string>(headers) { ["Host"] = host, ["X-Amz-Date"] = stamp, ["X-Amz-Content-Sha256"] = hash };
        if (sessionToken is not null)
        {
            all["X-Amz-Security-Token"] = sessionToken;
        }

        // Header names are lowercased and values trimmed before the ordinal sort. signedHeaders
        // then reads like "content-type;host;x-amz-content-sha256;...".
        var sorted = all.Select(h => (Name: h.Key.ToLowerInvariant(), Value: h.Value.Trim())).OrderBy(h => h.Name, StringComparer.Ordinal).ToList();
        var signedHeaders = string.Join(';', sorted.Select(h => h.Name));

        // Every canonical header line ends in "\n", so the joined header block is followed by a
        // blank line before signedHeaders.
        var canonical = string.Join('\n', method, encodedPath, queryString, string.Concat(sorted.Select(h => h.Name + ":" + h.Value + "\n")),
            signedHeaders, hash);

        var scope = $"{day}/{region}/{service}/aws4_request";
        var toSign = string.Join('\n', "AWS4-HMAC-SHA256", stamp, scope, Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))));

        // The signing key is chained through HMACs: "AWS4"+secret keys the day, that result keys
        // the region, then the service, then "aws4_request".
        var key = Encoding.UTF8.GetBytes("AWS4" + secretKey);
        foreach (var part in new[] { day, region, service, "aws4_request" })
        {
            key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
        }

        var signature = Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(toSign)));

        // The URL is built from the same encoded path and query that were signed, so what is sent
        // matches the signature.
        var request = new HttpRequestMessage(new HttpMethod(method), "https://" + host + encodedPath + (queryString != "" ? "?" + queryString : ""));

        // PUT and POST always get a body, even an empty one.
        if (body.Length > 0 || (method is "PUT" or "POST"))
        {
            request.Content = new ByteArrayContent(body);
        }

        foreach (var (name, value) in all)
        {
            // Host is signed but not added here, because HttpClient sets it from the URL, and that
            // gives the same host that was signed.
            if (name is "Host") { continue; }

            // HttpClient treats Content-Type and Content-MD5 as content headers, so they go on the
            // content, which is created for them if it does not exist yet.
            if (name is "Content-Type" or "Content-MD5")
            {
                request.Content ??= new ByteArrayContent(body);
                request.Content.Headers.TryAddWithoutValidation(name, value);
            }
            else
            {
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }

        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("AWS4-HMAC-SHA256",
            $"Credential={accessKey}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");

        return await Http.SendAsync(request, stop);
    }

    // SigV4's percent-encoding: every byte but the unreserved characters is escaped.
    private static string Encode(string text)
    {
        var builder = new StringBuilder();

        foreach (var c in Encoding.UTF8.GetBytes(text))
        {
            if (c is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z' or >= (byte)'0' and <= (byte)'9'
                or (byte)'-' or (byte)'_' or (byte)'.' or (byte)'~')
            {
                // Unreserved ASCII bytes pass through unchanged.
                builder.Append((char)c);
            }
            else
            {
                // Every other UTF-8 byte becomes %XX in uppercase hex: a space gives %20, and "é"
                // gives %C3%A9.
                builder.Append('%').Append(c.ToString("X2", CultureInfo.InvariantCulture));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// SigV4 hashes and signatures are written as lowercase hex.
    /// </summary>
    private static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);
}
