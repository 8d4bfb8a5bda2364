using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using GachaOps.Core.Models;
using GachaOps.Core.Services;

namespace GachaOps.Core.Adapters;

/// <summary>
/// Updates the MAA program from its latest release. The installed version is the executable's file
/// version or, where it has none, the version this library last installed while the executable is unchanged.
/// </summary>
internal sealed class MaaProgramUpdater(IGitHubReleaseClient releases, HttpClient http, string dataRoot) : IMaaProgramUpdateOperations
{
    internal const string Repository = "MaaAssistantArknights/MaaAssistantArknights";
    private readonly ToolUpdateStateStore _state = new(dataRoot);

    public async Task<ToolUpdateCheckResult> CheckAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        var latest = await releases.GetLatestVersionAsync(Repository, cancellationToken);
        var fileVersion = FileVersionInfo.GetVersionInfo(settings.MaaPath).ProductVersion;
        if (!string.IsNullOrEmpty(fileVersion)) return new(fileVersion, latest);
        var state = _state.Load();
        var unchanged = state.InstalledFingerprint == await CaptureFingerprintAsync(settings, cancellationToken);
        return new(unchanged ? state.InstalledVersion : null, latest);
    }

    public async Task<ToolUpdateExecutionResult> UpdateAsync(AppSettings settings, ToolUpdateCheckResult check,
        ToolUpdateExecutionContext context, CancellationToken cancellationToken)
    {
        var tag = check.LatestVersion;
        var installDirectory = Path.GetDirectoryName(Path.GetFullPath(settings.MaaPath))!;
        var archivePath = Path.Combine(dataRoot, "updates", $"MAA-{tag}.zip");
        context.ReportProgress($"正在下载 MAA {tag}");
        await GitHubReleaseClient.DownloadAsync(http, settings.GitHubSiteUrl, Repository, tag, $"MAA-{tag}-win-x64.zip", archivePath, cancellationToken);
        var backup = Path.Combine(dataRoot, "updates", "maa-backup");
        if (Directory.Exists(backup)) Directory.Delete(backup, true);
        var state = _state.Load();
        _state.Save(state with { Pending = new ToolUpdatePendingState(tag, backup) });
        context.ReportProgress($"正在安装 MAA {tag}");
        try
        {
            using (var archive = ZipFile.OpenRead(archivePath))
            {
                foreach (var entry in archive.Entries.Where(entry => entry.Name != ""))
                {
                    var target = Path.GetFullPath(Path.Combine(installDirectory, entry.FullName));
                    if (!target.StartsWith(installDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidDataException("更新包路径无效：" + entry.FullName);
                    // Each replaced file is backed up first, so a failure can put it back.
                    if (File.Exists(target)) CopyFile(target, Path.Combine(backup, entry.FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Restore(backup, installDirectory);
            _state.Save(state with { Pending = null });
            return new ToolUpdateExecutionResult(false, error.Message);
        }
        _state.Save(new ToolUpdatePersistentState { InstalledVersion = tag, InstalledFingerprint = await CaptureFingerprintAsync(settings, cancellationToken) });
        Directory.Delete(backup, true);
        File.Delete(archivePath);
        return new ToolUpdateExecutionResult(true);
    }

    /// <summary>Rolls back the files an unfinished update replaced, from the backup its pending state names.</summary>
    public Task<ToolUpdateRecoveryResult> RecoverAsync(AppSettings settings, ToolUpdatePendingState pending, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return Task.FromResult(new ToolUpdateRecoveryResult(ToolUpdateRecoveryKind.Cancelled));
        if (!Directory.Exists(pending.BackupDirectory))
            return Task.FromResult(new ToolUpdateRecoveryResult(ToolUpdateRecoveryKind.Failed, $"MAA {pending.Version} 的更新未完成，且找不到备份，请重新安装 MAA"));
        try
        {
            Restore(pending.BackupDirectory, Path.GetDirectoryName(Path.GetFullPath(settings.MaaPath))!);
            _state.Save(_state.Load() with { Pending = null });
            return Task.FromResult(new ToolUpdateRecoveryResult(ToolUpdateRecoveryKind.Completed));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(new ToolUpdateRecoveryResult(ToolUpdateRecoveryKind.RetryAllowed, error.Message));
        }
    }

    public async Task<ToolVersionFingerprint> CaptureFingerprintAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        await using var file = File.OpenRead(settings.MaaPath);
        return new ToolVersionFingerprint(Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken)));
    }

    private static void Restore(string backup, string installDirectory)
    {
        if (!Directory.Exists(backup)) return;
        foreach (var file in Directory.EnumerateFiles(backup, "*", SearchOption.AllDirectories))
            CopyFile(file, Path.Combine(installDirectory, Path.GetRelativePath(backup, file)));
        Directory.Delete(backup, true);
    }

    private static void CopyFile(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, overwrite: true);
    }
}
