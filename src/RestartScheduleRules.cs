using System.Globalization;

namespace BrireZa.Core;

public static class RestartScheduleRules
{
    /// <summary>
    /// Each time must be exactly HH:mm and given once, since a slot's LastRunDate is carried over by
    /// its time.
    /// </summary>
    public static void Validate(List<RestartSchedule> schedules)
    {
        var times = new HashSet<string>(StringComparer.Ordinal);
        foreach (var schedule in schedules)
        {
            if (!TimeOnly.TryParseExact(schedule.Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                throw new InvalidDataException("재시작 시간은 HH:mm 형식으로 입력하세요. 예: 04:00");
            if (!times.Add(schedule.Time))
                throw new InvalidDataException("같은 재시작 시간을 두 번 입력할 수 없습니다.");
        }
    }

    /// <summary>
    /// korea is already in Korean time. Due during the minute of Time, once per Korean day, like
    /// BackupScheduleRules.IsDue.
    /// </summary>
    public static bool IsDue(RestartSchedule schedule, DateTimeOffset korea) =>
        schedule.Enabled
        && schedule.Time == korea.ToString("HH:mm", CultureInfo.InvariantCulture)
        && schedule.LastRunDate != korea.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
