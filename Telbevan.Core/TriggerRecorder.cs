namespace Telbevan.Core;

/// <summary>The rules for choosing the trigger key.</summary>
public sealed class TriggerRecorder
{
    /// <summary>Keys accepted as a press trigger, besides F13 to F24.</summary>
    static readonly HashSet<int> PressKeys = new() { Vk.Pause, Vk.ScrollLock, Vk.Insert, Vk.PrintScreen, Vk.Apps };

    readonly SoloTapDetector taps = new();

    /// <summary>Offered once; the same key again sets it.</summary>
    public TriggerSpec? CandidateSpec { get; private set; }

    public const string TypesText = "That key types text or does something else. Pick one you never use.";

    /// <summary>
    /// F13 to F24 are taken as an inclusive range.
    /// </summary>
    public static bool IsPressKey(int vk) => PressKeys.Contains(vk) || Vk.F13 <= vk && vk <= Vk.F24;

    public RecorderResult OnKey(KeyEvent e, TriggerSpec current)
    {
        // Every event, ups and modifiers included, reaches the tap detector before the filter
        // below. When it reports a key, that key is offered as a Tap trigger.
        var tap = taps.OnKey(e);
        if (tap is { } vk) return Offer(new TriggerSpec(vk, TriggerMode.Tap), current);
        if (e.Up || Vk.IsModifier(e.Vk)) return new RecorderResult.None();
        // Caps Lock is tested before IsPressKey so it gets its own message instead of TypesText.
        if (e.Vk == Vk.CapsLock) return new RecorderResult.Refused(
            "Caps Lock also switches capitals on and off. Pick another key.");
        if (!IsPressKey(e.Vk)) return new RecorderResult.Refused(TypesText);
        return Offer(new TriggerSpec(e.Vk, TriggerMode.Press), current);
    }

    public void Interrupted() => taps.Interrupted();

    RecorderResult Offer(TriggerSpec spec, TriggerSpec current)
    {
        // Offering the current trigger confirms it at once. Offering the pending candidate again
        // confirms it and clears it.
        if (spec == current || spec == CandidateSpec)
        {
            CandidateSpec = null;
            return new RecorderResult.Confirmed(spec);
        }
        // Any other spec replaces the candidate and must be offered once more before it is set.
        CandidateSpec = spec;
        return new RecorderResult.Candidate(spec, Warning(spec.Vk));
    }

    /// <summary>Returns one line for the card, or null.</summary>
    public static string? Warning(int vk) => vk switch
    {
        Vk.RMenu =>
            "Right Alt is AltGr on many keyboards (€, @). A tap on its own is fine, but a held AltGr you change your mind about will fix.",
        Vk.LWin or Vk.RWin or Vk.LMenu =>
            "Tapped on its own this key normally opens a menu; Telbevan stops that while it is your key.",
        Vk.LControl =>
            "Some tools use a left Ctrl tap (Find my mouse is a double tap).",
        Vk.PrintScreen =>
            "PrtSc opens the screen capture tool on Windows 11; while it is your key it will not.",
        Vk.Insert =>
            "Insert switches overtype mode in some apps; while it is your key it will not.",
        _ => null,
    };
}
