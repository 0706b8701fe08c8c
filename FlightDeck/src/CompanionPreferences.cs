/*
 * Holds the companion's switches and thresholds; Normalize clamps every threshold into a fixed
 * range and keeps the speed band ordered.
 */
namespace FlightDeck;

public sealed record CompanionPreferences
{
    public bool Enabled { get; set; }
    public bool ScreenshotEnabled { get; set; }
    public bool PauseEnabled { get; set; }
    public bool AlertsEnabled { get; set; } = true;
    public bool SpeedEnabled { get; set; }
    public double MinimumIas { get; set; } = 150;
    public double MaximumIas { get; set; } = 330;
    public bool AttitudeEnabled { get; set; } = true;
    public double MaximumBank { get; set; } = 45;
    public double MaximumPitch { get; set; } = 20;
    public bool RouteEnabled { get; set; }
    public double MaximumRouteDeviationNm { get; set; } = 5;

    public static CompanionPreferences Normalize(CompanionPreferences p)
    {
        // A null argument yields the defaults.
        p ??= new CompanionPreferences();
        var minimum = Finite(p.MinimumIas, 150, 40, 500);
        var maximum = Finite(p.MaximumIas, 330, 60, 600);
        // Keeps the band non-empty. Example: minimum 300 and maximum 250 give maximum 320; minimum
        // 500 and maximum 500 give 520.
        if (maximum <= minimum) maximum = Math.Min(600, minimum + 20);
        // Returns a modified copy, so the argument is left unchanged; boolean switches pass
        // through as given.
        return p with
        {
            MinimumIas = minimum,
            MaximumIas = maximum,
            MaximumBank = Finite(p.MaximumBank, 45, 10, 80),
            MaximumPitch = Finite(p.MaximumPitch, 20, 5, 45),
            MaximumRouteDeviationNm = Finite(p.MaximumRouteDeviationNm, 5, 1, 100)
        };
    }
    /// <summary>
    /// NaN and infinities return the fallback, while finite values are clamped. Example: a bank of
    /// 900 becomes 80.
    /// </summary>
    internal static double Finite(double v, double fallback, double min, double max) => double.IsFinite(v) ? Math.Clamp(v, min, max) : fallback;
}
