namespace Telbevan.Core;

// What a typed write's count of inserted characters says about the replace.
public static class TypedWrite
{
    // Zero of a non-empty write is Failed, not PartlyApplied: one would be
    // reverted for something that never happened, the other must not be.
    public static ReplaceOutcome? Outcome(uint inserted, int total)
    {
        // For example, 0 of 0 gives null, 3 of 10 gives PartlyApplied, and 10 of 10 gives null.
        if (inserted == 0 && total > 0) return ReplaceOutcome.Failed;
        return inserted >= total ? null : ReplaceOutcome.PartlyApplied;
    }
}
