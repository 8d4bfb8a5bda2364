/*
 * Keeps the tool update state in one JSON file under the data folder. Load gives a fresh default
 * state when the file is missing or holds JSON null, and Save creates the folder before writing
 * indented JSON.
 */
using System.Text.Json;
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>tool-updates.json under the data folder: a pending MAA update and what was installed.</summary>
internal sealed class ToolUpdateStateStore(string dataRoot)
{
    private string FilePath => Path.Combine(dataRoot, "tool-updates.json");

    public ToolUpdatePersistentState Load() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize(File.ReadAllText(FilePath), GachaOpsJsonContext.Default.ToolUpdatePersistentState) ?? new()
        : new();

    public void Save(ToolUpdatePersistentState state)
    {
        Directory.CreateDirectory(dataRoot);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(state, GachaOpsJsonContext.Indented.ToolUpdatePersistentState));
    }
}
