using System.Text.Json;

namespace Telbevan.Core;

/// <summary>
/// The flow's events appended to a file, one JSON object a line: the time, the event's
/// name and its fields. Logging is never worth a fix: a failed write is dropped.
/// </summary>
public sealed class FileFlowLog : IFlowLog
{
    readonly string path;
    readonly object gate = new();

    public FileFlowLog(string? path = null) => this.path = path ?? Paths.Events;

    /// <summary>Takes a concrete dictionary, so a caller may write <c>new() { [..] = .. }</c>.</summary>
    public void Event(string name, Dictionary<string, object?>? fields = null) =>
        Write(name, fields);

    void IFlowLog.Event(string name, IReadOnlyDictionary<string, object?>? fields) => Write(name, fields);

    void Write(string name, IEnumerable<KeyValuePair<string, object?>>? fields)
    {
        try
        {
            var line = new Dictionary<string, object?>
            {
                ["at"] = DateTime.UtcNow.ToString("O"),
                ["event"] = name,
            };
            foreach (var (k, v) in fields ?? []) line[k] = v;
            var json = JsonSerializer.Serialize(line) + "\n";
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, json);
            }
        }
        catch (Exception) { }
    }
}
