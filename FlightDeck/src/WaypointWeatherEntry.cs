/*
 * Immutable record pairing a waypoint's coordinates with optional pressure, METAR and station
 * observation details.
 */
namespace FlightDeck;

public sealed record WaypointWeatherEntry(
    string Ident,
    double Lat,
    double Lon,
    double? QnhHpa,
    string? Metar,
    string? StationIcao,
    double? StationDistanceNm,
    DateTimeOffset? ObservedUtc,
    string Source,
    string Kind);
