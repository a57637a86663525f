using System;

namespace Telbevan.Core;

// Whether a "close only if you are you" handle has been handed in yet, and
// whether a close was asked for before it was. The host thread and the
// dispatcher thread share this state, so it is kept under one lock.
public sealed class SplashLifetime
{
    readonly object gate = new();
    Action closer;
    bool closeRequested;

    public void RequestClose()
    {
        Action c;
        // Recorded even with no closer yet, so a later Publish can report that the close was
        // already asked for.
        lock (gate) { closeRequested = true; c = closer; }
        // Outside the lock: the close dispatches a Closed handler that is free
        // to re-enter this type. A throw from the close is swallowed.
        try { if (c != null) c(); } catch (Exception) { }
    }

    // False means a close was already asked for before this handle arrived.
    public bool Publish(Action close)
    {
        lock (gate)
        {
            // Stored even when returning false, so a later RequestClose still reaches this closer.
            closer = close;
            return !closeRequested;
        }
    }

    public bool CloseWasRequested { get { lock (gate) return closeRequested; } }
}
