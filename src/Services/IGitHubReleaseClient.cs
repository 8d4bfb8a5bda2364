/*
 * Fetches the latest release version string for a named GitHub repository, with optional
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GachaOps.Core.Services;

public interface IGitHubReleaseClient
{
    Task<string> GetLatestVersionAsync(string repository, CancellationToken cancellationToken = default);
}
