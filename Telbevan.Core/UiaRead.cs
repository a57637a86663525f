namespace Telbevan.Core;

/// <summary>What the text source has to offer for reading the selection or the caret's paragraph.</summary>
/// <typeparam name="TRange">The source's text range type.</typeparam>
public interface ITextRangeSource<TRange> where TRange : class
{
    TRange[] GetSelection();
    TRange? CaretRange();
    string Text(TRange r);
    (string Before, string After) Around(TRange caret);
    TRange? Widen(TRange caret, CaretParagraph p);
}

public static class UiaRead
{
    public static (Capture capture, TRange proximity) Read<TRange>(ITextRangeSource<TRange> src)
        where TRange : class
    {
        var selected = src.GetSelection();
        // Only the first selected range is read. An empty selection array falls back to the caret
        // range.
        var read = selected.Length > 0 ? selected[0] : src.CaretRange();
        // There is no range here, so proximity is default and must not be used with this Nothing.
        if (read is null) return (new Capture.Nothing(), default!);

        var text = src.Text(read);
        // An empty range is a bare caret and falls through to the paragraph read.
        if (text.Length > 0) return (new Capture.Selection(text), read);

        // caret inside the enclosing paragraph
        var (before, after) = src.Around(read);
        var p = TextScope.ParagraphAt(before, after);
        if (p is null) return (new Capture.Nothing(), read);
        // If the paragraph cannot be widened, the result is ReadFailed with the caret range.
        var range = src.Widen(read, p.Value);
        return range is not null
            ? (new Capture.Paragraph(p.Value.Text), range)
            : (new Capture.ReadFailed(), read);
    }
}
