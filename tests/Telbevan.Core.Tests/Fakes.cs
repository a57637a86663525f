/*
 * Test doubles for the fix path. FakeApi stands in as the HTTP handler: it records every request
 * under a lock and answers by path, and tests can replace its Fix delegate. FakeSession and
 * FakeReader hand the flow a preset capture, field check and write outcome, and record what was
 * written. PillLog collects the pills shown, and TempDir gives each test its own folder.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Telbevan.Core;

namespace Telbevan.Core.Tests;

/// Plays the Telbevan API for HttpFixClient: POST v1/devices hands out a key, POST v1/fix
/// answers through Fix, anything else (health) is 200.
sealed class FakeApi : HttpMessageHandler
{
    public readonly List<(string Path, string? Auth, string Body)> Calls = new();
    /// <summary>
    /// Tests swap this delegate to return errors, to hold the answer on a task, or to throw.
    /// </summary>
    public Func<JsonObject, Task<HttpResponseMessage>> Fix = body => Task.FromResult(Answer(body));

    public int Count(string path) { lock (Calls) return Calls.Count(c => c.Path == path); }

    /// Pass 1 mends "teh", pass 2 also capitalises the first letter.
    public static HttpResponseMessage Answer(JsonObject body)
    {
        // A body with no pass counts as pass 1. For "teh cat sat" at pass 2 the result is "The cat
        // sat", and edits is 1 whenever the text changed.
        var text = (string)body["text"]!;
        var pass = (int?)body["pass"] ?? 1;
        var fixedText = text.Replace("teh", "the");
        if (pass >= 2) fixedText = char.ToUpperInvariant(fixedText[0]) + fixedText[1..];
        return Json(200, new JsonObject
        {
            ["fixed"] = fixedText,
            ["lang"] = "en",
            ["changed"] = fixedText != text,
            ["edits"] = fixedText == text ? 0 : 1,
            ["usage"] = new JsonObject { ["week_count"] = 3, ["free_limit"] = 100, ["plan"] = "free" },
            ["pass_applied"] = pass,
        }.ToJsonString());
    }

    public static HttpResponseMessage Json(int status, string json) =>
        new((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        var path = request.RequestUri!.AbsolutePath;
        // Calls is locked because tests run several requests at once and read it while others are
        // still being added.
        lock (Calls) Calls.Add((path, request.Headers.Authorization?.ToString(), body));
        // WaitAsync lets the client's cancellation, such as its timeout, end a Fix that never
        // completes.
        return path switch
        {
            "/v1/devices" => Json(200, """{"device_key":"dev-1"}"""),
            "/v1/fix" => await Fix((JsonObject)JsonNode.Parse(body)!).WaitAsync(ct),
            _ => new HttpResponseMessage(HttpStatusCode.OK),
        };
    }
}

sealed class FakeSession(Capture capture, string? elementKey = "el-1") : ITextSession
{
    public Capture Capture { get; } = capture;
    public string? ElementKey { get; } = elementKey;
    public ReplaceOutcome Outcome = ReplaceOutcome.Verified;
    public string? Written;

    public ReplaceOutcome Replace(string fixedText)
    {
        Written = fixedText;
        return Outcome;
    }
}

sealed class FakeReader : ITextReader
{
    public FieldCheck Field = FieldCheck.Readable;
    public ITextSession Session = new FakeSession(new Capture.Nothing());
    public FieldCheck CheckField() => Field;
    public ITextSession? ReadUia() => Session;
}

sealed class PillLog : IPillView
{
    public readonly List<Pill> Shown = new();
    public void Show(Pill pill) { lock (Shown) Shown.Add(pill); }
    public Pill Last { get { lock (Shown) return Shown[^1]; } }
}

sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("telbevan-test-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// An IOException while deleting is swallowed, so cleanup never fails a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
