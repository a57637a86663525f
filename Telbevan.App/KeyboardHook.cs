using System.Runtime.InteropServices;
using Telbevan.Core;

namespace Telbevan.App;

/// <summary>
/// The global low-level keyboard and mouse hooks. They run on their own thread with
/// its own message loop, so the hooks are serviced independently of the thread that
/// draws the UI.
/// </summary>
internal sealed class KeyboardHook : IDisposable
{
    /// <summary>
    /// True only when both hooks are installed. It is set before started is signaled, so Start's
    /// caller reads the final value unless the wait timed out.
    /// </summary>
    public bool Installed { get; private set; }

    /// <summary>Suspends the hook's firing.</summary>
    public volatile bool Paused;
    private readonly Native.HookProc keyProc, mouseProc;
    private nint keyHook, mouseHook;
    private Thread? thread;
    private uint threadId;
    /// <summary>
    /// volatile so the hook thread sees a swapped matcher at once.
    /// </summary>
    private volatile TriggerMatcher matcher;
    private volatile TriggerRecorder? recorder;
    private Func<TriggerSpec>? recorderCurrent;
    private Action<RecorderResult>? recorderSink;

    public event Action? Fired;

    /// <summary>Keydown of the configured trigger.</summary>
    public event Action? TriggerDown;
    private readonly ManualResetEventSlim started = new();

    public KeyboardHook(TriggerSpec spec)
    {
        matcher = new TriggerMatcher(spec);
        keyProc = OnKey;
        mouseProc = OnMouse;
    }

    /// <summary>Hot-swaps the matcher with no window where keys pass unhandled.</summary>
    public void SetTrigger(TriggerSpec spec) => matcher = new TriggerMatcher(spec);

    /// <summary>
    /// Routes key events into the recorder instead of the matcher.
    /// <paramref name="current"/> supplies the trigger already in force, which
    /// decides a second press of the same key.
    /// </summary>
    public void StartRecording(Func<TriggerSpec> current, Action<RecorderResult> sink)
    {
        recorderCurrent = current;
        recorderSink = sink;
        recorder = new TriggerRecorder();
    }

    public void StopRecording()
    {
        recorder = null;
        recorderSink = null;
    }

    public void Start()
    {
        // A background thread, so the hook never keeps the process alive on exit.
        thread = new Thread(Loop) { IsBackground = true, Name = "telbevan-hook" };
        thread.Start();
        // Returns after install or after 5 s; on timeout Installed may still read false.
        started.Wait(5000);
    }

    private void Loop()
    {
        // Low-level hooks are called on the thread that installed them, and only while that thread
        // pumps messages; Dispose posts WM_QUIT to this id.
        threadId = Native.GetCurrentThreadId();
        var module = Native.GetModuleHandle(null);
        keyHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, keyProc, module, 0);
        mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, mouseProc, module, 0);
        // TELBEVAN_TEST_FAULT=mouse-hook drops the mouse hook to drive the half-install path below.
        if (Environment.GetEnvironmentVariable("TELBEVAN_TEST_FAULT") == "mouse-hook"
            && mouseHook != nint.Zero)
        {
            Native.UnhookWindowsHookEx(mouseHook);
            mouseHook = nint.Zero;
        }
        // Both-or-neither: half an install is treated as no install.
        Installed = keyHook != nint.Zero && mouseHook != nint.Zero;
        if (!Installed && keyHook != nint.Zero) { Native.UnhookWindowsHookEx(keyHook); }
        if (!Installed && mouseHook != nint.Zero) { Native.UnhookWindowsHookEx(mouseHook); }
        if (!Installed) { keyHook = mouseHook = 0; }
        started.Set();
        // GetMessage returns 0 on WM_QUIT and -1 on error; either ends the loop and unhooks.
        while (Native.GetMessage(out _, 0, 0, 0) > 0) { }
        if (keyHook != nint.Zero) { Native.UnhookWindowsHookEx(keyHook); }
        if (mouseHook != nint.Zero) { Native.UnhookWindowsHookEx(mouseHook); }
    }

    private nint OnKey(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode must be passed on unprocessed.
        if (nCode < 0) { return Native.CallNextHookEx(keyHook, nCode, wParam, lParam); }
        var s = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
        // Events carrying Marker are Telbevan's own and reach neither recorder nor matcher.
        if (s.dwExtraInfo == Native.Marker) { return Native.CallNextHookEx(keyHook, nCode, wParam, lParam); }
        var up = (s.flags & Native.LLKHF_UP) != 0;
        // The extended flag is folded in as 0x100, so scan 0x1D with LLKHF_EXTENDED becomes 0x11D.
        var scan = (int)s.scanCode | ((s.flags & Native.LLKHF_EXTENDED) != 0 ? 0x100 : 0);
        var ev = new KeyEvent((int)s.vkCode, scan, up, Environment.TickCount64, s.time == 0 ? 1u : s.time);
        var rec = recorder;
        if (rec is not null)
        {
            // The current-trigger callback runs on the hook thread for every recorded event.
            var result = rec.OnKey(ev, recorderCurrent!());
            if (result is not RecorderResult.None) { recorderSink?.Invoke(result); }
            // Auto-repeat and releases of a pressed key must not reach the focused
            // app mid-recording.
            return TriggerRecorder.IsPressKey(ev.Vk) ? (nint)1 : Native.CallNextHookEx(keyHook, nCode, wParam, lParam);
        }
        if (Paused) { return Native.CallNextHookEx(keyHook, nCode, wParam, lParam); }
        // The matcher is read once, so a concurrent SetTrigger cannot split one event
        // across two matchers.
        var m = matcher;
        // Raised on every non-injected keydown of the trigger key, auto-repeat included, before
        // and regardless of the matcher's decision.
        if (!up && ev.Vk == m.Spec.Vk) { TriggerDown?.Invoke(); }
        var decision = m.OnKey(ev);
        switch (decision)
        {
            case KeyDecision.FirePass:
                Fired?.Invoke();
                break;
            case KeyDecision.FireSwallow:
                Fired?.Invoke();
                // A nonzero return stops the event from reaching later hooks and the focused app.
                return 1;
            case KeyDecision.Swallow:
                return 1;
            case KeyDecision.FireMask:
                // A masking key, then the trigger's release, stand in for the swallowed event.
                Native.Send(Native.Key(Vk.Mask, up: false), Native.Key(Vk.Mask, up: true), Native.Key(ev.Vk, up: true));
                Fired?.Invoke();
                return 1;
        }
        return Native.CallNextHookEx(keyHook, nCode, wParam, lParam);
    }

    private nint OnMouse(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var msg = (int)wParam;
            if (msg is Native.WM_LBUTTONDOWN or Native.WM_RBUTTONDOWN or Native.WM_MBUTTONDOWN
                or Native.WM_MOUSEWHEEL or Native.WM_XBUTTONDOWN or Native.WM_MOUSEHWHEEL)
            {
                // Only button presses and wheel turns interrupt; moves and releases do not, and
                // this runs even while Paused.
                matcher.Interrupted();
                recorder?.Interrupted();
            }
        }
        return Native.CallNextHookEx(mouseHook, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        // The hooks are removed on the hook thread once the loop exits. Nothing is posted if Loop
        // never ran.
        if (threadId != 0) { Native.PostThreadMessage(threadId, Native.WM_QUIT, 0, 0); }
    }
}
