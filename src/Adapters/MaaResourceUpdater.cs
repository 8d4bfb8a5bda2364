using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GachaOps.Core.Models;
using GachaOps.Core.Services;

namespace GachaOps.Core.Adapters;

/// <summary>
/// Updates MAA's resource folder from the latest resource release. The old folder is kept as
/// resource.backup until the update commits (a marker file in it), so a failure, or a later
/// RecoverAsync after a stop, puts it back.
/// </summary>
internal sealed class MaaResourceUpdater(IGitHubReleaseClient releases, HttpClient http, string siteUrl, string dataRoot) : IMaaResourceUpdateModule
{
    internal const string Repository = "MaaAssistantArknights/MaaResource";
    private const string CommittedMarker = ".committed";

    /// <summary>Called at each stage of an update; a test fails the update there by throwing.</summary>
    internal Action<MaaResourceUpdateFaultPoint> FaultHook { get; init; } = _ => { };

    public ValidationResult Validate(string maaExecutablePath) => Directory.Exists(ResourceDirectory(maaExecutablePath))
        ? ValidationResult.Valid : ValidationResult.Invalid("找不到 MAA 的资源文件夹：" + ResourceDirectory(maaExecutablePath));

    public async Task<string> CaptureLocalFingerprintAsync(string maaExecutablePath, CancellationToken cancellationToken)
    {
        var versionFile = Path.Combine(ResourceDirectory(maaExecutablePath), "version.json");
        return File.Exists(versionFile) ? Hash(await File.ReadAllTextAsync(versionFile, cancellationToken)) : string.Empty;
    }

    public async Task<MaaResourceUpdatePlan> CheckAsync(string maaExecutablePath, CancellationToken cancellationToken)
    {
        var versionFile = Path.Combine(ResourceDirectory(maaExecutablePath), "version.json");
        var local = File.Exists(versionFile) ? ReadVersion(await File.ReadAllTextAsync(versionFile, cancellationToken)) : null;
        return new MaaResourceUpdatePlan(local, await releases.GetLatestVersionAsync(Repository, cancellationToken));
    }

    public async Task<MaaResourceUpdateResult> UpdateAsync(string maaExecutablePath, MaaResourceUpdatePlan plan, CancellationToken cancellationToken)
    {
        var archivePath = Path.Combine(dataRoot, "updates", $"MaaResource-{plan.RemoteVersion}.zip");
        await GitHubReleaseClient.DownloadAsync(http, siteUrl, Repository, plan.RemoteVersion, $"MaaResource-{plan.RemoteVersion}.zip", archivePath, cancellationToken);
        var resource = ResourceDirectory(maaExecutablePath);
        var backup = resource + ".backup";
        var prepared = backup + ".tmp";
        var activated = false;
        try
        {
            using (var archive = ZipFile.OpenRead(archivePath))
            {
                var versionEntry = archive.GetEntry("resource/version.json") ?? throw new InvalidDataException("资源包缺少 version.json");
                string expected;
                using (var reader = new StreamReader(versionEntry.Open())) expected = reader.ReadToEnd();
                if (ReadVersion(expected) != plan.RemoteVersion) throw new InvalidDataException("资源包版本与发布版本不一致");
                FaultHook(MaaResourceUpdateFaultPoint.AfterArchiveValidated);
                if (Directory.Exists(prepared)) Directory.Delete(prepared, true);
                CopyDirectory(resource, prepared);
                FaultHook(MaaResourceUpdateFaultPoint.AfterBackupPrepared);
                Directory.Move(prepared, backup);
                activated = true;
                FaultHook(MaaResourceUpdateFaultPoint.AfterBackupActivated);
                FaultHook(MaaResourceUpdateFaultPoint.BeforeResourceWrite);
                archive.ExtractToDirectory(Path.GetDirectoryName(resource)!, overwriteFiles: true);
                FaultHook(MaaResourceUpdateFaultPoint.AfterResourceFileWrite);
                FaultHook(MaaResourceUpdateFaultPoint.BeforeVerification);
                if (await CaptureLocalFingerprintAsync(maaExecutablePath, cancellationToken) != Hash(expected))
                    throw new InvalidDataException("资源写入后校验失败");
            }
            FaultHook(MaaResourceUpdateFaultPoint.BeforeCommit);
            DiagnosticJournal.Append(Path.Combine(dataRoot, "resource-updates.log"),
                $"{DateTimeOffset.Now:O}\tcommit\t{plan.LocalVersion ?? "-"}\t{plan.RemoteVersion}\n");
            FaultHook(MaaResourceUpdateFaultPoint.AfterCommitAuditWritten);
            File.WriteAllText(Path.Combine(backup, CommittedMarker), plan.RemoteVersion);
            FaultHook(MaaResourceUpdateFaultPoint.AfterCommitStateWritten);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            if (Directory.Exists(prepared)) Directory.Delete(prepared, true);
            // Once the commit state is written the new resources stand; RecoverAsync removes the backup.
            if (File.Exists(Path.Combine(backup, CommittedMarker))) return new MaaResourceUpdateResult(true);
            if (activated)
            {
                FaultHook(MaaResourceUpdateFaultPoint.DuringRollback);
                RollBack(resource, backup);
            }
            return new MaaResourceUpdateResult(false, error.Message);
        }
        Directory.Delete(backup, true);
        File.Delete(archivePath);
        return new MaaResourceUpdateResult(true);
    }

    /// <summary>Finishes what a stopped update left: a committed one is cleaned up, any other rolled back.</summary>
    public Task<MaaResourceRecoveryResult> RecoverAsync(string maaExecutablePath, CancellationToken cancellationToken)
    {
        var resource = ResourceDirectory(maaExecutablePath);
        var backup = resource + ".backup";
        try
        {
            // A backup that was only prepared never replaced anything.
            if (Directory.Exists(backup + ".tmp")) Directory.Delete(backup + ".tmp", true);
            if (!Directory.Exists(backup)) return Task.FromResult(new MaaResourceRecoveryResult(MaaResourceRecoveryKind.NoAction));
            if (File.Exists(Path.Combine(backup, CommittedMarker)))
            {
                Directory.Delete(backup, true);
                return Task.FromResult(new MaaResourceRecoveryResult(MaaResourceRecoveryKind.Committed));
            }
            RollBack(resource, backup);
            return Task.FromResult(new MaaResourceRecoveryResult(MaaResourceRecoveryKind.RolledBack));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(new MaaResourceRecoveryResult(MaaResourceRecoveryKind.Failed, error.Message));
        }
    }

    private static string ResourceDirectory(string maaExecutablePath) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(maaExecutablePath))!, "resource");

    private static string? ReadVersion(string versionJson) => JsonNode.Parse(versionJson)?["last_updated"]?.GetValue<string>();

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static void RollBack(string resource, string backup)
    {
        if (Directory.Exists(resource)) Directory.Delete(resource, true);
        Directory.Move(backup, resource);
    }

    private static void CopyDirectory(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        Directory.CreateDirectory(target);
    }
}
