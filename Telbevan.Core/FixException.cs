/*
 * Fix failures as an exception carrying a kind, an optional HTTP-like status and code. The base
 * message joins all three with spaces, so Timeout with defaults reads "Timeout 0 ". UserMessage
 * turns the kind into short text for display.
 */
namespace Telbevan.Core;

/// <summary>The failure modes the UI maps to human copy. Carries no device details.</summary>
public sealed class FixException(FixErrorKind kind, int status = 0, string? code = null)
  : Exception($"{kind} {status} {code}")
{
  public FixErrorKind Kind { get; } = kind;
  public int Status { get; } = status;
  public string? Code { get; } = code;

  /// <summary>
  /// Only Kind picks the text, and Status and Code never appear in it. Any kind not listed gets the
  /// generic line.
  /// </summary>
  public string UserMessage => Kind switch
  {
    FixErrorKind.LimitReached => "Weekly free fixes used",
    FixErrorKind.Unauthorized => "Device not recognised",
    FixErrorKind.RateLimited => "Slow down. Try again in a minute",
    FixErrorKind.DailyCap => "Daily limit reached. Try again tomorrow",
    FixErrorKind.TooLong => "Too long. Select up to 4000 characters",
    FixErrorKind.Capacity => "Telbevan is busy. Try again later",
    FixErrorKind.Timeout => "Timed out. Nothing changed",
    FixErrorKind.Network => "No connection",
    FixErrorKind.KeyStoreUnreadable => "Can't read your device key",
    _ => "Telbevan had a problem"
  };
}
