namespace Telbevan.Core;

/// <summary>
/// The walkthrough's routing and try-it decisions as plain state: no UI, no IPC,
/// so every Back/Next/Skip/retry/pill edge is driven by tests instead of a
/// screen a person has to stand on.
/// </summary>
public sealed class FirstRunFlow
{
  public static readonly FlowStep[] DefaultSteps =
    [FlowStep.Welcome, FlowStep.HowItWorks, FlowStep.YourKey, FlowStep.TryIt, FlowStep.AllSet];

  readonly List<FlowStep> steps;
  int index;
  int epoch;

  public FirstRunFlow(IEnumerable<FlowStep>? steps = null, string? resume = null)
  {
    this.steps = (steps ?? DefaultSteps).ToList();
    if (this.steps.Count == 0)
      throw new ArgumentException("a flow needs a step");
    // A null, unparsable or unlisted saved step leaves index at 0, the first step.
    if (Enum.TryParse<FlowStep>(resume, out var saved))
    {
      var i = this.steps.IndexOf(saved);
      if (i >= 0)
      {
        // Resuming never lands past Try it: a relaunch folds back onto that step.
        var tryIt = this.steps.IndexOf(FlowStep.TryIt);
        // With the default steps a saved AllSet reopens TryIt at index 3; a flow without TryIt
        // resumes where it was.
        index = tryIt >= 0 ? Math.Min(i, tryIt) : i;
      }
    }
  }

  public FlowStep Current => steps[index];
  public int Index => index;
  public int Count => steps.Count;
  public bool CanGoBack => index > 0 && !Finished;

  /// <summary>Set once Next is pressed on the last step.</summary>
  public bool Finished { get; private set; }

  /// <summary>Where the try-it step stands.</summary>
  public TryState Try { get; private set; }

  /// <summary>The try-it pill's title, for the receipt that carries it.</summary>
  public string? TryMessage { get; private set; }

  /// <summary>The step last left through Next or Back.</summary>
  public FlowStep? LastLeft { get; private set; }

  /// <summary>Bumped on every step change and try-it reset; a pill carries the value from when its fix began.</summary>
  public int Epoch => epoch;

  /// <summary>A pill from one step's fix, applied only while its step is on screen.</summary>
  public bool OnPill(PillKind kind, string? title, int startedAt)
  {
    // A pill begun before the last step change or reset is dropped and reported as not applied.
    if (startedAt != epoch) return false;
    OnPill(kind, title);
    return true;
  }

  /// <summary>A section that lets the flow move on: fix applied and observed, none needed, or skipped.</summary>
  public bool TrySucceeded => Try is TryState.Fixed or TryState.NothingMore or TryState.Skipped;

  /// <summary>Ahead is allowed unless the fix is committed to failing.</summary>
  public bool CanContinue => Current != FlowStep.TryIt || TrySucceeded || Try == TryState.Skipped;

  /// <summary>The in-progress section, recorded as someone advances so the app can come back to it.</summary>
  public string SavedStep => Current.ToString();

  public bool Next()
  {
    if (!CanContinue || Finished) return false;
    // Next on the last step only marks Finished: index, epoch and LastLeft stay, and later calls
    // return false.
    if (index == steps.Count - 1) { Finished = true; return true; }
    LastLeft = Current;
    epoch++;
    index++;
    // Arriving on TryIt drops a working or failed attempt; Done, NothingMore and Skipped survive
    // leaving and coming back.
    if (Current == FlowStep.TryIt && Try is TryState.Working or TryState.Failed)
    {
      Try = TryState.Idle;
      TryMessage = null;
    }
    return true;
  }

  public bool Back()
  {
    if (!CanGoBack) return false;
    LastLeft = Current;
    epoch++;
    index--;
    return true;
  }

  /// <summary>Skipping records that the fix was never tried; a practice sentence is not a promise it fixed them.</summary>
  public bool Skip()
  {
    if (Current != FlowStep.TryIt) return false;
    // Bumping first drops pills from the abandoned attempt; Skipped then satisfies CanContinue, so
    // Next moves on or finishes.
    epoch++;
    Try = TryState.Skipped;
    return Next();
  }

  /// <summary>Standing up one of this step's windows: a fresh try-it never inherits a stale pill or badge.</summary>
  public void ResetTry()
  {
    if (Current != FlowStep.TryIt) return;
    epoch++;
    Try = TryState.Idle;
    TryMessage = null;
  }

  /// <summary>Showing a failure is not agreeing with it: the section stays open until fix it or skip.</summary>
  public void RetryTry()
  {
    if (Current == FlowStep.TryIt && Try == TryState.Failed)
    {
      epoch++;
      Try = TryState.Idle;
      TryMessage = null;
    }
  }

  /// <summary>One pill from this step's fix: working, done, nothing more to do, or failed.</summary>
  public void OnPill(PillKind kind, string? title)
  {
    // After a skip no pill changes the outcome.
    if (Current != FlowStep.TryIt || Try == TryState.Skipped) return;
    switch (kind)
    {
      case PillKind.Hidden: return;
      case PillKind.Working:
        Try = TryState.Working;
        TryMessage = null;
        return;
      case PillKind.Done:
      case PillKind.DoneUnverified:
        // A second success reads as NothingMore, not Done.
        Try = TrySucceeded ? TryState.NothingMore : TryState.Fixed;
        TryMessage = title;
        return;
      // Before any success, NoChanges falls to default and marks the try Failed.
      case PillKind.NoChanges when TrySucceeded:
        Try = TryState.NothingMore;
        TryMessage = title;
        return;
      case PillKind.AlreadyChecked:
      case PillKind.CheckedDeeper:
        Try = TryState.NothingMore;
        TryMessage = title;
        return;
      default:
        Try = TryState.Failed;
        TryMessage = title;
        return;
    }
  }
}
