using System.Text;

namespace BrireZa.Core;

/// <summary>
/// Follows the newest *.log file in the server's log folder and hands on each complete line written
/// since the last read.
/// </summary>
public sealed class ServerLogReader
{
    private readonly string directory;
    private string? file;
    private long position;

    /// <summary>
    /// Lines already in the newest file belong to an earlier run, so reading starts at its end.
    /// </summary>
    public ServerLogReader(string directory)
    {
        this.directory = directory;
        file = Newest();
        position = file is null ? 0 : new FileInfo(file).Length;
    }

    private string? Newest() => Directory.Exists(directory)
        ? new DirectoryInfo(directory).EnumerateFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName
        : null;

    public async Task ReadAvailableAsync(Action<string> line, CancellationToken ct)
    {
        var newest = Newest();
        if (newest is null) return;
        // A newer file, or one shorter than what was read, is a new log and is read from its start.
        if (newest != file) { file = newest; position = 0; }
        await using var stream = new FileStream(newest, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length < position) position = 0;
        stream.Position = position;
        var buffer = new byte[stream.Length - position];
        var read = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, ct);
        // Only complete lines are handed on; a line still being written is read next time.
        var end = read == 0 ? -1 : Array.LastIndexOf(buffer, (byte)'\n', read - 1);
        if (end < 0) return;
        position += end + 1;
        foreach (var text in Encoding.UTF8.GetString(buffer, 0, end).Split('\n'))
            line(text.TrimEnd('\r'));
    }
}
