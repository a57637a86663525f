using System;

namespace Telbevan.Core;

// Re-checks that the session is still current right before writing, inside
// the atomic gate the caller supplies, so the check and the write form one
// unit. Aborted means the write was never attempted.
public sealed class GuardedSession : ITextSession
{
    readonly ITextSession inner;
    readonly Func<bool> isCurrent;
    readonly Func<Func<ReplaceOutcome>, ReplaceOutcome> atomic;

    /// <summary>
    /// With no atomic gate, the currency check and the write still run back to back, just not as
    /// one guarded unit.
    /// </summary>
    public GuardedSession(ITextSession inner, Func<bool> isCurrent, Func<Func<ReplaceOutcome>, ReplaceOutcome> atomic = null)
    {
        this.inner = inner;
        this.isCurrent = isCurrent;
        this.atomic = atomic;
    }

    /// <summary>
    /// Reads pass straight through, because only the write needs the currency re-check.
    /// </summary>
    public Capture Capture => inner.Capture;
    public string ElementKey => inner.ElementKey;

    public ReplaceOutcome Replace(string fixedText)
    {
        ReplaceOutcome Go() => isCurrent() ? inner.Replace(fixedText) : ReplaceOutcome.Aborted;
        return atomic == null ? Go() : atomic(Go);
    }
}
