using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telbevan.Core;
using Orientation = System.Windows.Controls.Orientation;

namespace Telbevan.App;

/// <summary>
/// The trigger key, as the settings and welcome windows show it: the key in force, a Change
/// button that records a new one through the hook, and a line for what the recorder says.
/// Recording stops once a key is confirmed, after KeyRecording.TimeoutMs, or on Stop.
/// With no hook (a render) the key can't be changed.
/// </summary>
internal sealed class KeyPicker : StackPanel
{
    private readonly Func<AppSettings> get;
    private readonly Action<AppSettings> save;
    private readonly KeyboardHook? hook;
    private readonly TextBlock key;
    private readonly TextBlock message;
    private readonly System.Windows.Controls.Button change;
    private readonly DispatcherTimer timeout = new() { Interval = TimeSpan.FromMilliseconds(KeyRecording.TimeoutMs) };
    private long startedAt;

    private bool recording;

    public long ElapsedMs => recording ? Environment.TickCount64 - startedAt : 0;

    public KeyPicker(Func<AppSettings> get, Action<AppSettings> save, KeyboardHook? hook)
    {
        this.get = get;
        this.save = save;
        this.hook = hook;
        key = new TextBlock { FontSize = Brand.Size("ui"), Foreground = Brand.Brush("ink"), VerticalAlignment = VerticalAlignment.Center };
        change = Ui.Button("Change", Start);
        change.IsEnabled = hook is not null;
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(change, Dock.Right);
        row.Children.Add(change);
        row.Children.Add(key);
        message = Ui.Text("", "muted");
        message.Margin = new Thickness(0, 8, 0, 0);
        Orientation = Orientation.Vertical;
        Children.Add(row);
        Children.Add(message);
        timeout.Tick += (_, _) => Stop();
        ShowKey();
    }

    private void ShowKey() => key.Text = "Your key: " + get().Trigger.Instruction;

    private void Start()
    {
        if (hook is null || recording) { return; }
        // The hook calls back on its own thread; the result is shown on this window's.
        hook.StartRecording(() => get().Trigger, result => Dispatcher.BeginInvoke(() => OnResult(result)));
        recording = true;
        startedAt = Environment.TickCount64;
        timeout.Start();
        change.IsEnabled = false;
        Say("Press the key you want to use, or tap a modifier such as right Alt on its own.", "muted");
    }

    public void Stop()
    {
        if (!recording) { return; }
        hook?.StopRecording();
        recording = false;
        timeout.Stop();
        change.IsEnabled = hook is not null;
        Say("", "muted");
    }

    private void OnResult(RecorderResult result)
    {
        // A result queued before the recording stopped is dropped.
        if (!recording) { return; }
        switch (result)
        {
            case RecorderResult.Refused refused:
                Say(refused.Message, "danger");
                break;
            case RecorderResult.Candidate candidate:
                Say($"Press {candidate.Spec.KeyName} again to use it. {candidate.Warning}".Trim(), "muted");
                break;
            case RecorderResult.Confirmed confirmed:
                var s = get();
                s.Trigger = confirmed.Spec;
                save(s);
                hook!.SetTrigger(confirmed.Spec);
                Stop();
                ShowKey();
                Say("Saved. From now on, " + confirmed.Spec.Instruction + " to fix.", "muted");
                break;
        }
    }

    private void Say(string text, string color)
    {
        message.Text = text;
        message.Foreground = Brand.Brush(color);
    }
}
