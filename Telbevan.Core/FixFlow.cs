namespace Telbevan.Core;

/// The session a capture came from: the seam for the app's UIA tier.
/// Carries the element identity used to detect "the same control after a
/// try", and the writer that puts the fix back.
public interface ITextSession
{
    Capture Capture { get; }

    /// The focused element's identity as an opaque string, equal across reads
    /// of an unchanged control. Null when it can't be read, which leaves the
    /// same-control escalation out.
    string? ElementKey => null;

    /// Put the fixed text back, with the verification the session's tier can do.
    ReplaceOutcome Replace(string fixedText);
}

/// The floating pill surface.
public interface IPillView
{
    void Show(Pill pill);

    /// Reset the surface to its location at the START of a capture tap, so a new
    /// fix never inherits a prior bubble's spot. No-op by default so a plain test
    /// view is unaffected.
    void BeginTap() { }
}

public sealed class NullFlowLog : IFlowLog
{
    public void Event(string name, IReadOnlyDictionary<string, object>? fields = null) { }
}

/// The orchestrator: it reads the focused field, posts to /v1/fix, and on a genuine
/// change writes the fixed text back, then tells the user. Every platform and surface
/// concern sits behind a seam.
///
/// Order of operations:
///
///     1. Status  Working ("Fixing…")           <-- ALWAYS FIRST
///     2. field check and capture (never writes anything)
///     3. send policy: password, too long, single word, nothing selected, read
///        failure and focus change end here
///     4. POST /v1/fix
///     5. guarded Guarded (text unchanged); a fallback source TooSlow
///     6. unchanged NoChanges, or AlreadyChecked/CheckedDeeper after a deeper pass
///     7. write back → Done | DoneUnverified | TextMoved | AppliedUnverified
///        | PartlyApplied | Guarded (aborted) | Error
///
/// Notifications and toasts are banned, so the pill is the only surface.
public sealed class FixFlow
{
    private readonly ITextReader reader;
    private readonly IFixClient client;
    private readonly IPillView pill;
    private readonly IFlowLog log;
    private readonly Func<AppSettings> settings;
    private readonly Func<long> clock;

    /// The last completed fix, for the same-control escalation (see Escalation):
    /// the element, the pass that worked, and what was applied.
    private LastFix? last;
    private int busy;

    /// The deepest pass known to be worth asking for: lowers when the API reports
    /// that a shallower pass was all it applied (see Escalation.Decide).
    private int deepestPass = Escalation.DeepestPass;

    public FixFlow(
        ITextReader reader,
        IFixClient client,
        IPillView pill,
        Func<AppSettings> settings,
        IFlowLog? log = null,
        Func<long>? clock = null)
    {
        this.clock = clock ?? (() => Environment.TickCount64);
        this.reader = reader;
        this.client = client;
        this.pill = pill;
        this.settings = settings;
        this.log = log ?? new NullFlowLog();
    }

    /// Returns the status to surface. Re-entrant taps while a fix is already in flight
    /// return <c>PillKind.Hidden</c> rather than queuing a second request against the same
    /// field; the existing run's own result stays on the pill.
    public async Task<PillKind> RunAsync(CancellationToken ct = default)
    {
        // Re-entrant taps while a fix is in flight are dropped, never queued against the
        // same field; the in-flight run's own result stays on the pill.
        if (Interlocked.Exchange(ref busy, 1) == 1)
        {
            log.Event("busy", null);
            return PillKind.Hidden;
        }
        try
        {
            return await RunCore(ct).ConfigureAwait(false);
        }
        finally
        {
            Volatile.Write(ref busy, 0);
        }
    }

    private async Task<PillKind> RunCore(CancellationToken ct)
    {
        var s = settings();
        pill.BeginTap();
        Show(Pill.Of(PillKind.Working), s);
        // Refresh the resident connection while the capture runs (a no-op when recent):
        // by the time the tap decision returns, a long-idle connection is already
        // re-warmed.
        client.Warm();

        // Field check first: a password field or a field that can't be classified is
        // refused before any text is read.
        var gate = reader.CheckField();
        if (gate == FieldCheck.Password)
            return End(PillKind.Password, s, "refused", "password");
        if (gate == FieldCheck.Unknown)
            return End(PillKind.Unreadable, s, "refused", "field_unknown");
        var session = reader.ReadUia();
        if (session is null)
            return End(PillKind.Unsupported, s, "refused", "no_text_pattern");

        var capture = session.Capture;
        var scope = capture switch
        {
            Capture.Selection => "selection",
            Capture.Paragraph => "paragraph",
            _ => "none",
        };
        log.Event("captured", new Dictionary<string, object>
        {
            ["path"] = "uia",
            ["scope"] = scope,
            ["chars"] = CaptureText(capture)?.Length ?? 0,
        });

        switch (SendPolicy.Check(capture))
        {
            case Refusal.Password: return End(PillKind.Password, s, "refused", "password");
            case Refusal.TooLong: return End(PillKind.TooLong, s, "refused", "too_long");
            // Over the per-request cap for a paragraph capture is its own refusal,
            // not TooLong.
            case Refusal.TooLongParagraph: return End(PillKind.TooLongParagraph, s, "refused", "too_long_paragraph");
            case Refusal.SingleToken: return End(PillKind.SingleWord, s, "refused", "single_token");
            case Refusal.ReadFailed: return End(PillKind.ReadFailed, s, "refused", "read_failed");
            case Refusal.FocusChanged: return End(PillKind.FocusChanged, s, "refused", "focus_changed");
            case Refusal.NothingSelected:
            case Refusal.OnlyWhitespace:
                return End(PillKind.NothingSelected, s, "refused", "nothing");
        }

        // Same-control escalation: when the element key is unchanged since the last
        // fix, this press may ask for a deeper pass, and one that adds nothing
        // finishes quietly.
        var text = CaptureText(capture)!;
        // Keep words (custom dictionary) soft-pin exact name/term spellings this
        // press already sees in the text; picked fresh, never persisted.
        var keep = PersonalDictionary.Select(s.KeepWords, text, PersonalDictionary.PerRequest);
        var now = clock();
        var key = session.ElementKey;
        if (Escalation.Decide(last, key, text, now, 1, deepestPass) is not EscalationDecision.Pass decision)
            return End(PillKind.AlreadyChecked, s, "deepest");
        var pass = decision.Number;
        var deeper = decision.Deeper;
        var t0 = Environment.TickCount64;
        FixResult result;
        try
        {
            result = await client.FixAsync(text, keep, pass, ct).ConfigureAwait(false);
        }
        catch (FixException e)
        {
            log.Event("api_error", new Dictionary<string, object>
            {
                ["kind"] = e.Kind.ToString(),
                ["status"] = e.Status,
            });
            return End(PillKind.Error, s, "error", e.Kind.ToString(), e.UserMessage);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A non-API failure (corrupt key store, decoding slip, impossible
            // request) must still reach Error rather than leave the pill on
            // Working. Only the exception's type name is logged.
            log.Event("api_error", new Dictionary<string, object>
            {
                ["kind"] = e.GetType().Name,
                ["status"] = 0,
            });
            return End(PillKind.Error, s, "error", "unexpected",
                new FixException(FixErrorKind.Decoding).UserMessage);
        }
        log.Event("api", new Dictionary<string, object>
        {
            ["ms"] = Environment.TickCount64 - t0,
            ["changed"] = result.Changed,
            ["guarded"] = result.Guarded,
            ["edits"] = result.Edits,
            ["source"] = result.Source ?? "",
            ["pass"] = pass,
            ["applied"] = result.PassApplied ?? 0,
            // The number of keep words sent with the request.
            ["keep"] = keep.Count,
        });

        if (result.Guarded)
            return End(PillKind.Guarded, s, "guarded");
        // A result from a fallback source is not applied.
        if (result.Source is not null)
            return End(PillKind.TooSlow, s, "slow");

        // The pass the API reports it ran (clamped for a malformed wire value): a
        // shallower pass than asked for is the deepest worth asking for from now on.
        var applied = result.PassApplied is >= 1 and <= Escalation.DeepestPass ? result.PassApplied!.Value : pass;
        if (applied < pass) deepestPass = applied;
        else if (applied == Escalation.DeepestPass) deepestPass = applied;
        // Only the middle is the fix's decision: the captured text's leading and
        // trailing whitespace is kept.
        var corrected = EdgeWhitespace.Keep(text, result.Fixed);
        if (!result.Changed || corrected == text)
        {
            // Remember the pass that found nothing, so the next press on this
            // control can go deeper.
            if (key is not null)
                last = new LastFix(key, applied, text, now);
            // A deeper request that added nothing still means deeper: don't
            // dead-end the press with "No changes".
            if (deeper && applied < pass)
                return End(PillKind.AlreadyChecked, s, "deepest");
            if (deeper && applied >= 2)
                // A deeper pass found nothing to improve: a distinct quiet state.
                return End(PillKind.CheckedDeeper, s, "checked_deeper");
            return End(PillKind.NoChanges, s, "unchanged");
        }

        // Paste-back: the session reports how far the write got and whether it
        // could be verified.
        var outcome = session.Replace(corrected);
        log.Event("replaced", new Dictionary<string, object>
        {
            ["outcome"] = outcome.ToString(),
        });

        // Record only a write that landed (verified or not): anything else changed
        // nothing for the next press to build on.
        if (key is not null
            && outcome is ReplaceOutcome.Verified
                or ReplaceOutcome.Unverified)
            last = new LastFix(key, applied, corrected, clock());

        switch (outcome)
        {
            case ReplaceOutcome.Verified:
                return End(PillKind.Done, s, "done",
                    message: Pill.DoneLabel(applied));
            case ReplaceOutcome.Unverified:
                return End(PillKind.DoneUnverified, s, "done_unverified");
            case ReplaceOutcome.TextMoved:
                return End(PillKind.TextMoved, s, "text_moved");
            case ReplaceOutcome.AppliedUnverified:
                return End(PillKind.AppliedUnverified, s, "applied_unverified");
            case ReplaceOutcome.PartlyApplied:
                return End(PillKind.PartlyApplied, s, "partly_applied");
            case ReplaceOutcome.Aborted:
                return End(PillKind.Guarded, s, "aborted", "write_precheck");
            default:
                return End(PillKind.Error, s, "replace_failed",
                    message: "Couldn't put the fix back. Nothing changed");
        }
    }

    private static string? CaptureText(Capture c) => c switch
    {
        Capture.Selection sel => sel.Text,
        Capture.Paragraph par => par.Text,
        _ => null,
    };

    private PillKind End(
        PillKind kind,
        AppSettings s,
        string evt,
        string? reason = null,
        string? message = null)
    {
        log.Event("end", new Dictionary<string, object>
        {
            ["result"] = evt,
            ["reason"] = reason ?? "",
        });
        Show(Pill.Of(kind, message), s);
        return kind;
    }

    private void Show(Pill pill, AppSettings s) => this.pill.Show(pill.Present(s.ShowStatus));
}
