/*
 * Tests the startup helpers: the second-launch policy, failure dialog text and fatal log entries,
 * the dated log writer with its fallback folder and retention, argument summaries for the log, the
 * notice buffer, the splash lifetime and version text. Most of these take delegates in place of
 * the real system, such as a clock, a frame provider or the launch checks, so the tests drive them
 * without a second process or a real crash.
 */
using Telbevan.Core;

namespace Telbevan.Core.Tests;

public class StartupTests
{
    [Fact]
    public void SecondLaunchPolicy_has_three_outcomes()
    {
        // When the first delegate returns true the outcome is BecomeFirst whatever the second
        // returns; otherwise a true from the second gives Acked.
        Assert.Equal(SecondLaunchOutcome.BecomeFirst, SecondLaunchPolicy.Decide(() => true, _ => true));
        Assert.Equal(SecondLaunchOutcome.Acked, SecondLaunchPolicy.Decide(() => false, _ => true));

        var waits = 0;
        // When the second delegate never succeeds it is polled once per slice across the total
        // wait, so a total of 2000 ms in 250 ms slices would mean 8 calls before ShowTip.
        Assert.Equal(SecondLaunchOutcome.ShowTip, SecondLaunchPolicy.Decide(() => false, _ => { waits++; return false; }));
        Assert.Equal(SecondLaunchPolicy.TotalWaitMs / SecondLaunchPolicy.SliceMs, waits);
        Assert.Contains("InvalidOperationException",
            SecondLaunchPolicy.LogLine(SecondLaunchOutcome.ShowTip, new InvalidOperationException()));
    }

    [Fact]
    public void StartupFailure_says_why_and_where_the_log_is()
    {
        // A FileNotFoundException gets the load-failure wording, and the body ends with the log
        // path.
        var missing = StartupFailure.Describe(new FileNotFoundException("x"), "C:/logs/telbevan.log");
        Assert.Equal(StartupFailure.Title, missing.Title);
        Assert.StartsWith("Windows could not load a part of Telbevan.", missing.Body);
        Assert.EndsWith("C:/logs/telbevan.log", missing.Body);

        // FileNotFoundException derives from IOException, so Describe must test the narrower type
        // first for these two bodies to differ.
        Assert.StartsWith("A file Telbevan needs", StartupFailure.Describe(new IOException(), "l").Body);

        // With no log path and wasRunning set, the title changes, the message's "--" becomes "-",
        // only its first line is kept, and the body ends by saying no log exists.
        var other = StartupFailure.Describe(new InvalidOperationException("bad -- state\nsecond line"), null!, wasRunning: true);
        Assert.Equal(StartupFailure.RunningTitle, other.Title);
        Assert.StartsWith("InvalidOperationException: bad - state" + Environment.NewLine, other.Body);
        Assert.DoesNotContain("second line", other.Body);
        Assert.EndsWith("No log could be written on this PC.", other.Body);

        // Exception types run outer to inner joined by " <- ", and frames are joined by " > " and
        // capped at 25, so 40 frames end at F24.
        var entry = StartupFailure.LogEntry(new Exception("outer", new IOException("inner")), "1.0",
            _ => Enumerable.Range(0, 40).Select(i => "F" + i));
        Assert.StartsWith("FATAL v1.0 types=[System.Exception <- System.IO.IOException] frames=[F0 > F1", entry);
        Assert.EndsWith("F24]", entry);
        // A frame provider that throws leaves the frames empty instead of failing the entry.
        Assert.Contains("frames=[]", StartupFailure.LogEntry(new Exception(), "1.0", _ => throw new Exception()));
    }

    [Fact]
    public void StartupLog_falls_back_and_keeps_five_files()
    {
        using var dir = new TempDir();
        // A plain file stands where the log folder's parent should be, so creating the folder
        // fails and the writer must use the fallback.
        var blocked = dir.File("not-a-folder");
        File.WriteAllText(blocked, "");
        var fallback = dir.File("fallback");
        for (var day = 1; day <= 6; day++)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(fallback).FullName, $"telbevan-202601{day:00}.log"), "");

        // The fixed clock makes the new file name predictable.
        var log = new StartupLog(Path.Combine(blocked, "logs"), () => new DateTime(2026, 2, 1), fallback);
        Assert.True(log.Write("start"));

        Assert.Equal(Path.Combine(fallback, "telbevan-20260201.log"), log.WrittenPath);
        var kept = new DirectoryInfo(fallback).GetFiles().Select(f => f.Name).Order().ToArray();
        // Six old files plus the new one make seven, and the two oldest names are deleted to keep
        // five.
        Assert.Equal(["telbevan-20260103.log", "telbevan-20260104.log", "telbevan-20260105.log", "telbevan-20260106.log", "telbevan-20260201.log"], kept);

        // With the primary path blocked and no fallback passed, Write returns false instead of
        // throwing.
        Assert.False(new StartupLog(Path.Combine(blocked, "logs")).Write("lost"));
    }

    [Fact]
    public void Startup_flags_are_named_and_others_only_counted()
    {
        // Known flags are listed once each in order of first appearance, and other arguments are
        // only counted, so their text never reaches the log.
        Assert.Equal("flags=[--background --render] others=1",
            StartupArgs.ForLog(["--background", "--background", "C:/secret", "--render"]));
        Assert.False(StartupSplash.ShouldShow(["--background"]));
        // The flag match is case-sensitive, so "--Background" still shows the splash.
        Assert.True(StartupSplash.ShouldShow(["--Background"]));
    }

    [Fact]
    public void NoticeBuffer_holds_notices_until_attach_then_delivers_directly()
    {
        // Four raises give three deliveries, so one repeat of "a" is dropped, and the buffered
        // notices arrive in the order raised.
        var buffer = new NoticeBuffer();
        buffer.Raise("a");
        buffer.Raise("b");
        buffer.Raise("a");
        var seen = new List<string>();
        buffer.Attach(seen.Add);
        buffer.Raise("a");
        Assert.Equal(["a", "b", "a"], seen);
    }

    [Fact]
    public void SplashLifetime_honours_a_close_asked_for_before_the_handle()
    {
        var early = new SplashLifetime();
        early.RequestClose();
        // A close asked for before Publish makes Publish return false.
        Assert.False(early.Publish(() => { }));

        var closed = 0;
        var late = new SplashLifetime();
        // Once a handle is published, RequestClose runs its close action exactly once.
        Assert.True(late.Publish(() => closed++));
        late.RequestClose();
        Assert.Equal(1, closed);
        Assert.True(late.CloseWasRequested);
    }

    [Theory]
    [InlineData("1.2.0+abcdef123456", "Telbevan 1.2.0 (abcdef1)")]
    [InlineData("1.2.0", "Telbevan 1.2.0")]
    [InlineData(" ", "Telbevan (unknown version)")]
    public void VersionText_formats_the_informational_version(string informational, string expected) =>
        Assert.Equal(expected, VersionText.Format(informational));
}
