using System.IO.Compression;
using System.Text.Json.Nodes;
using BrireZa.Core;

namespace BrireZa.Tests;

/// <summary>
/// BackupService runs against a world folder built under a temporary root.
/// </summary>
public class BackupTests
{
    private static (Profile Profile, string World) NewWorld(TempFolder temp)
    {
        var profile = new Store(temp.Root).NewProfile("시험");
        var world = Path.Combine(profile.Data, "savegame");
        Directory.CreateDirectory(world);
        File.WriteAllText(Path.Combine(world, "world"), "v1");
        return (profile, world);
    }

    [Fact]
    public async Task CreateListAndRestoreBringTheWorldBackAndKeepTheOldOne()
    {
        using var temp = new TempFolder();
        var (profile, world) = NewWorld(temp);
        var backups = new BackupService();
        var created = await backups.CreateAsync(profile, "수동", false);
        // A truncated copy in the backup folder must be left out of the list, so only the real
        // backup is listed.
        File.WriteAllBytes(Path.Combine(profile.Backup, "truncated.zip"), File.ReadAllBytes(created.Path)[..100]);
        var listed = Assert.Single(backups.List(profile));
        Assert.Equal((created.Path, "수동"), (listed.Path, listed.Manifest.Kind));

        File.WriteAllText(Path.Combine(world, "world"), "v2");
        // Restore must move the current world aside as savegame.before-restore-* rather than
        // overwrite it.
        await backups.RestoreAsync(profile, created.Path, false);
        Assert.Equal("v1", File.ReadAllText(Path.Combine(world, "world")));
        var kept = Assert.Single(Directory.GetDirectories(profile.Data, "savegame.before-restore-*"));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(kept, "world")));
    }

    [Fact]
    public async Task VerifyRefusesAChangedFileAndDeleteRefusesAForeignZip()
    {
        using var temp = new TempFolder();
        var (profile, _) = NewWorld(temp);
        var backups = new BackupService();
        var created = await backups.CreateAsync(profile, "수동", false);
        var foreign = temp["foreign.zip"];
        File.Copy(created.Path, foreign);
        // Delete refuses a zip outside the profile's backup folder, even when its content is a
        // valid backup.
        Assert.Throws<InvalidDataException>(() => backups.Delete(profile, foreign));

        // Replacing one entry keeps the archive readable, so VerifyAsync must reject it by
        // content, not as a broken zip.
        using (var zip = ZipFile.Open(foreign, ZipArchiveMode.Update))
        {
            zip.GetEntry("world/world")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("world/world").Open());
            writer.Write("v9");
        }
        await Assert.ThrowsAsync<InvalidDataException>(() => backups.VerifyAsync(foreign));
        backups.Delete(profile, created.Path);
        Assert.False(File.Exists(created.Path));
    }

    [Fact]
    public async Task ABackupFolderInsideTheWorldIsRefused()
    {
        using var temp = new TempFolder();
        var (profile, _) = NewWorld(temp);
        var world = Directory.CreateDirectory(temp["world"]).FullName;
        File.WriteAllText(Path.Combine(world, "world"), "v1");
        // The world now lies at temp/world, and the backup folder below is placed inside it.
        new ServerConfig(profile).SavePatch(new JsonObject { ["saveDirectory"] = world }, false);
        profile.Backup = Path.Combine(world, "backups");
        await Assert.ThrowsAsync<IOException>(() => new BackupService().CreateAsync(profile, "수동", false));
        // The refusal comes before the backup folder is created.
        Assert.False(Directory.Exists(profile.Backup));
    }
}
