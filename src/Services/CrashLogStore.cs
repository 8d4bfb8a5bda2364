using System.Text.Json;

namespace GachaOps.Core.Services;

/// <summary>Appends one JSON line per unexpected exception to crash.log under the data folder.</summary>
public sealed class CrashLogStore(string dataRoot)
{
    public string FilePath { get; } = Path.Combine(dataRoot, "crash.log");

    public void TryWrite(string source, Exception exception)
    {
        try
        {
            Directory.CreateDirectory(dataRoot);
            var record = new CrashLogRecord(DateTimeOffset.Now, source, exception.GetType().FullName ?? "", exception.ToString());
            DiagnosticJournal.Append(FilePath, JsonSerializer.Serialize(record, GachaOpsJsonContext.Default.CrashLogRecord) + "\n");
        }
        catch
        {
            // The crash log is the last resort; failing to write it must not raise another error.
        }
    }

    internal sealed record CrashLogRecord(DateTimeOffset Time, string Source, string Type, string Details);
}
