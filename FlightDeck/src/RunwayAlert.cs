namespace FlightDeck;

/// Runway proximity state, independent of the WPF layer.
internal readonly record struct RunwayAlert(string Number, bool OnRunway, double DistanceFeet)
{
    /// <summary>
    /// The prefix depends only on whether the aircraft is on the runway; the distance is not shown.
    /// </summary>
    public string Label => OnRunway ? "位于跑道 " + Number : "接近跑道 " + Number;
}
