namespace Telbevan.Core;

/// <summary>
/// Where the app keeps its files: one folder under the user's local application data.
/// FirstRunFiles names what a first run may leave there.
/// </summary>
public static class Paths
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telbevan");

    public static string Settings => Path.Combine(Dir, "settings.json");

    /// <summary>The flow's event log, one JSON object a line.</summary>
    public static string Events => Path.Combine(Dir, "events.jsonl");

    /// <summary>The device key's protected envelope.</summary>
    public static string Key => Path.Combine(Dir, "device.key");
}
