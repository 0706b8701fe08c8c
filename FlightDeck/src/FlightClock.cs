/*
 * Tracks the takeoff time and flight duration from a stream of telemetry samples. Each Update
 * compares the ground flag with the previous sample: leaving the ground latches the start and the
 * Zulu time, and landing sets the end. A change of aircraft title resets everything, and so does
 * absolute time going back before the start.
 */
namespace FlightDeck;

// Takeoff time is a state latched on a real ground-to-air transition, never on
// selecting an aircraft and never by inferring from ordinary sample gaps.
public sealed class FlightClock
{
    private string aircraft = "";
    /// <summary>
    /// This is null until the first sample after a reset, so that sample can never look like a
    /// ground-to-air transition.
    /// </summary>
    private bool? ground;
    private double? started, ended, zulu;

    public void Reset()
    {
        aircraft = "";
        ground = null;
        started = ended = zulu = null;
    }

    public void Update(AircraftTelemetry data)
    {
        if (aircraft != data.Title)
        {
            Reset();
            aircraft = data.Title;
        }

        var onGround = data.Ground > .5;
        if (ground == true && !onGround)
        {
            started = data.Absolute;
            zulu = data.Zulu;
            ended = null;
        }
        if (ground == false && onGround && started is not null)
            ended = data.Absolute;
        if (started is not null && data.Absolute < started)
            started = ended = zulu = null;

        ground = onGround;
    }

    public string Takeoff => zulu is null ? "—" : UtcTime(zulu.Value);

    public string Duration(double absolute)
    {
        if (started is null) return "—";
        // The elapsed time is clamped to 0 through 604800 seconds, and the hours run past 24. For
        // example, 90061 seconds prints "25:01:01".
        var elapsed = TimeSpan.FromSeconds(Math.Clamp((ended ?? absolute) - started.Value, 0, 604_800));
        return $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    public static string UtcTime(double seconds)
    {
        // Adding 86400 and taking the modulo again folds negative input back into one day. For
        // example, -3600 gives 82800, which prints "23:00Z".
        var day = seconds % 86_400;
        return TimeSpan.FromSeconds((day + 86_400) % 86_400).ToString(@"hh\:mm") + "Z";
    }
}
