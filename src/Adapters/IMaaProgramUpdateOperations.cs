/*
 * Declares the asynchronous operations for checking, applying and recovering a program update, and
 * for capturing a version fingerprint, each taking AppSettings and a cancellation token.
 */
using GachaOps.Core.Abstractions;
using GachaOps.Core.Models;
using System.Threading;
using System.Threading.Tasks;

namespace GachaOps.Core.Adapters
{
    internal interface IMaaProgramUpdateOperations
    {
        Task<ToolUpdateCheckResult> CheckAsync(AppSettings settings, CancellationToken cancellationToken);
        /// <summary>
        /// Needs the ToolUpdateCheckResult that CheckAsync returns, so a check comes before an
        /// update.
        /// </summary>
        Task<ToolUpdateExecutionResult> UpdateAsync(
            AppSettings settings,
            ToolUpdateCheckResult check,
            ToolUpdateExecutionContext context,
            CancellationToken cancellationToken);
        /// <summary>
        /// Works from a pending-update state rather than from a check result.
        /// </summary>
        Task<ToolUpdateRecoveryResult> RecoverAsync(
            AppSettings settings,
            ToolUpdatePendingState pending,
            CancellationToken cancellationToken);
        Task<ToolVersionFingerprint> CaptureFingerprintAsync(AppSettings settings, CancellationToken cancellationToken);
    }
}
