/*
 * Gives Turkey's current local time from UTC and formats durations as hh:mm:ss.
 */
namespace CytaNor;

public static class TimeUtil
{
    private static readonly TimeZoneInfo TurkeyTz = TimeZoneInfo.FindSystemTimeZoneById(
        Environment.OSVersion.Platform == PlatformID.Win32NT ? "Turkey Standard Time" : "Europe/Istanbul");

    public static DateTime NowTR()
    {
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TurkeyTz);
    }

    public static string Format(TimeSpan ts)
    {
        // Hours are not wrapped into days, so 26 h 5 min prints "26:05:00".
        int hours = (int)ts.TotalHours;
        return $"{hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
    }
}
