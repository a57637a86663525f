using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Telbevan.Core;

namespace Telbevan.App;

static partial class Program
{
    const string MutexName = @"Local\Telbevan.Single";
    const string ShowEventName = @"Local\Telbevan.ShowSettings";
    const string ShownEventName = @"Local\Telbevan.Shown";

    static StartupLog? startLog;

    // The single place settings live and are saved. Everything that needs the settings reads them
    // here, so the settings window, the welcome window, and the saved file can never disagree.
    static readonly object SettingsGate = new();
    static AppSettings settings = new();

    static AppSettings GetSettings()
    {
        // The lock orders this read against SaveSettings replacing the object. Callers get the
        // shared instance itself, which the pause handler changes before saving it back.
        lock (SettingsGate) return settings;
    }

    static void SaveSettings(AppSettings s)
    {
        lock (SettingsGate)
        {
            // The new settings are held before the write, so a failed save still leaves them in
            // effect until restart.
            settings = s;

            // The first save that marks the user onboarded starts preparing the client; prepared
            // keeps it to one call per process.
            if (s.Onboarded && !prepared)
            {
                prepared = true;
                preparer?.PrepareAsync();
            }

            try
            {
                s.Save(Paths.Settings);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException)
            {
                // The failure notice is shown once per process; later failed saves stay silent.
                if (saveNoticeShown) return;
                saveNoticeShown = true;
                notify?.Invoke("Telbevan couldn't save your settings. Your changes last until Telbevan restarts.");
            }
        }
    }

    static string AppVersion => System.Reflection.Assembly.GetExecutingAssembly()
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "?";

    static bool saveNoticeShown;

    public static Uri? ConfiguredApiBase() =>
        ApiBase.Validate(System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "TelbevanApiBase")?.Value);

    [STAThread]
    static int Main(string[] args)
    {
        // Render mode returns before the log, crash handler and mutex are set up, so it runs
        // alongside a live instance.
        if (args.Length >= 2 && args[0] == "--render") return Render(args[1]);

        startLog = new StartupLog(StartupLog.DefaultDir(), null, StartupLog.FallbackDir());
        startLog.Write("start " + AppVersion + " " + StartupArgs.ForLog(args));

        // A crash only in idle background code (the hook loop, the API warm) never reaches the
        // Run try below. Record it and exit rather than swallow it.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Fatal(e.ExceptionObject as Exception ?? new Exception("unknown error"));

        if (StartupSplash.ShouldShow(args)) Splash.Show();

        try { return Run(args); }
        catch (Exception e) { Fatal(e); return 1; }
    }

    static int fatalOnce;

    static volatile bool running;

    static void Fatal(Exception e)
    {
        // One failure, one report.
        if (Interlocked.Exchange(ref fatalOnce, 1) == 1) return;

        var title = StartupFailure.Title;
        var body = "Telbevan hit an unexpected problem.";
        // Reporting must never take the dialog below down with it.
        try
        {
            startLog?.Write(StartupFailure.LogEntry(e, AppVersion, null));
            Splash.Close();
            (title, body) = StartupFailure.Describe(e, startLog?.WrittenPath, running);
        }
        catch (Exception) { }

        try { System.Windows.Forms.MessageBox.Show(body, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); }
        catch (Exception) { }
        // Exit ends the process even when called from a background thread, so the crashing code
        // never resumes after the dialog.
        Environment.Exit(1);
    }

    static bool TryOwn(Mutex single)
    {
        // A zero timeout never blocks. An abandoned mutex means the last owner died without
        // releasing it; the wait still grants ownership to this thread, so it counts as owned.
        try { return single.WaitOne(0); }
        catch (AbandonedMutexException) { return true; }
    }

    // Asks the running instance to bring its window forward and waits for its answer. Opening the
    // events is retried on every wait, since the running instance may not have created them yet.
    static SecondLaunchOutcome SecondInstance(Mutex single)
    {
        startLog?.Write("second launch");
        Splash.Close();
        // -1 lets any process take the foreground, so the running instance is allowed to bring its
        // window in front of this one.
        Native.AllowSetForegroundWindow(-1);

        EventWaitHandle? show = null, shown = null;
        Exception? openFailure = null;
        var signalled = false;

        var outcome = SecondLaunchPolicy.Decide(
            () => TryOwn(single),
            waitMs =>
            {
                if (show == null || shown == null)
                {
                    try
                    {
                        show = EventWaitHandle.OpenExisting(ShowEventName);
                        shown = EventWaitHandle.OpenExisting(ShownEventName);
                    }
                    catch (WaitHandleCannotBeOpenedException) { Thread.Sleep(waitMs); return false; }
                    catch (Exception e) { openFailure = e; Thread.Sleep(waitMs); return false; }
                }
                if (!signalled)
                {
                    // Clearing the ack first matters because shownEvent is manual-reset and the
                    // running instance never resets it, so a set left over from an earlier launch
                    // would otherwise be read as this launch's answer.
                    shown.Reset();
                    show.Set();
                    signalled = true;
                }
                // Reset and signal once, then only wait: re-signalling on every pass could, with
                // two launches, strand one on a consumed signal.
                return shown.WaitOne(waitMs);
            },
            SecondLaunchPolicy.TotalWaitMs, SecondLaunchPolicy.SliceMs);

        show?.Dispose();
        shown?.Dispose();
        startLog?.Write(SecondLaunchPolicy.LogLine(outcome, openFailure));

        if (outcome == SecondLaunchOutcome.ShowTip)
            System.Windows.Forms.MessageBox.Show(
                SecondLaunchPolicy.RunningTip, "Telbevan",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);

        return outcome;
    }

    static IFixClient preparer = null!;
    static bool prepared;
    static WelcomeWindow? welcomeActive;

    static int Run(string[] args)
    {
        using var single = new Mutex(false, MutexName);
        // BecomeFirst from SecondInstance means the earlier instance went away during the wait, so this
        // launch carries on as the only instance.
        if (!TryOwn(single) && SecondInstance(single) != SecondLaunchOutcome.BecomeFirst) return 0;

        // Auto-reset, so each Set wakes the listener thread for exactly one pass.
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        using var shownEvent = new EventWaitHandle(false, EventResetMode.ManualReset, ShownEventName);

        // Thrown after the mutex is owned and outside any inner catch, so it exercises the real
        // Fatal path.
        if (System.Environment.GetEnvironmentVariable("TELBEVAN_TEST_FAULT") == "startup-crash")
            throw new InvalidOperationException("forced startup failure (TELBEVAN_TEST_FAULT)");

        var log = new FileFlowLog();
        // No lock here: the hook, the listener thread and the client that read settings through
        // GetSettings are all created further down.
        settings = AppSettings.Load(Paths.Settings, out var notice);

        // Closing the settings or welcome window never ends the app; only Shutdown from Quit does.
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };

        // The client always exists; whether it has a key decides what it does when invoked. A baked
        // URL that fails validation is treated the same as none at all.
        // One buffer for everything notice-shaped: it holds whatever arrives before the tray
        // balloon exists and delivers it at attach, in order.
        var notices = new NoticeBuffer();
        var url = ConfiguredApiBase();
        IFixClient client = url is not null
            ? new HttpFixClient(url, DpapiKeyStore.Create(), () => FixLevel.Light, endMarks: () => GetSettings().EndMarks, onKeyNotSaved: notices.Raise)
            : new UnconfiguredClient();
        preparer = client;
        if (GetSettings().Onboarded) client.PrepareAsync();

        var pill = new PillWindow();
        var reader = new TextReader(log);
        var worker = new Worker();

        var flow = new FixFlow(reader, client, new PillPresenter(pill, () => reader.Anchor, () => reader.PeekAnchor(), log), GetSettings, log);

        var hook = new KeyboardHook(GetSettings().Trigger) { Paused = GetSettings().Paused };
        hook.Fired += () =>
        {
            log.Event("fired");
            worker.Dispatcher.BeginInvoke(async () =>
            {
                try
                {
                    // The Try button owns "your next trigger press" while it is armed. This is
                    // the only place the press is consumed, which is what makes the button and
                    // the trigger impossible to race.
                    if (welcomeActive is { } w && w.WantsTap()) await w.RunTryAsync();
                    else await flow.RunAsync();
                }
                catch (Exception e)
                {
                    // The trigger is the product. A crash in a flow step (the Anchor hop, the
                    // pill presenter) must not take the handler down with it.
                    log.Event("flow_crash", new() { ["type"] = e.GetType().Name });
                }
            });
        };
        // Warmed on key-down, so the connection is already open when the fix request goes out.
        hook.TriggerDown += () => client.Warm();
        // Started only after Fired and TriggerDown have handlers, so no early press is dropped.
        hook.Start();

        SettingsWindow? open = null;
        WelcomeWindow? welcomeWin = null;
        // First-run welcome: its own small window, reachable from the tray item and shown
        // automatically until the user finishes it. welcomeActive is the same window the trigger
        // handler looks at.

        // Derived from the hook, so the balloon and the tooltip can never disagree about whether
        // the key works; the user gets a reason instead of a silently ignored keystroke.
        var tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = LoadIcon(),
            Text = hook.Installed ? "Telbevan: " + GetSettings().Trigger.Instruction : "Telbevan: the key is not working",
            Visible = true
        };
        // The finally removes the tray icon even when setup throws, so no dead icon is left near
        // the clock.
        try
        {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        var pause = new System.Windows.Forms.ToolStripMenuItem("Pause fixing") { CheckOnClick = true, Checked = GetSettings().Paused };
        var version = VersionText.Format(System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion);
        menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem(version) { Enabled = false });
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Open Settings", null, (_, _) => ShowSettings());
        menu.Items.Add("Show welcome guide", null, (_, _) => ShowWelcome());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(pause);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Quit Telbevan", null, (_, _) => app.Shutdown());
        pause.CheckedChanged += (_, _) =>
        {
            var s = GetSettings();
            s.Paused = pause.Checked;
            SaveSettings(s);
            hook.Paused = pause.Checked;
        };
        tray.ContextMenuStrip = menu;

        // Notices can be raised off the UI thread; the balloon is always shown through the app
        // dispatcher.
        notify = message => app.Dispatcher.BeginInvoke(() =>
            tray.ShowBalloonTip(6000, "Telbevan", message, System.Windows.Forms.ToolTipIcon.Warning));
        // Deliver after attach, in raise order.
        notices.Attach(m => notify(m));
        tray.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowSettings();
        };

        // A second launch raises the window that already exists; it never opens a second one.
        new Thread(() =>
        {
            // This loop never ends on its own; IsBackground keeps it from holding the process open
            // after Shutdown.
            while (showEvent.WaitOne())
            {
                app.Dispatcher.BeginInvoke(() =>
                {
                    // One window owns the settings file: a user who has not finished the welcome
                    // gets Welcome, everyone else Settings.
                    if (GetSettings().Onboarded) ShowSettings(); else ShowWelcome();
                    // The ack goes out only once the window is in front: the second launch exits
                    // the moment shownEvent is set.
                    startLog?.Write("window brought to the front for a second launch");
                    // Set only after the window is shown and in front, since the waiting launch
                    // exits the moment it sees this.
                    shownEvent.Set();
                });
            }
        }) { IsBackground = true }.Start();

        // Until the welcome is finished, its window is shown every launch.
        var s0 = GetSettings();
        if (!s0.Onboarded)
        {
            // Applied here too, so the launch-at-login choice holds even when no window opens.
            try { StartAtLogin.Apply(s0.StartAtLogin); }
            catch (Exception) { /* setting unchanged; not worth interrupting the launch */ }
            // With --background no window opens on first run, but the tray icon and hook are
            // already running.
            if (!args.Contains("--background"))
                app.Dispatcher.BeginInvoke(ShowWelcome);
        }

        // Set before ready so a later crash is described to Describe as one after startup rather
        // than during it.
        running = true;
        log.Event("ready", new() { ["hook"] = hook.Installed, ["api"] = url is not null, ["trigger"] = s0.Trigger.Instruction });
        if (s0.Onboarded && !args.Contains("--background"))
        {
            tray.ShowBalloonTip(5000, "Telbevan", "Telbevan is running. Look for the wave icon near the clock.", System.Windows.Forms.ToolTipIcon.Info);
            Splash.Close();
        }
        if (url is null)
            tray.ShowBalloonTip(4000, "Telbevan", "This build has no API configured.", System.Windows.Forms.ToolTipIcon.Warning);
        void ShowWelcome()
        {
            if (welcomeWin is not null) { Front(welcomeWin); return; }
            // Prepare the client while the user reads the steps.
            client.PrepareAsync();
            welcomeWin = new WelcomeWindow(GetSettings, SaveSettings, hook, client, log);
            welcomeActive = welcomeWin;
            // Clearing welcomeActive on close hands the trigger back to the normal fix flow.
            welcomeWin.Closed += (_, _) => { welcomeWin = null; welcomeActive = null; };
            welcomeWin.Show();
            Front(welcomeWin);
            Splash.Close();
        }

        void ShowSettings()
        {
            if (open is not null) { Front(open); return; }
            open = new SettingsWindow(GetSettings, SaveSettings, hook);
            open.Closed += (_, _) => open = null;
            open.Show();
            Front(open);
            Splash.Close();
        }

        // Only one of these two balloons is shown; a broken hook outranks a settings notice.
        if (!hook.Installed)
        {
            log.Event("hook_failed");
            tray.ShowBalloonTip(6000, "Telbevan", "Telbevan can't listen for your key right now. Restart Telbevan. Nothing will be fixed until then.", System.Windows.Forms.ToolTipIcon.Warning);
        }
        else if (notice is not null)
        {
            log.Event("settings_notice");
            tray.ShowBalloonTip(6000, "Telbevan", notice, System.Windows.Forms.ToolTipIcon.Warning);
        }

        // Blocks until Quit calls Shutdown; the cleanup below runs only after that.
        app.Run();
        hook.Dispose();
        tray.Visible = false;
        return 0;
        }
        finally { tray.Dispose(); }
    }

    static System.Action<string>? notify;

    // Windows refuses to bring a window forward for a process that does not own the foreground,
    // so a window opened from the tray is pushed to the front explicitly.
    static void Front(System.Windows.Window w)
    {
        // Toggling Topmost around Activate lifts the window above others even when activation
        // alone is refused.
        if (w.WindowState == System.Windows.WindowState.Minimized) w.WindowState = System.Windows.WindowState.Normal;
        w.Topmost = true;
        w.Activate();
        w.Topmost = false;
        w.Focus();
    }

    static System.Drawing.Icon LoadIcon()
    {
        // Falls back to the stock application icon when the resource is missing.
        var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/telbevan.ico"))?.Stream;
        return stream is not null ? new System.Drawing.Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize) : System.Drawing.SystemIcons.Application;
    }

    // The brand specimens of the settings, welcome and pill windows, written as PNG files to a folder.
    static int Render(string dir)
    {
        Directory.CreateDirectory(dir);
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        var copy = new AppSettings { KeepWords = { "Telbevan", "Selnomex" } };
        var settings = new SettingsWindow(() => copy, _ => { }, null);
        // The scroll content is detached so the snapshot shows its full length rather than the
        // visible viewport; a WPF element can only have one parent before going into the frame.
        var scroll = ((System.Windows.Controls.DockPanel)settings.Content).Children.OfType<System.Windows.Controls.ScrollViewer>().First();
        var content = (System.Windows.UIElement)scroll.Content;
        scroll.Content = null;
        Snap(content, settings.Width, Path.Combine(dir, "settings.png"), Brand.Color("paper"));
        settings.Close();

        foreach (var (name, step, result, note) in new (string, FlowStep, TryState?, string?)[]
        {
            ("welcome-1", FlowStep.Welcome, null, null),
            ("welcome-2-how", FlowStep.HowItWorks, null, null),
            ("welcome-3-key", FlowStep.YourKey, null, null),
            ("welcome-4-try", FlowStep.TryIt, null, null),
            ("welcome-4b-fixed", FlowStep.TryIt, TryState.Fixed, null),
            ("welcome-4c-failed", FlowStep.TryIt, TryState.Failed, "No connection"),
            ("welcome-5-allset", FlowStep.AllSet, null, null)
        })
        {
            var w = new WelcomeWindow(() => copy, _ => { }, null, new UnconfiguredClient(), null);
            w.ShowStep(step, result, note);
            // The specimen gets the window's own size rather than one fitted to its content, so a
            // welcome step that stops fitting shows here instead of to a user.
            var root = w.Root;
            // Detached from the window for the same single-parent reason before Snap wraps it.
            w.Content = null;
            root.Width = w.Width;
            root.Height = w.Height;
            Snap(root, w.Width, Path.Combine(dir, name + ".png"), Brand.Color("paper"));
            w.Close();
        }

        foreach (var kind in new[] { PillKind.Working, PillKind.Done, PillKind.NothingSelected })
        {
            var window = new PillWindow();
            // Presented far off screen so rendering the specimen shows nothing to the user.
            window.Present(Pill.Of(kind), new Native.POINT { X = -10000, Y = -10000 });
            var pill = (System.Windows.UIElement)window.Content!;
            window.Content = null;
            // Infinite width lets the pill keep its own natural width.
            Snap(pill, double.PositiveInfinity, Path.Combine(dir, "pill-" + kind.ToString().ToLowerInvariant() + ".png"), Brand.Color("paper"));
            window.Close();
        }

        app.Shutdown();
        return 0;
    }

    static void Snap(System.Windows.UIElement e, double width, string path, System.Windows.Media.Color background)
    {
        var frame = new System.Windows.Controls.Border { Background = new System.Windows.Media.SolidColorBrush(background), Child = e };
        System.Windows.Documents.TextElement.SetFontFamily(frame, Brand.Sans);
        System.Windows.Documents.TextElement.SetFontSize(frame, Brand.Size("body"));
        System.Windows.Documents.TextElement.SetForeground(frame, Brand.Brush("ink"));
        // The specimen gets the given width (or its own, when unbounded) and the height its content
        // asks for, with no margin around the frame.
        frame.Measure(new System.Windows.Size(width, double.PositiveInfinity));
        // With an infinite width the frame's own desired width is used; the height is always the
        // desired height.
        var size = new System.Windows.Size(double.IsInfinity(width) ? frame.DesiredSize.Width : width, frame.DesiredSize.Height);
        frame.Arrange(new System.Windows.Rect(size));
        frame.UpdateLayout();
        // 192 dpi is twice the 96 dpi WPF unit, so pixel sizes are doubled to match: a 420 by 300
        // frame becomes an 840 by 600 PNG.
        const double dpi = 192;
        // Ceiling keeps a fractional size such as 210.4 units from cutting off the last pixel
        // column (421, not 420).
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(size.Width * 2), (int)Math.Ceiling(size.Height * 2), dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(frame);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
