using System;

namespace Telbevan.Core;

// What a second launch does while the first copy is still running or still
// initializing: wait, in slices, for the first copy to acknowledge it, and
// take over if that copy is gone.
public static class SecondLaunchPolicy
{
    // The whole wait for an acknowledgment.
    public const int TotalWaitMs = 8_000;
    // One wait for an acknowledgment, kept short so the holder is checked often.
    public const int SliceMs = 250;
    // Said when no acknowledgment came, so a copy that is already running is
    // not read as nothing running and nothing to do.
    public const string RunningTip = "Telbevan is already running. Look for the wave icon near the clock.";

    // Holder gone first: a running copy that is going away holds no mutex, so
    // an ack observed in the same slice is still that copy going away.
    // Polling before every slice keeps the worst case at TotalWaitMs.
    public static SecondLaunchOutcome Decide(Func<bool> holderGone, Func<int, bool> tryAck,
                                             int totalMs = TotalWaitMs, int sliceMs = SliceMs)
    {
        // At the defaults that is 32 slices of 250 ms. sliceMs must be positive, and a totalMs of
        // zero gives ShowTip without a single check.
        for (var waited = 0; waited < totalMs; waited += sliceMs)
        {
            if (holderGone()) return SecondLaunchOutcome.BecomeFirst;
            if (tryAck(sliceMs)) return SecondLaunchOutcome.Acked;
        }
        // Reached only after the full bound, with the holder present throughout and no ack.
        return SecondLaunchOutcome.ShowTip;
    }

    // One line a field report can read: which path this launch took and why a
    // tip appeared. The open failure's type tells a broken sender from a busy one.
    public static string LogLine(SecondLaunchOutcome outcome, Exception openFailure) => outcome switch
    {
        SecondLaunchOutcome.Acked => "second launch: acked",
        SecondLaunchOutcome.BecomeFirst => "second launch: the running copy was gone, this copy starts",
        _ => openFailure == null
            ? "second launch: no answer within the bound, tip shown"
            : $"second launch: could not open the running copy's event ({openFailure.GetType().Name}), tip shown",
    };
}
