/*
 * Cuts the caret's paragraph out of the text on either side of it, scanning each way to the
 * nearest break.
 */
using System.Globalization;

namespace Telbevan.Core;

public readonly record struct CaretParagraph(string Text, int Back, int Forward);

public static class TextScope
{
    // Paragraph breaks: line feed, carriage return, vertical tab, form feed
    // and the paragraph separator.
    static bool IsBreak(char c) => c switch
    {
        '\n' or '\r' or '\v' or '\f' or '\u2029' => true,
        _ => false,
    };

    public static CaretParagraph? ParagraphAt(string before, string after)
    {
        var start = before.Length;
        while (start > 0 && !IsBreak(before[start - 1])) start--;
        var end = 0;
        while (end < after.Length && !IsBreak(after[end])) end++;
        // For before "ab\ncd" and after "ef\ngh", start is 3 and end is 2, giving "cdef" with Back
        // 2 and Forward 2; a whitespace-only paragraph gives null.
        var paragraph = before[start..] + after[..end];
        return string.IsNullOrWhiteSpace(paragraph) ? null
            : new CaretParagraph(paragraph, before.Length - start, end);
    }

    public static int TextElements(string s) => new StringInfo(s).LengthInTextElements;
}
