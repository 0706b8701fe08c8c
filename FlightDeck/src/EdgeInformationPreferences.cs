/*
 * Holds edge-display settings as a record whose initializers give the defaults: three metrics per
 * side, the non-nullable toggles on, and each percentage at 100.
 */
namespace FlightDeck;

/// <summary>User-selected safe-edge metrics and phase policy.</summary>
public sealed record EdgeInformationPreferences
{
    public List<string> Left { get; init; } = new() { "altitude", "airspeed", "heading" };
    public List<string> Right { get; init; } = new() { "etaUtc", "etaBeijing", "duration" };
    public bool Enabled { get; set; } = true;
    public bool ShowFlightProgress { get; set; } = true;
    public bool? ShowStatusProgress { get; set; }
    public bool ShowFlightPhase { get; set; } = true;
    public int ScalePercent { get; set; } = 100;
    public int FontPercent { get; set; } = 100;
    public int DensityPercent { get; set; } = 100;
    /// <summary>
    /// ToList gives each instance its own list, but a with-expression still copies list references,
    /// not their contents.
    /// </summary>
    public List<string> LocationLevels { get; set; } = FlightLocation.Defaults.ToList();
    public string ManualPhase { get; set; } = "auto";
}
