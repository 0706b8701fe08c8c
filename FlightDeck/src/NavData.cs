/*
 * Immutable records for navigation points and planned route legs with distance and course.
 */
namespace FlightDeck;

public record NavPoint(string Ident, string Name, double Latitude, double Longitude, string Type = "Intersection", string Airway = "", string Region = "");
public record PlannedLeg(NavPoint Point, double DistanceNm, double Course);
