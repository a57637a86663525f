using System;
using System.Collections.Generic;
using System.Linq;

namespace Telbevan.Core;

public static class StartupSplash
{
    // Not "Telbevan": the window that raised the failure is also titled that,
    // and a forwarded activation must never land on this.
    public const string Title = "Telbevan is starting";

    /// <summary>
    /// Exact, case-sensitive match. Any other argument list shows the splash.
    /// </summary>
    public static bool ShouldShow(IEnumerable<string> args) =>
        !args.Contains("--background", StringComparer.Ordinal);
}
