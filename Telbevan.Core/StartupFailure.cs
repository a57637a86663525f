using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Telbevan.Core;

// Turns an init exception into something the person running this build can
// report back, so a failed start always says why.
public static class StartupFailure
{
    public const string Title = "Telbevan could not start";
    // Used when the copy had already been running before it stopped.
    public const string RunningTitle = "Telbevan stopped unexpectedly";

    // Type names up the chain and the first frames of the stack.
    public static string LogEntry(Exception e, string version, Func<Exception, IEnumerable<string>> frameSource = null)
    {
        var types = new List<string>();
        // At most eight exceptions, outermost first. A null FullName falls back to the bare type
        // name.
        for (var x = e; x != null && types.Count < 8; x = x.InnerException) types.Add(x.GetType().FullName ?? x.GetType().Name);
        IEnumerable<string> frames;
        // Bounded, since a deep stack would make every log entry several KB.
        try { frames = ((frameSource ?? DefaultFrames)(e) ?? Array.Empty<string>()).Take(25).ToArray(); }
        catch (Exception) { frames = Array.Empty<string>(); }
        // For example, "types=[A <- B] frames=[X.Run > Y.Main]", with the outer exception on the
        // left.
        return $"FATAL v{version} types=[{string.Join(" <- ", types)}] frames=[{string.Join(" > ", frames)}]";
    }

    /// <summary>
    /// Frames without a method are dropped. A null declaring type leaves a leading dot before the
    /// method name.
    /// </summary>
    static IEnumerable<string> DefaultFrames(Exception e) => new StackTrace(e).GetFrames()?.Select(f => f.GetMethod())
            .Where(m => m != null).Select(m => m.DeclaringType?.FullName + "." + m.Name)
        ?? Array.Empty<string>();

    /// <summary>
    /// Only the title depends on wasRunning. The body is the same either way.
    /// </summary>
    public static (string Title, string Body) Describe(Exception e, string logPath, bool wasRunning) => (
        wasRunning ? RunningTitle : Title,
        Describe(e, logPath).Body);

    // A title, and a body of several lines: a short summary, then where the log is.
    public static (string Title, string Body) Describe(Exception e, string logPath)
    {
        // FileNotFoundException derives from IOException, so it is matched
        // before it, or a missing file would read as an access problem.
        var summary = e switch
        {
            DllNotFoundException => "Windows could not load a part of Telbevan. " +
                "The download may be incomplete: download it again.",
            BadImageFormatException => "Windows could not load a part of Telbevan. " +
                "The download may be incomplete: download it again.",
            FileNotFoundException => "Windows could not load a part of Telbevan. " +
                "The download may be incomplete: download it again.",
            UnauthorizedAccessException => "A file Telbevan needs could not be read or written.",
            IOException => "A file Telbevan needs could not be read or written.",
            OutOfMemoryException => "Windows ran out of memory.",
            _ => FirstLine(e.GetType().Name + ": " + e.Message),
        };
        // A null or empty path means no log was written, so the user is told that instead of being
        // pointed at a file.
        var details = string.IsNullOrEmpty(logPath)
            ? "No log could be written on this PC."
            : "Details are in:" + Environment.NewLine + logPath;
        // Always the start-failure title. The overload above swaps it when the copy was already
        // running.
        return (Title, summary + Environment.NewLine + Environment.NewLine + details);
    }

    // The first line of a message, with dashes made plain, at most 200 characters.
    static string FirstLine(string s)
    {
        // Splitting on both CR and LF keeps only the first line, whatever line ending the message
        // uses.
        var line = s.Split('\r', '\n')[0].Trim();
        line = line.Replace("--", "-").Replace("—", "-");
        return line.Length > 200 ? line[..200] : line;
    }
}
