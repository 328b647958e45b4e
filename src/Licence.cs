/*
 * Keeps a signed licence token on disk and decides from it whether the app is licensed. Activate,
 * CheckIn and Deactivate reach the licence server through Request, which turns network errors and
 * non-success replies into a LicenceError. A successful reply goes through Store, which refuses
 * any token Verify rejects, before Save writes the file and raises Changed. Current rereads and
 * re-verifies the file on every access and also requires a matching device id, a recent enough
 * major version and an unexpired token. CheckIn refreshes at most once per 24 hours and drops the
 * stored licence when the server reports it revoked, deactivated or invalid.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Torvorix;

/// <summary>
/// Licence validation. The token from the licence server is stored in the
/// app's data folder and verified against the embedded public key each time
/// it is read.
/// </summary>
public static class Licence
{
    private const string PublicKey = "xXBeXvhgVJIIrZMC3WHn0gjbtExLmdboyjABWdAFuU0";

    /// <summary>
    /// Current rejects a token whose Major is below this.
    /// </summary>
    private const int MajorVersion = 1;

    public static readonly string Site = DefaultSite();

    /// <summary>
    /// A single shared client; hitting the 20-second timeout raises TaskCanceledException, which
    /// Request maps to server_error.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Developer profiles can point at another site.</summary>
    private static string DefaultSite()
    {
        // Only a developer profile (non-empty Profile) can point at another site, and only when
        // the variable is set.
        if (AppPaths.Profile != "" && Environment.GetEnvironmentVariable("TORVORIX_SITE") is { } site)
        {
            return site;
        }
        return "https://licence-server.example";
    }

    private static string StoredFile => Path.Combine(AppPaths.Data, "licence.json");

    public static event Action? Changed;

    public static LicenceToken? Current
    {
        get
        {
            // Nothing is cached: each access reads the file and checks the signature, so a Save
            // shows up at once, and so does each read of Licensed.
            if (Load() is not { } stored || Verify(stored.Token) is not { } t)
            {
                return null;
            }
            // Exp is in Unix seconds, and a token counts as expired once the current time reaches
            // it.
            return t.Dev == DeviceId && t.Major >= MajorVersion && DateTimeOffset.FromUnixTimeSeconds(t.Exp) > DateTimeOffset.UtcNow
                ? t
                : null;
        }
    }

    /// <summary>
    /// The environment bypass works only in a developer profile.
    /// </summary>
    public static bool Licensed =>
        Current != null || (AppPaths.Profile != "" && Environment.GetEnvironmentVariable("TORVORIX_LICENSED") == "1");

    /// <summary>
    /// Stable per Windows install, so the same machine counts as the same activation.
    /// Derived from the fixed machine GUID, but hashed, so the raw value never
    /// leaves the box.
    /// </summary>
    public static string DeviceId { get; } = MakeDeviceId();

    private static string MakeDeviceId()
    {
        // A missing value reads as "unknown", so every such machine hashes to the same id.
        var guid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "unknown") as string;
        // SHA-256 gives 32 bytes, which is 64 hex characters; the id keeps the first 32
        // characters, or 128 bits.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("torvorix-device:" + guid)))[..32];
    }

    private static Stored? Load()
    {
        try
        {
            // A missing file raises an IOException, so having no licence reads as null here.
            return JsonSerializer.Deserialize<Stored>(File.ReadAllText(StoredFile));
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return null;
        }
    }

    private static void Save(Stored? stored)
    {
        if (stored == null)
        {
            // Changed fires whether a licence was removed or written.
            File.Delete(StoredFile);
        }
        else
        {
            File.WriteAllText(StoredFile, JsonSerializer.Serialize(stored));
        }
        Changed?.Invoke();
    }

    private static byte[] Base64Url(string text)
    {
        // Turns base64url into standard base64 and pads it to a multiple of four. For example, 43
        // characters gives (43+3)/4*4 = 44, so one '=' is added.
        var base64 = text.Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight((base64.Length + 3) / 4 * 4, '=');
        return Convert.FromBase64String(base64);
    }

    private static LicenceToken? Verify(string token)
    {
        var parts = token.Split('.');
        // A token is payload.signature, both base64url; anything other than exactly one dot is
        // rejected.
        if (parts.Length != 2)
        {
            return null;
        }
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(Base64Url(PublicKey)));
            // The signature covers the payload's encoded text as received, so it is checked before
            // that text is decoded.
            var body = Encoding.UTF8.GetBytes(parts[0]);
            verifier.BlockUpdate(body, 0, body.Length);
            if (!verifier.VerifySignature(Base64Url(parts[1]))) return null;

            var decoded = JsonSerializer.Deserialize<LicenceToken>(Base64Url(parts[0]), Options);
            // Only version 1 payloads are accepted, even with a valid signature.
            return decoded is { Version: 1 } ? decoded : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or ArgumentException)
        {
            // Malformed base64, JSON or key input of these kinds reads as no token rather than an
            // error.
            return null;
        }
    }

    /// <summary>Keeps letters and digits, upcased, grouped MB-XXXXX-... in fives.</summary>
    private static string Normalise(string key)
    {
        // Traced example: " mb-abcde fghij" becomes "MBABCDEFGHIJ", then "ABCDEFGHIJ" once the
        // prefix is stripped, then "MB-ABCDE-FGHIJ". The last group may be shorter than five.
        var canon = new string(key.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (canon.StartsWith("MB")) canon = canon[2..];
        return "MB-" + string.Join('-', canon.Chunk(5).Select(c => new string(c)));
    }

    public static async Task Activate(string key)
    {
        key = Normalise(key);
        var result = await Request("activate", new
        {
            licenceKey = key,
            deviceId = DeviceId,
            deviceName = Environment.MachineName,
            platform = "windows",
            appVersion = App.Version,
        });
        // If the reply's token fails verification, Store throws before Save, so the previously
        // stored licence stays in place.
        Store(key, result);
    }

    public static async Task Deactivate()
    {
        // The server is told first; if Request throws, Save(null) is never reached and the local
        // licence remains.
        if (Load() is { } stored) await Request("deactivate", new { licenceKey = stored.Key, deviceId = DeviceId });
        Save(null);
    }

    /// <summary>Refresh at most once a day so revoking a key takes effect without reinstall.</summary>
    public static async Task CheckIn()
    {
        // Returns when no licence is stored or it was checked less than 24 hours ago; Store sets
        // CheckedAt on every successful activation or refresh.
        if (Load() is not { } stored || DateTime.UtcNow - stored.CheckedAt < TimeSpan.FromHours(24))
        {
            return;
        }
        try
        {
            var key = stored.Key;
            var result = await Request("refresh", new { token = stored.Token });
            Store(key, result);
        }
        catch (LicenceError e) when (e.Code is "revoked" or "deactivated" or "invalid_key")
        {
            Save(null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or LicenceError)
        {
            // CheckedAt is left unchanged, so the stored licence is kept and the next CheckIn
            // tries the server again.
            AppPaths.Write($"licence check: {e.Message}");
        }
    }

    private static void Store(string key, JsonElement result)
    {
        var token = result.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
        // A reply without a token yields "", which has no dot and fails Verify, so it is refused
        // as bad_token.
        if (Verify(token) == null) throw new LicenceError("bad_token", Localizer.Translate("The licence server sent a licence this app can't verify."), new());
        Save(new Stored { Key = key, Token = token, CheckedAt = DateTime.UtcNow });
    }

    private static async Task<JsonElement> Request(string path, object body)
    {
        HttpResponseMessage response;
        try
        {
            response = await Client.PostAsync(Site + "/api/v1/" + path,
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new LicenceError("server_error", Localizer.Translate("The licence server couldn't be reached. Try again in a moment."), new());
        }

        var text = await response.Content.ReadAsStringAsync();
        JsonElement json;
        // An unparseable body leaves json at its default, not an object, so the error path below
        // uses server_error and the generic message.
        try { json = JsonDocument.Parse(text).RootElement; } catch (JsonException) { json = default; }

        if (response.IsSuccessStatusCode) return json;

        var hasJson = json.ValueKind == JsonValueKind.Object;
        // Each activation reports its device name and platform, and a null name shows as
        // "Unknown".
        var activations = hasJson && json.TryGetProperty("activations", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(a => (
                Name: a.GetProperty("deviceName").GetString() ?? "Unknown",
                Platform: a.GetProperty("platform").GetString() ?? "")).ToList()
            : new List<(string, string)>();
        // The code and message come from the JSON body when there is one; without one, it is
        // server_error with the translated generic message. A JSON body lacking message gives an
        // empty message.
        throw new LicenceError(
            hasJson && json.TryGetProperty("error", out var code) ? code.GetString() ?? "server_error" : "server_error",
            hasJson && json.TryGetProperty("message", out var msg) ? msg.GetString() ?? "" : Localizer.Translate("The licence server couldn't be reached. Try again in a moment."),
            activations);
    }

    /// <summary>
    /// The shape of licence.json: the normalised key, the last verified token, and when it was
    /// fetched, which sets CheckIn's 24-hour gap.
    /// </summary>
    private sealed class Stored
    {
        public string Key { get; set; } = "";
        public string Token { get; set; } = "";
        public DateTime CheckedAt { get; set; }
    }
}

/// <summary>
/// The token payload: v, iat and lid map by attribute, and the other fields match by
/// case-insensitive name through Options.
/// </summary>
public sealed class LicenceToken
{
    [JsonPropertyName("v")]
    public int Version { get; set; }
    [JsonPropertyName("iat")]
    public long IssuedAt { get; set; }
    public long Exp { get; set; }
    [JsonPropertyName("lid")]
    public string LicenceId { get; set; } = "";
    public string Email { get; set; } = "";
    public string Dev { get; set; } = "";
    public int Major { get; set; }
    public int Seats { get; set; }
}

public sealed class LicenceError(string code, string message, List<(string Name, string Platform)> activations)
    : Exception(message)
{
    public string Code { get; } = code;
    /// <summary>
    /// The null check turns a null activations argument into an empty list.
    /// </summary>
    public List<(string Name, string Platform)> Activations { get; } = activations ?? [];
}
