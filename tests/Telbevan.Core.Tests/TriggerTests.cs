/*
 * Tests TriggerMatcher, which turns each key event into a decision to pass, swallow, mask or fire,
 * and TriggerRecorder, which captures a new trigger in a candidate-then-confirm exchange. The
 * helpers build key events with a time and an optional hook time. Feed runs a whole sequence
 * through one matcher and keeps every decision, so the state carried from one event to the next is
 * under test.
 */
using Telbevan.Core;

namespace Telbevan.Core.Tests;

public class TriggerTests
{
    /// <summary>
    /// The fourth argument is the event time used for the hold limit, and the fifth is the hook
    /// time used to pair AltGr events.
    /// </summary>
    static KeyEvent Down(int vk, long at, uint hookTime = 0) => new(vk, 0, false, at, hookTime);
    static KeyEvent Up(int vk, long at, uint hookTime = 0) => new(vk, 0, true, at, hookTime);

    static KeyDecision[] Feed(TriggerMatcher m, params KeyEvent[] events) => events.Select(m.OnKey).ToArray();

    /// <summary>
    /// Only the last result is returned, after every event has gone to the recorder with the same
    /// current spec.
    /// </summary>
    static RecorderResult Record(TriggerRecorder r, TriggerSpec current, params KeyEvent[] events) =>
        events.Select(e => r.OnKey(e, current)).ToArray()[^1];

    [Fact]
    public void A_solo_tap_of_right_Ctrl_fires()
    {
        var m = new TriggerMatcher(TriggerSpec.RightCtrl);
        // The key down passes so other programs still see Ctrl, and a release after 120 fires
        // while still passing.
        Assert.Equal([KeyDecision.Pass, KeyDecision.FirePass], Feed(m, Down(Vk.RControl, 0), Up(Vk.RControl, 120)));
    }

    [Fact]
    public void A_chord_a_held_key_or_a_click_does_not_fire()
    {
        var m = new TriggerMatcher(TriggerSpec.RightCtrl);
        // Another key pressed while Ctrl is down cancels the tap.
        Assert.DoesNotContain(KeyDecision.FirePass,
            Feed(m, Down(Vk.RControl, 0), Down(0x43, 50), Up(0x43, 80), Up(Vk.RControl, 100)));
        // A hold of 351 does not fire while holds of 100 and 120 do, so a hold limit lies between
        // them.
        Assert.DoesNotContain(KeyDecision.FirePass, Feed(m, Down(Vk.RControl, 1000), Up(Vk.RControl, 1351)));

        Feed(m, Down(Vk.RControl, 2000));
        // Interrupted drops the pending tap, so the release only passes.
        m.Interrupted();
        Assert.Equal(KeyDecision.Pass, m.OnKey(Up(Vk.RControl, 2100)));

        // Ctrl pressed while A is still down is not solo either.
        Assert.DoesNotContain(KeyDecision.FirePass,
            Feed(m, Down(0x41, 3000), Down(Vk.RControl, 3010), Up(Vk.RControl, 3100), Up(0x41, 3200)));
        // After all the cancelled sequences, a clean tap still fires, so no state leaks from one
        // sequence into the next.
        Assert.Equal(KeyDecision.FirePass, Feed(m, Down(Vk.RControl, 4000), Up(Vk.RControl, 4100))[1]);
    }

    [Fact]
    public void An_AltGr_pair_does_not_spoil_a_left_Ctrl_tap()
    {
        var m = new TriggerMatcher(new TriggerSpec(Vk.LControl, TriggerMode.Tap));
        // Windows reports AltGr as left Ctrl then right Alt, both with the same hook time.
        var altGr = Feed(m, Down(Vk.LControl, 0, 7), Down(Vk.RMenu, 0, 7), Up(Vk.LControl, 90, 9), Up(Vk.RMenu, 90, 9));
        Assert.All(altGr, d => Assert.Equal(KeyDecision.Pass, d));

        // The hook times differ here, so this is a real tap and it fires.
        Assert.Equal(KeyDecision.FirePass, Feed(m, Down(Vk.LControl, 500, 11), Up(Vk.LControl, 600, 12))[1]);
    }

    [Fact]
    public void A_tap_of_a_menu_key_fires_masked()
    {
        var m = new TriggerMatcher(new TriggerSpec(Vk.LWin, TriggerMode.Tap));
        // The left Windows key fires as FireMask, not FirePass.
        Assert.Equal(KeyDecision.FireMask, Feed(m, Down(Vk.LWin, 0), Up(Vk.LWin, 100))[1]);
    }

    [Fact]
    public void Press_mode_fires_on_key_down_and_swallows_the_release()
    {
        var m = new TriggerMatcher(new TriggerSpec(Vk.F13, TriggerMode.Press));
        // The first down fires, and the repeat down and the release are swallowed too.
        Assert.Equal([KeyDecision.FireSwallow, KeyDecision.Swallow, KeyDecision.Swallow],
            Feed(m, Down(Vk.F13, 0), Down(Vk.F13, 30), Up(Vk.F13, 60)));

        // Half of a chord with a held modifier passes, and so does its release.
        Assert.Equal([KeyDecision.Pass, KeyDecision.Pass, KeyDecision.Pass, KeyDecision.Pass],
            Feed(m, Down(Vk.LShift, 100), Down(Vk.F13, 110), Up(Vk.F13, 150), Up(Vk.LShift, 160)));
    }

    [Fact]
    public void The_recorder_offers_a_candidate_and_the_same_key_again_confirms_it()
    {
        var r = new TriggerRecorder();
        var current = TriggerSpec.RightCtrl;

        // A key other than the current trigger yields only a candidate with a warning, its release
        // yields None, and a second press of the same key confirms the same spec.
        var first = Assert.IsType<RecorderResult.Candidate>(r.OnKey(Down(Vk.Insert, 0), current));
        Assert.Equal(new TriggerSpec(Vk.Insert, TriggerMode.Press), first.Spec);
        Assert.NotNull(first.Warning);
        Assert.IsType<RecorderResult.None>(r.OnKey(Up(Vk.Insert, 50), current));
        var set = Assert.IsType<RecorderResult.Confirmed>(r.OnKey(Down(Vk.Insert, 400), current));
        Assert.Equal(first.Spec, set.Spec);

        // A down then up of the left Windows key gives a Tap candidate whose warning mentions
        // menus.
        var tap = Assert.IsType<RecorderResult.Candidate>(
            Record(r, current, Up(Vk.Insert, 450), Down(Vk.LWin, 1000), Up(Vk.LWin, 1100)));
        Assert.Equal(new TriggerSpec(Vk.LWin, TriggerMode.Tap), tap.Spec);
        Assert.Contains("menu", tap.Warning);
    }

    [Fact]
    public void The_recorder_confirms_the_current_key_at_once_and_refuses_typing_keys()
    {
        var r = new TriggerRecorder();
        // Tapping the current trigger confirms at once without a candidate step.
        Assert.IsType<RecorderResult.Confirmed>(
            Record(r, TriggerSpec.RightCtrl, Down(Vk.RControl, 0), Up(Vk.RControl, 80)));

        // Caps Lock is refused with a message naming it, a typing key gets TypesText, and neither
        // refusal leaves a candidate.
        Assert.Contains("Caps Lock", Assert.IsType<RecorderResult.Refused>(r.OnKey(Down(Vk.CapsLock, 200), TriggerSpec.RightCtrl)).Message);
        Assert.Equal(TriggerRecorder.TypesText, Assert.IsType<RecorderResult.Refused>(r.OnKey(Down(0x41, 300), TriggerSpec.RightCtrl)).Message);
        Assert.Null(r.CandidateSpec);
    }

    [Fact]
    public void The_key_names_and_instructions_read_as_the_user_sees_them()
    {
        // The instruction is the mode's verb plus the key name, and a key without a name shows as
        // "key" plus its hex code.
        Assert.Equal("tap right Ctrl", TriggerSpec.RightCtrl.Instruction);
        Assert.Equal("press F13", new TriggerSpec(Vk.F13, TriggerMode.Press).Instruction);
        Assert.Equal("key E8", new TriggerSpec(0xE8, TriggerMode.Press).KeyName);
    }
}
