/*
 * Declares resource-update operations keyed by the Maa executable path: validation, local
 * fingerprinting, planning, applying a plan and recovery. Two enums name the possible recovery
 * outcomes and the points inside an update.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GachaOps.Core.Adapters
{
    internal interface IMaaResourceUpdateModule
    {
        GachaOps.Core.Models.ValidationResult Validate(string maaExecutablePath);
        Task<string> CaptureLocalFingerprintAsync(string maaExecutablePath, CancellationToken cancellationToken);
        Task<MaaResourceUpdatePlan> CheckAsync(string maaExecutablePath, CancellationToken cancellationToken);
        /// <summary>
        /// Applies the plan that CheckAsync returns for the same executable path.
        /// </summary>
        Task<MaaResourceUpdateResult> UpdateAsync(string maaExecutablePath, MaaResourceUpdatePlan plan, CancellationToken cancellationToken);
        Task<MaaResourceRecoveryResult> RecoverAsync(string maaExecutablePath, CancellationToken cancellationToken);
    }

    internal enum MaaResourceRecoveryKind
    {
        NoAction,
        Committed,
        RolledBack,
        Failed
    }

    /// <summary>
    /// Lists points inside an update, in sequence from archive validation through backup, resource
    /// writing, verification and commit, plus rollback.
    /// </summary>
    internal enum MaaResourceUpdateFaultPoint
    {
        AfterArchiveValidated,
        AfterBackupPrepared,
        AfterBackupActivated,
        BeforeResourceWrite,
        AfterResourceFileWrite,
        BeforeVerification,
        BeforeCommit,
        AfterCommitAuditWritten,
        DuringRollback,
        AfterCommitStateWritten
    }
}
