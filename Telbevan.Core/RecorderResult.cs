namespace Telbevan.Core;

/// <summary>What a key event means while the trigger picker is open.</summary>
public abstract record RecorderResult
{
    /// <summary>Swallowed; nothing changes.</summary>
    public sealed record None : RecorderResult;

    /// <summary>Swallowed; say why.</summary>
    public sealed record Refused(string Message) : RecorderResult;

    /// <summary>Swallowed; not settable yet — ask to press the same key again.</summary>
    public sealed record Candidate(TriggerSpec Spec, string? Warning) : RecorderResult;

    /// <summary>Swallowed; this becomes the new trigger.</summary>
    public sealed record Confirmed(TriggerSpec Spec) : RecorderResult;
}
