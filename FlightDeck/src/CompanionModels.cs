/*
 * Positional records holding aircraft state, route, airport, simulator health and capability data,
 * each compared by value.
 */
namespace FlightDeck;

public sealed record CompanionAircraft(string Name, double? Latitude, double? Longitude, double? AltitudeFt, double? AglFt, double? IasKt, double? GroundSpeedKt, double? HeadingDeg, double? PitchDeg, double? BankDeg, double? VerticalSpeedFpm);
public sealed record CompanionPoint(string Ident, double Latitude, double Longitude);
/// <summary>
/// Coordinates default to null, so an airport can be made from its code alone.
/// </summary>
public sealed record CompanionAirport(string Code, double? Latitude = null, double? Longitude = null);
/// <summary>
/// Record equality compares Points by reference, so two routes with equal but separate point lists
/// are unequal.
/// </summary>
public sealed record CompanionRoute(CompanionAirport Departure, CompanionAirport Arrival, IReadOnlyList<CompanionPoint> Points);
public sealed record CompanionHealth(bool SimulatorConnected, bool? Paused, string Status);
public sealed record CompanionCapabilities(bool Screenshot, bool Pause);
