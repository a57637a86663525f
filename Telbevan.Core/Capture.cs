/*
 * Sorts the result of grabbing text into one of six outcomes and decides whether it may be sent.
 * SendPolicy turns each outcome into a Refusal, where None means go ahead. Selections and
 * paragraphs must not be blank and must fit within TextLimits.MaxChars. A paragraph must also hold
 * more than one word. EdgeWhitespace puts the original leading and trailing whitespace back around
 * a corrected text.
 */
using System.Linq;

namespace Telbevan.Core;

public abstract record Capture
{
    public sealed record Selection(string Text) : Capture;

    public sealed record Paragraph(string Text) : Capture;

    public sealed record Password : Capture;

    public sealed record Nothing : Capture;

    public sealed record ReadFailed : Capture;

    public sealed record FocusChanged : Capture;
}

public static class SendPolicy
{
    /// <summary>
    /// Any other Capture subtype, and null, falls to the discard arm and is refused as
    /// NothingSelected.
    /// </summary>
    public static Refusal Check(Capture c) => c switch
    {
        Capture.Password                => Refusal.Password,
        Capture.Nothing                 => Refusal.NothingSelected,
        Capture.ReadFailed              => Refusal.ReadFailed,
        Capture.FocusChanged            => Refusal.FocusChanged,
        Capture.Selection { Text: var t } => CheckText(t),
        Capture.Paragraph { Text: var t } => CheckParagraph(t),
        _                               => Refusal.NothingSelected,
    };

    static Refusal CheckParagraph(string t)
    {
        Refusal r = CheckText(t);
        // A paragraph that passes the text checks must still contain inner whitespace after
        // trimming, so "hello" becomes SingleToken.
        return r switch
        {
            Refusal.None                                     => t.Trim().Any(char.IsWhiteSpace)
                                                                ? Refusal.None
                                                                : Refusal.SingleToken,
            Refusal.TooLong                                  => Refusal.TooLongParagraph,
            _                                                => r
        };
    }

    static Refusal CheckText(string t)
    {
        // The blank check runs first, so a long all-space string reports OnlyWhitespace, not
        // TooLong.
        if (string.IsNullOrWhiteSpace(t))       return Refusal.OnlyWhitespace;
        if (t.Length > TextLimits.MaxChars) return Refusal.TooLong;
        return Refusal.None;
    }
}

public static class EdgeWhitespace
{
    public static string Keep(string original, string fixedText)
    {
        if (string.IsNullOrWhiteSpace(original)) return fixedText;
        int head = 0;
        while (head < original.Length && char.IsWhiteSpace(original[head])) head++;
        int tail = 0;
        while (tail < original.Length - head && char.IsWhiteSpace(original[original.Length - 1 - tail])) tail++;
        // Example: original "  ab \n" gives head 2 and tail 2, so fixedText " x" becomes "  x \n".
        return original[..head] + fixedText.Trim() + original[^tail..];
    }
}
