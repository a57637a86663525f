using System.Collections.Generic;
using System.Linq;

namespace Telbevan.Core;

public readonly record struct TriggerSpec(int Vk, TriggerMode Mode)
{
    /// <summary>
    /// Default trigger: a solo tap of right Ctrl.
    /// </summary>
    public static readonly TriggerSpec RightCtrl = new(Telbevan.Core.Vk.RControl, TriggerMode.Tap);

    /// <summary>
    /// Unlisted codes show as two hex digits; F keys are computed, e.g. 0x7B gives "F12".
    /// </summary>
    public string KeyName => Vk switch
    {
        Telbevan.Core.Vk.ScrollLock => "Scroll Lock",
        Telbevan.Core.Vk.Pause => "Pause",
        Telbevan.Core.Vk.Insert => "Insert",
        Telbevan.Core.Vk.PrintScreen => "PrtSc",
        Telbevan.Core.Vk.LWin => "left Windows key",
        Telbevan.Core.Vk.RWin => "right Windows key",
        Telbevan.Core.Vk.Apps => "Menu key",
        Telbevan.Core.Vk.LMenu => "left Alt",
        Telbevan.Core.Vk.RMenu => "right Alt",
        Telbevan.Core.Vk.LControl => "left Ctrl",
        Telbevan.Core.Vk.RControl => "right Ctrl",
        Telbevan.Core.Vk.LShift => "left Shift",
        Telbevan.Core.Vk.RShift => "right Shift",
        >= Telbevan.Core.Vk.F1 and <= Telbevan.Core.Vk.F24 => $"F{Vk - Telbevan.Core.Vk.F1 + 1}",
        _ => $"key {Vk:X2}",
    };

    /// <summary>
    /// Hold mode says "press" because it fires on key-down, not release.
    /// </summary>
    public string Instruction => Mode == TriggerMode.Tap ? $"tap {KeyName}" : $"press {KeyName}";
}

/// <summary>
/// HookTime 0 means no hook time; such events never form an AltGr pair.
/// </summary>
public readonly record struct KeyEvent(int Vk, int ScanCode, bool Up, long AtMs, uint HookTime = 0);

/// Classifies a low-level key stream into "a solo modifier tap happened". A tap is a
/// modifier pressed and released with nothing else pressed in between. Any other key,
/// another held modifier, or more than TapMaxMs in between cancels.
/// Pure, so it is testable without Windows.
public sealed class SoloTapDetector
{
    public const long TapMaxMs = 350;
    /// Force-up that never arrived (lost event): a held modifier older than this is stale,
    /// so a later modifier is "first" again.
    public const long StaleHeldMs = 1500;

    readonly Dictionary<int, long> held = new();    // vk -> down time (ms)
    (int Vk, long DownAt, bool SoloTap)? down;      // in-flight candidate
    KeyEvent? lastEvent;
    /// Memory of the previous event, for spotting a Windows-generated AltGr pair
    /// (see OnKey), and of what was held and in flight before it.
    (bool Held, long DownAt) heldBeforeLast;
    (int Vk, long DownAt, bool SoloTap)? downBeforeLast;

    /// Windows turns an AltGr keypress into a left Ctrl event immediately followed by a
    /// right Alt event in the same direction (down/up), both carrying the same nonzero
    /// HookTime. Such a pair must not poison the solo-tap detector meant for a genuine
    /// user Control tap. A right Alt event with HookTime 0 never matches.
    static bool IsAltGrPair(KeyEvent? prev, KeyEvent e) =>
        e.Vk == Vk.RMenu && prev is { } p && p.Vk == Vk.LControl && p.Up == e.Up
        && e.HookTime != 0 && p.HookTime == e.HookTime;

    /// Returns the modifier vk that just completed a valid solo tap, else null.
    public int? OnKey(KeyEvent e)
    {
        if (IsAltGrPair(lastEvent, e))
        {
            // Revert to the state before the bogus LCtrl was recorded.
            if (heldBeforeLast.Held) held[Vk.LControl] = heldBeforeLast.DownAt;
            else                     held.Remove(Vk.LControl);
            down = downBeforeLast;
        }
        lastEvent      = e;
        // Snapshot of this key's state before processing; the AltGr revert only uses it when this
        // event was the left Ctrl half.
        heldBeforeLast = held.TryGetValue(e.Vk, out var downAt) ? (true, downAt) : (false, 0);
        downBeforeLast = down;

        // A different-key event too far after a candidate's down loses it, even if no
        // other OnKey arrives within the window to clear it.
        if (down is { } stale && stale.Vk != e.Vk && (e.AtMs - stale.DownAt) > TapMaxMs)
            down = null;

        if (e.Up)
        {
            // Any release clears held, whether or not it belongs to the candidate.
            held.Remove(e.Vk);
            if (down is { } d)
            {
                // Every release ends the candidate, so releasing some other key mid-tap cancels
                // it.
                down = null;
                // Example: down at 1000, up at 1350 fires; up at 1351 does not.
                if (d.Vk == e.Vk && d.SoloTap && (e.AtMs - d.DownAt) <= TapMaxMs)
                    return e.Vk;
            }
            return null;
        }

        // Key down. A key that is already (recently) held is an OS auto-repeat.
        bool alreadyHeld = held.TryGetValue(e.Vk, out var prevDown) && (e.AtMs - prevDown) < StaleHeldMs;
        // Refreshed on each repeat, so a key kept down with auto-repeat never turns stale.
        held[e.Vk] = e.AtMs;

        if (down is { } cur)
        {
            // Same modifier going down again = its auto-repeat.
            // Anything else going down means a real chord (Ctrl+C ...), never a tap.
            if (cur.Vk != e.Vk)
                down = cur with { SoloTap = false };
            return null;
        }

        // Only a fresh modifier press can start a candidate.
        if (alreadyHeld || !Vk.IsModifier(e.Vk))
            return null;

        // Held non-modifier keys count too: pressing Ctrl while A is down is not solo.
        bool otherHeld = held.Any(kv => kv.Key != e.Vk && (e.AtMs - kv.Value) < StaleHeldMs);
        // A non-solo candidate is still recorded so its release is consumed without firing.
        down = (e.Vk, e.AtMs, !otherHeld);
        return null;
    }

    /// Another key's down landed while a candidate is in flight: it is a chord.
    public void Interrupted()
    {
        if (down is { } d) down = d with { SoloTap = false };
    }

    public void Reset()
    {
        held.Clear();
        down = null;
        // With no previous event no AltGr pair can match, so the before-last snapshots are
        // overwritten before they are read.
        lastEvent = null;
    }

    public bool AnyModifierHeld(long now, int exceptVk) =>
        held.Any(kv => kv.Key != exceptVk && Vk.IsModifier(kv.Key) && (now - kv.Value) < StaleHeldMs);
}

/// What the hook callback should do with this event.
public enum KeyDecision
{
    Pass,          // pass through, nothing fires
    FirePass,      // the trigger completed: fire the capture, let the real key through
    FireMask,      // fire the capture; the trigger key needs masking
    FireSwallow,   // hold trigger: fire on press, swallow the press and its release
    Swallow,       // release half of a fired hold
}

/// Wraps the detector with the trigger's notion of "fires". Tap fires on the completed
/// solo tap; hold fires on the key-down that starts it.
public sealed class TriggerMatcher
{
    public TriggerSpec Spec { get; }
    readonly SoloTapDetector taps = new();
    bool pressHeld;

    public TriggerMatcher(TriggerSpec spec) => Spec = spec;

    public KeyDecision OnKey(KeyEvent e)
    {
        // Captured before this event lands in the detector.
        bool otherMod = taps.AnyModifierHeld(e.AtMs, Spec.Vk);
        // The detector sees every event even in Hold mode, keeping held times current for
        // otherMod.
        int? tap = taps.OnKey(e);

        if (Spec.Mode == TriggerMode.Tap)
        {
            if (tap != Spec.Vk) return KeyDecision.Pass;
            return Vk.NeedsMask(Spec.Vk) ? KeyDecision.FireMask : KeyDecision.FirePass;
        }

        if (e.Vk != Spec.Vk) return KeyDecision.Pass;
        if (e.Up)
        {
            // A press that did not fire, e.g. one half of a chord, gets its release passed through
            // too.
            if (!pressHeld) return KeyDecision.Pass;
            pressHeld = false;
            return KeyDecision.Swallow;
        }
        if (pressHeld) return KeyDecision.Swallow; // key repeat while held
        // Another modifier already down means this is half of a chord (ShiftRight+Enter),
        // not a fresh press.
        if (otherMod) return KeyDecision.Pass;
        // From here the matching release is swallowed, so the application sees neither half.
        pressHeld = true;
        return KeyDecision.FireSwallow;
    }

    /// <summary>
    /// Only affects tap detection; a hold in progress is unchanged.
    /// </summary>
    public void Interrupted() => taps.Interrupted();

    public void Reset()
    {
        taps.Reset();
        pressHeld = false;
    }
}
