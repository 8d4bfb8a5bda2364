/*
 * Decides whether completion evidence alone finishes a run, or whether process exit is required.
 */
namespace GachaOps.Core.Models;

public enum CompletionFinalizationPolicy
{
    CompleteOnEvidence,
    RequireProcessExit
}
