/*
 * Records a fix call returns: corrected text, flags, edit count and weekly usage.
 */
namespace Telbevan.Core;

public sealed record Usage(int WeekCount, int? FreeLimit, string Plan);

public sealed record FixResult(string Fixed, string? Lang, bool Changed, bool Guarded, int Edits, Usage Usage,
  string? Source = null, int? PassApplied = null);
