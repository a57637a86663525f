using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telbevan.Core;

/// <summary>
/// The client for the Telbevan API.
///
/// Each launch registers lazily once, keeps the key for the process, and stores
/// it. Requests share one HttpClient with a bounded timeout.
/// </summary>
public sealed class HttpFixClient : IFixClient, IDisposable
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);

    /// Warm skips its background health check when the connection was used
    /// within this span.
    public static readonly TimeSpan WarmFresh = TimeSpan.FromSeconds(20);

    public Uri BaseUri { get; }

    private readonly HttpClient http;
    private readonly IKeyStore keys;
    private readonly Func<FixLevel> level;
    private readonly Func<bool> endMarks;
    private readonly Action<string>? onKeyNotSaved;
    private readonly object gate = new();
    private string? cachedKey;
    private Task<string>? registration;
    private DateTime lastUsed = DateTime.MinValue;

    public HttpFixClient(
        Uri baseUri,
        IKeyStore keys,
        Func<FixLevel> level,
        HttpMessageHandler? handler = null,
        TimeSpan? timeout = null,
        Func<bool>? endMarks = null,
        Action<string>? onKeyNotSaved = null)
    {
        BaseUri = baseUri;
        this.keys = keys;
        this.level = level;
        this.endMarks = endMarks ?? (static () => false);
        this.onKeyNotSaved = onKeyNotSaved;
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        http.Timeout = timeout ?? DefaultTimeout;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Telbevan-windows/0.1");
    }

    /// The fix request body: {text, lang, keep, level, style, endMarks, pass},
    /// keep omitted when empty, level omitted at the default, pass omitted
    /// outside 1 to 3.
    public static string BuildBody(
        string text, IReadOnlyList<string> keep, FixLevel level, bool endMarks = false, int pass = 0)
    {
        var body = new JsonObject
        {
            ["text"] = text,
            ["lang"] = "auto",
        };
        if (keep.Count > 0)
            body["keep"] = new JsonArray(keep.Select(k => JsonValue.Create(k)!).ToArray());
        if (level != FixLevel.Medium)
            body["level"] = FixLevels.Wire(level);
        body["style"] = "keep";
        body["endMarks"] = endMarks;
        if (pass is >= 1 and <= Escalation.DeepestPass)
            body["pass"] = pass;
        return body.ToJsonString();
    }

    public Task<FixResult> FixAsync(string text, IReadOnlyList<string> keep, CancellationToken ct = default) =>
        FixAsync(text, keep, 0, ct);

    public async Task<FixResult> FixAsync(
        string text, IReadOnlyList<string> keep, int pass, CancellationToken ct = default)
    {
        var body = BuildBody(text, keep, level(), endMarks(), pass);
        var json = await SendAsync(
            HttpMethod.Post, "v1/fix", body, authenticated: true, ct).ConfigureAwait(false);
        try
        {
            var obj = JsonNode.Parse(json) as JsonObject
                ?? throw new FixException(FixErrorKind.Decoding);
            // A missing usage block reads as null.
            var usage = (obj["usage"] is { } u)
                ? new Usage(
                    (int?)u["week_count"] ?? 0,
                    (int?)u["free_limit"],
                    (string?)u["plan"] ?? "free")
                : null;
            var fixedText = (string?)obj["fixed"]
                ?? throw new FixException(FixErrorKind.Decoding);
            var lang = (string?)obj["lang"];
            var changed = (bool?)obj["changed"]
                ?? throw new FixException(FixErrorKind.Decoding);
            var guarded = (bool?)obj["guarded"] ?? false;
            var edits = (int?)obj["edits"] ?? 0;
            return new FixResult(
                fixedText, lang, changed, guarded, edits, usage,
                Source: (string?)obj["source"],
                PassApplied: (int?)obj["pass_applied"]);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            throw new FixException(FixErrorKind.Decoding);
        }
    }

    public async Task PrepareAsync()
    {
        try { await DeviceKeyAsync().ConfigureAwait(false); } catch { }
        // Then a no-auth liveness GET warms the connection at startup, not at the
        // first click. A success marks the connection fresh; failure is silent.
        try
        {
            using var response = await http
                .GetAsync(new Uri(BaseUri, "health"))
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode) MarkUsed();
        }
        catch { }
    }

    public void Warm()
    {
        lock (gate)
        {
            // Refresh only a long-idle or never-warmed connection; the health
            // check runs in the background, off the caller's path.
            if (DateTime.UtcNow - lastUsed < WarmFresh) return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                using var response = await http
                    .GetAsync(new Uri(BaseUri, "health"))
                    .ConfigureAwait(false);
                if (response.IsSuccessStatusCode) MarkUsed();
            }
            catch { }
        });
    }

    public Task<string> DeviceKeyAsync()
    {
        lock (gate)
        {
            if (cachedKey is not null) return Task.FromResult(cachedKey);
            if (registration is not null) return registration;
            string? stored;
            try
            {
                stored = keys.Load();
            }
            catch
            {
                // Registering anew would orphan whatever key still works: same
                // guard as for a blank key.
                throw new FixException(FixErrorKind.KeyStoreUnreadable);
            }
            if (stored is not null)
            {
                // A zero-length stored key is corruption, never a legal key:
                // surface it rather than cache an empty bearer.
                if (stored.Length == 0) throw new FixException(FixErrorKind.KeyStoreUnreadable);
                cachedKey = stored;
                return Task.FromResult(stored);
            }
            registration = RegisterAsync();
            return registration;
        }
    }

    private async Task<string> RegisterAsync()
    {
        // The continuation would otherwise run inline on the caller's thread up to
        // the first real I/O await: a synchronous key store save on a UI-thread
        // caller would freeze the pill. Yield first so the save happens on the pool.
        await Task.Yield();
        try
        {
            var json = await SendAsync(HttpMethod.Post, "v1/devices", "{}", authenticated: false, default)
                .ConfigureAwait(false);
            string? key;
            try
            {
                key = (string?)JsonNode.Parse(json)?["device_key"];
            }
            catch (JsonException)
            {
                key = null;
            }
            if (string.IsNullOrEmpty(key)) throw new FixException(FixErrorKind.Decoding);
            // The key is cached even when the save fails: it keeps working for this
            // process, and the user is told it won't survive a restart.
            try
            {
                keys.Save(key);
            }
            catch
            {
                try
                {
                    onKeyNotSaved?.Invoke("Telbevan couldn't save its settings. It keeps working until you quit, then it starts as a new device.");
                }
                catch { }
            }
            lock (gate)
            {
                cachedKey = key;
                registration = null;
            }
            return key;
        }
        catch
        {
            lock (gate) registration = null;
            throw;
        }
    }

    private async Task<string> SendAsync(
        HttpMethod method, string path, string? body, bool authenticated, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(BaseUri, path));
        if (body is not null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (authenticated)
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", await DeviceKeyAsync().ConfigureAwait(false));
        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, ct).ConfigureAwait(false);
        }
        // A TaskCanceledException while the caller's token is not cancelled is the
        // HttpClient's own timeout: it must read as a timeout, not silence.
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new FixException(FixErrorKind.Timeout);
        }
        catch (HttpRequestException)
        {
            throw new FixException(FixErrorKind.Network);
        }
        using (response)
        {
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (status is >= 200 and < 300)
            {
                MarkUsed();
                return json;
            }
            throw MapError(status, ErrorCode(json));
        }
    }

    private static string? ErrorCode(string json)
    {
        try
        {
            return JsonNode.Parse(json) is JsonObject obj && obj["error"] is JsonValue v
                ? (string?)v
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// Map an HTTP status plus an error code to a typed error, per the API's
    /// error contract. A 429 reads its body: daily_cap is a different
    /// condition and message from an ordinary rate limit.
    public static FixException MapError(int status, string? code)
    {
        var kind = status switch
        {
            401 or 403 => FixErrorKind.Unauthorized,
            402 => FixErrorKind.LimitReached,
            429 => code == "daily_cap" ? FixErrorKind.DailyCap : FixErrorKind.RateLimited,
            400 when code == "too_long" => FixErrorKind.TooLong,
            400 or 413 => FixErrorKind.BadRequest,
            502 => FixErrorKind.Upstream,
            503 when code == "capacity" => FixErrorKind.Capacity,
            _ => FixErrorKind.Server,
        };
        return new FixException(kind, status, code);
    }

    /// Record "the connection was just used". `lastUsed` is read under the same
    /// gate from Prepare/Warm on other threads, so it is written under the gate
    /// too, never read/written bare.
    private void MarkUsed()
    {
        lock (gate) lastUsed = DateTime.UtcNow;
    }

    public void Dispose() => http.Dispose();
}
