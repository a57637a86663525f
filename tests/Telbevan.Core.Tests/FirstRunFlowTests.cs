/*
 * Tests how the first-run flow walks its steps and how a saved step is resumed. Also tests how fix
 * pills set the state of the try step, and how Epoch drops pills that began before a step change.
 */
using Telbevan.Core;

namespace Telbevan.Core.Tests;

public class FirstRunFlowTests
{
    /// <summary>
    /// Starts a flow resumed at the try step, which is where most of these tests begin.
    /// </summary>
    static FirstRunFlow AtTryIt()
    {
        var f = new FirstRunFlow(resume: "TryIt");
        Assert.Equal(FlowStep.TryIt, f.Current);
        return f;
    }

    [Fact]
    public void Next_Back_and_Skip_walk_the_steps()
    {
        var f = new FirstRunFlow();
        Assert.False(f.Back());
        Assert.False(f.Skip());
        Assert.True(f.Next());
        Assert.Equal(FlowStep.HowItWorks, f.Current);
        Assert.True(f.Back());
        Assert.Equal((FlowStep.Welcome, FlowStep.HowItWorks), (f.Current, f.LastLeft));
        // Three Next calls from Welcome reach the try step, and that step is also what gets saved
        // for a resume.
        f.Next(); f.Next(); f.Next();

        Assert.Equal("TryIt", f.SavedStep);
        Assert.False(f.Next()); // the try has not stood yet
        Assert.True(f.Skip());
        Assert.Equal((FlowStep.AllSet, TryState.Skipped), (f.Current, f.Try));
        Assert.True(f.Next());
        Assert.True(f.Finished);
        Assert.False(f.Next());
        Assert.False(f.CanGoBack);
    }

    /// <summary>
    /// A saved step past the try folds back onto it, and a step before it resumes as saved. An
    /// unknown or missing value starts over at Welcome.
    /// </summary>
    [Theory]
    [InlineData("AllSet", FlowStep.TryIt)]
    [InlineData("YourKey", FlowStep.YourKey)]
    [InlineData("nonsense", FlowStep.Welcome)]
    [InlineData(null, FlowStep.Welcome)]
    public void Resuming_folds_onto_Try_it(string? saved, FlowStep expected) =>
        Assert.Equal(expected, new FirstRunFlow(resume: saved).Current);

    [Fact]
    public void The_try_outcomes()
    {
        var f = AtTryIt();
        f.OnPill(PillKind.Working, "Fixing…");
        Assert.Equal(TryState.Working, f.Try);
        f.OnPill(PillKind.NoChanges, "No changes");
        Assert.Equal(TryState.Failed, f.Try);
        Assert.False(f.CanContinue);

        f.RetryTry();
        Assert.Equal(TryState.Idle, f.Try);
        f.OnPill(PillKind.Done, "Fixed");
        Assert.Equal((TryState.Fixed, "Fixed"), (f.Try, f.TryMessage));
        Assert.True(f.CanContinue);
        // A second Done after a fix has already stood means there was nothing more to do.
        f.OnPill(PillKind.Done, "Grammar fixed");
        Assert.Equal(TryState.NothingMore, f.Try);

        var clean = AtTryIt();
        clean.OnPill(PillKind.AlreadyChecked, "Already checked. Nothing more to fix");
        Assert.Equal(TryState.NothingMore, clean.Try);

        var failed = AtTryIt();
        failed.OnPill(PillKind.Error, "No connection");
        Assert.Equal((TryState.Failed, "No connection"), (failed.Try, failed.TryMessage));
        // Once the try is skipped, later pills no longer change its state.
        failed.Skip();
        failed.OnPill(PillKind.Done, "Fixed");
        Assert.Equal(TryState.Skipped, failed.Try);
    }

    [Fact]
    public void A_pill_from_before_the_last_step_change_is_dropped()
    {
        var f = AtTryIt();
        var began = f.Epoch;
        Assert.True(f.OnPill(PillKind.Working, null, began));
        f.Back();
        // Back then Next returns to the same step but moves the epoch on, so the earlier pill now
        // counts as stale.
        f.Next();

        Assert.False(f.OnPill(PillKind.Done, "Fixed", began));
        Assert.Equal(TryState.Idle, f.Try);
        Assert.True(f.OnPill(PillKind.Done, "Fixed", f.Epoch));
        Assert.Equal(TryState.Fixed, f.Try);
    }
}
