using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;

namespace Telbevan.App;

/// <summary>
/// The settings page's on/off control, drawn as a switch instead of a CheckBox:
/// a track whose thumb sits left or right, its color and side carrying the state.
/// Toggled fires when the user changes it, by click or by keyboard; Set is the
/// quiet counterpart for state that arrives from outside, to which no handler may
/// answer by writing back.
/// </summary>
internal sealed class AppSwitch : ToggleButton
{
    private readonly Border track;
    private readonly Ellipse thumb;
    /// <summary>
    /// True only for the duration of Set.
    /// </summary>
    private bool silent;
    public event Action<bool>? Toggled;

    public AppSwitch(string text)
    {
        // The state is ToggleButton's own IsChecked rather than a separate field,
        // so the two can never disagree.
        track = new Border
        {
            Width = 44,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center
        };
        // With a 3 margin, the 18 thumb fills the 24-high track (3+18+3). Right-aligned, it starts
        // at 44-3-18 = 23.
        thumb = new Ellipse { Width = 18, Height = 18, Fill = Brand.Brush("sheet"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3) };
        // A bare template that only presents Content: no chrome, no padding of its
        // own.
        Template = new ControlTemplate(typeof(ToggleButton))
        {
            VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
        };
        Cursor = Cursors.Hand;
        FocusVisualStyle = Brand.FocusRing;
        Focusable = true;
        // Gives screen readers the same name as the visible label.
        AutomationProperties.SetName(this, text);
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new Grid { Children = { track, thumb } });
        content.Children.Add(new TextBlock { Text = text, FontSize = Brand.Size("ui"), Foreground = Brand.Brush("ink"), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        Content = content;
        // Checked and Unchecked fire only on a real change, so Set with the current value never
        // reaches Changed; that is why Set calls Draw itself.
        Checked += (_, _) => Changed();
        Unchecked += (_, _) => Changed();
        Draw();
    }

    /// <summary>Writes the check without raising Toggled: state arriving from
    /// outside is not the user's click and must not be answered back to it.
    /// The track and thumb are repainted afterwards.</summary>
    public void Set(bool on)
    {
        silent = true;
        IsChecked = on;
        silent = false;
        Draw();
    }

    private void Changed()
    {
        Draw();
        // A null IsChecked counts as off.
        if (!silent) { Toggled?.Invoke(IsChecked == true); }
    }

    private void Draw()
    {
        var on = IsChecked == true;
        track.Background = Brand.Brush(on ? "accent" : "field-line");
        thumb.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    }
}
