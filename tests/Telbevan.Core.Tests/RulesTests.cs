/*
 * Tests the pure rules under the fix and write path: what may be sent, escalation between passes,
 * and keep-word selection. It also covers reading a capture through a fake range source, the
 * checks around a write, pill text and placement, login changes, key storage, first-run files and
 * the event log. Each test calls a rule directly with values chosen to sit on its boundaries.
 */
using System.Text;
using System.Text.Json.Nodes;
using Telbevan.Core;

namespace Telbevan.Core.Tests;

/// The rules under the fix and write path.
public class RulesTests
{
    [Fact]
    public void SendPolicy_and_EdgeWhitespace()
    {
        // 4000 characters still pass, but a paragraph of 2000 + 1 + 2000 = 4001 characters is too
        // long.
        Assert.Equal(Refusal.OnlyWhitespace, SendPolicy.Check(new Capture.Selection(" \n ")));
        Assert.Equal(Refusal.None, SendPolicy.Check(new Capture.Selection("word")));
        Assert.Equal(Refusal.None, SendPolicy.Check(new Capture.Selection(new string('a', 4000))));
        Assert.Equal(Refusal.TooLongParagraph, SendPolicy.Check(new Capture.Paragraph(new string('a', 2000) + " " + new string('a', 2000))));
        Assert.Equal(Refusal.ReadFailed, SendPolicy.Check(new Capture.ReadFailed()));
        Assert.Equal(Refusal.FocusChanged, SendPolicy.Check(new Capture.FocusChanged()));

        // Keep moves the original's edge whitespace onto the fixed text. The leading space and
        // trailing newline of " teh cat\n" replace the fixed text's trailing space. An all-blank
        // original leaves the fixed text as it is.
        Assert.Equal(" the cat\n", EdgeWhitespace.Keep(" teh cat\n", "the cat "));
        Assert.Equal(" x ", EdgeWhitespace.Keep("  ", " x "));
    }

    [Fact]
    public void Escalation_goes_deeper_only_on_a_fresh_repeat()
    {
        // The last fix was pass 1 on element el at 1000, and differs from the new text only in
        // line endings. A repeat at 31000, exactly 30000 ms later, goes to pass 2. These all start
        // fresh: 1 ms later, a time before the last fix, another element, other text, or no key on
        // either side. At the last argument's depth the answer is Deepest. A fresh start uses the
        // fifth argument capped by the last, so 7 becomes 3.
        var last = new LastFix("el", 1, "the cat\r\n", 1_000);
        Assert.Equal(new EscalationDecision.Pass(2, true), Escalation.Decide(last, "el", "the cat\n", 31_000, 1, 3));
        Assert.Equal(new EscalationDecision.Pass(1, false), Escalation.Decide(last, "el", "the cat\n", 31_001, 1, 3));
        Assert.Equal(new EscalationDecision.Pass(1, false), Escalation.Decide(last, "el", "the cat\n", 999, 1, 3));
        Assert.Equal(new EscalationDecision.Pass(1, false), Escalation.Decide(last, "other", "the cat\n", 2_000, 1, 3));
        Assert.Equal(new EscalationDecision.Pass(1, false), Escalation.Decide(last, "el", "the dog\n", 2_000, 1, 3));
        Assert.Equal(new EscalationDecision.Pass(1, false), Escalation.Decide(last with { ElementKey = null }, null, "the cat\n", 2_000, 1, 3));
        Assert.IsType<EscalationDecision.Deepest>(Escalation.Decide(last with { Pass = 2 }, "el", "the cat\n", 2_000, 1, 2));
        Assert.Equal(new EscalationDecision.Pass(3, false), Escalation.Decide(null, "el", "x", 0, 7, 3));
    }

    [Fact]
    public void PersonalDictionary_selects_the_words_the_text_holds()
    {
        string[] entries = ["teh", "Telbevan", "Selnomex", "New York", "spelling", "  ", "Telbevan", "zzz"];
        // The picks follow entry order, drop the duplicate and the blank entry, and stop at the
        // cap of 3. Case is ignored, and "speling" still picks "spelling", yet "teh" is not picked
        // for "the cat".
        var picked = PersonalDictionary.Select(entries, "In new york the Telbevan team checks speling and the tool", 3);
        Assert.Equal(["Telbevan", "New York", "spelling"], picked);
        Assert.DoesNotContain("teh", PersonalDictionary.Select(entries, "the cat"));

        var list = new List<string> { "Foo" };
        // Add trims the word and compares case-sensitively, so " foo " goes in beside "Foo". An
        // exact repeat, a blank, a word with no letter or digit and a 65-character word are all
        // refused.
        Assert.True(PersonalDictionary.Add(list, " foo "));
        Assert.False(PersonalDictionary.Add(list, "Foo"));
        Assert.False(PersonalDictionary.Add(list, "  "));
        Assert.False(PersonalDictionary.Add(list, "--"));
        Assert.False(PersonalDictionary.Add(list, new string('x', 65)));
        Assert.Equal(["Foo", "foo"], list);
    }

    /// <summary>
    /// In this fake a range is its own text, and Around returns fixed text on each side of the
    /// caret. Widen encodes the paragraph with its back and forward counts, or returns null when
    /// not mappable.
    /// </summary>
    sealed class Source(string[] selection, string? caret, string before, string after, bool mappable) : ITextRangeSource<string>
    {
        public string[] GetSelection() => selection;
        public string? CaretRange() => caret;
        public string Text(string r) => r;
        public (string Before, string After) Around(string c) => (before, after);
        public string? Widen(string c, CaretParagraph p) => mappable ? $"{p.Text}|{p.Back}|{p.Forward}" : null;
    }

    [Fact]
    public void UiaRead_takes_the_selection_else_the_caret_paragraph()
    {
        Assert.Equal((new Capture.Selection("picked"), "picked"), UiaRead.Read(new Source(["picked", "other"], null, "", "", true)));

        // An empty selection serves as the caret. The paragraph runs from the last line break
        // before it to the first after it: "hel" gives 3 back and "lo world" gives 8 forward.
        var (paragraph, range) = UiaRead.Read(new Source([""], null, "first\nhel", "lo world\nlast", true));
        Assert.Equal(new Capture.Paragraph("hello world"), paragraph);
        Assert.Equal("hello world|3|8", range);

        // With no selection the caret range is used. If it cannot be widened the read fails; a
        // whitespace-only paragraph, or no caret at all, gives Nothing.
        Assert.Equal(new Capture.ReadFailed(), UiaRead.Read(new Source([], "", "a b", " c", false)).capture);
        Assert.Equal(new Capture.Nothing(), UiaRead.Read(new Source([], "", "a\n ", "\nb", true)).capture);
        Assert.Equal(new Capture.Nothing(), UiaRead.Read(new Source([], null, "", "", true)).capture);
    }

    [Fact]
    public void WriteGuard_rechecks_before_the_write()
    {
        // Line endings are ignored. A false first argument aborts for focus before any other
        // check. A value that was present and is now gone aborts, but one that has only appeared
        // does not. The last pair must match exactly.
        Assert.Equal(WriteVerdict.Proceed, WriteGuard.Recheck(true, "a\r\nb", "a\nb", "v", "v", "b", "b"));
        Assert.Equal(WriteVerdict.AbortFocus, WriteGuard.Recheck(false, "changed", "a", null, null, "x", "y"));
        Assert.Equal(WriteVerdict.AbortText, WriteGuard.Recheck(true, "a b", "a", null, null, "b", "b"));
        Assert.Equal(WriteVerdict.AbortText, WriteGuard.Recheck(true, "a", "a", null, "v", "a", "a"));
        Assert.Equal(WriteVerdict.Proceed, WriteGuard.Recheck(true, "a", "a", "now", null, "a", "a"));
        Assert.Equal(WriteVerdict.AbortText, WriteGuard.Recheck(true, "a", "a", null, null, "a ", "a"));

        Assert.Equal(WriteVerdict.AbortModifiersHeld, WriteGuard.AfterModifierWait(false));
        // When the first flag is false, a null second argument passes but -1 fails.
        Assert.True(WriteGuard.SelectionStillThere(true, -1, 1));
        Assert.False(WriteGuard.SelectionStillThere(false, -1, 1));
        Assert.True(WriteGuard.SelectionStillThere(false, null, 3));
    }

    [Fact]
    public void ReplaceCheck_and_TypedWrite_judge_the_write()
    {
        // Landed joins before, fixed and after, and compares the result with the text read back,
        // counting \r\n and a lone \r as \n. An extra space still fails.
        Assert.True(ReplaceCheck.Landed("a\r\n", "b", "\rc", "a\nb\nc"));
        Assert.False(ReplaceCheck.Landed("a ", "b", "", "a  b"));

        // Typing none of 10 characters fails, some of them is partial, and all of them, including
        // 0 of 0, gives null.
        Assert.Equal(ReplaceOutcome.Failed, TypedWrite.Outcome(0, 10));
        Assert.Equal(ReplaceOutcome.PartlyApplied, TypedWrite.Outcome(3, 10));
        Assert.Null(TypedWrite.Outcome(10, 10));
        Assert.Null(TypedWrite.Outcome(0, 0));
    }

    [Fact]
    public void Pill_titles_and_timing()
    {
        Assert.Equal("Select text first", Pill.Of(PillKind.NothingSelected).Title);
        Assert.Equal("No connection", Pill.Of(PillKind.Error, "No connection").Title);
        Assert.Equal("Fixed. Rewritten for clarity", Pill.DoneLabel(3));
        Assert.Null(Pill.DoneLabel(1));
        Assert.Null(Pill.Of(PillKind.Working).AutoHideMs);
        Assert.Equal(4000, Pill.Of(PillKind.PartlyApplied).AutoHideMs);
    }

    [Fact]
    public void PillPlacement_keeps_the_pill_on_screen_even_in_a_small_area()
    {
        // 1900 + 100 overflows 1920, so x becomes 1820. -50 becomes 0, and 1075 becomes 1080 - 40
        // = 1040. A pill larger than the area sits at the area's top-left corner.
        Assert.Equal((1820, 100), PillPlacement.Clamp(1900, 100, 100, 40, 0, 0, 1920, 1080));
        Assert.Equal((0, 1040), PillPlacement.Clamp(-50, 1075, 100, 40, 0, 0, 1920, 1080));
        Assert.Equal((10, 20), PillPlacement.Clamp(500, 500, 150, 40, 10, 20, 110, 40));
    }

    /// <summary>
    /// Only an https origin on the default port, with no user, path or query, passes, and a
    /// trailing slash is added. Localhost and certain other hosts are refused.
    /// </summary>
    [Theory]
    [InlineData("https://api.example.com", "https://api.example.com/")]
    [InlineData("https://api.example.com/", "https://api.example.com/")]
    [InlineData("http://api.example.com/", null)]
    [InlineData("https://api.example.com:8443/", null)]
    [InlineData("https://user@api.example.com/", null)]
    [InlineData("https://api.example.com/v1", null)]
    [InlineData("https://api.example.com/?x=1", null)]
    [InlineData("https://localhost/", null)]
    [InlineData("https://legacy-api.example/", null)]
    [InlineData("not a url", null)]
    public void ApiBase_accepts_only_a_clean_https_origin(string raw, string? expected) =>
        Assert.Equal(expected, ApiBase.Validate(raw)?.ToString());

    [Fact]
    public void LoginChange_saves_only_a_change_that_took()
    {
        var s = new AppSettings();
        var saved = 0;
        // A failing change leaves StartAtLogin as it was and is not saved. A change that took sets
        // the value, saves once and returns null.
        Assert.Equal(LoginChange.OnFailed, LoginChange.Apply(true, _ => throw new UnauthorizedAccessException(), s, _ => saved++));
        Assert.False(s.StartAtLogin);
        Assert.Equal(0, saved);

        Assert.Null(LoginChange.Apply(true, _ => { }, s, _ => saved++));
        Assert.True(KeyRecording.LoginChecked(s));
        Assert.Equal(1, saved);
        Assert.Equal(LoginChange.OffFailed, LoginChange.Apply(false, _ => throw new IOException(), s, _ => saved++));
    }

    [Fact]
    public void KeyRecording_stops_on_leaving_its_step_or_after_the_timeout()
    {
        // A third argument equal to the recording's step stops it, and another step does not. With
        // null, only elapsed time counts, and exactly TimeoutMs still runs on.
        Assert.True(KeyRecording.ShouldStop(FlowStep.YourKey, 10, FlowStep.YourKey));
        Assert.False(KeyRecording.ShouldStop(FlowStep.YourKey, 10, FlowStep.Welcome));
        Assert.False(KeyRecording.ShouldStop(FlowStep.YourKey, KeyRecording.TimeoutMs, null));
        Assert.True(KeyRecording.ShouldStop(FlowStep.YourKey, KeyRecording.TimeoutMs + 1, null));
    }

    [Fact]
    public void FileKeyStore_keeps_only_the_protected_envelope()
    {
        using var dir = new TempDir();
        // XOR with a fixed byte undoes itself, so one function serves as both protect and
        // unprotect.
        static byte[] Flip(byte[] b) => b.Select(x => (byte)(x ^ 0x5A)).ToArray();
        var store = new FileKeyStore(dir.File("device.key"), Flip, Flip);
        Assert.Null(store.Load());

        store.Save("secret-key");
        Assert.Equal("secret-key", store.Load());
        Assert.DoesNotContain("secret-key", Encoding.UTF8.GetString(File.ReadAllBytes(dir.File("device.key"))));
        Assert.Equal(["device.key"], Directory.GetFiles(dir.Path).Select(Path.GetFileName));
    }

    [Fact]
    public void GuardedSession_writes_only_while_the_try_stands()
    {
        var inner = new FakeSession(new Capture.Selection("teh"));
        var current = false;
        var gated = 0;
        // The gate runs for both Replace calls, including the one aborted because the try no
        // longer stood. The element key passes through unchanged.
        var guarded = new GuardedSession(inner, () => current, go => { gated++; return go(); });

        Assert.Equal(ReplaceOutcome.Aborted, guarded.Replace("the"));
        Assert.Null(inner.Written);
        current = true;
        Assert.Equal(ReplaceOutcome.Verified, guarded.Replace("the"));
        Assert.Equal(("the", 2, "el-1"), (inner.Written, gated, guarded.ElementKey));
    }

    [Fact]
    public void FirstRunFiles_checks_what_a_first_run_leaves()
    {
        // A device key beside the event log is allowed. A stray file fails, with a message listing
        // found, expected, missing and unexpected names.
        Assert.True(FirstRunFiles.Check(["events.jsonl", "device.key"]).Ok);
        var bad = FirstRunFiles.Check(["stray.txt", "device.key"]);
        Assert.False(bad.Ok);
        Assert.Equal("found 2 [device.key,stray.txt], expected 1 [events.jsonl], missing [events.jsonl], unexpected [stray.txt]", bad.Why);
    }

    [Fact]
    public void FileFlowLog_appends_a_json_line_an_event_and_never_throws()
    {
        using var dir = new TempDir();
        var path = dir.File("events.jsonl");
        var log = new FileFlowLog(path);
        log.Event("fired");
        ((IFlowLog)log).Event("end", new Dictionary<string, object?> { ["result"] = "done", ["chars"] = 12 });

        var lines = File.ReadAllLines(path).Select(l => JsonNode.Parse(l)!).ToArray();
        Assert.Equal(["fired", "end"], lines.Select(l => (string)l["event"]!));
        Assert.Equal(("done", 12), ((string)lines[1]["result"]!, (int)lines[1]["chars"]!));
        Assert.NotNull(lines[0]["at"]);

        // A file sits where the log's directory should be, so the write fails and Event must
        // swallow that failure.
        File.WriteAllText(dir.File("file"), "");
        new FileFlowLog(Path.Combine(dir.File("file"), "events.jsonl")).Event("lost");
    }
}
