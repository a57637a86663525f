namespace Telbevan.Core
{
/// <summary>Why a capture was refused, if it was.</summary>
public enum Refusal
{
    /// <summary>
    /// None is 0, so default(Refusal) means not refused.
    /// </summary>
    None,
    /// <summary>The caret is in text with no usable selection.</summary>
    NothingSelected,
    Password,
    TooLong,
    /// <summary>Empty or whitespace-only captures never reach the worker.</summary>
    OnlyWhitespace,
    /// <summary>The range endpoints could not be read.</summary>
    ReadFailed,
    FocusChanged,
    SingleToken,
    TooLongParagraph,
}

/// <summary>What the overlay currently shows.</summary>
public enum PillKind
{
    /// <summary>
    /// Hidden is 0, so default(PillKind) shows nothing.
    /// </summary>
    Hidden,
    Working,
    Done,
    DoneUnverified,
    NoChanges,
    Guarded,
    NothingSelected,
    Password,
    Unreadable,
    ReadFailed,
    Unsupported,
    FocusChanged,
    AppliedUnverified,
    PartlyApplied,
    TooLong,
    TextMoved,
    Error,
    SingleWord,
    TooLongParagraph,
    TooSlow,
    AlreadyChecked,
    CheckedDeeper,
}

/// <summary>Longest text one pass may carry.</summary>
public static class TextLimits
{
    /// <summary>
    /// As a const, this value is compiled into every assembly that uses it, so a change needs those
    /// assemblies rebuilt.
    /// </summary>
    public const int MaxChars = 4000;
}
}
