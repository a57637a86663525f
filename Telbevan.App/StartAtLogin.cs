using Microsoft.Win32;

namespace Telbevan.App;

/// <summary>
/// Starting with Windows: the app's value under the current user's Run key, which starts
/// it with --background. A failure throws, for LoginChange to report.
/// </summary>
internal static class StartAtLogin
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Telbevan";

    public static void Apply(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (on)
        {
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("the program's path is unknown");
            key.SetValue(ValueName, $"\"{exe}\" --background");
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
