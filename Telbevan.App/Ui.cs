using System.Windows;
using System.Windows.Controls;
using Telbevan.Core;
using Button = System.Windows.Controls.Button;

namespace Telbevan.App;

/// <summary>The pieces the settings and welcome windows are built from, in the brand's look.</summary>
internal static class Ui
{
    /// <summary>A window of a fixed size, on paper, centred on the screen.</summary>
    public static void Frame(Window window, string title, double width, double height)
    {
        window.Title = title;
        window.Width = width;
        window.Height = height;
        window.ResizeMode = ResizeMode.CanMinimize;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Background = Brand.Brush("paper");
        window.FontFamily = Brand.Sans;
    }

    public static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = Brand.Size("title"),
        FontWeight = FontWeights.SemiBold,
        Foreground = Brand.Brush("ink"),
        Margin = new Thickness(0, 0, 0, 12),
        TextWrapping = TextWrapping.Wrap
    };

    public static TextBlock Section(string text) => new()
    {
        Text = text,
        FontSize = Brand.Size("ui"),
        FontWeight = FontWeights.SemiBold,
        Foreground = Brand.Brush("ink"),
        Margin = new Thickness(0, 20, 0, 8)
    };

    /// <summary>A paragraph in a palette colour: ink, muted for help, danger for a refusal.</summary>
    public static TextBlock Text(string text, string color = "ink") => new()
    {
        Text = text,
        FontSize = Brand.Size("body"),
        Foreground = Brand.Brush(color),
        Margin = new Thickness(0, 0, 0, 8),
        TextWrapping = TextWrapping.Wrap
    };

    public static Button Button(string text, Action onClick, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            FontSize = Brand.Size("body"),
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 72,
            Foreground = Brand.Brush(primary ? "sheet" : "ink"),
            Background = Brand.Brush(primary ? "accent" : "sheet"),
            BorderBrush = Brand.Brush(primary ? "accent" : "field-line"),
            FocusVisualStyle = Brand.FocusRing
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>A switch that hands each change by the user to <paramref name="changed"/>.</summary>
    public static AppSwitch Switch(string text, bool on, Action<bool> changed)
    {
        var toggle = new AppSwitch(text) { Margin = new Thickness(0, 4, 0, 8) };
        toggle.Set(on);
        toggle.Toggled += changed;
        return toggle;
    }

    /// <summary>
    /// Starting with Windows: the registry is changed first and the setting saved only when that
    /// worked; on failure the switch goes back and the reason shows below it.
    /// </summary>
    public static FrameworkElement LoginSwitch(Func<AppSettings> get, Action<AppSettings> save)
    {
        var note = Text("", "danger");
        AppSwitch? toggle = null;
        toggle = Switch("Start Telbevan with Windows", KeyRecording.LoginChecked(get()), on =>
        {
            var failed = LoginChange.Apply(on, StartAtLogin.Apply, get(), save);
            note.Text = failed ?? "";
            if (failed is not null) { toggle!.Set(!on); }
        });
        return new StackPanel { Children = { toggle, note } };
    }
}
