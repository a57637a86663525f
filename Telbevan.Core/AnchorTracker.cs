namespace Telbevan.Core;

/// <summary>
/// Where a tap's fix goes, remembered: the caret or selection when there is
/// one, otherwise the tap point.
/// </summary>
public sealed class AnchorTracker<T> where T : struct
{
  /// <summary>
  /// Null until set; once set, only the next BeginTap replaces it, never Current.
  /// </summary>
  T? stuck;

  /// <summary>The caret or selection under a tap, else the tap point.</summary>
  public void BeginTap(T? caretOrSelection, T? mouse) => stuck = caretOrSelection ?? mouse;

  /// <summary>The remembered anchor, else the reading just taken, kept from now on.</summary>
  public T? Current(T? late) => stuck ??= late;
}
