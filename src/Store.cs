/*
 * Keeps launcher settings in launcher.json under a root folder, which defaults to a BrireZa folder
 * in local application data. Loading seeds and activates one default profile when none exist, and
 * it rejects an active id that matches no profile. In-memory changes reach disk only through Save.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BrireZa.Core;

public sealed class Store
{
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public string Root { get; }
    public LauncherSettings Settings { get; }
    /// <summary>
    /// Single throws when no profile, or more than one, carries the active id.
    /// </summary>
    public Profile Current => Settings.Profiles.Single(p => p.Id == Settings.Active);

    public Store(string? root = null)
    {
        Root = Path.GetFullPath(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrireZa"));
        Directory.CreateDirectory(Root);
        var file = Path.Combine(Root, "launcher.json");
        Settings = File.Exists(file) ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(file), Json) ?? throw new InvalidDataException("프로필을 읽지 못했습니다.") : new();
        if (Settings.Profiles.Count == 0)
        {
            var profile = NewProfile("엠버베일");
            Settings.Profiles.Add(profile);
            Settings.Active = profile.Id;
            Save();
        }
        // This check runs after seeding, so a freshly created store always passes it.
        if (!Settings.Profiles.Any(p => p.Id == Settings.Active)) throw new InvalidDataException("활성 프로필을 찾지 못했습니다.");
        var migrated = false;
        // A profile whose scheduled action differs from the single allowed value is reset to that
        // value with scheduling switched off, so it never runs with another action.
        foreach (var profile in Settings.Profiles.Where(p => p.ScheduleAction != "백업"))
        {
            profile.ScheduleEnabled = false;
            profile.ScheduleAction = "백업";
            migrated = true;
        }
        if (migrated) Save();
    }

    public Profile NewProfile(string label)
    {
        var profile = new Profile { Label = label.Trim() };
        // Each profile gets its own folder named by its id as 32 hex digits without hyphens.
        var home = Path.Combine(Root, "profiles", profile.Id.ToString("N"));
        profile.Install = Path.Combine(home, "server");
        profile.Data = Path.Combine(home, "data");
        profile.Backup = Path.Combine(home, "backups");
        return profile;
    }

    public void Save() => SafeFiles.AtomicText(Path.Combine(Root, "launcher.json"), JsonSerializer.Serialize(Settings, Json));
}
