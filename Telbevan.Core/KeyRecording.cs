namespace Telbevan.Core;

// Finishing a recorded trigger key.
public static class KeyRecording
{
    // The longest a recording waits, at fifteen seconds.
    //
    // Its own constant, not Diagnostics.TimeoutMs: those are timeouts on work this
    // process is waiting for, and this is the wait for a person, who is slower.
    public const int TimeoutMs = 15_000;

    // `left` is the step the flow just left. Recording stops once that is the
    // recording step itself, or once the wait has run out.
    public static bool ShouldStop(FlowStep recordingStep, long elapsedMs, FlowStep? left)
        => left == recordingStep || elapsedMs > TimeoutMs;

    // Whether starting at login is switched on in the settings.
    public static bool LoginChecked(AppSettings s) => s.StartAtLogin;
}
