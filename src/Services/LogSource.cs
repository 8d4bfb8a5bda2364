namespace GachaOps.Core.Services;

/// <summary>One directory/file-pattern to monitor, or one plain file to tail.</summary>
public sealed record LogSource(
    string DirectoryPath,
    string SearchPattern,
    bool IncludeSubdirectories = false,
    bool FollowRotatedFiles = false)
{
    /// <summary>
    /// Returns the single file to tail when this source denotes a fixed path
    /// (no wildcards, no subdirectories, no rotation following), or null otherwise.
    /// </summary>
    internal string? GetSingleFilePath()
    {
        // Any wildcard, a directory part in the pattern, recursion or rotation following means the
        // source can match more than one file.
        if (IncludeSubdirectories
            || FollowRotatedFiles
            || string.IsNullOrEmpty(SearchPattern)
            || SearchPattern.AsSpan().IndexOfAny("*?<>\"") >= 0
            || Path.GetFileName(SearchPattern) != SearchPattern)
        {
            return null;
        }
        // For example, "logs" and "game.log" give "logs/game.log".
        return Path.Combine(DirectoryPath, SearchPattern);
    }
}
