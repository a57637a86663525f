// A stand-in for the Telbevan API server, not the real service: it serves just what
// HttpFixClient calls (GET /health, POST /v1/devices, POST /v1/fix), keeps its device keys
// in memory while it runs, and fixes text plainly: whole words from a small table of common
// English misspellings, and with endMarks a missing full stop. There is no grammar model.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

const int MaxChars = 4000;

var misspellings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
    ["teh"] = "the", ["thier"] = "their", ["recieve"] = "receive", ["seperate"] = "separate",
    ["definately"] = "definitely", ["occured"] = "occurred", ["untill"] = "until", ["wich"] = "which",
    ["tomorow"] = "tomorrow", ["dont"] = "don't", ["becuase"] = "because", ["adress"] = "address",
    ["accomodate"] = "accommodate", ["beleive"] = "believe", ["goverment"] = "government",
    ["wierd"] = "weird", ["truely"] = "truly", ["begining"] = "beginning", ["enviroment"] = "environment",
    ["alot"] = "a lot",
};
var word = new Regex(@"\p{L}+(?:'\p{L}+)*");

// device key -> fixes so far
var devices = new ConcurrentDictionary<string, int>();

var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/health", () => Results.Ok());

app.MapPost("/v1/devices", () =>
{
    var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    devices[key] = 0;
    return Results.Json(new { device_key = key });
});

app.MapPost("/v1/fix", async (HttpRequest request) =>
{
    var auth = request.Headers.Authorization.ToString();
    var key = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth["Bearer ".Length..] : "";
    if (!devices.ContainsKey(key)) { return Results.Json(new { error = "unauthorized" }, statusCode: 401); }

    string text;
    HashSet<string> keep;
    bool endMarks;
    int pass;
    try
    {
        var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? throw new FormatException();
        text = body["text"]?.GetValue<string>() ?? throw new FormatException();
        keep = new HashSet<string>(
            body["keep"]?.AsArray().Select(k => k!.GetValue<string>()) ?? [], StringComparer.OrdinalIgnoreCase);
        endMarks = body["endMarks"]?.GetValue<bool>() ?? false;
        pass = body["pass"]?.GetValue<int>() ?? 1;
    }
    catch (Exception e) when (e is System.Text.Json.JsonException or FormatException or InvalidOperationException or NullReferenceException)
    {
        return Results.Json(new { error = "bad_request" }, statusCode: 400);
    }
    if (text.Length > MaxChars) { return Results.Json(new { error = "too_long" }, statusCode: 400); }

    var edits = 0;
    var fixedText = word.Replace(text, m =>
    {
        if (keep.Contains(m.Value) || !misspellings.TryGetValue(m.Value, out var right)) { return m.Value; }
        edits++;
        return m.Value.All(c => !char.IsLetter(c) || char.IsUpper(c)) && m.Value.Length > 1 ? right.ToUpperInvariant()
            : char.IsUpper(m.Value[0]) ? char.ToUpperInvariant(right[0]) + right[1..]
            : right;
    });
    if (endMarks)
    {
        var end = fixedText.TrimEnd();
        if (end.Length > 0 && !".!?…".Contains(end[^1]))
        {
            fixedText = end + "." + fixedText[end.Length..];
            edits++;
        }
    }

    var count = devices.AddOrUpdate(key, 1, (_, n) => n + 1);
    return Results.Json(new
    {
        @fixed = fixedText,
        lang = "en",
        changed = fixedText != text,
        guarded = false,
        edits,
        usage = new { week_count = count, free_limit = 100, plan = "free" },
        pass_applied = pass,
    });
});

app.Run();
