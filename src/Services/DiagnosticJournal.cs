using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace GachaOps.Core.Services;

/// <summary>
/// Coordinates recorder and reader handles for one exact diagnostic log path. Name the mutex only by the canonical SHA-256,
/// keeping user paths and names out of process-global objects while preserving no-truncation append behavior.
/// </summary>
internal static class DiagnosticJournal
{
    private static readonly ConcurrentDictionary<string, string> MutexNames = new(StringComparer.Ordinal);
    /// <summary>
    /// File.AppendAllText creates a missing file and never truncates an existing one.
    /// </summary>
    public static void Append(string path, string line) => WithExclusiveAccess(path, () => File.AppendAllText(path, line));

    public static void WithExclusiveAccess(string path, Action write)
    {
        string full = Path.GetFullPath(path);
        // Uppercasing on Windows makes paths that differ only in case share one mutex.
        if (OperatingSystem.IsWindows()) full = full.ToUpperInvariant();
        // The name is the prefix plus 64 hex characters, cached per path so repeat calls skip
        // hashing.
        string mutexName = MutexNames.GetOrAdd(full, static value => "GachaOps-Log-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))));
        using var mutex = OpenMutex(mutexName); // Current user only, across sessions.
        try { if (!mutex.WaitOne(TimeSpan.FromSeconds(2))) throw new IOException("诊断日志正忙"); } // Accepting a prior crash keeps the journal usable.
        catch (AbandonedMutexException) { }
        try { write(); } finally { mutex.ReleaseMutex(); }
    }

    private static Mutex OpenMutex(string name)
    {
        try
        {
            return new Mutex(false, name, new NamedWaitHandleOptions { CurrentUserOnly = true, CurrentSessionOnly = false });
        }
        catch (WaitHandleCannotBeOpenedException error)
        {
            throw new IOException("无法打开诊断日志锁", error);
        }
    }
}
