using System.Collections.Generic;

namespace Telbevan.Core;

/// <summary>Whether the focused field may be read.</summary>
public enum FieldCheck
{
    Readable,
    Password,
    Unknown, // the probe did not answer
}

/// <summary>How deep a fix goes.</summary>
public enum FixLevel
{
    /// <summary>
    /// Values follow declaration order, Light 0 to More 2. Inserting or reordering changes any
    /// level stored or compared by number.
    /// </summary>
    Light,
    Medium,
    More,
}

/// <summary>Failure kinds of a fix request.</summary>
public enum FixErrorKind
{
    LimitReached,
    Unauthorized,
    RateLimited,
    DailyCap,
    TooLong,
    BadRequest,
    Upstream,
    Capacity,
    Server,
    Timeout,
    Network,
    Decoding,
    KeyStoreUnreadable,
    Other,
}

/// <summary>Where the onboarding card currently is.</summary>
public enum FlowStep
{
    /// <summary>
    /// Implicit values 0 to 4 follow this order, so inserting a step shifts every later one.
    /// </summary>
    Welcome,
    HowItWorks,
    YourKey,
    TryIt,
    AllSet,
}

/// <summary>State of the onboarding try.</summary>
public enum TryState
{
    Idle,
    Working,
    Fixed,
    FixedDeeper,
    NothingMore,
    Failed,
    Skipped,
}

/// <summary>How the trigger key fires.</summary>
public enum TriggerMode
{
    Tap,
    Press,
}

/// <summary>How writing the fix back went.</summary>
public enum ReplaceOutcome
{
    Verified,
    Unverified,
    TextMoved,
    Failed,
    AppliedUnverified,
    PartlyApplied,
    Aborted,
}

/// <summary>What a second launch leads to.</summary>
public enum SecondLaunchOutcome
{
    Acked,
    ShowTip,
    BecomeFirst,
}

public interface IFlowLog
{
    /// <summary>
    /// fields may stay null when an event carries nothing beyond its name.
    /// </summary>
    void Event(string name, IReadOnlyDictionary<string, object?>? fields = null);
}

public interface IKeyStore
{
    string? Load();
    void Save(string key);
}

public interface ITextReader
{
    FieldCheck CheckField();
    ITextSession? ReadUia();
}
