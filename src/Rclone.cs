using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torvorix;

/// <summary>Something the user is shown - never a raw engine message.</summary>
public sealed class EngineException(string message) : Exception(CustomerMessage(message))
{
    private static string CustomerMessage(string text)
    {
        // Text that never mentions the engine is passed through as it is; only engine wording is
        // replaced.
        if (!text.Contains("rclone", StringComparison.OrdinalIgnoreCase)) return text;

        // An engine message the user can't act on gets a generic answer;
        // one about the drive's own id means the connection needs redoing.
        if (!text.Contains("drive_id"))
            return Localizer.Translate("Something went wrong inside Torvorix. Please try again.");

        return Localizer.Translate("Torvorix couldn't find your drive. Remove this connection and add it again.");
    }

    // Kinds of failure the callers tell apart.
    public bool CantListBuckets => Message.Contains("ListBuckets") &&
        (Message.Contains("AccessDenied", StringComparison.OrdinalIgnoreCase) || Message.Contains("403"));
    /// <summary>
    /// These checks read Message after CustomerMessage has run, so they see the reworded text.
    /// </summary>
    public bool IsMissingBucket => Message.Contains("NoSuchBucket");
    public bool IsAccessDenied => Message.Contains("AccessDenied", StringComparison.OrdinalIgnoreCase) ||
                                  Message.Contains("StatusCode: 403");
}

/// <summary>
/// Drives the engine: one background process that Torvorix starts, talks to
/// and stops - never the user, never openly.
/// Listens on an ephemeral port, so it never takes rclone's or anything else's.
/// </summary>
public static class Engine
{
    private static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "TorvorixEngine.exe");
    // Loopback only, but don't bank on that - nobody else gets to poke it.
    private static readonly string User = RandomNumberGenerator.GetHexString(16);
    private static readonly string Pass = RandomNumberGenerator.GetHexString(32);
    private static Process? process;
    private static int port;
    // HttpClient picks up the environment's HTTP_PROXY / HTTPS_PROXY and
    // NO_PROXY on its own - same as rclone itself. Timeout is off because
    // some calls here are genuinely long-running (Open() is a download);
    // every ordinary one bounds itself with an explicit CancellationToken
    // via Call, which always overrides this.
    private static readonly HttpClient Client = NewClient();
    public static readonly DateTimeOffset UnknownDate = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static HttpClient NewClient() => new()
    {
        Timeout = Timeout.InfiniteTimeSpan,
        DefaultRequestHeaders =
        {
            Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Pass))),
        },
    };

    /// <summary>
    /// Valid only after Launch has set port; before that it points at port 0.
    /// </summary>
    private static string Base => $"http://127.0.0.1:{port}";

    public static async Task Start()
    {
        await Launch();
        ApplyLimits();
        // Limits are sent before region fixing; ApplyLimits doesn't wait for its call to finish.
        await SetAmazonBucketRegions();
    }

    /// <summary>
    /// Writes an AWS S3 remote's region into its config as the location
    /// constraint, once per remote. Remotes with their own endpoint or
    /// constraint, no region, or us-east-1 are left alone.
    /// </summary>
    public static async Task SetAmazonBucketRegions()
    {
        JsonElement remotes;
        try { remotes = await Call("config/dump", new { }); }
        catch (Exception) { return; }

        foreach (var remote in remotes.EnumerateObject())
        {
            // Missing or non-string keys read as "", so each filter below treats them as unset.
            string Str(string key) => remote.Value.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            if (Str("type") != "s3") continue;
            string provider = Str("provider");
            if (provider != "" && provider != "AWS") continue;
            // A custom endpoint or an existing constraint means the user chose one; don't
            // overwrite it.
            if (Str("endpoint") != "" || Str("location_constraint") != "") continue;
            string region = Str("region");
            // us-east-1 is S3's default region and takes no location constraint.
            if (region == "" || region == "us-east-1") continue;

            try
            {
                await Call("config/update", new
                {
                    name = remote.Name,
                    parameters = new Dictionary<string, string> { ["location_constraint"] = region },
                    opt = new { obscure = true },
                });
            }
            catch (Exception) { /* keep the config as it is rather than fail the connect */ }
        }
    }

    /// <summary>
    /// Starts the background process and waits, for a bounded number of
    /// attempts, until its own HTTP API actually answers.
    /// </summary>
    private static async Task Launch()
    {
        // The port is picked once and kept, so a Restart reuses the same address.
        if (port == 0)
        {
            // Grab a free port, then give it back for the engine to bind.
            // There's a tiny window where something else could take it - rare
            // enough that the engine simply failing to start, once, isn't worth guarding against.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        var start = new ProcessStartInfo(Exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in new[] {
            "rcd", "--config", AppPaths.Config,
            "--rc-addr", $"127.0.0.1:{port}", "--rc-serve",
            // Says no instead of leaving Explorer or anything else holding
            // its own connection for a minute.
            "--low-level-retries", "2", "--contimeout", "15s",
            // The engine's log lives in the app's data folder.
            "--log-file", Path.Combine(AppPaths.Data, "engine.log"),
            "--log-level", Settings.Shared.DetailedLogging ? "DEBUG" : "NOTICE",
            "--use-server-modtime" })
            start.ArgumentList.Add(a);
        start.Environment["RCLONE_RC_USER"] = User;
        start.Environment["RCLONE_RC_PASS"] = Pass;
        process = Process.Start(start);

        // 100 attempts at 100 ms plus each probe's own 2-second limit: about ten seconds at best
        // before giving up.
        const int maxAttempts = 100, intervalMs = 100;
        for (int attempt = 0; ; attempt++)
        {
            // A successful noop is the only proof the API is listening; process start alone isn't.
            try { await Call("rc/noop", new { }, 2); break; }
            catch (Exception) when (attempt < maxAttempts - 1)
            {
                await Task.Delay(intervalMs);
            }
            // Last attempt: let the real, specific error reach the caller
            // rather than being replaced here with something generic.
        }
    }

    public static void Stop()
    {
        // Kill is asynchronous, so the process is waited for; a Restart right after reuses its port.
        if (process is { HasExited: false }) { process.Kill(); process.WaitForExit(); }
        process?.Dispose();
        process = null;
    }

    public static async Task Restart() { Stop(); await Start(); }

    /// <summary>Call the engine's API. Errors come back as exceptions with rclone's own message, clean.</summary>
    /// <remarks>
    /// <paramref name="timeoutSeconds"/> covers the whole round trip, not
    /// just connecting - set it generously for calls that are genuinely
    /// slow by nature (listing a big remote, a checksum pass), tightly for
    /// ordinary housekeeping like mkdir or rename.
    /// </remarks>
    public static async Task<JsonElement> Call(string method, object parameters,
        int timeoutSeconds = 45, CancellationToken cancel = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // Linked to the caller's token, so either the timeout or the caller's cancel stops the
        // request.
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

        HttpResponseMessage response;
        string body;
        try
        {
            // The engine reads the body as JSON only when the type is exactly application/json, without a charset.
            response = await Client.PostAsync(Base + "/" + method,
                new StringContent(JsonSerializer.Serialize(parameters), new MediaTypeHeaderValue("application/json")),
                timeout.Token);
            body = await response.Content.ReadAsStringAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new EngineException(Localizer.Translate("The server took too long to answer."));
        }

        // Parsed before the status check because error responses also carry JSON, with the message
        // under "error".
        var result = JsonDocument.Parse(body).RootElement;
        if (!response.IsSuccessStatusCode)
        {
            string message = result.TryGetProperty("error", out var e) ? e.GetString() ?? "" : body;
            throw new EngineException(Tidy(message));
        }
        return result;
    }

    /// <summary>Long-running job, polled so the interface can show progress and let it be stopped</summary>
    public static async Task RunJob(string method, Dictionary<string, object?> parameters, Transfer transfer)
    {
        // Makes the engine return a job id at once instead of blocking until the work is done.
        parameters["_async"] = true;
        var started = await Call(method, parameters);
        long id = started.GetProperty("jobid").GetInt64();
        bool stopped = false;

        while (true)
        {
            await Task.Delay(400);
            var status = await Call("job/status", new { jobid = id });
            if (status.GetProperty("finished").GetBoolean())
            {
                if (status.GetProperty("success").GetBoolean()) return;
                // A job that ends unsuccessfully after we asked it to stop is reported as a
                // cancellation, not an error.
                if (stopped) throw new OperationCanceledException();
                throw new EngineException(Tidy(status.GetProperty("error").GetString() ?? ""));
            }
            var stats = await Call("core/stats", new { group = $"job/{id}" });
            transfer.Report(stats.GetProperty("bytes").GetInt64(), stats.GetProperty("speed").GetDouble());
            // job/stop is sent only once; the loop keeps polling until the engine reports the job
            // finished.
            if (transfer.CancelRequested && !stopped)
            {
                stopped = true;
                await Call("job/stop", new { jobid = id });
            }
        }
    }

    /// <summary>Bandwidth limits, applied to the engine live - set both to 0 for no limit</summary>
    public static void ApplyLimits()
    {
        string Rate(int kib) => kib == 0 ? "off" : $"{kib}K";
        // A free licence gets no speed caps at all - just clears whatever was
        // set, rather than leaving a stale limit from a previous licensed run.
        int up = Licence.Licensed ? Settings.Shared.UploadLimitKiB : 0;
        int down = Licence.Licensed ? Settings.Shared.DownloadLimitKiB : 0;
        // Format is upload:download, e.g. 512 and 0 give "512K:off".
        string value = up == 0 && down == 0 ? "off" : Rate(up) + ":" + Rate(down);
        // Fire and forget: a failed limit call is neither awaited nor reported.
        _ = Call("core/bwlimit", new { rate = value });
    }

    /// <summary>A byte range of a remote file, streamed</summary>
    public static async Task<Stream> Open(string fs, string path, long offset, long length)
    {
        // Each path segment is escaped separately so the slashes between them survive.
        string escaped = string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
        // %5B and %5D are the escaped square brackets around the remote name.
        var request = new HttpRequestMessage(HttpMethod.Get, $"{Base}/%5B{Uri.EscapeDataString(fs)}%5D/{escaped}");
        // HTTP ranges are inclusive, so offset 100 with length 50 asks for bytes 100-149; a length
        // of 0 gives an invalid range.
        request.Headers.Range = new RangeHeaderValue(offset, offset + length - 1);
        var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new EngineException(Localizer.Translate("The server answered {0}.", (int)response.StatusCode));
        }
        return await response.Content.ReadAsStreamAsync();
    }

    private static string Tidy(string message)
    {
        // Translated here, at the boundary between engine output and app -
        // everything above shows EngineException.Message to the user, so
        // rewording one returned value covers every command.
        if (Regex.IsMatch(message, @"unable to authenticate|Login incorrect|Login authentication failed|\b530\b|401 Unauthorized",
                          RegexOptions.IgnoreCase))
            return Localizer.Translate("The username or password wasn't accepted.");
        // Keeps only what follows the last "NewFs: " prefix, which is 7 characters long.
        int prefix = message.LastIndexOf("NewFs: ", StringComparison.Ordinal);
        if (prefix >= 0) message = message[(prefix + 7)..];
        return message == "" ? Localizer.Translate("The connection failed.") : message;
    }
}
