/*
 * Shows a short status message in a small pill near where the user is typing. PillPresenter, an
 * IPillView, picks an anchor through AnchorTracker from the given anchor, the caret or the cursor,
 * logs the pill, and passes it to PillWindow on the window's dispatcher. PillWindow sets the text
 * and tick, measures its content in device pixels, places itself inside the monitor's working
 * area, and can start a timer that hides it again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using Telbevan.Core;
using System.Windows.Forms;
using Size = System.Windows.Size;

namespace Telbevan.App;

/// <summary>
/// The floating status pill: a borderless, transparent, topmost window that never
/// takes focus and lets clicks through (WS_EX_NOACTIVATE+TRANSPARENT+TOOLWINDOW),
/// showing a tick and one line of text near the caret.
/// </summary>
internal sealed class PillWindow : Window
{
    public const string WindowTitle = "Telbevan status";
    private readonly TextBlock label;
    private readonly TextBlock tick;
    /// <summary>
    /// A one-shot timer: its Tick handler stops it before hiding the window.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer hide = new();

    public PillWindow()
    {
        Title = WindowTitle;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        tick = new TextBlock
        {
            Text = "✓",
            Foreground = Brand.Brush("accent"),
            FontFamily = Brand.Sans,
            FontSize = Brand.Size("ui"),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        label = new TextBlock
        {
            Foreground = Brand.Brush("ink"),
            FontFamily = Brand.Sans,
            FontSize = Brand.Size("ui"),
            VerticalAlignment = VerticalAlignment.Center
        };
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(tick);
        row.Children.Add(label);
        var shell = new Border
        {
            Background = Brand.Brush("sheet"),
            BorderBrush = Brand.Brush("line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(12),
            Child = row,
            // The shadow's color comes from the palette's scrim.
            Effect = new DropShadowEffect { Color = Brand.Color("scrim"), Opacity = 1, BlurRadius = 16, ShadowDepth = 3, Direction = 270 }
        };
        Content = shell;
        // Keeps the corner radius at half the height so the ends stay round as the text resizes
        // the pill; a 40 px tall border gets radius 20.
        shell.SizeChanged += (o, _) =>
        {
            var border = (Border)o;
            border.CornerRadius = new CornerRadius(border.ActualHeight / 2);
        };
        hide.Tick += (_, _) => { hide.Stop(); Hide(); };
    }

    /// <summary>
    /// The extended styles need a window handle, which exists only from this point; OR-ing the bits
    /// in keeps the styles WPF already set.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var h = new WindowInteropHelper(this).Handle;
        var ex = Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE).ToInt64();
        ex |= Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TOPMOST | Native.WS_EX_NOACTIVATE;
        Native.SetWindowLongPtr(h, Native.GWL_EXSTYLE, (nint)ex);
    }

    /// <summary>
    /// Presents one Pill at the anchor, or at the cursor when there is none. A Hidden
    /// pill hides the window; a pill with AutoHideMs hides itself after that time.
    /// </summary>
    public void Present(Pill pill, Native.POINT? anchor)
    {
        // Any pending hide is stopped first, so a timer armed by an earlier pill cannot hide this
        // one.
        hide.Stop();
        if (pill.Kind == PillKind.Hidden) { Hide(); return; }
        label.Text = pill.Title;
        tick.Visibility = pill.Kind is PillKind.Done or PillKind.DoneUnverified ? Visibility.Visible : Visibility.Collapsed;
        // The window is shown before it is measured and placed, so its handle and
        // PresentationSource exist for the transform and for SetWindowPos.
        if (!IsVisible) { Show(); }
        var h = new WindowInteropHelper(this).Handle;
        // With no anchor, the cursor position is used, and (0,0) if that call fails.
        var p = anchor ?? (Native.GetCursorPos(out var c) ? c : default);
        // Size in physical pixels: the logical size is scaled by PresentationSource's
        // transform.
        ((System.Windows.UIElement)Content).Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // M11 and M22 hold the DPI scale: at 150% a logical width of 100 becomes 150 pixels.
        var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? System.Windows.Media.Matrix.Identity;
        var w = (int)Math.Ceiling(((System.Windows.FrameworkElement)Content).DesiredSize.Width * m.M11);
        var ht = (int)Math.Ceiling(((System.Windows.FrameworkElement)Content).DesiredSize.Height * m.M22);
        var area = Screen.FromPoint(new System.Drawing.Point(p.X, p.Y)).WorkingArea;
        // The pill sits 8 px left of the anchor and 4 px below it.
        var x = p.X - 8;
        var y = p.Y + 4;
        // If the pill would cross the bottom of the working area, it flips above the anchor: with
        // anchor y 1000, height 50 and bottom 1040, 1004 + 50 exceeds 1040, so y becomes 942.
        if (y + ht > area.Bottom) { y = p.Y - ht - 8; }
        (x, y) = PillPlacement.Clamp(x, y, w, ht, area.Left, area.Top, area.Right, area.Bottom);
        // SWP_NOSIZE ignores the zero size arguments and keeps the content size; SWP_NOACTIVATE
        // keeps focus in the target app.
        Native.SetWindowPos(h, Native.HWND_TOPMOST, x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
        if (pill.AutoHideMs is { } ms) { hide.Interval = TimeSpan.FromMilliseconds(ms); hide.Start(); }
    }

}

/// <summary>Shows pills in the PillWindow, anchored where the tap happened.</summary>
internal sealed class PillPresenter : IPillView
{
    private readonly PillWindow window;
    private readonly Func<Native.POINT?> anchor, peek;
    private readonly IFlowLog log;
    private readonly AnchorTracker<Native.POINT> spot = new();

    public PillPresenter(PillWindow window, Func<Native.POINT?> anchor, Func<Native.POINT?> peek, IFlowLog log)
    {
        this.window = window;
        this.anchor = anchor;
        this.peek = peek;
        this.log = log;
    }

    /// <summary>
    /// Records the peeked point and the cursor position when a tap begins, for Show to choose from
    /// later.
    /// </summary>
    public void BeginTap() => spot.BeginTap(peek(), Native.GetCursorPos(out var c) ? c : null);

    public void Show(Pill pill)
    {
        // The fallback runs anchor(), then the caret, then the cursor, and the result passes
        // through spot.Current.
        var a = spot.Current(anchor() ?? Native.CaretScreen() ?? (Native.GetCursorPos(out var c) ? c : null));
        log.Event("pill", new Dictionary<string, object?> { ["kind"] = pill.Kind.ToString() });
        // The window belongs to its dispatcher thread, so Present is queued there with
        // BeginInvoke, and Show returns without waiting.
        window.Dispatcher.BeginInvoke(() => window.Present(pill, a));
    }
}
