/*
 * Turns periodic simulator snapshots into a small set of alerts, each kept only while its
 * condition holds on every call. Evaluate passes each check through a local helper, which records
 * in pending when a key first became true and moves it into active after a per-key hold time. Any
 * key not true on the current call is dropped from both maps. Envelope checks apply only when
 * connected, airborne, unpaused and above set heights. The route check measures the shortest
 * distance to the route's legs with spherical geometry.
 */
namespace FlightDeck;
/// <summary>
/// Snapshot for one Evaluate call; a null Paused counts as not paused and a null warning as not
/// raised.
/// </summary>
public sealed record FlightAlertInput(bool Connected, bool OnGround,
    bool? Paused, string Aircraft, string Phase, double AglFt, double IasKt,
    double PitchDeg, double BankDeg, double? Latitude, double? Longitude,
    bool? StallWarning = null, bool? OverspeedWarning = null,
    IReadOnlyList<CompanionPoint>? Route = null);

/// <summary>
/// Evaluates user-configured, flight-plan based preferences.  In-flight alerts
/// are suspended while disconnected or paused; a lost data feed is reported
/// without being judged a crash.  Sustained out-of-envelope states require
/// 6–12 seconds to avoid nervous notifications during takeoff or temporary
/// speed changes.
/// </summary>
public sealed class FlightAlertEngine
{
    /// <summary>
    /// Maps each key to the time its condition was first seen true without a break.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> pending = new();
    /// <summary>
    /// Raised alerts by key; an alert is created once and kept, with its id and start time, while
    /// its condition holds.
    /// </summary>
    private readonly Dictionary<string, FlightAlert> active = new();
    private string aircraft = "";

    public IReadOnlyList<FlightAlert> Evaluate(FlightAlertInput s, CompanionPreferences p,
        DateTimeOffset now)
    {
        // Disabling alerts clears all timers, so re-enabling starts every hold time from zero.
        if (!p.AlertsEnabled) { Reset(); return Array.Empty<FlightAlert>(); }
        // A different aircraft string restarts all timers and clears active alerts.
        if (aircraft != s.Aircraft) { Reset(); aircraft = s.Aircraft; }
        var wanted = new HashSet<string>();

        void Condition(string key, bool condition, double seconds,
            string message, string severity = "warning")
        {
            if (!condition) return;
            wanted.Add(key);
            if (!pending.TryGetValue(key, out var began))
                began = pending[key] = now;
            // Example: a stall warning seen at 0 s and 1 s stays pending; at 2 s it becomes
            // active, stamped with the 0 s start.
            if (now - began >= TimeSpan.FromSeconds(seconds) && !active.ContainsKey(key))
                active[key] = new FlightAlert(Guid.NewGuid().ToString("N"),
                    key, severity, message, began);
        }

        // Not gated by inFlight, so it can fire on the ground after 10 s without a connection.
        Condition("simulator_disconnected", !s.Connected, 10,
            "模拟器数据中断；可能暂停、断连或退出，无法据此判断崩溃。", "warning");
        // A NaN or infinite height counts as not in flight, and a null Paused is treated as
        // running.
        bool inFlight = s.Connected && !s.OnGround && s.Paused != true &&
            double.IsFinite(s.AglFt) && s.AglFt > 100;
        Condition("stall", inFlight && s.StallWarning == true, 2,
            "模拟器报告失速警告", "critical");
        Condition("overspeed", inFlight && s.OverspeedWarning == true, 2,
            "模拟器报告超速警告", "critical");

        // Speed, attitude and route checks also need more than 1500 ft above ground and one of
        // three phases.
        bool envelope = inFlight && s.AglFt > 1500 &&
            s.Phase is "climb" or "cruise" or "descent";
        Condition("speed", envelope && p.SpeedEnabled && double.IsFinite(s.IasKt) &&
            (s.IasKt < p.MinimumIas || s.IasKt > p.MaximumIas), 8,
            "空速持续超出您设置的提示范围；此提示不是机型性能限制。");
        Condition("attitude", envelope && p.AttitudeEnabled && double.IsFinite(s.BankDeg) &&
            double.IsFinite(s.PitchDeg) && (Math.Abs(s.BankDeg) > p.MaximumBank ||
            Math.Abs(s.PitchDeg) > p.MaximumPitch), 6,
            "姿态持续超出您设置的提示范围。");
        // Null when the envelope or route option is off, or when RouteDistance finds no usable
        // leg; the route condition is then false and its alert clears.
        double? deviation = !envelope || !p.RouteEnabled ? null :
            RouteDistance(s.Latitude, s.Longitude, s.Route);
        Condition("route", deviation.HasValue && deviation.Value > p.MaximumRouteDeviationNm,
            12, "飞机持续偏离已发布航线；雷达引导或程序转弯时请核对实际许可。");

        // Drops timers for conditions that are false now, so a single false sample restarts the
        // hold time.
        foreach (var key in pending.Keys.Where(x => !wanted.Contains(x)).ToArray())
            pending.Remove(key);
        foreach (var key in active.Keys.Where(x => !wanted.Contains(x)).ToArray())
            active.Remove(key);
        return active.Values.Take(16).ToArray();
    }

    public void Reset() { pending.Clear(); active.Clear(); aircraft = ""; }

    /// <summary>
    /// Polyline distance from the aircraft to the route in nautical miles.
    /// Points are ordered by the recorded route and use only latitude and
    /// longitude; altitude is deliberately ignored.  Null means that the
    /// aircraft position or a usable route is unavailable.
    /// </summary>
    public static double? RouteDistance(double? latitude, double? longitude,
        IReadOnlyList<CompanionPoint>? points)
    {
        // Needs a valid position and at least two points, because distance is measured to legs
        // between consecutive points.
        if (latitude is not { } lat || longitude is not { } lon || !Valid(lat, lon) ||
            points is null || points.Count < 2) return null;
        double best = double.PositiveInfinity;
        for (int i = 1; i < points.Count; i++)
        {
            var a = points[i - 1]; var b = points[i];
            if (!Valid(a.Latitude, a.Longitude) || !Valid(b.Latitude, b.Longitude)) continue;
            double leg = Distance(a.Latitude, a.Longitude, b.Latitude, b.Longitude);
            // Skips near-duplicate points and very long legs; if every leg is skipped, best stays
            // infinite and the method returns null.
            if (leg < 0.01 || leg > 2000) continue;
            // Angular distance in radians from the leg start to the aircraft.
            double dxt = Distance(a.Latitude, a.Longitude, lat, lon) / 3440.065;
            double bearingDiff = Bearing(a.Latitude, a.Longitude, lat, lon) -
                Bearing(a.Latitude, a.Longitude, b.Latitude, b.Longitude);
            // Cross-track and along-track angles from the leg start, scaled back to miles; Clamp
            // keeps the Asin argument within range despite rounding.
            double cross = Math.Asin(Math.Clamp(Math.Sin(dxt) * Math.Sin(bearingDiff), -1, 1)) * 3440.065;
            double along = Math.Atan2(Math.Sin(dxt) * Math.Cos(bearingDiff), Math.Cos(dxt)) * 3440.065;
            // Behind the start the distance to a is used, past the end the distance to b,
            // otherwise the perpendicular distance. A point halfway along a leg gives bearingDiff
            // 0, cross 0 and along below leg, hence 0.
            double candidate = along < 0 ? dxt * 3440.065 :
                along > leg ? Distance(b.Latitude, b.Longitude, lat, lon) : Math.Abs(cross);
            best = Math.Min(best, candidate);
        }
        return double.IsFinite(best) ? best : null;
    }
    /// <summary>
    /// Finite latitude within ±90 and longitude within ±180 degrees; applied to the aircraft and to
    /// each route point.
    /// </summary>
    public static bool Valid(double lat, double lon) =>
        double.IsFinite(lat) && double.IsFinite(lon) && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180;
    private static double R(double v) => v * Math.PI / 180;
    private static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        // Haversine term, clamped to 0 through 1 before Sqrt and Asin because rounding can push it
        // slightly out of range.
        var h = Math.Pow(Math.Sin(R(lat2 - lat1) / 2), 2) + Math.Cos(R(lat1)) * Math.Cos(R(lat2)) *
            Math.Pow(Math.Sin(R(lon2 - lon1) / 2), 2);
        return 2 * 3440.065 * Math.Asin(Math.Sqrt(Math.Clamp(h, 0, 1)));
    }
    /// <summary>
    /// Initial bearing from the first point to the second, in radians between -π and π.
    /// </summary>
    private static double Bearing(double lat1, double lon1, double lat2, double lon2) =>
        Math.Atan2(Math.Sin(R(lon2 - lon1)) * Math.Cos(R(lat2)), Math.Cos(R(lat1)) * Math.Sin(R(lat2)) -
            Math.Sin(R(lat1)) * Math.Cos(R(lat2)) * Math.Cos(R(lon2 - lon1)));
}
