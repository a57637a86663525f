using System.Windows.Threading;

namespace Telbevan.App;

/// <summary>
/// A background thread running its own WPF dispatcher. The trigger's fix runs here:
/// off the hook thread, which must answer Windows at once, and off the UI thread,
/// whose windows the UIA reads and the typed write may be aimed at.
/// </summary>
internal sealed class Worker
{
    public Dispatcher Dispatcher { get; }

    public Worker()
    {
        Dispatcher? dispatcher = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            ready.Set();
            Dispatcher.Run();
        })
        {
            // A background thread, so the worker never keeps the process alive on exit.
            IsBackground = true,
            Name = "telbevan-worker",
        };
        // UI Automation and the dispatcher's own window want a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Dispatcher = dispatcher!;
    }
}
