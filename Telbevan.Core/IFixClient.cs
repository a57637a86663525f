namespace Telbevan.Core;

public interface IFixClient
{
  /// <summary>
  /// A client that ignores passes need only implement this; the pass-taking overload falls back to
  /// it.
  /// </summary>
  Task<FixResult> FixAsync(string text, IReadOnlyList<string> keep, CancellationToken ct = default);

  /// <summary>The same call asking for a given pass. Default: the pass is ignored.</summary>
  Task<FixResult> FixAsync(string text, IReadOnlyList<string> keep, int pass, CancellationToken ct = default) =>
    FixAsync(text, keep, ct);

  void Warm();

  /// <summary>Begin preparing whatever a fix needs; returns when ready. Default: nothing to prepare.</summary>
  Task PrepareAsync() => Task.CompletedTask;
}
