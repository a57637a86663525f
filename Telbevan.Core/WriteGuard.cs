namespace Telbevan.Core;

/// <summary>Checks made right before writing a fix back.</summary>
public static class WriteGuard
{
    /// <summary>Writing goes on only once the modifier keys are released.</summary>
    public static WriteVerdict AfterModifierWait(bool released) =>
        released ? WriteVerdict.Proceed : WriteVerdict.AbortModifiersHeld;

    /// <summary>Called with every value already read.</summary>
    public static WriteVerdict Recheck(
        bool focusUnchanged, string docNow, string docAtRead,
        string? valueNow, string? valueAtRead, string? rangeText, string original)
    {
        // Focus is tested first, so a focus change reports AbortFocus rather than AbortText.
        if (!focusUnchanged) return WriteVerdict.AbortFocus;            // focus first
        if (ReplaceCheck.Norm(docNow) != ReplaceCheck.Norm(docAtRead)) return WriteVerdict.AbortText; // document
        // A null value at read time skips this test. A value lost since the read aborts.
        if (valueAtRead is not null &&                                   // value only if one was read
            (valueNow is null || ReplaceCheck.Norm(valueNow) != ReplaceCheck.Norm(valueAtRead))) return WriteVerdict.AbortText;
        // Both sides go through Norm, so differences that Norm removes do not abort the write.
        if (ReplaceCheck.Norm(rangeText) != ReplaceCheck.Norm(original)) return WriteVerdict.AbortText;
        return WriteVerdict.Proceed;
    }

    /// <summary>Unreadable start or end counts as "assume it is there".</summary>
    public static bool SelectionStillThere(bool isParagraph, int? startCmp, int? endCmp) =>
        startCmp is null || endCmp is null
            || (isParagraph
                ? (startCmp <= 0 && endCmp >= 0)
                : startCmp == 0 && endCmp == 0);
}
