/*
 * Validates HH:mm backup times and decides when a scheduled backup is due, comparing in Korea
 * Standard Time. IsDue holds only within the minute matching ScheduleTime, and only if
 * ScheduleLastRunDate differs from today's yyyy-MM-dd date.
 */
namespace BrireZa.Core;

public static class BackupScheduleRules
{
    private static readonly TimeZoneInfo Korea = TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time");

    public static string ValidateTime(string time)
    {
        if (!TimeOnly.TryParseExact(time, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
            throw new InvalidDataException("백업 시간은 HH:mm 형식으로 입력하세요. 예: 04:00");
        return parsed.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string DateKey(DateTimeOffset now) => TimeZoneInfo.ConvertTime(now, Korea).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public static bool IsDue(Profile profile, DateTimeOffset now)
    {
        var local = TimeZoneInfo.ConvertTime(now, Korea);
        return profile.ScheduleEnabled
            && profile.ScheduleAction == "백업"
            && TimeOnly.TryParseExact(profile.ScheduleTime, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)
            && profile.ScheduleTime == local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            && profile.ScheduleLastRunDate != local.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }
}
