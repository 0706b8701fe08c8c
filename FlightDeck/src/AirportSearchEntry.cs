/*
 * Immutable records holding airport search data: city name variants with coordinates, and
 * per-airport entry fields.
 */
namespace FlightDeck;

public record AirportCityName(string[] en, string name, double lat, double lon);
public record AirportSearchEntry(string icao, string iata, string name, string en, string aliases="", string city="", double lat=0, double lon=0, string qid="", bool available=false, bool chinese=false);
