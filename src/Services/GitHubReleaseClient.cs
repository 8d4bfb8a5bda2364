/*
 * Fetches GitHub release data over the HttpClient it is given. GetLatestVersionAsync asks the
 * release API for a repository's latest release and returns its tag name. DownloadAsync streams
 * one named asset of a tagged release from the release site into a local file. Both trim a
 * trailing slash from the configured base URL, so the setting works with or without one.
 */
using System.Text.Json.Nodes;

namespace GachaOps.Core.Services;

/// <summary>Reads the latest release of a repository from the release API at apiUrl (a setting).</summary>
public sealed class GitHubReleaseClient(HttpClient http, string apiUrl) : IGitHubReleaseClient
{
    public async Task<string> GetLatestVersionAsync(string repository, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{apiUrl.TrimEnd('/')}/repos/{repository}/releases/latest");
        // GitHub's API refuses requests that carry no User-Agent header.
        request.Headers.UserAgent.ParseAdd("GachaOps");
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var response = await http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A missing body, a missing tag_name or a null tag throws InvalidDataException, which the
        // update coordinator treats as an update failure.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken))?["tag_name"]?.GetValue<string>()
            ?? throw new InvalidDataException($"{repository} 的发布信息没有版本号");
    }

    /// <summary>Downloads a release archive from the release site to path.</summary>
    internal static async Task DownloadAsync(HttpClient http, string siteUrl, string repository, string tag, string asset, string path, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead lets the archive stream to disk without being buffered whole in
        // memory.
        using var response = await http.GetAsync($"{siteUrl.TrimEnd('/')}/{repository}/releases/download/{tag}/{asset}", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // File.Create overwrites any file already at path.
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file, cancellationToken);
    }
}
