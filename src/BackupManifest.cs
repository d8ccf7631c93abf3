/*
 * Backup metadata: owning profile, creation time, kind and each file's path, size and hash;
 * BackupInfo pairs it with a path and size.
 */
namespace BrireZa.Core;

public sealed class BackupManifest
{
    public int Version { get; set; } = 1;
    public Guid Profile { get; set; }
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public string Kind { get; set; } = "수동";
    public List<BackupFile> Files { get; set; } = [];
}

public record BackupFile(string Path, long Size, string Hash);
public sealed record BackupInfo(string Path, BackupManifest Manifest, long Size);
