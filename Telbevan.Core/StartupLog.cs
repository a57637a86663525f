using System;
using System.IO;
using System.Linq;

namespace Telbevan.Core;

// Records why this process stopped. A WinExe has no console, so anything
// written there was lost; this writes a dated log file instead, keeping only
// the newest few.
public sealed class StartupLog
{
    public const int KeepFiles = 5;

    readonly string dir;
    readonly Func<DateTime> now;
    readonly string fallbackDir;
    readonly object gate = new();

    public StartupLog(string dir, Func<DateTime> now = null, string fallbackDir = null)
    {
        this.dir = dir;
        this.now = now ?? (() => DateTime.Now);
        this.fallbackDir = fallbackDir;
    }

    // A second folder under the temp path, for when the main one refuses writes.
    public static string FallbackDir() => Path.Combine(Path.GetTempPath(), "Telbevan-logs");

    // Which file the last successful write went to, so callers can echo the one
    // that exists instead of telling the user to look somewhere else.
    public string WrittenPath { get; private set; }

    // The main log folder, for callers that want to say where.
    public static string DefaultDir() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telbevan", "logs");
    /// <summary>
    /// This always names the main folder. After a fallback write, WrittenPath is the file that
    /// actually exists.
    /// </summary>
    public string FilePath => Path.Combine(dir, $"telbevan-{now():yyyyMMdd}.log");

    // False only if both the main directory and the fallback refused the write.
    public bool Write(string message)
    {
        lock (gate)
        {
            // Cleared first, so a failed write cannot leave the previous
            // path "in hand" for the caller to echo as if this one landed.
            WrittenPath = null;
            // The main folder is tried first, then the fallback. A null fallback is simply
            // skipped.
            foreach (var d in new[] { dir, fallbackDir })
            {
                if (d == null) continue;
                try
                {
                    Directory.CreateDirectory(d);
                    var path = Path.Combine(d, $"telbevan-{now():yyyyMMdd}.log");
                    File.AppendAllText(path, $"{now():yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
                    WrittenPath = path;
                    // Only the folder that took the write is pruned.
                    Prune(d);
                    return true;
                }
                catch (Exception) { }
            }
            return false;
        }
    }

    void Prune(string d)
    {
        // Names carry yyyyMMdd, so ordinal descending order is newest first. With seven dated
        // files, the two oldest are deleted.
        var stale = new DirectoryInfo(d).GetFiles("telbevan-*.log")
            .OrderByDescending(f => f.Name, StringComparer.Ordinal)
            .Skip(KeepFiles);
        // A file that cannot be deleted, for example one still open, is left for a later prune.
        foreach (var f in stale) { try { f.Delete(); } catch (Exception) { } }
    }
}
