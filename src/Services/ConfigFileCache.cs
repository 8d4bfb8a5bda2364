/*
 * Parses a JSON file into a summary of type T and caches that summary per full path, reusing it
 * while the file's length, last-write time and creation time stay unchanged. Read opens the file
 * with sharing allowed, checks the stamp against the cache under the lock, then parses and
 * summarizes outside the lock. It stamps again afterwards to decide whether the result may be
 * stored. The optional predicate can veto caching, and any exception evicts the path before
 * rethrowing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace GachaOps.Core.Services;

readonly record struct ConfigFileStamp(long Length, DateTime LastWriteTimeUtc, DateTime CreationTimeUtc)
{
    public static ConfigFileStamp Read(FileInfo file)
        => new(file.Length, file.LastWriteTimeUtc, file.CreationTimeUtc);

    /// <summary>
    /// Stamps through the open handle, so the times describe the same file the stream is parsing.
    /// </summary>
    public static ConfigFileStamp Read(FileStream stream)
        => new(stream.Length, File.GetLastWriteTimeUtc(stream.SafeFileHandle), File.GetCreationTimeUtc(stream.SafeFileHandle));
}

internal sealed class ConfigFileCache<T>
{
    readonly int _capacity;
    readonly Func<JsonElement, T> _summarize;
    readonly JsonDocumentOptions _options;
    readonly Predicate<T>? _canCache;
    readonly object _gate = new();
    /// <summary>
    /// Path keys ignore case on Windows and compare ordinally elsewhere.
    /// </summary>
    readonly Dictionary<string, (ConfigFileStamp Stamp, T Value)> _entries = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public ConfigFileCache(int capacity, Func<JsonElement, T> summarize, JsonDocumentOptions options = default, Predicate<T>? canCache = null)
    {
        _capacity = capacity;
        _summarize = summarize;
        _options = options;
        _canCache = canCache;
    }

    /// <summary>
    /// Parse only when the opened file's length or timestamps change. Successful reads under
    /// one unchanged stamp return that exact summary instead of repeating a large JSON parse.
    /// </summary>
    public T Read(string path)
    {
        string fullPath = Path.GetFullPath(path);
        try
        {
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var beforeStamp = ConfigFileStamp.Read(stream);
            lock (_gate)
            {
                // A hit needs record equality, so all three stamp fields must match.
                if (_entries.TryGetValue(fullPath, out var cached) && cached.Stamp == beforeStamp) return cached.Value;
            }
            using var document = JsonDocument.Parse(stream, _options);
            var value = _summarize(document.RootElement);
            // FileShare.ReadWrite lets other writers change the file mid-parse, and a second stamp
            // that differs from the first reveals it.
            var afterStamp = ConfigFileStamp.Read(stream);
            lock (_gate)
            {
                if (_canCache is null || _canCache(value))
                {
                    if (beforeStamp == afterStamp)
                    {
                        // Only a summary whose file stayed unchanged while parsing is cached.
                        if (_entries.Count >= _capacity && !_entries.ContainsKey(fullPath)) _entries.Remove(_entries.Keys.First());
                        // At capacity, a new key first evicts whichever key enumeration yields
                        // first, while an existing key is simply overwritten.
                        _entries[fullPath] = (beforeStamp, value);
                    }
                    else _entries.Remove(fullPath);
                }
                else _entries.Remove(fullPath);
            }
            return value;
        }
        catch
        {
            lock (_gate) _entries.Remove(fullPath); // File transitions and malformed JSON cannot retain an older snapshot.
            throw;
        }
    }
}
