namespace Telbevan.Core;

/// <summary>One fix applied and verified here, kept a few seconds to spot a repeat.</summary>
public sealed record LastFix(string? ElementKey, int Pass, string Result, long AtMs);

/// <summary>What a press does next: try a pass again, or say the doc is clean.</summary>
public abstract record EscalationDecision
{
  /// <summary>Apply fresh output under this pass.</summary>
  public sealed record Pass(int Number, bool Deeper) : EscalationDecision;

  /// <summary>The last pass is as deep as they allow: say the doc is clean.</summary>
  public sealed record Deepest : EscalationDecision;
}

/// <summary>
/// What the app remembers about the last fix it applied: the same place holding
/// the same text inside the eligibility window means they noticed it didn't
/// take, so the next press goes deeper. Pure over its inputs.
/// </summary>
public static class Escalation
{
  /// <summary>Thirty seconds.</summary>
  public const long WindowMs = 30_000;

  /// <summary>The deepest pass there is.</summary>
  public const int DeepestPass = 3;

  /// <summary>The next press: a repeat on the same element with the same text inside the window asks for the pass after the last one, or says the doc is clean once the deepest allowed pass was reached; anything else is the user's level.</summary>
  public static EscalationDecision Decide(LastFix? last, string? elementKey, string text,
    long nowMs, int startPass, int deepestPass)
  {
    // A null key on either side never counts as a repeat, so the user's level applies.
    if (last != null && elementKey != null && last.ElementKey == elementKey)
    {
      var age = nowMs - last.AtMs;
      // A fix stamped after now is not a repeat. Both texts are compared after ReplaceCheck.Norm,
      // not exactly.
      if (age is >= 0 and <= WindowMs && ReplaceCheck.Norm(last.Result) == ReplaceCheck.Norm(text))
      {
        // The ceiling is the lower of deepestPass and DeepestPass: with deepestPass 2, a repeat
        // after pass 2 says clean.
        return last.Pass >= Math.Min(deepestPass, DeepestPass)
          ? new EscalationDecision.Deepest()
          : new EscalationDecision.Pass(last.Pass + 1, true);
      }
    }
    // Out-of-range levels clamp: 0 becomes pass 1, 7 becomes pass 3.
    return new EscalationDecision.Pass(Math.Clamp(startPass, 1, DeepestPass), false);
  }
}
