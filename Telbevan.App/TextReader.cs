using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Telbevan.Core;

namespace Telbevan.App;

/// <summary>
/// All Windows glue for reading the focused control — the UIA walk, the
/// password checks — over the pure Core logic (focus stability, size,
/// selection mapping) in <see cref="Telbevan.Core.UiaRead"/>.
/// </summary>
internal sealed class TextReader : ITextReader
{
    public Native.POINT? Anchor { get; private set; }

    public Native.POINT? PeekAnchor()
    {
        try
        {
            var el = Focused();
            var walker = TreeWalker.ControlViewWalker;
            // The first TextPattern host found decides. If it has no selection or no rectangles,
            // the method falls back to the system caret rather than trying further ancestors.
            for (var depth = 0; depth < 3 && el != null; depth++)
            {
                if (el.TryGetCurrentPattern(TextPattern.Pattern, out var tpObj))
                {
                    var tp = (TextPattern)tpObj;
                    var sel = tp.GetSelection();
                    if (sel.Length == 0)
                    {
                        break;
                    }
                    var rects = sel[0].GetBoundingRectangles();
                    if (rects.Length == 0)
                    {
                        break;
                    }
                    // The last rectangle is the final line of a multi-line selection, and its
                    // bottom-right corner is the anchor.
                    var last = rects[^1];
                    return new Native.POINT { X = (int)last.Right, Y = (int)last.Bottom };
                }
                el = SafeParent(walker, el);
            }
        }
        catch (Exception)
        {
        }
        // Without a usable selection rectangle, fall back to the system caret.
        return Native.CaretScreen();
    }

    public TextReader(IFlowLog log) => this.log = log;

    private readonly IFlowLog log;
    private AutomationElement? captured;
    private int[]? capturedId;

    private static AutomationElement? Focused()
    {
        try
        {
            return AutomationElement.FocusedElement;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Comparison is by runtime id. A missing capture or any exception counts as "changed", which
    /// blocks both the read and the write.
    /// </summary>
    private bool FocusUnchanged()
    {
        if (capturedId == null)
        {
            return false;
        }
        var current = Focused();
        try
        {
            return current != null && Automation.Compare(current.GetRuntimeId(), capturedId);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// This takes the snapshot that ReadUia works from, so it must run first. capturedId is cleared
    /// up front so an id left over from an earlier check can never satisfy FocusUnchanged.
    /// </summary>
    public FieldCheck CheckField()
    {
        captured = Focused();
        capturedId = null;
        // A Win32 password edit is recognised by its class before any UIA read.
        if (Native.FocusIsWin32Password())
        {
            return FieldCheck.Password;
        }
        try
        {
            if (captured == null)
            {
                return FieldCheck.Unknown;
            }
            capturedId = captured.GetRuntimeId();
            return captured.Current.IsPassword ? FieldCheck.Password : FieldCheck.Readable;
        }
        catch (Exception)
        {
            return FieldCheck.Unknown; // the element is already gone
        }
    }

    public ITextSession? ReadUia()
    {
        Anchor = null;
        // This reads the element captured by CheckField, not the current focus. No capture gives
        // null rather than a refused session.
        var focused = captured;
        if (focused == null)
        {
            return null;
        }
        // If focus moved since the field was checked, it must not be read now.
        if (!FocusUnchanged())
        {
            return new RefusedSession(new Capture.FocusChanged());
        }

        TextPattern? tp = null;
        AutomationElement? host = null;
        try
        {
            var walker = TreeWalker.ControlViewWalker;
            var el = focused;
            // At most the element and two ancestors are tried. The loop stops at the first
            // TextPattern host, so host is set whenever tp is.
            for (var depth = 0; depth < 3 && el != null && tp == null; depth++)
            {
                if (el.TryGetCurrentPattern(TextPattern.Pattern, out var obj))
                {
                    tp = (TextPattern)obj;
                    host = el;
                }
                else
                {
                    el = SafeParent(walker, el);
                }
            }
            // A pattern without selection support is treated the same as having no pattern.
            if (tp == null || tp.SupportedTextSelection == SupportedTextSelection.None)
            {
                return null;
            }
        }
        catch (Exception e)
        {
            return ReadError(e, "pattern");
        }

        try
        {
            var source = new UiaSource(tp, log);
            var (capture, range) = UiaRead.Read<TextPatternRange>(source);
            if (range is null)
            {
                return new RefusedSession(capture);
            }
            SetAnchor(range);
            // The whole document text is kept so Replace can tell if anything changed since this
            // read.
            var doc = tp.DocumentRange.GetText(-1);
            return new UiaSession(tp, range, capture, log, host!, doc, FocusUnchanged,
                                  ValueOf(host!), ElementKey());
        }
        catch (Exception e)
        {
            return ReadError(e, "read");
        }
    }

    /// <summary>
    /// For example, runtime id {42, 7} under foreground window handle 1234 gives
    /// "rid:42.7|hwnd:1234". The handle is the foreground window's, not the element's.
    /// </summary>
    private string? ElementKey() =>
        capturedId == null ? null
            : $"rid:{string.Join(".", capturedId)}|hwnd:{Native.ForegroundWindow().ToInt64()}";

    private static string? ValueOf(AutomationElement? el)
    {
        try
        {
            return el != null && el.TryGetCurrentPattern(ValuePattern.Pattern, out var p)
                ? ((ValuePattern)p).Current.Value
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private ITextSession ReadError(Exception e, string stage)
    {
        log.Event("uia_error", new Dictionary<string, object?>
        {
            ["type"] = e.GetType().Name,
            ["stage"] = stage,
        });
        return new RefusedSession(new Capture.ReadFailed());
    }

    /// <summary>
    /// A null result on any failure simply ends the ancestor walk.
    /// </summary>
    private static AutomationElement? SafeParent(TreeWalker w, AutomationElement e)
    {
        try
        {
            return w.GetParent(e);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The caret paragraph as a range: clone the caret, step back by Back,
    /// then forward by Forward; keep it only if it reads back as exactly
    /// the paragraph. Falls back to the text element counts on either
    /// side of the caret.</summary>
    private static TextPatternRange? ParagraphRange(TextPatternRange caret, CaretParagraph p)
    {
        // For example, Text "ab cd" with Back 2 gives head "ab" and tail " cd". A candidate
        // survives only if its text equals p.Text exactly; if both count pairs fail, the result is
        // null.
        var head = p.Text[..p.Back];
        var tail = p.Text[p.Back..];
        var counts = new[]
        {
            (back: p.Back, fwd: p.Forward),
            (back: TextScope.TextElements(head), fwd: TextScope.TextElements(tail)),
        };
        foreach (var (back, fwd) in counts)
        {
            var r = caret.Clone();
            // Start moves back and End moves forward from a clone of the caret; zero counts skip
            // the move.
            if (back > 0) r.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -back);
            if (fwd > 0) r.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, fwd);
            if (r.GetText(-1) == p.Text) return r;
        }
        return null;
    }

    private void SetAnchor(TextPatternRange r)
    {
        try
        {
            var rects = r.GetBoundingRectangles();
            if (rects.Length > 0)
            {
                var last = rects[^1];
                Anchor = new Native.POINT { X = (int)last.Right, Y = (int)last.Bottom };
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>A refused target from the Core pipeline — never writable.</summary>
    private sealed class RefusedSession(Capture c) : ITextSession
    {
        public Capture Capture { get; } = c;
        public ReplaceOutcome Replace(string fixedText) => ReplaceOutcome.Aborted;
    }

    /// <summary>UIA reads adapted to the pure read/expand logic.</summary>
    private sealed class UiaSource(TextPattern tp, IFlowLog log)
        : ITextRangeSource<TextPatternRange>
    {
        public TextPatternRange[] GetSelection() => tp.GetSelection();

        public TextPatternRange? CaretRange()
        {
            if (Native.CaretScreen() is not { } c)
            {
                return null;
            }
            try
            {
                // RangeFromPoint throws ArgumentException for a point outside the control, and
                // that is read as "no caret range".
                return tp.RangeFromPoint(new System.Windows.Point(c.X, c.Y - 2));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public string Text(TextPatternRange r) => r.GetText(-1);

        public (string Before, string After) Around(TextPatternRange range)
        {
            var before = tp.DocumentRange.Clone();
            before.MoveEndpointByRange(TextPatternRangeEndpoint.End, range, TextPatternRangeEndpoint.Start);
            var after = tp.DocumentRange.Clone();
            after.MoveEndpointByRange(TextPatternRangeEndpoint.Start, range, TextPatternRangeEndpoint.End);
            return (before.GetText(-1), after.GetText(-1));
        }

        public TextPatternRange? Widen(TextPatternRange caret, CaretParagraph p)
        {
            var r = ParagraphRange(caret, p);
            if (r is null)
            {
                log.Event("paragraph_unmapped", null);
            }
            return r;
        }
    }

    private sealed class UiaSession(
        TextPattern tp, TextPatternRange range, Capture capture, IFlowLog log,
        AutomationElement element, string docAtRead, Func<bool> focusUnchanged,
        string? valueAtRead, string? elementKey) : ITextSession
    {
        public Capture Capture { get; } = capture;
        public string? ElementKey { get; } = elementKey;
        /// <summary>
        /// This is the text the range held when it was read. Captures other than Selection and
        /// Paragraph give an empty string.
        /// </summary>
        private string Original => Capture is Capture.Selection s ? s.Text
            : Capture is Capture.Paragraph x ? x.Text : "";

        public ReplaceOutcome Replace(string fixedText)
        {
            var facts = new Dictionary<string, object?>();
            string before, after;
            object? vpObj = null;
            bool settable;
            try
            {
                // Before anything else, three things must still hold: same focused element, same
                // document text, and the range still holding the original text.
                if (!focusUnchanged() || tp.DocumentRange.GetText(-1) != docAtRead
                    || range.GetText(-1) != Original)
                {
                    return Moved(facts);
                }
                (before, after) = Around(range);
                settable = element != null
                    && element.TryGetCurrentPattern(ValuePattern.Pattern, out vpObj)
                    && !((ValuePattern)vpObj).Current.IsReadOnly;
                if (Environment.GetEnvironmentVariable("TELBEVAN_TEST_FAULT") == "always-typed")
                {
                    settable = false; // harness-only: force the typed path
                }
                facts["value_pattern"] = settable;
                facts["whole"] = before.Length == 0 && after.Length == 0;
                facts["before_len"] = before.Length;
                facts["after_len"] = after.Length;
            }
            catch (Exception e)
            {
                return Error(facts, e, ReplaceOutcome.Aborted);
            }

            var wrote = false;
            try
            {
                // Field-writable AND whole-value: exact, no selection, no clipboard.
                if (settable && before.Length == 0 && after.Length == 0)
                {
                    facts["via"] = "value";
                    var vp = (ValuePattern)vpObj!;
                    // Right before the irreversible write: still our
                    // field, still our text.
                    var vpVerdict = WriteGuard.Recheck(focusUnchanged(),
                        tp.DocumentRange.GetText(-1), docAtRead, vp.Current.Value, valueAtRead,
                        range.GetText(-1), Original);
                    if (vpVerdict != WriteVerdict.Proceed)
                    {
                        return Moved(facts, vpVerdict.ToString());
                    }
                    // wrote is set before SetValue, so an exception thrown by the write is
                    // reported as AppliedUnverified, since the field may already have changed.
                    wrote = true;
                    vp.SetValue(fixedText);
                }
                else
                {
                    facts["via"] = "typed";
                    if (WriteGuard.AfterModifierWait(Native.WaitForModifiersReleased(600))
                        == WriteVerdict.AbortModifiersHeld)
                    {
                        // A key still down would chord the typed text
                        // (Ctrl+A, Delete) — the destructive outcome the
                        // input contract forbids.
                        return Aborted(facts, "modifiers_held");
                    }
                    // GetSelection can point at nothing mid-edit;
                    // that must read as "moved", not as an exception.
                    // Limitation: one point-in-time snapshot — no TextPattern
                    // gives version/revision, so a change between the
                    // snapshot and Select() is undetectable.
                    int? startCmp = null, endCmp = null;
                    try
                    {
                        var sel = tp.GetSelection();
                        if (sel.Length > 0)
                        {
                            // These comparisons go to WriteGuard as they are. Both stay null when
                            // there is no selection or the read throws.
                            startCmp = range.CompareEndpoints(
                                TextPatternRangeEndpoint.Start, sel[0], TextPatternRangeEndpoint.Start);
                            endCmp = range.CompareEndpoints(
                                TextPatternRangeEndpoint.End, sel[0], TextPatternRangeEndpoint.End);
                        }
                    }
                    catch (Exception) { }
                    if (!WriteGuard.SelectionStillThere(Capture is Capture.Paragraph, startCmp, endCmp))
                    {
                        return Moved(facts, "selection_moved");
                    }
                    range.Select();
                    // Selecting may scroll the caret into view; in a box
                    // taller than its window that makes the VISIBLE
                    // selection smaller than the remembered one — a
                    // phantom move. Re-take the streak actually on screen
                    // and verify the focused field and its text so the
                    // keystrokes that follow cannot land anywhere else.
                    // (Symmetric with the whole-value branch's SetValue().)
                    var shown = tp.GetSelection();
                    var typedVerdict = WriteGuard.Recheck(focusUnchanged(),
                        tp.DocumentRange.GetText(-1), docAtRead, TextReader.ValueOf(element), valueAtRead,
                        shown.Length == 0 ? "\0" : shown[0].GetText(-1), Original);
                    if (typedVerdict != WriteVerdict.Proceed)
                    {
                        return Moved(facts, typedVerdict.ToString());
                    }
                    // From here on, a failure is ambiguous because keystrokes may already have
                    // reached the field.
                    wrote = true;
                    var (sent, wanted) = Native.TypeText(fixedText);
                    facts["typed"] = $"{sent}/{wanted}";
                    if (TypedWrite.Outcome(sent, wanted) is { } early)
                    {
                        // A partial event keeps the hard row: the field is dirty.
                        return Error(facts, null, early);
                    }
                }
            }
            catch (Exception e)
            {
                return Error(facts, e, wrote ? ReplaceOutcome.AppliedUnverified : ReplaceOutcome.Aborted);
            }

            // Verify: the surroundings are untouched and the fix landed.
            try
            {
                // The check polls every 25 ms for up to 2000 ms, about 80 checks, since the field
                // may update after the write call has returned.
                var deadline = Environment.TickCount64 + 2000;
                bool landed;
                while (!(landed = ReplaceCheck.Landed(before, fixedText, after,
                           tp.DocumentRange.GetText(-1)))
                       && Environment.TickCount64 < deadline)
                {
                    Thread.Sleep(25);
                }
                facts["landed"] = landed;
                log.Event("replace_timing", facts);
                return landed ? ReplaceOutcome.Verified : ReplaceOutcome.Unverified;
            }
            catch (Exception e)
            {
                return Error(facts, e, ReplaceOutcome.AppliedUnverified);
            }
        }

        private ReplaceOutcome Aborted(Dictionary<string, object?> facts, string why)
        {
            facts["aborted"] = why;
            log.Event("replace_timing", facts);
            // This always reports Aborted; the why text only goes to the log.
            return ReplaceOutcome.Aborted;
        }

        private ReplaceOutcome Moved(Dictionary<string, object?> facts, string why = "")
        {
            facts["moved"] = why == "" ? "true" : why;
            log.Event("replace_timing", facts);
            return ReplaceOutcome.TextMoved;
        }

        private ReplaceOutcome Error(Dictionary<string, object?> facts, Exception? e, ReplaceOutcome outcome)
        {
            // A null exception means the typed-input call itself reported failure, and it is
            // logged as "send_input".
            facts["error"] = e?.GetType().Name ?? "send_input";
            log.Event("replace_timing", facts);
            return outcome;
        }

        private (string Before, string After) Around(TextPatternRange r)
        {
            var before = tp.DocumentRange.Clone();
            before.MoveEndpointByRange(TextPatternRangeEndpoint.End, r, TextPatternRangeEndpoint.Start);
            var after = tp.DocumentRange.Clone();
            after.MoveEndpointByRange(TextPatternRangeEndpoint.Start, r, TextPatternRangeEndpoint.End);
            return (before.GetText(-1), after.GetText(-1));
        }
    }
}
