namespace FlightDeck;

/// <summary>
/// Members run from non-flying and no-data states to turbulence levels in rising order.
/// </summary>
internal enum TurbulenceStatus
{
    Disconnected,
    Paused,
    GroundMotion,
    Unsupported,
    Maneuver,
    Gathering,
    Smooth,
    Low,
    Elevated,
    High
}
