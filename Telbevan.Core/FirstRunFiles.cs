namespace Telbevan.Core;

/// <summary>
/// First run writes exactly events.jsonl to the app data directory; device.key
/// may exist as well.
/// </summary>
public static class FirstRunFiles
{
  /// <summary>What must exist after first run; what may exist extra.</summary>
  public static readonly string[] Expected = ["events.jsonl"];
  /// <summary>
  /// Names that may appear but need not; any other name fails the check.
  /// </summary>
  public static readonly string[] Allowed = ["device.key"];

  /// <summary>Pure so the invariant is testable without the disk.</summary>
  public static (bool Ok, string Why) Check(IEnumerable<string> names)
  {
    // Sorted ordinally so the Why text does not depend on input order.
    var found = names.Order(StringComparer.Ordinal).ToArray();
    var missing = Expected.Except(found).ToArray();
    // Except works as a set, so a duplicate name is listed once.
    var unexpected = found.Except(Expected).Except(Allowed).ToArray();
    return (missing.Length == 0 && unexpected.Length == 0,
      $"found {found.Length} [{string.Join(",", found)}], " +
      $"expected {Expected.Length} [{string.Join(",", Expected)}], " +
      $"missing [{string.Join(",", missing)}], unexpected [{string.Join(",", unexpected)}]");
  }
}
