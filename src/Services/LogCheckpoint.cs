using System.Text;

namespace GachaOps.Core.Services;

/// <summary>
/// Where each log file of a LogSource stood when the checkpoint was taken; reads the complete lines
/// appended since. Files that appear later (a new day's log, a rotation) are read from their start.
/// </summary>
public sealed class LogCheckpoint
{
    private readonly LogSource _source;
    private readonly Dictionary<string, long> _positions = new(StringComparer.Ordinal);

    private LogCheckpoint(LogSource source)
    {
        _source = source;
        foreach (var file in Files()) _positions[file] = new FileInfo(file).Length;
    }

    public static LogCheckpoint Capture(LogSource source) => new(source);

    public IReadOnlyList<string> ReadNewLines()
    {
        var lines = new List<string>();
        foreach (var file in Files().Order(StringComparer.Ordinal))
        {
            long position = _positions.GetValueOrDefault(file);
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A file shorter than its checkpoint was replaced, so it is read again from the start.
            if (stream.Length < position) position = 0;
            stream.Position = position;
            var bytes = new byte[stream.Length - position];
            stream.ReadExactly(bytes);
            // Only complete lines are taken; a line still being written is read next time.
            int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
            _positions[file] = position + end;
            lines.AddRange(Encoding.UTF8.GetString(bytes, 0, end).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r')));
        }
        return lines;
    }

    private IEnumerable<string> Files()
    {
        if (_source.GetSingleFilePath() is { } single) return File.Exists(single) ? [single] : [];
        if (!Directory.Exists(_source.DirectoryPath)) return [];
        return Directory.EnumerateFiles(_source.DirectoryPath, _source.SearchPattern,
            _source.IncludeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
    }
}
