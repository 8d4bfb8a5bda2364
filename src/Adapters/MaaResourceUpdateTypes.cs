using GachaOps.Core.Models;

namespace GachaOps.Core.Adapters
{
    /// <summary>The remote resource version against the local one; UpdateAsync applies it.</summary>
    internal sealed record MaaResourceUpdatePlan(string? LocalVersion, string RemoteVersion)
    {
        public bool UpdateAvailable => ToolUpdateCheckResult.IsNewer(RemoteVersion, LocalVersion);
    }

    internal sealed record MaaResourceUpdateResult(bool Succeeded, string? Error = null);

    internal sealed record MaaResourceRecoveryResult(MaaResourceRecoveryKind Kind, string? Message = null);
}
