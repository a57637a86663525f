namespace Telbevan.Core;

/// The floating Telbevan pill's state and its title/auto-hide contract. Toasts and
/// notifications are banned, so every state only ever shows here.
///
/// Of gives each state its default title (a given message replaces it), and
/// AutoHideMs gives how long the state lingers before hiding.
public readonly record struct Pill(PillKind Kind, string Title)
{
    /// The title for a state; a given message replaces the default title.
    public static Pill Of(PillKind k, string? message = null)
    {
        return new Pill(k, message ?? k switch
        {
            PillKind.Working => "Fixing…",
            PillKind.Done => "Fixed",
            PillKind.DoneUnverified => "Fixed. Check the text",
            PillKind.NoChanges => "No changes",
            PillKind.Guarded => "Couldn't fix this safely. Your text is unchanged",
            PillKind.NothingSelected => "Select text first",
            PillKind.Password => "Not in a password field",
            PillKind.Unreadable => "Can't read this field",
            PillKind.ReadFailed => "Couldn't read this field",
            PillKind.Unsupported => "Select text in a supported app",
            PillKind.FocusChanged => "Focus moved. Nothing changed",
            PillKind.AppliedUnverified => "Fix applied, couldn't verify",
            PillKind.PartlyApplied => "Fix may be partly applied. Check the text",
            PillKind.TooLong => "Too long. Select up to 4000 characters",
            PillKind.TextMoved => "Text changed. Nothing changed",
            PillKind.AlreadyChecked => "Already checked. Nothing more to fix",
            PillKind.CheckedDeeper => "Checked deeper. Nothing more to fix",
            PillKind.TooSlow => "Too slow. Nothing was checked, try again",
            PillKind.SingleWord => "Select the word to fix it",
            PillKind.TooLongParagraph => "This paragraph is over 4000 characters. Select part of it",
            PillKind.Error => "Telbevan had a problem",
            _ => "",
        });
    }

    /// The title for a paste-back that reached a given pass, or null for the
    /// plain "Fixed". A pass-2 success says "Grammar fixed"; pass 3 and beyond
    /// say "Fixed. Rewritten for clarity".
    public static string? DoneLabel(int pass) => pass switch
    {
        >= 3 => "Fixed. Rewritten for clarity",
        2 => "Grammar fixed",
        _ => null,
    };

    /// Auto-hide delay in milliseconds (null = no automatic hiding).
    public int? AutoHideMs => Kind switch
    {
        PillKind.Hidden or PillKind.Working => null,
        PillKind.Done => 900,
        PillKind.NoChanges or PillKind.NothingSelected => 1000,
        PillKind.AlreadyChecked or PillKind.CheckedDeeper => 1500,
        PillKind.DoneUnverified
            or PillKind.Password
            or PillKind.Unreadable
            or PillKind.ReadFailed
            or PillKind.Unsupported
            or PillKind.FocusChanged
            or PillKind.AppliedUnverified
            or PillKind.TextMoved
            or PillKind.SingleWord
            or PillKind.TooSlow => 2000,
        // Partly applied, may need undo: more time than a normal error.
        PillKind.PartlyApplied => 4000,
        _ => 2500,
    };

    /// Whether this receipt is visible now: every pill state stands except the happy
    /// no-op states while the user has opted out of confirmations.
    public Pill Present(bool showStatus)
    {
        var happyNoOp = Kind is PillKind.Done or PillKind.DoneUnverified or PillKind.NoChanges;
        return showStatus || !happyNoOp ? this : Of(PillKind.Hidden);
    }
}
