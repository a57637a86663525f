namespace Telbevan.Core;

/// <summary>Version line: the version without its build metadata, and the commit cut to seven
/// characters.</summary>
public static class VersionText
{
    /// <summary>Line for the badge, or a fallback.</summary>
    /// <param name="informational">Text from the assembly.</param>
    public static string Format(string informational)
    {
        if (string.IsNullOrWhiteSpace(informational)) return "Telbevan (unknown version)";
        // Splits at the first '+' only. For example, "1.2.0+abcdef123456" gives "Telbevan 1.2.0
        // (abcdef1)", and "1.2.0" alone gives "Telbevan 1.2.0".
        var parts = informational.Split('+', 2);
        var version = parts[0];
        var commit = parts.Length > 1 ? parts[1].Trim() : "";
        if (commit.Length > 7) commit = commit[..7];
        return commit.Length > 0 ? $"Telbevan {version} ({commit})" : "Telbevan " + version;
    }
}
