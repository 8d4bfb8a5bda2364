using System.Text;
using System.Text.Json;
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>Run history: one RunRecord JSON line per task in history.jsonl under the data folder.</summary>
public sealed class HistoryStore(string dataRoot)
{
    public string FilePath { get; } = Path.Combine(dataRoot, "history.jsonl");

    public Task AppendAsync(RunRecord record) => Task.Run(() =>
    {
        Directory.CreateDirectory(dataRoot);
        DiagnosticJournal.Append(FilePath, JsonSerializer.Serialize(record, GachaOpsJsonContext.Default.RunRecord) + "\n");
    });

    /// <summary>Reads every record; lines that neither the fast reader nor the full deserializer read are skipped.</summary>
    public Task<IReadOnlyList<RunRecord>> ReadAllAsync() => Task.Run(() =>
    {
        var records = new List<RunRecord>();
        if (!File.Exists(FilePath)) return (IReadOnlyList<RunRecord>)records;
        string[] lines = [];
        DiagnosticJournal.WithExclusiveAccess(FilePath, () => lines = File.ReadAllLines(FilePath));
        foreach (var line in lines)
        {
            try
            {
                if ((HistoryJsonLine.TryRead(Encoding.UTF8.GetBytes(line)) ?? JsonSerializer.Deserialize(line, GachaOpsJsonContext.Default.RunRecord)) is { } record)
                    records.Add(record);
            }
            catch (JsonException) { }
        }
        return records;
    });
}
