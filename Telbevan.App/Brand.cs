using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Control = System.Windows.Controls.Control;
using FontFamily = System.Windows.Media.FontFamily;
using MediaColor = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Telbevan.App;

/// <summary>
/// The palette and type registry: every window asks here for its colours, brushes,
/// type sizes and focus ring by name, so the look is set in one place.
/// Brushes are frozen and styles made afresh on each call, so any thread may ask
/// (the splash runs on a thread of its own).
/// </summary>
internal static class Brand
{
    private static readonly Dictionary<string, MediaColor> Colors = new()
    {
        ["paper"] = MediaColor.FromRgb(0xF6, 0xF4, 0xEF),
        ["sheet"] = MediaColor.FromRgb(0xFF, 0xFF, 0xFF),
        ["ink"] = MediaColor.FromRgb(0x1F, 0x24, 0x2B),
        ["muted"] = MediaColor.FromRgb(0x5E, 0x66, 0x70),
        ["line"] = MediaColor.FromRgb(0xDD, 0xD8, 0xCE),
        ["field-line"] = MediaColor.FromRgb(0xB5, 0xAF, 0xA4),
        ["accent"] = MediaColor.FromRgb(0x2D, 0x6A, 0x5D),
        ["danger"] = MediaColor.FromRgb(0xA8, 0x2A, 0x22),
        ["scrim"] = MediaColor.FromArgb(0x38, 0x00, 0x00, 0x00),
    };

    private static readonly Dictionary<string, double> Sizes = new()
    {
        ["title"] = 20,
        ["ui"] = 14,
        ["body"] = 13,
    };

    public static readonly FontFamily Sans = new("Segoe UI");

    /// <summary>A named colour; an unknown name throws, so a typo shows at once.</summary>
    public static MediaColor Color(string name) => Colors[name];

    public static Brush Brush(string name)
    {
        var brush = new SolidColorBrush(Color(name));
        brush.Freeze();
        return brush;
    }

    /// <summary>A type size in WPF units.</summary>
    public static double Size(string name) => Sizes[name];

    /// <summary>The keyboard focus ring: a rounded accent outline just outside the control.</summary>
    public static Style FocusRing
    {
        get
        {
            var ring = new FrameworkElementFactory(typeof(Rectangle));
            ring.SetValue(Shape.StrokeProperty, Brush("accent"));
            ring.SetValue(Shape.StrokeThicknessProperty, 2.0);
            ring.SetValue(Rectangle.RadiusXProperty, 6.0);
            ring.SetValue(Rectangle.RadiusYProperty, 6.0);
            ring.SetValue(FrameworkElement.MarginProperty, new Thickness(-3));
            var style = new Style(typeof(Control));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Control)) { VisualTree = ring }));
            return style;
        }
    }
}
