namespace Telbevan.Core;

public static class FixLevels
{
  /// <summary>The free tier's obvious mistakes; a stored level that doesn't parse means this.</summary>
  public const FixLevel Default = FixLevel.Light;

  /// <summary>
  /// Any value outside the three named levels goes out on the wire as "medium".
  /// </summary>
  public static string Wire(this FixLevel l) => l == FixLevel.Light ? "light" : l == FixLevel.More ? "more" : "medium";
  /// <summary>
  /// Matching is exact and case-sensitive: "Light", null or an empty string fall back to Default.
  /// </summary>
  public static FixLevel Parse(string? raw) => raw switch { "light" => FixLevel.Light, "medium" => FixLevel.Medium, "more" => FixLevel.More, _ => Default };
  public static string DisplayName(this FixLevel l) => l == FixLevel.Light ? "Only clear mistakes" : l == FixLevel.Medium ? "Medium" : "More";

  /// <summary>What each level fixes.</summary>
  public static string Summary(this FixLevel l) => l == FixLevel.Light
    ? "Spelling, typos, capitals and spacing. Nothing stylistic."
    : l == FixLevel.Medium
      ? "Also grammar and word choice."
      : "Also commas and word order.";
}
