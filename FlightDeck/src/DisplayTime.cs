using System.Globalization;

namespace FlightDeck;

public static class DisplayTime
{
    /// <summary>
    /// Anything other than the exact "Asia/Shanghai" falls back to UTC.
    /// </summary>
    public static string Normalize(string? zone) => zone == "Asia/Shanghai" ? zone : "UTC";

    public static string Label(string? zone) => Normalize(zone) == "UTC" ? "UTC" : "北京时间";

    public static DateTimeOffset Convert(DateTimeOffset value, string? zone)
        => value.ToOffset(Normalize(zone) == "UTC" ? TimeSpan.Zero : TimeSpan.FromHours(8));

    public static DateTimeOffset Now(string? zone) => Convert(DateTimeOffset.UtcNow, zone);

    public static string Clock(string? utcClock, string? zone)
    {
        if (string.IsNullOrWhiteSpace(utcClock) || utcClock == "—") return "—";
        // Accepts inputs such as "14:30", "14:30 UTC" or "14:30Z"; anything unparsable, or outside
        // one day, is returned unchanged.
        if (!TimeSpan.TryParse(utcClock.Trim().Replace(" UTC", "", StringComparison.OrdinalIgnoreCase).TrimEnd('Z', 'z'),
                               CultureInfo.InvariantCulture, out var value) ||
            value.TotalHours is < 0 or >= 24) return utcClock;
        // A fixed date only carries the time of day, so the +8 h shift wraps past midnight, e.g.
        // 20:00 UTC gives 04:00.
        var utc = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero) + value;
        return Convert(utc, zone).ToString("HH:mm", CultureInfo.InvariantCulture) + " " + Label(zone);
    }
}
