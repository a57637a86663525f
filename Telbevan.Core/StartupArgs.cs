using System;
using System.Collections.Generic;
using System.Linq;

namespace Telbevan.Core;

// The flags for the failure log entry. Only known flags are named; any other
// argument is only counted, since it may hold something the user typed.
public static class StartupArgs
{
    static readonly string[] Known = { "--background", "--render" };

    public static string ForLog(IEnumerable<string> args)
    {
        var a = args.ToArray();
        var flags = a.Where(x => Known.Contains(x, StringComparer.Ordinal)).Distinct().ToArray();
        // Known flags are listed once each, while others counts every unknown argument. For
        // example, "--background --background x" gives others=1.
        return $"flags=[{string.Join(" ", flags)}] others={a.Length - a.Count(x => Known.Contains(x, StringComparer.Ordinal))}";
    }
}
