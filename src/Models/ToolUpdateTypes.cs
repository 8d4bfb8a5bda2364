namespace GachaOps.Core.Models;

public sealed record ToolUpdateCheckResult(string? InstalledVersion, string LatestVersion)
{
    public bool UpdateAvailable => IsNewer(LatestVersion, InstalledVersion);

    /// <summary>Versions such as "v5.9.0" compare by number; others, such as dates, by text. Unknown is always older.</summary>
    internal static bool IsNewer(string latest, string? installed)
    {
        if (installed is null) return true;
        static Version? Parse(string text) => Version.TryParse(text.TrimStart('v').Split('-')[0], out var version) ? version : null;
        return Parse(latest) is { } latestVersion && Parse(installed) is { } installedVersion
            ? latestVersion > installedVersion : string.CompareOrdinal(latest, installed) > 0;
    }
}

/// <summary>What an update reports its progress through.</summary>
public sealed record ToolUpdateExecutionContext(Action<string> ReportProgress);

public sealed record ToolUpdateExecutionResult(bool Succeeded, string? Error = null);

/// <summary>An update that was started and not finished: the version it installs and where the old files wait.</summary>
public sealed record ToolUpdatePendingState(string Version, string BackupDirectory);

public sealed record ToolUpdateRecoveryResult(ToolUpdateRecoveryKind Kind, string? Message = null);

public sealed record ToolVersionFingerprint(string Sha256);

/// <summary>Stored under the data folder: a pending MAA update and what this library last installed.</summary>
public sealed record ToolUpdatePersistentState
{
    public ToolUpdatePendingState? Pending { get; init; }
    public string? InstalledVersion { get; init; }
    public ToolVersionFingerprint? InstalledFingerprint { get; init; }
}
