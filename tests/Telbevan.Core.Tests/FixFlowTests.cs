/*
 * Runs FixFlow end to end over the real HttpFixClient, with FakeApi behind it. The tests check
 * what reaches the API, what is written into the field and which pills are shown. xUnit builds a
 * fresh instance for each test, so the fakes and settings start clean every time. The key store
 * starts empty, so the first fix in a test registers a device. The clock reads now, which a test
 * moves forward to time a second press.
 */
using System.Text.Json.Nodes;
using Telbevan.Core;

namespace Telbevan.Core.Tests;

/// The fix as the app joins it: FixFlow over an HttpFixClient talking to the API.
public class FixFlowTests
{
    readonly FakeApi api = new();
    readonly FakeReader reader = new();
    readonly PillLog pills = new();
    readonly MemoryKeyStore keys = new();
    readonly AppSettings settings = new();
    long now = 1_000;

    /// <summary>
    /// Each call builds a new flow; a test that needs two presses to share state reuses one.
    /// </summary>
    FixFlow Flow() => new(reader,
        new HttpFixClient(new Uri("https://api.example.com/"), keys, () => FixLevel.Light, api),
        pills, () => settings, clock: () => now);

    [Fact]
    public async Task A_selection_comes_back_fixed_and_is_written()
    {
        var session = new FakeSession(new Capture.Selection("I saw teh cat"));
        reader.Session = session;

        var kind = await Flow().RunAsync();

        Assert.Equal(PillKind.Done, kind);
        Assert.Equal("I saw the cat", session.Written);
        Assert.Equal(PillKind.Working, pills.Shown[0].Kind);
        Assert.Equal("Fixed", pills.Last.Title);
        // The empty key store makes the flow register once and then send that key as a bearer
        // token. The request carries the text exactly as captured.
        Assert.Equal(1, api.Count("/v1/devices"));
        var fix = api.Calls.Single(c => c.Path == "/v1/fix");
        Assert.Equal("Bearer dev-1", fix.Auth);
        Assert.Equal("I saw teh cat", (string)JsonNode.Parse(fix.Body)!["text"]!);
    }

    /// <summary>
    /// Each row is refused before any request is made: a password field, an empty capture, a lone
    /// word in a caret paragraph after its padding is trimmed, and a selection one character over
    /// the 4000 that SendPolicy still accepts.
    /// </summary>
    public static TheoryData<FieldCheck, Capture, PillKind> Refusals => new()
    {
        { FieldCheck.Password, new Capture.Selection("secret words"), PillKind.Password },
        { FieldCheck.Readable, new Capture.Nothing(), PillKind.NothingSelected },
        { FieldCheck.Readable, new Capture.Paragraph("  hello  "), PillKind.SingleWord },
        { FieldCheck.Readable, new Capture.Selection(new string('a', 4001)), PillKind.TooLong },
    };

    [Theory, MemberData(nameof(Refusals))]
    public async Task A_refused_capture_never_reaches_the_api(FieldCheck field, Capture capture, PillKind expected)
    {
        reader.Field = field;
        var session = new FakeSession(capture);
        reader.Session = session;

        Assert.Equal(expected, await Flow().RunAsync());
        Assert.Equal(0, api.Count("/v1/fix"));
        Assert.Null(session.Written);
        Assert.Equal(expected, pills.Last.Kind);
    }

    [Fact]
    public async Task An_api_error_shows_its_user_message_and_writes_nothing()
    {
        // A 429 with code daily_cap becomes an Error pill carrying the user-facing message.
        api.Fix = _ => Task.FromResult(FakeApi.Json(429, """{"error":"daily_cap"}"""));
        var session = new FakeSession(new Capture.Selection("teh cat"));
        reader.Session = session;

        Assert.Equal(PillKind.Error, await Flow().RunAsync());
        Assert.Equal("Daily limit reached. Try again tomorrow", pills.Last.Title);
        Assert.Null(session.Written);
    }

    [Fact]
    public async Task A_second_press_on_the_same_field_within_30_s_asks_for_pass_2()
    {
        var flow = Flow();
        reader.Session = new FakeSession(new Capture.Selection("teh cat sat"));
        await flow.RunAsync();

        // Ten seconds later, on the same element and with the text the first run wrote, the press
        // counts as a repeat. The fake then capitalises, giving the pass-2 result.
        now += 10_000;
        var again = new FakeSession(new Capture.Selection("the cat sat"));
        reader.Session = again;
        Assert.Equal(PillKind.Done, await flow.RunAsync());

        var second = JsonNode.Parse(api.Calls.Last(c => c.Path == "/v1/fix").Body)!;
        Assert.Equal(2, (int)second["pass"]!);
        Assert.Equal("The cat sat", again.Written);
        Assert.Equal("Grammar fixed", pills.Last.Title);
    }

    [Fact]
    public async Task A_press_while_one_is_in_flight_returns_Hidden()
    {
        var release = new TaskCompletionSource();
        api.Fix = async body => { await release.Task; return FakeApi.Answer(body); };
        reader.Session = new FakeSession(new Capture.Selection("teh cat"));
        var flow = Flow();

        // The loop waits until the first request has reached the API, where release holds it. This
        // makes sure the second press lands while the first is still in flight.
        var first = flow.RunAsync();
        while (api.Count("/v1/fix") == 0) await Task.Delay(5);
        Assert.Equal(PillKind.Hidden, await flow.RunAsync());

        release.SetResult();
        Assert.Equal(PillKind.Done, await first);
    }

    [Theory]
    [InlineData(ReplaceOutcome.Unverified, PillKind.DoneUnverified)]
    [InlineData(ReplaceOutcome.TextMoved, PillKind.TextMoved)]
    [InlineData(ReplaceOutcome.AppliedUnverified, PillKind.AppliedUnverified)]
    [InlineData(ReplaceOutcome.PartlyApplied, PillKind.PartlyApplied)]
    [InlineData(ReplaceOutcome.Aborted, PillKind.Guarded)]
    [InlineData(ReplaceOutcome.Failed, PillKind.Error)]
    public async Task Each_write_outcome_has_its_pill(ReplaceOutcome outcome, PillKind expected)
    {
        // The fix itself succeeds here, so only the session's outcome decides the pill.
        reader.Session = new FakeSession(new Capture.Selection("teh cat")) { Outcome = outcome };
        Assert.Equal(expected, await Flow().RunAsync());
    }

    [Fact]
    public async Task A_guarded_or_fallback_result_is_not_written()
    {
        var session = new FakeSession(new Capture.Selection("teh cat"));
        reader.Session = session;
        // An answer with guarded true gives a Guarded pill, and one with source fallback gives
        // TooSlow. The same session serves both runs, so the final null check covers both.
        api.Fix = _ => Task.FromResult(FakeApi.Json(200, """{"fixed":"the cat","changed":true,"guarded":true}"""));
        Assert.Equal(PillKind.Guarded, await Flow().RunAsync());

        api.Fix = _ => Task.FromResult(FakeApi.Json(200, """{"fixed":"the cat","changed":true,"source":"fallback"}"""));
        Assert.Equal(PillKind.TooSlow, await Flow().RunAsync());
        Assert.Null(session.Written);
    }

    [Fact]
    public async Task Quiet_settings_hide_a_happy_pill_but_not_a_refusal()
    {
        // With ShowStatus off the result stays Done but the pill shown is Hidden. A refusal, such
        // as an unreadable field, is still shown.
        settings.ShowStatus = false;
        reader.Session = new FakeSession(new Capture.Selection("teh cat"));
        Assert.Equal(PillKind.Done, await Flow().RunAsync());
        Assert.Equal(PillKind.Hidden, pills.Last.Kind);

        reader.Field = FieldCheck.Unknown;
        Assert.Equal(PillKind.Unreadable, await Flow().RunAsync());
        Assert.Equal(PillKind.Unreadable, pills.Last.Kind);
    }

    [Fact]
    public async Task Keep_words_in_the_text_go_with_the_request()
    {
        // Only keep words that occur in the text are sent; the other word is left out of the keep
        // list.
        settings.KeepWords = ["Selnomex", "Telbevan"];
        reader.Session = new FakeSession(new Capture.Selection("teh Selnomex pump"));
        await Flow().RunAsync();

        var body = JsonNode.Parse(api.Calls.Single(c => c.Path == "/v1/fix").Body)!;
        Assert.Equal(["Selnomex"], body["keep"]!.AsArray().Select(k => (string)k!));
    }
}
