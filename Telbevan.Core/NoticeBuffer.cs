using System;
using System.Collections.Generic;

namespace Telbevan.Core;

// Notices raised before a consumer exists, such as settings set aside during
// startup, before the tray exists. Distinct messages are kept in order and
// flushed together on attach; a repeat of a queued message is not queued again.
public sealed class NoticeBuffer
{
    readonly object gate = new();
    readonly List<string> pending = new();
    Action<string> sink;

    public void Raise(string message)
    {
        Action<string> q;
        // Holding `gate` across the pending append is what makes Attach's two steps
        // (swap the sink, take the pending) indivisible: a Raise that reads a null
        // sink must have appended before Attach takes the buffer, or that notice is
        // dropped, never queued and never shown.
        lock (gate)
        {
            q = sink;
            if (q == null)
            {
                // Duplicates are suppressed only while queued. Once a sink is attached, every
                // repeat is delivered.
                if (!pending.Contains(message)) pending.Add(message);
                return;
            }
        }
        // Invoked outside the lock, so a slow or re-raising sink does not hold up other raisers or
        // Attach.
        q(message);
    }

    public void Attach(Action<string> notifier)
    {
        string[] queued;
        lock (gate) { sink = notifier; queued = pending.ToArray(); pending.Clear(); }
        // The buffer was emptied under the lock, so a later Attach does not deliver these again.
        foreach (var m in queued) notifier(m);
    }
}
