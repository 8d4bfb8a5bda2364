using System.Text.Json.Nodes;

namespace GachaOps.Core.Services;

/// <summary>
/// Which due time each schedule time has claimed (scheduled-claims.json) and what became of each
/// request (scheduled.log), under the data folder. IO and JSON errors reach the caller.
/// </summary>
public sealed class ScheduledLaunchStore(string dataRoot)
{
    private string ClaimsPath => Path.Combine(dataRoot, "scheduled-claims.json");

    /// <summary>True for the first claim of a due time, false for every later one.</summary>
    public bool TryClaim(ScheduledRequest request, DateTimeOffset due)
    {
        Directory.CreateDirectory(dataRoot);
        var claimed = false;
        DiagnosticJournal.WithExclusiveAccess(ClaimsPath, () =>
        {
            var claims = File.Exists(ClaimsPath) ? JsonNode.Parse(File.ReadAllText(ClaimsPath))!.AsObject() : new JsonObject();
            var dueText = due.ToUniversalTime().ToString("O");
            if (claims[request.Time]?.GetValue<string>() == dueText) return;
            claims[request.Time] = dueText;
            File.WriteAllText(ClaimsPath, claims.ToJsonString());
            claimed = true;
        });
        return claimed;
    }

    public void Record(ScheduledRequest request, string status)
    {
        Directory.CreateDirectory(dataRoot);
        DiagnosticJournal.Append(Path.Combine(dataRoot, "scheduled.log"), $"{DateTimeOffset.Now:O}\t{request.Time}\t{status.ReplaceLineEndings(" ")}\n");
    }
}
