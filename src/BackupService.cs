/*
 * Creates, lists, verifies, deletes and restores ZIP backups of a profile's world directory and
 * selected server settings. CreateAsync copies the world into a staging folder, writes a manifest
 * of relative paths, sizes and hashes, zips it to a partial file and publishes it only after
 * VerifyAsync accepts it. RestoreAsync verifies the archive again, extracts it to staging, merges
 * the saved settings into the current ones and swaps the world directories. Both create and
 * restore refuse to run while the server is reported running or when the world and backup paths
 * overlap.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Security.Cryptography;
namespace BrireZa.Core;

public sealed class BackupService
{
    public IReadOnlyList<BackupInfo> List(Profile p)
    {
        // Corrupt or inaccessible archives are skipped. The verified restore step is the authoritative
        // gate before a selected backup can overwrite the world.
        if (!Directory.Exists(p.Backup)) return Array.Empty<BackupInfo>();
        // Unreadable archives are silently left out, so the list can be shorter than the number of
        // ZIP files present.
        var items = new List<BackupInfo>();
        foreach (var f in Directory.EnumerateFiles(p.Backup, "*.zip"))
            try
            {
                using var z = ZipFile.OpenRead(f);
                // A missing manifest entry makes GetEntry return null, and dereferencing it raises
                // the NullReferenceException that the filter below catches.
                using var r = new StreamReader(z.GetEntry("manifest.json")!.Open());
                var m = JsonSerializer.Deserialize<BackupManifest>(r.ReadToEnd(), Store.Json);
                if (m != null) items.Add(new BackupInfo(f, m, new FileInfo(f).Length));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or NullReferenceException) { }
        // Newest first, ordered by the manifest's Created value rather than the file time.
        return items.OrderByDescending(x => x.Manifest.Created).ToArray();
    }
    public void Delete(Profile p, string archive, CancellationToken ct = default)
    {
        SafeFiles.ValidateProfile(p);
        // Accept the exact backup returned by the listing only when it belongs to this profile directly.
        // This keeps deletion non-recursive and prevents traversal, junctions, and copied foreign files.
        var full = Path.GetFullPath(archive);
        // The archive's full path must equal the file name of the same name placed directly under
        // the backup folder, and it must end in .zip.
        var expected = SafeFiles.Child(p.Backup, Path.GetFileName(full));
        if (!string.Equals(full, expected, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetExtension(full), ".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("현재 프로필의 백업 ZIP 파일만 삭제할 수 있습니다.");
        if (!File.Exists(expected)) throw new FileNotFoundException("삭제할 백업 파일을 찾을 수 없습니다.", expected);
        // Cancellation is checked only once, just before the single delete.
        ct.ThrowIfCancellationRequested();
        File.Delete(expected);
    }

    public async Task<BackupInfo> CreateAsync(Profile p, string kind, bool running, CancellationToken ct = default)
    {
        if (running) throw new InvalidOperationException("서버를 먼저 종료하세요.");
        SafeFiles.ValidateProfile(p);
        // The settings are loaded once and reused both to find the world folder and to copy the
        // two preset fields.
        var cfg = new ServerConfig(p); var settings = cfg.Load();
        var world = cfg.Resolve(settings, "saveDirectory", "./savegame");
        // A backup inside the world, or a world inside the backup folder, must never be packaged.
        if (SafeFiles.Overlap(world, p.Backup))
            throw new IOException("월드와 백업 경로가 겹칩니다.");
        var files = SafeFiles.Files(world).ToArray();
        // An empty or missing world is rejected, so a backup always holds at least one world file.
        if (files.Length == 0) throw new IOException("백업할 월드가 없습니다.");
        Directory.CreateDirectory(p.Backup);
        // A random staging folder inside the backup folder is not matched by the *.zip listing.
        var staging = SafeFiles.Child(p.Backup, "stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        var manifest = new BackupManifest { Profile = p.Id, Kind = kind };
        // A millisecond timestamp plus six GUID hex characters keeps names unique even when two
        // backups start in the same millisecond.
        var target = SafeFiles.Child(p.Backup, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N")[..6] + ".zip");
        try
        {
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                var rel = Path.GetRelativePath(world, f);
                var to = SafeFiles.Child(staging, "world/" + rel);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                // Files land under world/ in staging, which is the prefix VerifyAsync requires for
                // every non-settings entry.
                File.Copy(f, to);
            }
            // Store only server gameplay/server presets; never deploy credentials or executable paths.
            var safeSettings = new System.Text.Json.Nodes.JsonObject { ["gameSettingsPreset"] = settings["gameSettingsPreset"]?.DeepClone(), ["gameSettings"] = settings["gameSettings"]?.DeepClone() };
            File.WriteAllText(Path.Combine(staging, "settings.json"), safeSettings.ToJsonString(Store.Json));
            // The manifest is built before manifest.json exists, so it never lists itself;
            // backslashes become forward slashes to match ZIP entry names.
            foreach (var file in SafeFiles.Files(staging)) manifest.Files.Add(new BackupFile(Path.GetRelativePath(staging, file).Replace('\\', '/'), new FileInfo(file).Length, SafeFiles.Hash(file)));
            File.WriteAllText(Path.Combine(staging, "manifest.json"), JsonSerializer.Serialize(manifest, Store.Json));
            // Write to a partial file first. Its verification proves that every file, size, and hash in the manifest is readable.
            // A verified partial archive is then atomically published as the real backup.
            await Task.Run(() => ZipFile.CreateFromDirectory(staging, target + ".partial", CompressionLevel.Optimal, false), ct);
            await VerifyAsync(target + ".partial", ct);
            File.Move(target + ".partial", target);
            return new(target, manifest, new FileInfo(target).Length);
        }
        finally
        {
            // After a successful move, no partial file is left, so these deletes clean up only
            // after a failure or cancellation.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            if (File.Exists(target + ".partial")) File.Delete(target + ".partial");
        }
    }

    public async Task<BackupManifest> VerifyAsync(string path, CancellationToken ct = default)
    {
        SafeFiles.NoLinks(path); using var zip = ZipFile.OpenRead(path);
        // Limits: at most 100000 entries and 20 GiB of uncompressed length in total; checked
        // arithmetic turns an overflow into an exception.
        if (zip.Entries.Count > 100000) throw new InvalidDataException("백업 파일 수가 너무 많습니다.");
        // Reject omitted, duplicate, traversal, link, oversized, or modified backup content before restore overwrites savegame.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
        // The Child call's result is discarded; it is made only for any exception it raises on an
        // unsafe entry name.
        foreach (var entry in zip.Entries) { SafeFiles.Child(Path.Combine(Path.GetTempPath(), "BELVAVO-zip-check"), entry.FullName); if (!names.Add(entry.FullName.Replace('\\', '/'))) throw new InvalidDataException("중복 백업 경로입니다."); total = checked(total + entry.Length); if (total > 20L*1024*1024*1024) throw new InvalidDataException("백업 용량 제한을 초과했습니다."); }
        var e = zip.GetEntry("manifest.json") ?? throw new InvalidDataException("백업 매니페스트가 없습니다.");
        if (e.Length > 16L*1024*1024) throw new InvalidDataException("매니페스트가 너무 큽니다.");
        using var s = e.Open(); var m = await JsonSerializer.DeserializeAsync<BackupManifest>(s, Store.Json, ct) ?? throw new InvalidDataException("백업 형식 오류");
        // Only manifest version 1 with at least one listed file is accepted.
        if (m.Version != 1 || m.Files.Count == 0) throw new InvalidDataException("지원하지 않는 백업입니다.");
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in m.Files) {
            ct.ThrowIfCancellationRequested();
            // Each listed path must be unique and be either settings.json or start with world/.
            if (!expected.Add(file.Path) || (file.Path != "settings.json" && !file.Path.StartsWith("world/", StringComparison.Ordinal))) throw new InvalidDataException("백업 항목 오류");
            var member = zip.GetEntry(file.Path) ?? throw new InvalidDataException("백업 파일 누락");
            if (member.Length != file.Size) throw new InvalidDataException("백업 크기가 다릅니다.");
            using var input = member.Open(); var actual = Convert.ToHexString(await SHA256.HashDataAsync(input, ct));
            // ToHexString yields uppercase hex, and this comparison is case-sensitive.
            if (actual != file.Hash) throw new InvalidDataException("백업 무결성 검사 실패");
        }
        // The archive must hold exactly the listed files plus manifest.json; for example, two
        // listed files require three entries. settings.json and at least one world file must be
        // present.
        if (names.Count != expected.Count + 1 || !expected.Contains("settings.json") || !expected.Any(x => x.StartsWith("world/"))) throw new InvalidDataException("백업 파일 목록이 다릅니다.");
        return m;
    }
    public async Task RestoreAsync(Profile p, string archive, bool running, CancellationToken ct = default)
    {
        if (running) throw new InvalidOperationException("서버를 먼저 종료하세요.");
        SafeFiles.ValidateProfile(p); SafeFiles.NoLinks(archive);
        // Holding this read-shared handle stops other processes from writing the archive between
        // verification and extraction.
        using var sourceLock = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read);
        await VerifyAsync(archive, ct);
        var cfg = new ServerConfig(p); var current = cfg.Load(); var world = cfg.Resolve(current, "saveDirectory", "./savegame");
        SafeFiles.NoLinks(world);
        // Prevent restores that would snapshot into the directory being replaced or the backup directory itself.
        if (SafeFiles.Overlap(world, p.Backup)) throw new IOException("월드와 백업 경로가 겹칩니다.");
        var parent = Path.GetDirectoryName(world)!; Directory.CreateDirectory(parent);
        var staging = SafeFiles.Child(parent, "restore-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
        // The current world is kept under a timestamped sibling name and is not deleted after a
        // successful restore.
        var previous = world + ".before-restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        // These flags tell the catch block how far installation progressed.
        var movedPrevious = false; var installed = false;
        try {
            using (var z = ZipFile.OpenRead(archive))
                foreach (var entry in z.Entries) { ct.ThrowIfCancellationRequested(); var to = SafeFiles.Child(staging, entry.FullName); Directory.CreateDirectory(Path.GetDirectoryName(to)!); entry.ExtractToFile(to); }
            var rs = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(staging, "settings.json"))) as System.Text.Json.Nodes.JsonObject ?? throw new InvalidDataException("백업 설정 오류");
            // Merge restored values into the current settings instead of replacing unrelated or future server fields.
            var merged = (System.Text.Json.Nodes.JsonObject)current.DeepClone();
            foreach (var kvp in rs)
            {
                // Any other key fails the restore, and a null value leaves the current setting
                // unchanged.
                if (kvp.Key is not ("gameSettingsPreset" or "gameSettings")) throw new InvalidDataException("복원 설정 항목 오류");
                if (kvp.Value != null) merged[kvp.Key] = kvp.Value.DeepClone();
            }
            // Validation runs before any directory is moved, so invalid settings leave the
            // existing world untouched.
            ServerConfig.Validate(merged);
            ct.ThrowIfCancellationRequested();
            if (Directory.Exists(world)) { Directory.Move(world, previous); movedPrevious = true; }
            // The config is written after the new world is in place; if that write fails,
            // installed is already true and the catch rolls the world back.
            Directory.Move(Path.Combine(staging, "world"), world); installed = true; SafeFiles.AtomicText(cfg.FilePath, merged.ToJsonString(Store.Json));
        } catch {
            // If installation starts and then fails, move the failed world away and restore the prior directory.
            if (installed && Directory.Exists(world)) Directory.Move(world, world + ".failed-" + Guid.NewGuid().ToString("N"));
            // The prior world returns only if its original path is now free; the staging folder,
            // which still holds settings.json and manifest.json, is removed in the finally block
            // either way.
            if (movedPrevious && !Directory.Exists(world)) Directory.Move(previous, world);
            throw;
        } finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }
}
