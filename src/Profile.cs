namespace BrireZa.Core;

/// <summary>
/// One server setup: its folders, backup and restart schedules and notification settings, stored in
/// launcher.json by Store.
/// </summary>
public sealed class Profile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Label { get; set; } = "";
    public string Install { get; set; } = "";
    public string Data { get; set; } = "";
    public string Backup { get; set; } = "";
    public bool ScheduleEnabled { get; set; }
    public string ScheduleAction { get; set; } = "백업";
    public string ScheduleTime { get; set; } = "04:00";
    public string ScheduleLastRunDate { get; set; } = "";
    public bool Notify { get; set; }
    public string WebhookProtected { get; set; } = "";
    public List<RestartSchedule> RestartSchedules { get; set; } = [];
    public bool AutoRestartOnCrash { get; set; }
}

public sealed class LauncherSettings
{
    public List<Profile> Profiles { get; set; } = [];
    public Guid Active { get; set; }
}

/// <summary>A daily restart at Time (HH:mm, Korean time); LastRunDate (yyyy-MM-dd) marks the day it ran.</summary>
public sealed class RestartSchedule
{
    public bool Enabled { get; set; }
    public string Time { get; set; } = "";
    public string LastRunDate { get; set; } = "";
}

public sealed record LogEntry(DateTimeOffset Time, string Level, string Text);
