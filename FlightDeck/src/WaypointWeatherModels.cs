/*
 * Immutable records carrying route points and decoded airport observations between parsing and
 * matching.
 */
namespace FlightDeck;

public sealed record WaypointWeatherPoint(string Ident, double Lat, double Lon);

public sealed record WaypointObservation(string StationIcao, double Lat, double Lon, double? QnhHpa, string Metar, DateTimeOffset ObservedUtc);
